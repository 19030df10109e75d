/*
 * Reads the CAP value from a device's OTP NVDS. SetParameter needs only the device id. Run pulls
 * the OTP contents into a temporary .nvds file, loads it in the OTP format, takes the CUST_CFG
 * record and prints bits 1 to 5 of its first byte in hex and in decimal.
 */
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDesc("CAP", typeof(CliCmd_APT_DUT_OTPNVDS), CliCmdStatus.Active)]
    internal class CliCmd_APT_DUT_OTPNVDS_CAP : CliCmd_Base
    {
        // <Dev>
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT OTPNVDS CAP";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };

            // Only the device id is parsed, so the index moves past this command's own token and
            // no further.
            if (!ushort.TryParse(param[1], out this.devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var r = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };

            var filepath = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            if (!AtmMeasure.PrisaRenOtpPull(this.devid, filepath.Path))
            {
                r.ret = CommandStatus.Fail;
                r.msg = "Dump OTP NVDS failed.";
                return r;
            }
            var f = NVDSFile.load_otp_nvds_file(filepath.Path);
            // OTP records are only appended, so the last valid record of the tag is taken.
            var tlv = f.FindTag(NvdsTags.CUST_CFG, from_end: true);
            if (tlv == null)
            {
                r.ret = CommandStatus.Fail;
                r.msg = string.Format("NVDS has no tag 0x{0:X2}", (byte)NvdsTags.CUST_CFG);
                return r;
            }
            // Shift binds tighter than &, so this yields bits 1 to 5 of the first byte, a value
            // from 0 to 31. For example, byte 0x2B shifts to 0x15 and masks to 0x15, which prints
            // as 15(21).
            uint val = (uint)(tlv.Value[0] >> 1 & 0x1F);
            System.Console.WriteLine(string.Format("\nOTP(CAP): {0:X2}({1})", val, val));
            return r;
        }
    }
}
