/*
 * Dumps a flash NVDS region from a device and prints the value of one tag. SetParameter reads the
 * device ID, address, size and tag ID from fixed positions in the full command. Run copies the
 * region into an auto-deleting temporary .nvds file, parses it, finds the tag and writes its value
 * to the console. Tag 0x02 is printed as ASCII text, tag 0x01 as hex with its byte order reversed,
 * and any other tag as upper-case hex.
 */
using System;
using System.Text;

using Belrelin.Common;
using Belrelin.MPTool;
#pragma warning disable 618

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_FLASH_DUMP_NVDS))]
    internal sealed class CliCmd_APT_DUT_FLASH_DUMP_NVDS_TAG : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT FLASH DUMP NVDS <addr> <size> TAG <ID>";

        public ushort devid = 0;
        private uint addr = 0;
        private uint size = 0;
        private uint tag = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar {
                 ret = CommandStatus.Success
                ,msg = "no error"
                ,next_task_start_index = arg_start_index + 1
            };

            if (ushort.TryParse(param[1], out devid) == false)
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (DataConverter.StrToUInt32(param[6], ref addr) == false)
            {
                ret.msg = "param 6 is not addr";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (DataConverter.StrToUInt32(param[7], ref size) == false)
            {
                ret.msg = "param 7 is not size";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // TAG
            if (param.Length < 10)
            {
                ret.msg = $"{CMD}\nessential parameter <ID> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // <ID> is token 9, after TAG at index 8, which is why ten tokens are required above.
            if (DataConverter.StrToUInt32(param[9], ref tag, true) == false)
            {
                ret.msg = "param 9 is not size";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // One extra token is skipped here, past <ID>; the TAG keyword itself is covered by the
            // initial arg_start_index + 1.
            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> {
                 ret = CommandStatus.Success
                ,msg = "no error"
            };

            UniqueTempFilePath tmp_nvds_file = EnhanceFile.GetAutoDeleteTempFileName(".nvds");

            // The dump call signals success with exactly 1. Any other return value fails the
            // command before the temporary file is parsed.
            if (AtmMeasure.Atm_MpFlashDumpDUT(devid, tmp_nvds_file.Path, addr, size) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Pull Flash NVDS failed.";
                return ret;
            }

            NVDSFile nvdsFile = NVDSFile.load_flash_rram_nvds_file(tmp_nvds_file.Path);
            // The numeric ID is cast directly to NvdsTags. A tag that is not present yields null
            // and a Fail naming the ID in two-digit hex, for example 0x05.
            TLV tag_Datas = nvdsFile.FindTag((NvdsTags)tag, false);

            if (tag_Datas == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"NVDS has no tag 0x{tag:X2}";
                return ret;
            }

            // A copy is taken so that reversing it leaves the parsed TLV's own bytes in their
            // original order.
            byte[] tag_value = tag_Datas.Value.Clone() as byte[];

            if (tag == 0x01)
            {
                // For example, bytes 12 34 56 under tag 0x01 are printed in the order 56 34 12.
                Array.Reverse(tag_value);
            }

            string tag_data_str = tag == 0x02 ? Encoding.ASCII.GetString(tag_value) : DataConverter.ByteArrayToHexString(tag_value).ToUpper();
            Console.WriteLine($"\nNVDS({tag:X2}): " + tag_data_str);

            return ret;
        }
    }
}
