/*
 * Sets the programmed PEM file path in the global CLI settings. SetParameter takes the token after
 * SET_PROGRAMMED_PEM, and Run stores it and saves the settings.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="Global SET_PROGRAMMED_PEM &lt;pemfile&gt;"/>
    [CliCmdDesc("SET_PROGRAMMED_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_SetProgrammedPem : CliCmd_Base
    {
        public static string CMD = "GLOBAL SET_PROGRAMMED_PEM <pemfile>";
        private string programmed_pemfile= "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            // "GLOBAL SET_PROGRAMMED_PEM key.pem" with arg_start_index 1 needs 3 tokens; with
            // fewer, the usage text is returned.
            if (param.Length < arg_start_index + 2)
            {
                result.msg = CMD;
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            // The path is stored as typed, with no check that the file exists.
            programmed_pemfile = param[arg_start_index + 1];

            result.next_task_start_index++;
            return result; 
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // Overwrites any earlier programmed PEM path; the secure debug PEM path is not
            // touched.
            CliGlobalValue.Inst.secure_debug.programmed_pemfile = programmed_pemfile;
            CliGlobalValue.Inst.save_values();

            return result;
        }
    }
}
