using System.ComponentModel.DataAnnotations;

namespace Belrelin
{
    namespace CLI
    {
        public     abstract partial class CliScriptTaskBase
        {
            // cliser.exe run script_name
            public static string INTERFACE_PARAM = string.Format("{0} {1}", CliScriptGeneral.CMD, "run <script_name>");

            // cliser.exe run script_name -args 
            public static string INTERFACE_ARG_PARAM = string.Format("{0} {1} {2}", CliScriptGeneral.CMD, "run <script_name>", "<script_args>");

            // cliser.exe run script_name xxx.xml
            public static string INTERFACE_FILE_PARAM = string.Format("{0} {1}", CliScriptGeneral.CMD, "run <xml_file_path>");
        }

        /// <summary>
        /// The command word of the script commands (CliCmd_SCRIPT).
        /// </summary>
        public static class CliScriptGeneral
        {
            public const string CMD = "SCRIPT";
        }
    }
}
