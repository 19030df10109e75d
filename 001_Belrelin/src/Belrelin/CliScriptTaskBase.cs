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

            /// <summary>
            /// Each script does its work here after its members have been filled from the script
            /// parameters.
            /// </summary>
            public abstract ReturnVar<CommandStatus> run();

            /// <summary>
            /// The running command calls this and SetDevid before it assigns any script parameter.
            /// </summary>
            public void SetScriptPath(string script_path)
            {
                this.script_path = script_path;
            }

            public void SetDevid(ushort devid)
            {
                this.devid = devid;
            }
        }
    }
}
