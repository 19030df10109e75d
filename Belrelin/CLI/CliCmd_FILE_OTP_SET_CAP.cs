/*
 * Stores the SET_CAP value in the CUST_CFG tag of an NVDS file and saves the result as a new file.
 * SetParameter loads the source file in OTP or flash/RRAM format, taking its path from the
 * grandparent FILE OTP command. Run rebuilds the tag and writes the file to <new file>.
 */
using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.IO;
using System.Linq;
using static Belrelin.Lib.TLV;


namespace Belrelin.CLI
{
    // cmd=FILE_OTP_SET_CAP
    [CliCmdDescAttribute("SET_CAP", typeof(CliCmd_FILE_OTP_TAG), CliCmdStatus.Active)]
    class CliCmd_FILE_OTP_SET_CAP : CliCmd_Base
    {
        private NVDSFile nvds_file = null;
        private uint cap_value;
        private bool is_OTP;
        private bool is_force = false;
        private string new_file_path;
        public static string CMD = "FILE OTP <file> TAG SET_CAP <value> <new file>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                msg = "",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            cap_value = DataConverter.StrToByte(param[5]);
            ret.next_task_start_index++;
            // The loader is chosen by whether param[1] contains OTP in any case; the path itself
            // always comes from parent.parent, which must be a CliCmd_FILE_OTP.
            is_OTP = param[1].ToUpper().Contains("OTP");
            is_force = param[3].ToUpper() == "FORCE_SET_CAP";

            string file_path = (parent.parent as CliCmd_FILE_OTP).file_path;

            if (!File.Exists(file_path))
            {
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            //load nvds file
            if (!is_OTP)
            {
                nvds_file = NVDSFile.load_flash_rram_nvds_file(file_path);
            }
            else
            {
                nvds_file = NVDSFile.load_otp_nvds_file(file_path);
            }

            new_file_path = param[6];
            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };


            TLV cust_cfg = nvds_file.FindTag(NvdsTags.CUST_CFG);
            byte[] cust_cfg_value = new byte[4];
            if (cust_cfg != null)
            {
                Console.WriteLine("Copy old value to cust_cfg value temp array");
                var min = Math.Min(cust_cfg_value.Length, cust_cfg.Value.Length);

                Array.Copy(cust_cfg.Value, cust_cfg_value, min);
            }

            //set op_cap_tune (cap_sel_*)
            uint op_cap_tune = (cap_value & 0x1F) << 6 |
                (cap_value & 0x1F) << 1;
            // op_cap_tune puts the low five bits of the value into bits 1–5 and again into bits
            // 6–10, and higher bits are dropped. Example: 19 gives 0x26 | 0x4C0 = 0x4E6, which
            // GetBytes turns into E6 04 00 00 on a little-endian host; all four bytes replace the
            // copied CUST_CFG value.
            byte[] op_cap_tune_array = BitConverter.GetBytes(op_cap_tune);
            for (int i = 0; i < 4; i++)
            {
                cust_cfg_value[i] = op_cap_tune_array[i];
            }



            TLV new_cust_cfg_tlv = new TLV(NvdsTags.CUST_CFG, NOT_ERASED, cust_cfg_value);

            // The rebuilt tag is marked NOT_ERASED and replaces any existing CUST_CFG before the
            // file is written to new_file_path.
            nvds_file.OverwriteTag(new_cust_cfg_tlv, true);


            nvds_file.ToTmpFile(new_file_path);


            return ret;
        }
    }
}
