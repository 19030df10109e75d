/*
 * Reads one NVDS record from a device's RRAM and prints it. SetParameter takes the device id,
 * address and size from positions 1, 6 and 7 and the tag id from position 9. Run has the resolved
 * programming backend dump that range into a temporary .nvds file, loads it in the flash/RRAM NVDS
 * format and looks up the tag. DEVNAME records print as ASCII text, BDADDR as byte-reversed hex,
 * and every other tag as upper-case hex.
 */
using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.Text;

namespace Belrelin.CLI
{
    using static DataConverter;

    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_RRAM_DUMP_NVDS), CliCmdStatus.Active)]
    internal class CliCmd_APT_DUT_RRAM_DUMP_NVDS_TAG : CliCmd_Base
    {

        // <DevID>
        public ushort devid = 0;
        private uint addr = 0;
        private uint size = 0;
        uint tag = 0;

        public static string CMD = "APT <DevID> DUT RRAM DUMP NVDS <addr> <size> TAG <ID>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            if (!StrToUInt16(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (!StrToUInt32(param[6], out addr))
            {
                ret.msg = "param 6 is not addr";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (!StrToUInt32(param[7], out size))
            {
                ret.msg = "param 7 is not size";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Ten tokens are needed because the tag id sits at index 9, after the TAG word at
            // index 8.
            if (param.Length < 10)
            {
                ret.msg = CMD + "\nessential parameter <ID> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            if (!StrToUInt32(param[9], out tag, true))
            {
                ret.msg = "param 9 is not size";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // A single increment follows the TAG token: with TAG at position 8, the index becomes
            // 10, past the id.
            ret.next_task_start_index += 1;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };
            var filepath = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            // dump_rram writes the addr and size range to the temporary path. A false return ends
            // the command before any file is read.
            if (!ProgrammingRouter.Resolve().dump_rram(devid, filepath.Path, this.addr, this.size))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write RRAM NVDS failed.";
                return ret;
            }
            var f = NVDSFile.load_flash_rram_nvds_file(filepath.Path);
            // The first valid record of the tag is taken. A missing tag is reported in hex as a failure.
            var tlv = f.FindTag((NvdsTags)tag, from_end: false);
            if (tlv == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = string.Format("NVDS has no tag 0x{0:X2}", tag);
                return ret;
            }
            // The value is cloned so that reversing the BDADDR bytes leaves the record held by the
            // loaded file unchanged.
            var bin = tlv.Value.Clone() as byte[];
            if (tag == (uint)NvdsTags.BDADDR) // big endian
            {
                Array.Reverse(bin);
            }
            // The rendering depends on the parsed tag number: DEVNAME prints as ASCII, and every
            // other tag prints as upper-case hex, with BDADDR already reversed.
            string s = tag == (uint)NvdsTags.DEVNAME ? Encoding.ASCII.GetString(bin) : ByteArrayToHexString(bin).ToUpper();
            System.Console.WriteLine(string.Format("\nNVDS({0:X2}): ", tag) + s);
            return ret;
        }
    }
}
