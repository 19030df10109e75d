/*
 * Reads one tag from a device's OTP NVDS and prints it. SetParameter takes the device id and the
 * tag id from fixed positions in the full token array, and Run relies on both. Run pulls the OTP
 * image into a temporary .nvds file, parses it, looks the tag up and writes its value to the
 * console. Tag 0x02 is shown as ASCII and any other tag as hex. A failed pull or an absent tag
 * returns Fail with a message and prints nothing.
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
    //<Command Syntax = "Atm CLI" Name = "APT &lt;DevID&gt; DUT OTPNVDS TAG &lt;TAGID&gt;" Type = "query" Description = "Dump OTPNVDS Tag from device by ID"/>

    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_OTPNVDS))]
    class CliCmd_APT_DUT_OTPNVDS_TAG : CliCmd_Base
    {
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT OTPNVDS TAG <ID>";
        uint tag;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            // Indices are absolute, not relative to arg_start_index. For "APT 3 DUT OTPNVDS TAG
            // 0x1F", param[1] is "3" and param[5] is "0x1F", so fewer than 6 tokens means the ID
            // is missing.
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

            // On success the index ends at arg_start_index + 2, past the TAG keyword and the ID
            // token.
            result.next_task_start_index++;
            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };


            UniqueTempFilePath tmpfile = EnhanceFile.GetAutoDeleteTempFileName(".nvds");

            // The pull writes into the temporary path, and only a true result lets parsing go
            // ahead.
            bool is_success = AtmMeasure.PrisaRenOtpPull(devid, tmpfile.Path);
            if (!is_success)
            {
                result.ret = CommandStatus.Fail;
                result.msg = "Dump OTP NVDS failed.";
                return result;
            }

            NVDSFile nvds = NVDSFile.load_otp_nvds_file(tmpfile.Path);
            // The parsed id is cast straight to NvdsTags, so an id with no named enum member is
            // still searched for.
            TLV tag_value = nvds.FindTag((NvdsTags)tag);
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

            // For tag 0x1F the line reads "OTP(1F): " followed by the hex string of the value
            // bytes.
            Console.WriteLine(string.Format("\nOTP({0:X2}): ", tag) + display);

            return result;
        }
    }
}
