/*
 * Tests recusive_check_prop_in_csharp_res against a MockCSharpResource that knows only a fixed
 * list of names, each formed as the type name, an underscore and a property name. The tests expect
 * false when a property of the checked type has no matching name and true when all of them do.
 */
using Belrelin.MPTool;
using Belrelin.MPTool.SelfTest;
using MPToolUnitTest.Mocks;
using Xunit;

namespace MPToolUnitTest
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
            // No TestType1_d entry exists, so property d has no match and the check must report
            // false.
            MockCSharpResource mock = new MockCSharpResource(new string[]
            {
                "TestType1_a",
                "TestType1_b",
            });
            // Assigned before the call so that name lookups go to the mock.
            target.csharp_resource_module = mock;
            bool check_done = target.recusive_check_prop_in_csharp_res(typeof(TestType1));
            Assert.False(check_done);
        }

        [Fact]
        public void recusive_check_prop_in_csharp_res__all_in_resource()
        {
            CheckSettingPageText target = new CheckSettingPageText();
            MockCSharpResource mock = new MockCSharpResource(new string[]
            {
                "TestType2_a",
                "TestType2_b",
                "TestType2_c",
            });
            target.csharp_resource_module = mock;
            bool check_done = target.recusive_check_prop_in_csharp_res(typeof(TestType2));
            Assert.True(check_done);
        }
    }
}
