/*
 * Base for command-line script tasks: a subclass checks and completes its parameters in
 * enhance_param, then does its work in run, and both report a ReturnVar<CommandStatus>.
 * SetScriptPath and SetDevid must be called first, since subclasses read script_folder and devid
 * from them.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System;
using System.Collections.Generic;
using System.IO;

namespace RennoDor.Source.CliTask
{
    public abstract class CliScriptTaskBase
    {
        private String script_path_;
        public abstract ReturnVar<CommandStatus> enhance_param(Dictionary<String, String> param);
        public abstract ReturnVar<CommandStatus> run();

        public String script_path => script_path_;
        protected String script_folder { get; private set; }
        public void SetScriptPath(String script_path)
        {
            this.script_path_ = script_path;
            // script_folder is the directory of the script, so relative file parameters given in a
            // script resolve next to it.
            this.script_folder = Path.GetDirectoryName(script_path);
        }


        protected UInt16 devid { get; private set; }
        public void SetDevid(UInt16 devid)
        {
            this.devid = devid;
        }
        public static readonly ReturnVar<CommandStatus> DeafultSuccess = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "success" };
    }
}
