/*
 * Reads one tag from a device's secure journal and prints it. SetParameter takes the device id and
 * the tag id from absolute token positions. Run dumps the journal into a temporary .nvds file and
 * receives its start offset as text. It then parses the journal at that offset, finds the tag and
 * prints the value: ASCII for tag 0x02, hex for any other. A dump result other than 1, or an
 * absent tag, returns Fail.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using System;
using System.IO;
using System.Linq;
using Belrelin.XML;
using System.Text;

namespace Belrelin.CLI
{
    //<Command Syntax = "Atm CLI" Name = "APT &lt;DevID&gt; DUT SECJRNL TAG &lt;TAGID&gt;" Type = "query" Description = "Dump Secure Journal Tag from device by ID"/>

    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_TAG : CliCmd_Base
    {
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT SECJRNL TAG <ID>";
        uint tag;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            // param[1] is the device id and param[5] is the tag id. For example, "APT 3 DUT
            // SECJRNL TAG 2" gives devid 3 and tag 2.
            if (!ushort.TryParse(param[1], out devid))
            {
                result.msg = "param 1 is not device id";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            if (param.Length < 6)
            {
                result.msg = CMD + "\nessential parameter <ID> missing.";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }


            if (!DataConverter.StrToUInt32(param[5], out tag, true))
            {
                result.msg = CMD + "\nformat of <ID> is invalid.";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            // Leaves the index at arg_start_index + 2, past TAG and its ID.
            result.next_task_start_index++;
            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };


            UniqueTempFilePath tmpfile = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            StringBuilder sb = new StringBuilder(20);

            // The dump reports success as the integer 1; any other value counts as failure.
            if (AtmMeasure.Atm_MpDumpSecJrnl(devid, tmpfile.Path, sb) != 1)
            {
                result.ret = CommandStatus.Fail;
                result.msg = "Dump secure journal NVDS failed.";
                return result;
            }

            // The dump fills sb with the offset text, which tells load_serjrnl_file where the
            // journal begins in the file.
            int off = DataConverter.StrToInt32(sb.ToString());
            NVDSFile sec_jrnl = NVDSFile.load_serjrnl_file(tmpfile.Path, off);
            TLV tag_value = sec_jrnl.FindTag((NvdsTags)tag);
            if (tag_value == null)
            {
                result.ret = CommandStatus.Fail;
                result.msg = string.Format("NVDS has no tag 0x{0:X2}", tag);
                return result;
            }

            string display;
            if (tag == 0x02)
            {
                display = ASCIIEncoding.ASCII.GetString(tag_value.Value);
            }
            else
            {
                display = DataConverter.ByteArrayToHexString(tag_value.Value);
            }

            // With tag 2 the line reads "Secure journal(02): " followed by the ASCII text.
            Console.WriteLine(string.Format("\nSecure journal({0:X2}): ", tag) + display);

            return result;
        }
    }
}
