/*
 * Writes a capacitance value into the CUST_CFG tag of an NVDS image and saves the result as a new
 * file. SetParameter loads the image from the path held by the grandparent CliCmd_FILE_OTP, using
 * the OTP or the flash/RRAM loader depending on whether param[1] contains "OTP". Run then encodes
 * the value, overwrites the tag and writes the output, so it must follow a successful
 * SetParameter.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("SET_CAP", typeof(CliCmd_FILE_OTP_TAG))]
    class CliCmd_FILE_OTP_SET_CAP : CliCmd_Base
    {
        public static string CMD = "FILE OTP <file> TAG SET_CAP <value> <new file>";

        private NVDSFile nvds_file = null;
        private uint cap_value = 0;
        private bool is_OTP = false;
        private bool is_force = false;
        private string new_file_path;


        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                msg = "",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            // The value is parsed as a byte, but only its low five bits reach the encoded field in
            // Run.
            cap_value = DataConverter.StrToByte(param[5]);
            ret.next_task_start_index++;
            is_OTP = param[1].ToUpper().Contains("OTP");
            is_force = param[3].ToUpper() == "FORCE_SET_CAP";
            // The input path lives two levels up: this node's parent is the TAG node, and that
            // node's parent holds file_path.
            string f = (this.parent.parent as CliCmd_FILE_OTP).file_path;
            if (!System.IO.File.Exists(f))
            {
                ret.msg = f + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            if (!is_OTP)
                nvds_file = NVDSFile.load_flash_rram_nvds_file(f);
            else
                nvds_file = NVDSFile.load_otp_nvds_file(f);

            new_file_path = param[6];
            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            TLV tlv = nvds_file.FindTag(NvdsTags.CUST_CFG);
            byte[] cust_value = new byte[4];

            //if already have a cust_cfg, copy old value to cust_value
            if (tlv != null)
            {
                Console.WriteLine("Copy old value to cust_cfg value temp array");
                // Copies at most four bytes; an older tag value shorter than four bytes leaves the
                // remaining bytes at zero.
                int copqyLen = Math.Min(cust_value.Length, tlv.Value.Length);
                Array.Copy(tlv.Value, cust_value, copqyLen);
            }

            //write bit
            uint bitmap = ((cap_value & 31) << 6) | ((cap_value & 31) << 1);
            byte[] data_array = BitConverter.GetBytes(bitmap);
            for(int i = 0; i < 4; i++)
            {
                cust_value[i] = data_array[i];
            }

            //overwrite new tlv
            TLV tlv_new = new TLV(NvdsTags.CUST_CFG, TLV.NOT_ERASED, cust_value);
            // Replaces any existing CUST_CFG entry with the new four-byte value before the image
            // is written to new_file_path.
            nvds_file.OverwriteTag(tlv_new);

            //save to file
            nvds_file.ToTmpFile(new_file_path);

            return ret;
        }

    }
}
