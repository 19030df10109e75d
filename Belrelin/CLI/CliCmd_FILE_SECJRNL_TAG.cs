using Belrelin.Lib;
using Belrelin.Common;
using System;
using System.Linq;

namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
    "TAG", typeof(CliCmd_FILE_SECJRNL), CliCmdStatus.Active
    )]
    public class CliCmd_FILE_SECJRNL_TAG : CliCmd_Base
    {
        public string file_path = "";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar()
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success,
            };

            return ret;
        }
    }

    [CliCmdDescAttribute(
    "ADD", typeof(CliCmd_FILE_SECJRNL_TAG), CliCmdStatus.Active
    )]
    class CliCmd_FILE_SECJRNL_TAG_ADD : CliCmd_Base
    {
        public static string CMD = "FILE SECJRNL <file> TAG ADD <tag> <value> <new file>";
        private NVDSFile nvds_file = null;
        private bool is_locked_secjrnl_file = false;

        private byte tag;
        private byte[] val;

        //FILE SECJRNL <file> TAG ADD <tag> <value> <new file>
        private string new_file_path;
        /// <summary>
        /// Token layout for arg_start_index 4 is FILE(0) SECJRNL(1) file(2) TAG(3) ADD(4) tag(5)
        /// value(6) new(7). Each read advances next_task_start_index, which ends at 8.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar()
            {
                msg = "",
                ret = CommandStatus.Success, 
                next_task_start_index = arg_start_index + 1,
            };

            var t_v = parent.parent as CliCmd_FILE_SECJRNL;
            is_locked_secjrnl_file = t_v.is_locked_secjrnl_file;
            string file_path = t_v.file_path;
            if (!System.IO.File.Exists(file_path)){
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            // Loaded before the tag and value are parsed, so a bad tag still returns
            // InvalidParameter after the load.
            nvds_file = NVDSFile.LoadSecJrnl(file_path, is_locked_secjrnl_file);

            string str_tag = param[ret.next_task_start_index++];
            try
            {
                // The tag is hex without a prefix: "C2" gives 0xC2. "1FF" overflows a byte and
                // "0xC2" does not parse, and both end in InvalidParameter through the catch.
                tag = byte.Parse(str_tag, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                ret.msg = "Invalid tag \"" + str_tag + "\"";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            string str_val = param[ret.next_task_start_index++];
            val = DataConverter.HexStringToByteArray(str_val);

            new_file_path = param[ret.next_task_start_index++];
            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            // The raw byte is cast to NvdsTags without a range check, and the entry is built as
            // NOT_LOCKED_ERASED.
            nvds_file.OverwriteTag(new TLV((NvdsTags)tag, TLV.NOT_LOCKED_ERASED, val), false, -1);
            
            nvds_file.ToTmpFile(new_file_path);

            return ret;
        }
    }

    [CliCmdDescAttribute(
    "SET_CAP", typeof(CliCmd_FILE_SECJRNL_TAG), CliCmdStatus.Active
    )]
    [CliCmdDescAttribute(
    "SET_CAP_ATM33", typeof(CliCmd_FILE_SECJRNL_TAG), CliCmdStatus.Active
    )]
    [CliCmdDescAttribute(
    "SET_CAP_ATM34", typeof(CliCmd_FILE_SECJRNL_TAG), CliCmdStatus.Active
    )]
    class CliCmd_FILE_SECJRNL_TAG_SET_CAP : CliCmd_Base
    {
        public static string CMD = "FILE SECJRNL <file> TAG SET_CAP <value> <new file>";
        /// <summary>
        /// Used only in the error text when a non-ATM34 journal already has an XTAL_CAL entry.
        /// </summary>
        private const byte TAG_ID_XTAL_CAL = 0xC2;
        private NVDSFile nvds_file = null;
        private bool is_locked_secjrnl_file = false;

        /// <summary>
        /// True when the keyword contains ATM34; SET_CAP and SET_CAP_ATM33 both take the CUST_CFG
        /// path.
        /// </summary>
        private bool is_atm34 = false;
        private UInt16 cap_value = 0;

        //FILE SECJRNL <file> TAG SET_CAP <value> <new file>
        private string new_file_path;
        /// <summary>
        /// Unlike ADD, offsets count from the keyword itself: keyword at 4, value at 5, new file at
        /// 6, next start 7. The value is parsed before the file is checked, and on FileNotFound
        /// next_task_start_index is left unset.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int param_offset)
        {
            var msg_type_str = param[param_offset];
            if (msg_type_str.Contains("ATM34"))
            {
                is_atm34 = true;
            }
            else
            {
                is_atm34 = false;
            }
            param_offset++;

            var ret = new SetParamRetVar()
            {
                msg = "",
                ret = CommandStatus.Success,
            };

            cap_value = DataConverter.StrToUInt16(param[param_offset]); ;
            param_offset++;
            var t_v = parent.parent as CliCmd_FILE_SECJRNL;
            is_locked_secjrnl_file = t_v.is_locked_secjrnl_file;
            string file_path = t_v.file_path;
            if (!System.IO.File.Exists(file_path))
            {
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            nvds_file = NVDSFile.LoadSecJrnl(file_path, is_locked_secjrnl_file);

            new_file_path = param[param_offset];
            param_offset++;
            ret.next_task_start_index = param_offset;

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            // For ATM34 the cap is stored in the XTAL_CAL entry. The entry is created fresh if
            // absent; otherwise it is loaded from its bytes and only Cap is changed.
            if (is_atm34)
            {
                var xtal_cal_tlv = nvds_file.FindTag(NvdsTags.XTAL_CAL);
                Atm34XtalCalHelper xtal_cal_helper 
                    = xtal_cal_tlv == null ? 
                    Atm34XtalCalHelper.create_new() :
                    Atm34XtalCalHelper.load_from_bytes(xtal_cal_tlv.Value);

                if(xtal_cal_tlv != null)
                {
                    // The byte cast prints only the low 8 bits of the old Cap, so 0x1A5 shows as
                    // 0xA5.
                    Console.WriteLine("Original CAP value in Secure Journal is " + string.Format("0x{0:X2}", (byte)xtal_cal_helper.xtal_cal.Cap));
                }

                xtal_cal_helper.xtal_cal.Cap = cap_value;
                Console.WriteLine("Copy old value to xtal_cal value temp array");

                var new_tlv = new TLV(NvdsTags.XTAL_CAL, TLV.NOT_LOCKED_ERASED, xtal_cal_helper.bytes);
                nvds_file.OverwriteTag(new_tlv, true, -1);
            }
            else
            {
                //Sydney chip does not support the XTAL_CAL tag
                var xtal_cal_tlv = nvds_file.FindTag(NvdsTags.XTAL_CAL);
                // Returning here skips ToTmpFile, so no output file is written when this check
                // fails.
                if (xtal_cal_tlv != null)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = string.Format("The file cannot contain 0x{0:X2}", TAG_ID_XTAL_CAL) + " tag.";
                    return ret;
                }

                // Non-ATM34 chips keep the cap in CUST_CFG, which ParisCustCfgHelper loads or
                // creates in the same way.
                var cust_cfg_tlv = nvds_file.FindTag(NvdsTags.CUST_CFG);
                ParisCustCfgHelper cust_cfg_helper
                    = cust_cfg_tlv == null ?
                    ParisCustCfgHelper.create_new_cust_cfg() :
                    ParisCustCfgHelper.load_cust_cfg_from_bytes(cust_cfg_tlv.Value);


                if (cust_cfg_tlv != null)
                {
                    Console.WriteLine("Original CAP value in Secure Journal is " + string.Format("0x{0:X2}", (byte)cust_cfg_helper.cust_cfg.Cap));
                }

                cust_cfg_helper.cust_cfg.Cap = cap_value;
                Console.WriteLine("Copy old value to cust_cfg value temp array");

                var new_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, cust_cfg_helper.cust_cfg_bytes);
                nvds_file.OverwriteTag(new_tlv, true, -1);
            }

            nvds_file.ToTmpFile(new_file_path);

            return ret;
        }
    }

    // set the value of the 32k CAP in the cust cfg
    [CliCmdDescAttribute(
    "SET_32K_CAP_ATM33", typeof(CliCmd_FILE_SECJRNL_TAG), CliCmdStatus.Active
    )]
    [CliCmdDescAttribute(
    "SET_32K_CAP_ATM34", typeof(CliCmd_FILE_SECJRNL_TAG), CliCmdStatus.Active
    )]
    public class CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP : CliCmd_Base
    {
        public static string CMD_SET = "FILE SECJRNL <file> TAG SET_32K_CAP <value> <new file>";

        NVDSFile nvds_file = null;
        string new_file_path = null;
        bool is_locked_secjrnl_file = false;
        private bool is_atm34 = false;
        UInt16 cap32k_value = 0;

        /// <summary>
        /// Same token layout as SET_CAP, but the file is checked before the value is parsed, so a
        /// missing file returns FileNotFound without reading the value token.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int param_offset)
        {
            var msg_type_str = param[param_offset];
            if (msg_type_str.Contains("ATM34"))
            {
                is_atm34 = true;
            }
            else
            {
                is_atm34 = false;
            }
            param_offset++;

            var ret = new SetParamRetVar()
            {
                msg = "",
                ret = CommandStatus.Success,
            };

            var t_v = parent.parent as CliCmd_FILE_SECJRNL;
            is_locked_secjrnl_file = t_v.is_locked_secjrnl_file;
            string file_path = t_v.file_path;
            if (!System.IO.File.Exists(file_path))
            {
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;

                return ret;
            }

            //FILE SECJRNL <file> TAG SET_32K_CAP <value> <new file>

            cap32k_value = DataConverter.StrToUInt16(param[param_offset]);
            param_offset++;

            nvds_file = NVDSFile.LoadSecJrnl(file_path, is_locked_secjrnl_file);

            new_file_path = param[param_offset];
            param_offset++;
            ret.next_task_start_index = param_offset;

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            // Both branches set is_has_pmu_top_pmu2 and Cap32K and rewrite CUST_CFG. They differ
            // only in the helper, Perth for ATM34 and Paris otherwise, and neither checks for
            // XTAL_CAL.
            var cust_cfg_tlv = nvds_file.FindTag(NvdsTags.CUST_CFG);
            if (is_atm34)
            {
                PerthCustCfgHelper cust_cfg_helper
                    = cust_cfg_tlv == null ?
                    PerthCustCfgHelper.create_new_cust_cfg() :
                    PerthCustCfgHelper.load_cust_cfg_from_bytes(cust_cfg_tlv.Value);

                if (cust_cfg_tlv != null)
                {
                    Console.WriteLine("Original 32K CAP value in Secure"
                        + string.Format(" Journal is 0x{0:X2}", (byte)cust_cfg_helper.cust_cfg.Cap32K));
                }

                cust_cfg_helper.is_has_pmu_top_pmu2 = true;
                cust_cfg_helper.cust_cfg.Cap32K = cap32k_value;
                // The new value prints with four hex digits, such as 0x0123, while the old one
                // shows only its low byte in two.
                Console.WriteLine("Set 32k CAP (PMU_TOP_PMU2) to "
                    + string.Format("0x{0:X4}", cap32k_value));
                // update cust cfg
                var new_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, cust_cfg_helper.cust_cfg_bytes);
                nvds_file.OverwriteTag(new_tlv, true, -1);
            }
            else
            {
                ParisCustCfgHelper cust_cfg_helper
                    = cust_cfg_tlv == null ?
                    ParisCustCfgHelper.create_new_cust_cfg() :
                    ParisCustCfgHelper.load_cust_cfg_from_bytes(cust_cfg_tlv.Value);

                if (cust_cfg_tlv != null)
                {
                    Console.WriteLine("Original 32K CAP value in Secure "
                        + string.Format("Journal is 0x{0:X2}", (byte)cust_cfg_helper.cust_cfg.Cap32K));
                }

                cust_cfg_helper.is_has_pmu_top_pmu2 = true;
                cust_cfg_helper.cust_cfg.Cap32K = cap32k_value;
                Console.WriteLine("Set 32k CAP (PMU_TOP_PMU2) to "
                    + string.Format("0x{0:X4}", cap32k_value));
                // update cust cfg
                var new_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, cust_cfg_helper.cust_cfg_bytes);
                nvds_file.OverwriteTag(new_tlv, true, -1);
            }

            // Reached from both branches; new_file_path came from the last parsed token.
            nvds_file.ToTmpFile(new_file_path);

            return ret;
        }
    }
}
