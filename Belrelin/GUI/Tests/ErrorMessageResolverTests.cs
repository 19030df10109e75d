/*
 * Unit tests for ErrorMessageResolver, run through a nested subclass that exposes its protected
 * template formatting, template registration and template table. The format_message tests check
 * placeholder substitution with null, empty, partial and multiple variables. The get_message tests
 * register templates by test item and error code, then check lookups, misses and escape handling.
 * The load_templates tests use DIMgr to swap in a fake file reader and a faked MpTaskRegistry,
 * then read back the stored templates or the thrown RuntimeFileLoadException. Each test builds its
 * own resolver, and the load tests set up their fakes before constructing it.
 */
using System;

using Xunit;

using FakeItEasy;

using Belrelin.DI;

using Belrelin.Test;


namespace Belrelin.GUI.Tests
{
    public class ErrorMessageResolverTests
    {
        /// <summary>
        /// Each test item is kept in two forms: the enum value used for lookups, and its name as it
        /// appears in the mocked CSV lines. Both come from the same enum member, so CSV text and
        /// expected keys cannot drift apart.
        /// </summary>
        private GuiTestItemName eSetupInit = GuiTestItemName.SetupInit;
        private string sSetupInit = GuiTestItemName.SetupInit.ToString();
        private GuiTestItemName eTestFinishedSetup = GuiTestItemName.TestFinishedSetup;
        private string sTestFinishedSetup = GuiTestItemName.TestFinishedSetup.ToString();

        /// <summary>
        /// The attribute names SetupInit, and the tests pair these codes with that item. Its
        /// numbers overlap with FakeErrorCode2: 0 and 1 exist in both.
        /// </summary>
        [ErrorCodeForTestItem(GuiTestItemName.SetupInit)]
        private enum FakeErrorCode1
        {
            SUCCESS_WITH_MSG = 0,
            EXCEPTION = 1
        }
        /// <summary>
        /// Integer form for dictionary lookups and string form for CSV text, as with the test item
        /// fields above.
        /// </summary>
        private int iSUCCESS_WITH_MSG = (int)FakeErrorCode1.SUCCESS_WITH_MSG;
        private string sSUCCESS_WITH_MSG = FakeErrorCode1.SUCCESS_WITH_MSG.ToString();

        [ErrorCodeForTestItem(GuiTestItemName.TestFinishedSetup)]
        private enum FakeErrorCode2
        {
            SUCCESS = 0,
            MSG = 1
        }
        /// <summary>
        /// SUCCESS and MSG share the numbers 0 and 1 with SUCCESS_WITH_MSG and EXCEPTION. The load
        /// test can tell (SetupInit, 0) from (TestFinishedSetup, 0) only if templates are keyed by
        /// test item as well as by code.
        /// </summary>
        private int iSUCCESS = (int)FakeErrorCode2.SUCCESS;
        private string sSUCCESS = FakeErrorCode2.SUCCESS.ToString();
        private int iMSG = (int)FakeErrorCode2.MSG;
        private string sMSG = FakeErrorCode2.MSG.ToString();
        /// <summary>
        /// Taken from FakeErrorCode1, so in the load test it pairs with SetupInit, not
        /// TestFinishedSetup.
        /// </summary>
        private int iEXCEPTION = (int)FakeErrorCode1.EXCEPTION;
        private string sEXCEPTION = FakeErrorCode1.EXCEPTION.ToString();

        /// <summary>
        /// The first line the mocked reader returns. In the successful load test, if it were parsed
        /// as data, "test_item" would reach the registry fake, which throws on unknown input, so
        /// that test also checks the header is skipped.
        /// </summary>
        private static string header = "test_item, error_code, message";

        /// <summary>
        /// Subclass whose only job is to reach protected members of ErrorMessageResolver from the
        /// tests. Its indexing shows templates as a two-level map, test item first, then integer
        /// error code.
        /// </summary>
        private class TestableErrorMessageResolver : ErrorMessageResolver
        {
            public TestableErrorMessageResolver()
                : base()
            {
            }

            /// <summary>
            /// Passes straight through, so tests can feed any variable set, including null, without
            /// registering a template.
            /// </summary>
            public string expose_format_message(string template, ErrorContextVariable parameters)
            { return format_message(template, parameters); }

            public void testable_add_template(GuiTestItemName test_item, int error_code, string template)
            {
                add_template(test_item, error_code, template);
            }

            /// <summary>
            /// Checks each level before indexing, so a missing test item or code gives an empty
            /// string instead of a KeyNotFoundException. An empty result therefore cannot tell
            /// "absent" from "registered as empty".
            /// </summary>
            public string expose_template(GuiTestItemName test_item, int error_code)
            {
                if (templates.ContainsKey(test_item) == false)
                {
                    return "";
                }
                else if (templates[test_item].ContainsKey(error_code) == false)
                {
                    return "";
                }
                return templates[test_item][error_code];
            }
            /// <summary>
            /// True only when both the test item and the code under it are present.
            /// </summary>
            public bool assert_contains_template(GuiTestItemName test_item, int error_code)
            {
                if (templates.ContainsKey(test_item) == false)
                {
                    return false;
                }
                else if (templates[test_item].ContainsKey(error_code) == false)
                {
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// Null variables must leave the template untouched and must not throw.
        /// </summary>
        [Fact]
        public void format_message__NullVariable_ReturnsOriginalString()
        {
            //Arrange
            var resolver = new TestableErrorMessageResolver();
            var template = "String for testing.";

            //Act
            var result = resolver.expose_format_message(template, null);

            //Assert
            string expected = "String for testing.";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// An empty variable set must also return the template unchanged.
        /// </summary>
        [Fact]
        public void format_message__EmptyVariable_ReturnsOriginalString()
        {
            //Arrange
            var variables = new ErrorContextVariable();
            var resolver = new TestableErrorMessageResolver();
            var template = "String for testing.";

            //Act
            var result = resolver.expose_format_message(template, variables);

            //Assert
            string expected = "String for testing.";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// "{a}" with a = "apple" gives "String for testing apple.": the braces are consumed
        /// together with the name.
        /// </summary>
        [Fact]
        public void format_message__SingleVariable_ReplacedCorrectly()
        {
            //Arrange
            var template = "String for testing {a}.";

            var variables = new ErrorContextVariable { { "a", "apple" } };
            var resolver = new TestableErrorMessageResolver();

            //Act
            var result = resolver.expose_format_message(template, variables);

            //Assert
            string expected = "String for testing apple.";
            Assert.Equal(expected, result);
        }

        [Fact]
        public void format_message__MultipleVariables_ReplacedCorrectly()
        {
            //Arrange
            var template = "String for testing {a} {b}.";

            var variables = new ErrorContextVariable { { "a", "apple" }, { "b", "ball" } };
            var resolver = new TestableErrorMessageResolver();

            //Act
            var result = resolver.expose_format_message(template, variables);

            //Assert
            string expected = "String for testing apple ball.";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Substitution is per supplied key. With only a given, "{a} {b}" becomes "apple {b}", so
        /// an unknown placeholder stays as written rather than failing or being blanked.
        /// </summary>
        [Fact]
        public void format_message__MissingVariable_PlaceholderRemains()
        {
            //Arrange
            var template = "String for testing {a} {b}.";

            var variables = new ErrorContextVariable { { "a", "apple" } };
            var resolver = new TestableErrorMessageResolver();

            //Act
            var result = resolver.expose_format_message(template, variables);

            //Assert
            string expected = "String for testing apple {b}.";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// No template is registered for this item and code, so get_message is expected to return
        /// an empty string rather than throw.
        /// </summary>
        [Fact]
        public void get_message__NoTemplateForTestItem_ReturnsEmptyString()
        {
            //Arrange
            var context = ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG, null);
            var resolver = new TestableErrorMessageResolver();

            //Act
            var result = resolver.get_message(context);

            //Assert
            string expected = "";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Connects lookup and formatting: the context's item and code select the registered
        /// template, and its variables fill the placeholders.
        /// </summary>
        [Fact]
        public void get_message__TemplateWithVariables_ReturnsFormattedMessage()
        {
            //Arrange
            var context = ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG,
                new ErrorContextVariable { { "a", "apple" }, { "b", "ball" } });
            var resolver = new TestableErrorMessageResolver();
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG, "String for testing {a} {b}.");

            //Act
            var result = resolver.get_message(context);

            //Assert
            string expected = "String for testing apple ball.";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Two codes under the same test item must resolve to their own templates, checking the
        /// inner level of the template map.
        /// </summary>
        [Fact]
        public void get_message__MultipleTemplatesEachUsed_ReturnsEachExpectedResult()
        {
            //Arrange
            var context1 = ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG,
                new ErrorContextVariable { { "a", "apple" }, { "b", "ball" } });
            var context2 = ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.EXCEPTION,
                new ErrorContextVariable { { "a", "apple" }, { "b", "ball" } });
            var resolver = new TestableErrorMessageResolver();
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG, "String for testing {a} {b}.");
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.EXCEPTION, "String for testing2 {a} {b}.");

            //Act
            var result1 = resolver.get_message(context1);
            var result2 = resolver.get_message(context2);

            //Assert
            string expected1 = "String for testing apple ball.";
            string expected2 = "String for testing2 apple ball.";
            Assert.Equal(expected1, result1);
            Assert.Equal(expected2, result2);
        }

        /// <summary>
        /// The template is registered under TestFinishedSetup with the same numeric code, 0. The
        /// miss shows the test item is part of the key, not just the code.
        /// </summary>
        [Fact]
        public void get_message__WrongTestItem_ReturnsEmptyString()
        {
            //Arrange
            var context = ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG,
                new ErrorContextVariable { { "a", "apple" }, { "b", "ball" } });
            var resolver = new TestableErrorMessageResolver();
            resolver.testable_add_template(
                GuiTestItemName.TestFinishedSetup, (int)FakeErrorCode1.SUCCESS_WITH_MSG, "String for testing {a} {b}.");

            //Act
            var result = resolver.get_message(context);

            //Assert
            string expected = "";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Same item but a different code (1 instead of 0), so the inner lookup misses and the
        /// result is empty.
        /// </summary>
        [Fact]
        public void get_message__WrongErrorCode_ReturnsEmptyString()
        {
            //Arrange
            var context = ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.SUCCESS_WITH_MSG,
                new ErrorContextVariable { { "a", "apple" }, { "b", "ball" } });
            var resolver = new TestableErrorMessageResolver();
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, (int)FakeErrorCode1.EXCEPTION, "String for testing {a} {b}.");

            //Act
            var result = resolver.get_message(context);

            //Assert
            string expected = "";
            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Builds a SetupInit context with the given code and no variables, so only escape handling
        /// affects the message.
        /// </summary>
        internal static ErrorContext be(int error_code)
        {
            return ErrorContext.create_error_context(
                GuiTestItemName.SetupInit, error_code, null);
        }

        /// <summary>
        /// The C# literals hold a backslash followed by a letter, and the resolver is expected to
        /// turn these into real control characters. For case 5, the template holds two backslashes
        /// and the result one. Case 4 already holds a real quote and must come back unchanged.
        /// </summary>
        [Fact]
        public void get_message__EscapeCharacters_InterpretedCorrectly()
        {
            //Arrange
            var resolver = new TestableErrorMessageResolver();
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, 1, "The first part.\\nThe second part.");
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, 2, "The first part.\\rThe second part.");
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, 3, "The first part.\\tThe second part.");
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, 4, "The first part.\"The second part.");
            resolver.testable_add_template(
                GuiTestItemName.SetupInit, 5, "The first part.\\\\The second part.");


            //Act
            var result = new string[] {
                resolver.get_message(be(1)),
                resolver.get_message(be(2)),
                resolver.get_message(be(3)),
                resolver.get_message(be(4)),
                resolver.get_message(be(5)) };

            //Assert
            var expected = new string[] {
                "The first part.\nThe second part.",
                "The first part.\rThe second part.",
                "The first part.\tThe second part.",
                "The first part.\"The second part.",
                "The first part.\\The second part." };
            // Compares the five cases in order, passing each index along with its expected and
            // actual strings.
            for (int i = 0; i < result.Length; i++)
            {
                AssertInLoop.Equal(i, expected[i], result[i]);
            }
        }

        /// <summary>
        /// Successful load: four CSV rows are mapped through the faked registry, and each stored
        /// template is read back directly, with no formatting.
        /// </summary>
        [Fact]
        public void load_templates__MockedCsvLoaded_CorrectTemplateRegistered()
        {
            //Arrange

            // mock file reader
            DIMgr.register_static_function<SysFunc.File__ReadAllLines>(
                (string s) => new string[] {
                    header,
                    sSetupInit + ", " + sSUCCESS_WITH_MSG + ", \"SUCCESS{addition_msg}\"",
                    sTestFinishedSetup + ", " + sSUCCESS + ", \"SUCCESS\"",
                    sTestFinishedSetup + ", " + sMSG + ", \"Can't create input temp file\"",
                    sSetupInit + ", " + sEXCEPTION + ", \"got exception: {exception_msg}\\nStack Trace:\\n{stack_trace}\""});

            // mock fake ID for test item and error code
            DIMgr.register_service_by_instance(new MpTaskRegistry());
            // FakeItEasy can only configure virtual members of a class fake, so the two registry
            // calls below rely on being overridable.
            var mock_registry = A.Fake<MpTaskRegistry>();
            // Maps test item names to enum values, throwing on anything else so an unexpected
            // parse result fails the test at once.
            A.CallTo(() => mock_registry.get_gui_testitem_name(A<string>.Ignored))
                .ReturnsLazily(new Func<string, GuiTestItemName>(
                    (str_test_item) => {
                        if (str_test_item == sSetupInit) return eSetupInit;
                        if (str_test_item == sTestFinishedSetup) return eTestFinishedSetup;
                        throw new Exception("Unexpected input: " + str_test_item);
                    }));
            // The code lookup depends on the test item, mirroring the overlapping numbers:
            // "SUCCESS" under TestFinishedSetup gives 0, as does "SUCCESS_WITH_MSG" under
            // SetupInit.
            A.CallTo(() => mock_registry.get_errorcode(A<GuiTestItemName>.Ignored, A<string>.Ignored))
                .ReturnsLazily(new Func<GuiTestItemName, string, int>(
                    (test_item, code) =>
                    {
                        switch (test_item)
                        {
                            case GuiTestItemName.SetupInit:
                                if (code == sSUCCESS_WITH_MSG) return iSUCCESS_WITH_MSG;
                                if (code == sEXCEPTION) return iEXCEPTION;
                                break;
                            case GuiTestItemName.TestFinishedSetup:
                                if (code == sSUCCESS) return iSUCCESS;
                                if (code == sMSG) return iMSG;
                                break;
                        }
                        throw new Exception("Unexpected input: " + $"{test_item}, " + code);
                    }));
            // Registered only after both calls are configured, and before the resolver is
            // constructed and loaded.
            DIMgr.register_service_by_instance(mock_registry);

            var resolver = new TestableErrorMessageResolver();

            //Act
            resolver.load_templates();


            //Assert
            var result = new string[] {
                resolver.expose_template(eSetupInit, iSUCCESS_WITH_MSG),
                resolver.expose_template(eTestFinishedSetup, iSUCCESS),
                resolver.expose_template(eTestFinishedSetup, iMSG),
                resolver.expose_template(eSetupInit, iEXCEPTION)
            };
            // The apostrophe in "Can't" must survive inside the quoted field, and the placeholders
            // stay unformatted.
            var expected = new string[] {
                "SUCCESS{addition_msg}",
                "SUCCESS",
                "Can't create input temp file",
                "got exception: {exception_msg}\nStack Trace:\n{stack_trace}"
            };
            for (int i = 0; i < result.Length; i++)
            {
                AssertInLoop.Equal(i, expected[i], result[i]);
            }
        }

        /// <summary>
        /// "xxx" makes the test item fake return InvalidItem. Loading must then fail with
        /// RuntimeFileLoadException naming the bad value.
        /// </summary>
        [Fact]
        public void load_templates__InvalidTestitmeCsvLoaded_ThrowRuntimeFileLoadException()
        {
            //Arrange

            // mock file reader
            DIMgr.register_static_function<SysFunc.File__ReadAllLines>(
                (string s) => new string[] {
                    header,
                    "xxx, yyy, \"SUCCESS{addition_msg}\""});

            // mock invalid test item string
            DIMgr.register_service_by_instance(new MpTaskRegistry());
            var mock_registry = A.Fake<MpTaskRegistry>();
            A.CallTo(() => mock_registry.get_gui_testitem_name(A<string>.Ignored))
                .ReturnsLazily(new Func<string, GuiTestItemName>(
                    (str_test_item) => {
                        if (str_test_item == sSetupInit) return eSetupInit;
                        // Instead of throwing, this fake returns InvalidItem, which lets the
                        // resolver report the error itself.
                        return GuiTestItemName.InvalidItem;
                    }));
            A.CallTo(() => mock_registry.get_errorcode(A<GuiTestItemName>.Ignored, A<string>.Ignored))
                .ReturnsLazily(new Func<GuiTestItemName, string, int>(
                    (test_item, code) =>
                    {
                        switch (test_item)
                        {
                            case GuiTestItemName.SetupInit:
                                if (code == sSUCCESS_WITH_MSG) return iSUCCESS_WITH_MSG;
                                break;
                        }
                        // Any code other than SUCCESS_WITH_MSG under SetupInit gives
                        // INVALID_ERRORCODE. Here the test item check should fail before this is
                        // reached.
                        return ErrorContext.INVALID_ERRORCODE;
                    }));
            DIMgr.register_service_by_instance(mock_registry);

            var resolver = new TestableErrorMessageResolver();

            //Act
            var exception = Record.Exception(() => resolver.load_templates());

            //Assert
            Assert.IsType<RuntimeFileLoadException>(exception);
            // The message must contain the trimmed value "xxx". The test compares against
            // FatalMessage's own text rather than a fixed string.
            Assert.Contains(Belrelin.Common.FatalMessage.csv_has_invalid_testitem("xxx"), exception.Message);
        }

        /// <summary>
        /// The test item is valid, but the code field is the digits "0", not a code name. The fake
        /// returns INVALID_ERRORCODE, so numeric codes in the CSV are rejected rather than taken as
        /// integers.
        /// </summary>
        [Fact]
        public void load_templates__InvalidErrorcodeCsvLoaded_ThrowRuntimeFileLoadException()
        {
            //Arrange

            // mock file reader
            DIMgr.register_static_function<SysFunc.File__ReadAllLines>(
                (string s) => new string[] {
                    header,
                    sSetupInit + ", 0, \"SUCCESS{addition_msg}\""});

            DIMgr.register_service_by_instance(new MpTaskRegistry());
            var mock_registry = A.Fake<MpTaskRegistry>();
            A.CallTo(() => mock_registry.get_gui_testitem_name(A<string>.Ignored))
                .ReturnsLazily(new Func<string, GuiTestItemName>(
                    (str_test_item) => {
                        if (str_test_item == sSetupInit) return eSetupInit;
                        return GuiTestItemName.InvalidItem;
                    }));
            A.CallTo(() => mock_registry.get_errorcode(A<GuiTestItemName>.Ignored, A<string>.Ignored))
                .ReturnsLazily(new Func<GuiTestItemName, string, int>(
                    (test_item, code) =>
                    {
                        switch (test_item)
                        {
                            case GuiTestItemName.SetupInit:
                                if (code == sSUCCESS_WITH_MSG) return iSUCCESS_WITH_MSG;
                                break;
                        }
                        return ErrorContext.INVALID_ERRORCODE;
                    }));
            DIMgr.register_service_by_instance(mock_registry);

            var resolver = new TestableErrorMessageResolver();

            //Act
            var exception = Record.Exception(() => resolver.load_templates());

            //Assert
            Assert.IsType<RuntimeFileLoadException>(exception);
            // The expected message names both the test item and the raw code text, "SetupInit" and
            // "0".
            Assert.Contains(Belrelin.Common.FatalMessage.csv_has_invalid_errorcode(sSetupInit, "0"), exception.Message);
        }

    }
}
