using System;
using System.Collections.Generic;
using System.Reflection;
using FakeItEasy;
using Belrelin.Common;
using Xunit;
using Belrelin.DI;

namespace Belrelin.GUI.Tests
{
    /// <summary>
    /// Tests how error-code enum types are paired with test items, in both directions, without
    /// scanning the real assemblies.
    /// </summary>
    public class MpTaskRegistryTests
    {
        /// <summary>
        /// 測試用的錯誤碼 enum，使用 FakeItEasy 模糊反射的內容，讓 MpTaskRegistry 可以找到這個特定的 enum
        /// </summary>
        [ErrorCodeForTestItem(GuiTestItemName.ExternalNvdsFinished)]
        enum FakeErrorCode { SUCCESS, ERROR_1, ERROR_2 };

        /// <summary>
        /// Subclass that starts from empty maps and exposes them, so each test controls the
        /// registry's contents.
        /// </summary>
        class TestableMpTaskRegistry : MpTaskRegistry
        {
            public TestableMpTaskRegistry()
            {
                // Both maps are replaced, so nothing registered elsewhere leaks into these tests.
                guiTestItemName_to_errorCodeEnumType = new Dictionary<GuiTestItemName, Type>();
                errorCodeEnumType_to_guiTestItemName = new Dictionary<Type, GuiTestItemName>();
            }
            public bool errorcode_to_testitem_contains(Type type)
            {
                return errorCodeEnumType_to_guiTestItemName.ContainsKey(type);
            }
            public bool testitem_to_errorcode_contains(GuiTestItemName ti)
            {
                // A key that maps to null counts as missing, so a lookup that found no enum is not
                // a pass.
                return guiTestItemName_to_errorCodeEnumType.ContainsKey(ti) && guiTestItemName_to_errorCodeEnumType[ti] != null;
            }
            public void testable_add_errorcode_type_mapping(GuiTestItemName ti, Type errorcode_type)
            {
                // Dictionary.Add throws on a duplicate key, so adding the same item or enum type
                // twice fails here.
                guiTestItemName_to_errorCodeEnumType.Add(ti, errorcode_type);
                errorCodeEnumType_to_guiTestItemName.Add(errorcode_type, ti);
            }
        }

        [Fact]
        public void init_errorcode_enum__MockReflectionFunc_ResolvedCorrectly()
        {
            // 建立一個 FakeErrorCode enum 的 .NET Type 物件，其所屬的 Assembly 為 test_assembly (代表測試用的 Assembly)
            Type test_enum_type = typeof(FakeErrorCode);
            // test_assembly 為 FakeErrorCode 的「正確」Assembly
            Assembly test_assembly = test_enum_type.Assembly;

            // 使用 FakeItEasy 制定一個假物件用來製造假的 reflection 內容
            ReflectionService fack_reflection = A.Fake<ReflectionService>();
            // 當 ReflectionService.GetAssemblies 時，會回傳固定只有 1 個 assembly 的陣列，該 assembly 為測試用 assembly 也就是正確的 FakeErrorCode 所屬的
            A.CallTo(() => fack_reflection.GetAssemblies()).Returns(new[] { test_assembly });
            // 當 ReflectionService.GetTypes(test_assembly) 時 (代表找 test_assembly 的 type 資訊時)，會回傳固定只有 FakeErrorCode 這個 enum 的 .NET Type 物件
            A.CallTo(() => fack_reflection.GetTypes(test_assembly)).Returns(new Type[] { test_enum_type });

            // 模糊化後的 ReflectionService 類別物件需要進行註冊
            DIMgr.register_service_by_instance(fack_reflection);

            // Build the registry only after the fake is registered, since init_errorcode_enum
            // takes its reflection source from DIMgr.
            MpTaskRegistryTests.TestableMpTaskRegistry target = new MpTaskRegistryTests.TestableMpTaskRegistry();
            // 透過 fack_reflection 取回 assembly 的所有 enum type
            // 將標有 ErrorCodeForTestItem 的 enum type 資訊取回之後建立一個 mapping
            // 但是由於 Fake 的設定，取回的是「偽造」的資訊
            target.init_errorcode_enum();

            // Both directions are checked because the maps are filled separately and one can be
            // right while the other is empty.
            Assert.True(target.errorcode_to_testitem_contains(typeof(FakeErrorCode)));
            Assert.True(target.testitem_to_errorcode_contains(GuiTestItemName.ExternalNvdsFinished));
        }

        [Fact]
        public void get_errorcode_type__ReturnsCorrectType_WhenMappingIsExist()
        {
            MpTaskRegistryTests.TestableMpTaskRegistry target = new MpTaskRegistryTests.TestableMpTaskRegistry();
            target.testable_add_errorcode_type_mapping(GuiTestItemName.ExternalNvdsFinished, typeof(FakeErrorCode));
            Type result = target.get_errorcode_type(GuiTestItemName.ExternalNvdsFinished);
            Assert.Equal(typeof(FakeErrorCode), result);
        }
        [Fact]
        public void get_errorcode_type__ReturnsNull_WhenMappingIsNotExist()
        {
            MpTaskRegistryTests.TestableMpTaskRegistry target = new MpTaskRegistryTests.TestableMpTaskRegistry();
            // A test item with no mapping gives null, not an exception.
            Type result = target.get_errorcode_type(GuiTestItemName.ExternalNvdsFinished);
            Assert.Null(result);
        }
    }
}
