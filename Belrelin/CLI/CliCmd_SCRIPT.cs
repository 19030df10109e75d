using System;
using System.IO;
using Belrelin.XML;


namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
    "SCRIPT", null, CliCmdStatus.Active
    )]
    class CliCmd_SCRIPT : CliCmd_Base
    {
        public string filename { get; private set; }
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Path.Combine returns the token unchanged when it is a rooted path; a relative name
            // like run.txt lands next to the executable.
            filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, param[arg_start_index + 1]);

            if (!File.Exists(filename))
            {
                // Both outcomes advance two tokens, so the parsing position is the same whether or
                // not the file exists.
                return new SetParamRetVar()
                {
                    msg = "The script file \"" + filename + "\" not exist ",
                    ret = CommandStatus.FileNotFound,
                    next_task_start_index = arg_start_index + 2,
                };
            }

            var ret = new SetParamRetVar()
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2,
            };

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success,
            };

            return ret;
        }
    }
}
