/*
 * Top-level SCRIPT token: SetParameter resolves the next token against the application's base
 * directory and reports FileNotFound when no file is there, exposing the result through filename;
 * Run only reports success.
 */
using Belrelin.MPTool;
using System;
using System.IO;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("SCRIPT", null)]
    class CliCmd_SCRIPT : CliCmd_Base
    {
        public string filename { get; private set; }
        readonly string base_folder = AppDomain.CurrentDomain.BaseDirectory;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Path.Combine keeps a rooted second part unchanged, so an absolute path is used as
            // given; two tokens are taken whether or not the file exists.
            filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, param[arg_start_index + 1]);
            if (!File.Exists(filename))
            {
                return new SetParamRetVar
                {
                    msg = "The script file \"" + filename + "\" not exist " ,
                    ret = CommandStatus.FileNotFound,
                    next_task_start_index = arg_start_index + 2
                };
            }
            return new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }
}
