/*
 * Defines the OTPNVDS grouping keyword and its CAP child, which reads the CAP field from a
 * device's OTP NVDS. The group class parses nothing and only advances one token. CAP reads the
 * device ID, pulls OTP NVDS into an auto-deleting temporary file and parses it. It then finds the
 * CUST_CFG tag and prints a five-bit field from that tag's first byte in hex and decimal.
 */
using System.IO;

using Belrelin.Common;
using Belrelin.MPTool;
#pragma warning disable 618

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("OTPNVDS", typeof(CliCmd_APT_DUT))]
    internal class CliCmd_APT_DUT_OTPNVDS : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar {
                 ret = CommandStatus.Success
                ,msg = "success"
                ,next_task_start_index = arg_start_index + 1
            };

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> {
                 ret = CommandStatus.Success
                ,msg = "success"
            };
            return ret;
        }
    }

    [CliCmdDesc("CAP", typeof(CliCmd_APT_DUT_OTPNVDS))]
    class CliCmd_APT_DUT_OTPNVDS_CAP : CliCmd_Base
    {
        // Pull OTP NVDS and show the CAP value on the console
        public static string CMD = "APT <DevID> DUT OTPNVDS CAP";
        /// <summary>
        /// Set from token 1 of the command line; the OTPNVDS and CAP keywords sit at tokens 3 and
        /// 4.
        /// </summary>
        public ushort devid = 0;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar {
                 ret = CommandStatus.Success
                ,msg = "no error"
                ,next_task_start_index = arg_start_index + 1
            };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            UniqueTempFilePath tmp_nvds_file = EnhanceFile.GetAutoDeleteTempFileName(".nvds");

            // The OTP is pulled through a different call than the flash dump and is parsed as an
            // OTP-format NVDS file.
            if (!AtmMeasure.PrisaRenOtpPull(devid, tmp_nvds_file.Path))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Dump OTP NVDS failed.";
                return ret;
            }

            // Extract CAP data from OTP NVDS file
            NVDSFile nvdsFile = NVDSFile.load_otp_nvds_file(tmp_nvds_file.Path);
            TLV tagCUST_CFG = nvdsFile.FindTag(NvdsTags.CUST_CFG, true);
            // A missing CUST_CFG tag ends the command with Fail, and nothing is printed.
            if (tagCUST_CFG == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = string.Format("NVDS has no tag 0x{0:X2}", NvdsTags.CUST_CFG);
                return ret;
            }

            // CAP is bits 1 to 5 of the first CUST_CFG byte: shift right by one, then keep five
            // bits, giving 0 to 31. For example, 0x2B becomes 0x15 and is printed as 15(21).
            uint cap_value = (uint)((tagCUST_CFG.Value[0] >> 1) & 0x1F);

            // Print out string of CAP in hex and decimal
            System.Console.WriteLine(string.Format("\nOTP(CAP): {0:X2}({1})", cap_value, cap_value));

            return ret;
        }
    }
}
