/*
 * Edits security-journal files offline, with no device involved. The SECJRNL or LK_SECJRNL token
 * stores the input path and whether the file is the locked kind. TAG takes one token, and ADD and
 * SET_CAP, both under TAG, read that path and flag through parent.parent, load the journal in
 * SetParameter and write a changed copy to a new path in Run. ADD overwrites one tag with a hex
 * value; SET_CAP changes only the Cap field of the CUST_CFG record and keeps its other fields when
 * the record already exists.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using Ini;
using System;
using System.IO;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("TAG", typeof(CliCmd_FILE_SECJRNL))]
    class CliCmd_FILE_SECJRNL_TAG : CliCmd_Base
    {
        public string file_path = "";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }

    [CliCmdDescAttribute("ADD", typeof(CliCmd_FILE_SECJRNL_TAG))]
    class CliCmd_FILE_SECJRNL_TAG_ADD : CliCmd_Base
    {
        public static string CMD = "FILE SECJRNL <file> TAG ADD <tag> <value> <new file>";
        NVDSFile nvds_file = null;
        bool is_locked_secjrnl_file;
        byte tag;
        byte[] val;
        string new_file_path;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar _ret = new SetParamRetVar
            {
                msg = "",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1
            };

            // The grandparent must be the CliCmd_FILE_SECJRNL that TAG follows; for any other type
            // the as-cast gives null.
            var tmp = parent.parent as CliCmd_FILE_SECJRNL;
            is_locked_secjrnl_file = tmp.is_locked_secjrnl_file;
            string file_path = tmp.file_path;

            if (false == File.Exists(file_path))
            {
                _ret.msg = file_path + " not exist!";
                _ret.ret = CommandStatus.FileNotFound;
                return _ret;
            }

            nvds_file = NVDSFile.LoadSecJrnl(file_path, is_locked_secjrnl_file); ;
            // For "FILE SECJRNL f TAG ADD 1A 0102 out" arg_start_index is 4, so the tag is
            // param[5], the value param[6], the new file param[7], and parsing resumes at 8.
            var secjrnl_tag = param[_ret.next_task_start_index++];
            try
            {
                // The tag is read as hex without a prefix: "1A" gives 26, and anything above FF
                // fails and is reported as InvalidParameter.
                tag = byte.Parse(secjrnl_tag, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                _ret.msg = "Invalid tag \"" + secjrnl_tag + "\"";
                _ret.ret = CommandStatus.InvalidParameter;
                return _ret;
            }
            var secjrnl_value = param[_ret.next_task_start_index++];
            val = DataConverter.HexStringToByteArray(secjrnl_value);
            new_file_path = param[_ret.next_task_start_index++];
            return _ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            // The new record is built with the NOT_LOCKED_ERASED state and the data is written to
            // the path given on the command line.
            nvds_file.OverwriteTag(new TLV((NvdsTags)tag, TLV.NOT_LOCKED_ERASED, val));
            nvds_file.ToTmpFile(new_file_path);
            return ret;
        }
    }

    [CliCmdDescAttribute("SET_CAP", typeof(CliCmd_FILE_SECJRNL_TAG))]
    class CliCmd_FILE_SECJRNL_TAG_SET_CAP : CliCmd_Base
    {
        public static string CMD = "FILE SECJRNL <file> TAG SET_CAP <value> <new file>";
        NVDSFile nvds_file = null;
        bool is_locked_secjrnl_file;
        ushort cap_value;
        string new_file_path;
        public override SetParamRetVar SetParameter(string[] param, int param_offset)
        {
            // Moves from the SET_CAP token to the value: for "FILE SECJRNL f TAG SET_CAP 12 out"
            // the value is param[5], the new file param[6], and parsing resumes at 7.
            param_offset++;
            SetParamRetVar _ret = new SetParamRetVar
            {
                msg = "",
                ret = CommandStatus.Success,
            };

            // The cap is parsed before the input file is checked.
            cap_value = param[param_offset].StrToUInt16();
            param_offset++;

            var tmp = parent.parent as CliCmd_FILE_SECJRNL;
            is_locked_secjrnl_file = tmp.is_locked_secjrnl_file;
            string file_path = tmp.file_path;
            if (false == File.Exists(file_path))
            {
                _ret.msg = file_path + " not exist!";
                _ret.ret = CommandStatus.FileNotFound;
                return _ret;
            }

            nvds_file = NVDSFile.LoadSecJrnl(file_path, is_locked_secjrnl_file); ;
            new_file_path = param[param_offset];
            param_offset++;
            _ret.next_task_start_index = param_offset;
            return _ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            // With no CUST_CFG record a new paris_cust_cfg with default fields is used; otherwise
            // the existing bytes are decoded so that only Cap changes.
            var cust_cfg = nvds_file.FindTag(NvdsTags.CUST_CFG, true);
            paris_cust_cfg cfg = null;
            if(cust_cfg == null)
            {
                cfg = new paris_cust_cfg();
            }
            else
            {
                Console.WriteLine("Copy old value to cust_cfg value temp array");
                cfg = DataConverter.FromBytes<paris_cust_cfg>(cust_cfg.Value);
            }
            cfg.Cap = cap_value;
            var tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, DataConverter.ToBytes(cfg));
            nvds_file.OverwriteTag(tlv, true);
            nvds_file.ToTmpFile(new_file_path);
            return ret;
        }
    }

    [CliCmdDescAttribute("LK_SECJRNL", typeof(CliCmd_FILE))]
    [CliCmdDescAttribute("SECJRNL", typeof(CliCmd_FILE))]
    class CliCmd_FILE_SECJRNL : CliCmd_Base
    {
        public string file_path = "";
        public bool is_locked_secjrnl_file = false;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Both tokens map to this class, so the locked flag comes from the token itself.
            is_locked_secjrnl_file = param[arg_start_index] == "LK_SECJRNL";
            file_path = param[arg_start_index + 1];

            return new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }
}
