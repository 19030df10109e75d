/*
 * Verifies that the setting-page text check returns false when any property of a type lacks a
 * matching entry in the resource provider, and true when all have one. It uses two small types and
 * a mock that knows a fixed set of keys.
 */
using System;
using Belrelin.SelfTest;
using Belrelin.UnitTest.Mocks;
using Xunit;

namespace Belrelin.UnitTest
{
    public class CheckSettingPageText_UT
    {
        public class TestType1
        {
            public string a { get; set; }
            public string b { get; set; }

            public string d { get; set; }
        }
        
        public class TestType2
        {
            public string a { get; set; }
            public string b { get; set; }

            public string c { get; set; }
        }

        [Fact]
        public void recusive_check_prop_in_csharp_res__not_in_resource()
        {
            CheckSettingPageText target = new CheckSettingPageText();
            // Keys take the TypeName_PropertyName form; TestType1_d is absent, so the check must
            // report false.
            MockCSharpResource res_provider = new MockCSharpResource(new string[] { "TestType1_a", "TestType1_b" });
            /// 由於 Type 為 TestType1，TestType1 內容為 a、b 與 d，但 CSharpResource 內容只有 a 跟 b
            target.csharp_resource_module = res_provider;
            bool ret = target.recusive_check_prop_in_csharp_res(typeof(TestType1));
            Assert.False(ret);
        }
        [Fact]
        public void recusive_check_prop_in_csharp_res__all_in_resource()
        {
            CheckSettingPageText target = new CheckSettingPageText();
            // All three properties of TestType2 have keys here, which gives true.
            MockCSharpResource res_provider = new MockCSharpResource(new string[] { "TestType2_a", "TestType2_b", "TestType2_c" });
            target.csharp_resource_module = res_provider;
            bool ret = target.recusive_check_prop_in_csharp_res(typeof(TestType2));
            Assert.True(ret);
        }
    }
}
