/*
 * Writes an empty secure journal file. SetParameter copies the path from the FILE SECJRNL parent,
 * and Run saves an NVDSFile with no tags to that path.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="FILE SECJRNL &lt;file&gt; BLANK" description="Create blank secure journal binary file."/>

    [CliCmdDesc("BLANK", typeof(CliCmd_FILE_SECJRNL))]
    class CliCmd_FILE_SECJRNL_BLANK : CliCmd_Base
    {
        public static string CMD = "FILE SECJRNL <file> BLANK";
        public string file_path = "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // The path belongs to the parent command, so BLANK consumes only its own keyword.
            var parent_bk = parent as CliCmd_FILE_SECJRNL;
            file_path = parent_bk.file_path;

            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // An empty TLVCollection is supplied, so the file is written with zero tags.
            var sec_jrnl_lit = new NVDSFile(){ Tags = new TLVCollection()};
            sec_jrnl_lit.ToTmpFile(file_path);
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
