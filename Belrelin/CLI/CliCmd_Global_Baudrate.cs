/*
 * Stores a baud rate in the global CLI settings. SetParameter parses the value from the token
 * after BAUDRATE, and Run writes it to CliGlobalValue.Inst and saves the settings.
 */
using Belrelin.Common;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="Global Baudrate &lt;bautrate&gt;"/>

    [CliCmdDesc("BAUDRATE", typeof(CliCmd_Global))]
    class CliCmd_Global_Baudrate : CliCmd_Base
    {
        public static string CMD = "GLOBAL BAUDRATE <baudrate>";
        private uint baudrate = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            // With "GLOBAL BAUDRATE 115200" and arg_start_index 1, at least 3 tokens are needed
            // and param[2] is parsed.
            if (param.Length < arg_start_index + 2)
            {
                result.msg = CMD;
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            // Any text that is not an unsigned integer, such as "-9600" or "fast", is rejected;
            // there is no range check.
            if (!uint.TryParse(param[arg_start_index + 1], out baudrate))
            {
                result.msg = CMD;
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            result.next_task_start_index++;
            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // The value is set in memory first, and then save_values stores it.
            CliGlobalValue.Inst.baudrate = baudrate;
            CliGlobalValue.Inst.save_values();

            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
