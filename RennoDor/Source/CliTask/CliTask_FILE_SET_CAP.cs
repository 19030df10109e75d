/*
 * CLI task that writes a cap value into the CUST_CFG tag of an NVDS file and saves the result to a
 * new file. SetParameter parses the value and the OTP and force flags, then loads the file. Run
 * keeps any old CUST_CFG bytes, replaces the first four with the encoded value, overwrites the tag
 * and writes the output file.
 */
using Belrelin.MPTool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RennoDor.Source.CliTask
{
    class CliTask_FILE_SET_CAP : CliTask_Base
    {
        public static String CMD = "FILE OTP <file> TAG SET_CAP <value> <new file>";
        private NVDSFile nvds_file = null;
        private UInt32 cap_value;
        private Boolean is_OTP;
        private String new_file_path;
        private Boolean is_force = false;

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { msg = "", ret = CommandStatus.Success };
            // Token 5 is the value, token 2 is the source file and token 6 is the output path.
            cap_value = DataConverter.StrToByte(param[5]);
            // OTP mode is set whenever token 1 contains OTP in any letter case.
            is_OTP = param[1].ToUpper().Contains("OTP");
            is_force = param[3].ToUpper() == "FORCE_SET_CAP";
            String file_path = param[2];
            if (!System.IO.File.Exists(file_path))
            {
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            nvds_file = new NVDSFile(file_path, is_OTP);
            new_file_path = param[6];
            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            TLV oldTag = nvds_file.FindTag(NvdsTags.CUST_CFG);

            // If the file has no CUST_CFG tag, 32 zero bytes serve as the base.
            byte[] custValue = new byte[32];
            if (oldTag != null)
            {
                Console.WriteLine("Copy old value to cust_cfg value temp array");
                oldTag.Value.CopyTo(custValue, 0);
            }

            // Only the low five bits are kept, placed at bits 1 to 5 and again at bits 6 to 10.
            // Value 16 gives 0x20 | 0x400 = 0x420, and 40 is first masked to 8.
            UInt32 word1 = ((cap_value & 0x1F) << 6) |
                (cap_value & 0x1F) << 1;
            // BitConverter uses host byte order, so on a little-endian host 0x420 becomes the
            // bytes 20 04 00 00 in custValue[0..3].
            var b_word1 = BitConverter.GetBytes(word1);
            for (int i = 0; i < 4; i++)
            {
                custValue[i] = b_word1[i];
            }

            TLV cust_ucfg_tag = new TLV(NvdsTags.CUST_CFG, TLV.NOT_ERASED,
                custValue);
            nvds_file.OverwriteTag(cust_ucfg_tag, true);
            nvds_file.ToTmpFile(new_file_path);

            return ret;
        }
    }

}
