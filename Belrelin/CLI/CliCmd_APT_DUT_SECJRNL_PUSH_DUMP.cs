/*
 * Implements the APT DUT SECJRNL subcommands that push a bin file to a device's secure journal,
 * optionally with a new ratchet value, and dump the journal into a file. PUSH_LOCK differs from
 * PUSH only in Run, where the ratchet value is replaced by the data size read from the bin file
 * itself. Both commands make their device call through ProgrammingRouter.Resolve(), and DUMP
 * already removes any existing output file during SetParameter.
 */
using System;
using System.Linq;
using System.Text;
using System.CodeDom;
using System.IO;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    // APT <DevID> DUT SECJRNL PUSH <bin file> (<new ratchet value>)
    [CliCmdDescAttribute("PUSH", typeof(CliCmd_APT_DUT_SECJRNL))]
    [CliCmdDescAttribute("PUSH_LOCK", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_PUSH : CliCmd_Base
    {
        /// <summary>
        /// The ratchet value defaults to 0 when the optional token 6 is absent.
        /// </summary>
        public static string CMD = "APT <DevID> DUT SECJRNL PUSH <bin file> (<new ratchet value>)";
        public ushort devid = 0;
        private string filename;
        private bool auto_lock = false;

        /// <summary>
        /// Set from token 6 by SetParameter, then overwritten in Run for PUSH_LOCK.
        /// </summary>
        int new_ratchet_value = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // The local CMD holds the keyword token and hides the static CMD, which is why the
            // usage message below names the class explicitly.
            String CMD = param[4];
            // A substring test is used; of the two registered keywords only PUSH_LOCK contains
            // this text.
            if (CMD.Contains("PUSH_LOCK"))
            {
                this.auto_lock = true;
            }
            else
            {
                this.auto_lock = false;
            }
            if (param.Length < 6)
            {
                ret.msg = CliCmd_APT_DUT_SECJRNL_PUSH.CMD + "\nessential parameter <bin file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else
            {
                // The bin file's existence is not checked during parsing.
                filename = param[5];
                ret.next_task_start_index++;
                if (param.Length > 6)
                {
                    ret.next_task_start_index++;
                    // StrToInt32 is called without a try, so a malformed value throws out of
                    // SetParameter after the index has moved.
                    this.new_ratchet_value = Common.DataConverter.StrToInt32(param[6]);
                }
                return ret;
            }
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            // With PUSH_LOCK the bin file is parsed and its BinFileSize becomes the ratchet value,
            // replacing anything from token 6; a file reporting 0x40 sends 64 whatever the
            // argument was. A null load fails before anything is pushed.
            if (auto_lock == true)
            {
                NVDSFile file_info = NVDSFile.load_serjrnl_file(this.filename, 0);
                if (file_info != null)
                {
                    Console.WriteLine("The current valid Tag data size is " + string.Format("0x{0:X2}", file_info.BinFileSize));
                    this.new_ratchet_value = file_info.BinFileSize;
                }
                else
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Failed to load bin size information";
                    return ret;
                }
            }
            if (!ProgrammingRouter.Resolve().push_sec_jrnl(this.devid, this.filename, this.new_ratchet_value))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Push NVDS failed.";
                return ret;
            }
            return ret;
        }
    }
}
namespace Belrelin.CLI
{
    // APT <DevID> DUT SECJRNL DUMP <bin file>
    [CliCmdDescAttribute("DUMP", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_DUMP : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT SECJRNL DUMP <bin file>";
        public ushort devid = 0;
        private string filename;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else if (param.Length < 6)
            {
                ret.msg = CliCmd_APT_DUT_SECJRNL_DUMP.CMD + "\nessential parameter <bin file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else
            {
                // Any existing file at the path is deleted during parsing, so it is gone even if
                // Run is never called or the dump fails.
                filename = param[5];
                ret.next_task_start_index++;
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                return ret;
            }
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            // A 20-character buffer is handed to the dump call together with the device id and
            // output path; a false return becomes Fail.
            StringBuilder _buff = new StringBuilder(20);
            if (!ProgrammingRouter.Resolve().dump_sec_jrnl(this.devid, this.filename, _buff))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Dump NVDS failed.";
                return ret;
            }
            return ret;
        }
    }
}
