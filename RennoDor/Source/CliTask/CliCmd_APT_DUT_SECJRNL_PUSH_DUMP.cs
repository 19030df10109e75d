/*
 * Security-journal subcommands under DUT SECJRNL. PUSH passes a bin file and an optional
 * ratchet-data flag to the library's push call. DUMP deletes any file already at the given path
 * during SetParameter and then has the library dump the journal there in Run. Both read the device
 * ID from param[1] and the file from param[5], and treat only a library return of 1 as success.
 */
using System.Text;
using Belrelin.Common;
using Belrelin.MPTool;
using System.IO;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("PUSH", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_PUSH : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT SECJRNL PUSH <bin file> (<need ratchet data>)";

        public ushort devid = 0;
        string filename;
        /// <summary>
        /// Stays false unless the optional sixth argument is present and equals 1.
        /// </summary>
        bool is_need_ratchet_data = false;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar o_ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };

            if (!ushort.TryParse(param[1], out devid))
            {
                o_ret.msg = "param 1 is not device id";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            // Six tokens are needed, with the bin file at param[5].
            if (param.Length < 6)
            {
                o_ret.msg = CMD + "\nessential parameter <bin file> missing.";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            filename = param[5];
            o_ret.next_task_start_index++;

            if (param.Length >= 7)
            {
                o_ret.next_task_start_index++;
                // Only the value 1 sets the flag; "0" or "2" both leave it false.
                is_need_ratchet_data = param[6].StrToUInt32() == 1 ? true :false;
            }
            return o_ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            // A return other than 1 is reported as Fail.
            if (AtmMeasure.Atm_MpPushSecJrnl(devid, filename, is_need_ratchet_data) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Push NVDS failed.";
            }
            return ret;
        }
    }

    [CliCmdDescAttribute("DUMP", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_DUMP : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT SECJRNL DUMP <bin file>";

        public ushort devid = 0;
        string filename;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar o_ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };

            if (!ushort.TryParse(param[1], out devid))
            {
                o_ret.msg = "param 1 is not device id";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            if (param.Length < 6)
            {
                o_ret.msg = CMD + "\nessential parameter <bin file> missing.";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            filename = param[5];
            o_ret.next_task_start_index++;

            // The delete happens in SetParameter, before Run, so an old dump is gone even if the
            // later dump fails.
            if (File.Exists(filename))
            {
                // dump secjrnl into local file, delete it if exist
                File.Delete(filename);
            }

            return o_ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };            
            // Buffer with an initial capacity of 20 that the dump call receives for version text.
            StringBuilder version_info = new StringBuilder(20);
            if (AtmMeasure.Atm_MpDumpSecJrnl(devid, filename, version_info) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Dump NVDS failed.";
            }
            return ret;
        }
    }
}
