/*
 * Console self-test entry point: it runs the setting-page text check, prints a success or failure
 * banner, and optionally waits for a key before returning 0 for success or -1 for failure. The
 * single instance is created lazily without locking.
 */
using Belrelin.DI;
using System;
using System.Text;

namespace Belrelin.MPTool
{
    public class MpToolSelfTest
    {
        private SelfTest.CheckSettingPageText check_setting_page_text;

        private static MpToolSelfTest g_instance;
        public const string PAUSE_IN_THE_END_ATTR = "PAUSE_IN_THE_END";

        public const int PAUSE_IN_THE_END_ATTR_INDEX = 1;

        private MpToolSelfTest()
        {
            check_setting_page_text = new SelfTest.CheckSettingPageText();
            check_setting_page_text.set_csharp_resource_module(CSharpResource.Inst);
        }

        public static MpToolSelfTest Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new MpToolSelfTest();
                }
                return g_instance;
            }
        }

        public int run(string[] argv) {
            // https://stackoverflow.com/a/47536404
            Console.OutputEncoding = Encoding.UTF8;
            // A pause needs more than two arguments with argv[1] equal to the marker, so {"x",
            // "PAUSE_IN_THE_END", "y"} pauses, while a two-element argv never does.
            bool enable_pause_in_the_end = argv.Length > PAUSE_IN_THE_END_ATTR_INDEX + 1 && argv[PAUSE_IN_THE_END_ATTR_INDEX] == PAUSE_IN_THE_END_ATTR;
            bool body_test =  run_body();
            if (body_test)
            {
                Console.WriteLine("##### All self-test success #####");
            }
            else
            {
                Console.WriteLine("\n##### Self-test failure #####");
            }
            if (enable_pause_in_the_end)
            {
                Console.WriteLine();
                Console.Write("Please press any key to continue...");
                Console.ReadKey();
                Console.WriteLine();
            }
            return body_test ? 0 : -1;
        }

        private bool run_body()
        {
            bool status = true;
            // &= runs every check even after one fails and keeps false once any check returns
            // false.
            status &= check_setting_page_text.is_in_resource_file();
            return status;
        }
    }
}
