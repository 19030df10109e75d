/*
 * Updates the CUST_CFG tag of a secure journal file with LNA/TIA calibration data and optional 32K
 * CAP, cust, pbr_offset and rtt_offset values, then saves the journal to a new file. SetParameter
 * takes the source path and lock flag from the FILE SECJRNL command two levels up. It then reads
 * the calibration file path, any optional values and the output path. Run loads the journal,
 * starts from the existing CUST_CFG or a new one, applies the values and puts the tag back. The
 * calibration file's size is checked in Run, so a wrong size stops before anything is written.
 */
using Belrelin.DI;
using Belrelin.Lib;
using System;
using System.Linq;
using Belrelin.Common;
using System.IO;

namespace Belrelin.CLI
{
    //<Command name="SECJRNL &lt;file&gt; TAG SET_CUST_CFG_ATM34 &lt;lna_tia_result_file&gt; (&lt;32k_cap&gt;) (&lt;cust&gt;) (&lt;pbr_offset&gt;) (&lt;rtt_offset&gt;) &lt;new_file&gt;" description="Set existing secure journal file cust_cfg.Cap32K.">
    //</Command>

    [CliCmdDesc("SET_CUST_CFG_ATM34", typeof(CliCmd_FILE_SECJRNL_TAG))]
    public class CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG : CliCmd_Base
    {
        public static string CMD_SET = "FILE SECJRNL <file> TAG SET_CUST_CFG_ATM34 <lna_tia_result_file> (<32k_cap>) (<cust>) (<pbr_offset>) (<rtt_offset>) <new file>";

        bool is_locked_secjrnl_file;
        string old_sec_jrnl_file_path = "", lna_tia_result_file;
        uint min_arg_count = 7;
        bool is_has_cap32k = false, is_has_cust = false, is_has_pbr_offset = false, is_has_rtt_offset = false;
        UInt16 cap32k_value = 0;
        byte cust = 0;
        UInt16 pbr_offset = 0, rtt_offset = 0;
        string new_sec_jrnl_file_path = null;

        public override SetParamRetVar SetParameter(string[] param, int param_offset)
        {
            var r = new SetParamRetVar() { msg = "", ret = CommandStatus.Success };
            var secjrnl_parent = parent.parent as CliCmd_FILE_SECJRNL;

            is_locked_secjrnl_file = secjrnl_parent.is_locked_secjrnl_file;
            // Options are positional and detected from the total token count. 8 tokens means a 32K
            // CAP is given, 9 adds cust, 10 adds pbr_offset and 11 adds rtt_offset. An option
            // cannot be given without all the ones before it.
            is_has_cap32k = param.Length >= min_arg_count + 1;
            is_has_cust = param.Length >= min_arg_count + 2;
            is_has_pbr_offset = param.Length >= min_arg_count + 3;
            is_has_rtt_offset = param.Length >= min_arg_count + 4;

            old_sec_jrnl_file_path = secjrnl_parent.file_path;
            if (!File.Exists(old_sec_jrnl_file_path))
            {
                r.msg = old_sec_jrnl_file_path + " not exist!";
                r.ret = CommandStatus.FileNotFound;
                return r;
            }

            ++param_offset;
            lna_tia_result_file = param[param_offset];
            if (!File.Exists(lna_tia_result_file))
            {
                r.msg = lna_tia_result_file + " not exist!";
                r.ret = CommandStatus.FileNotFound;
                return r;
            }

            ++param_offset;
            if (is_has_cap32k)
            {
                // "-1" fills a position but leaves that value unset. For example, "lna.bin -1 5
                // out.bin" sets only cust.
                if (param[param_offset] != "-1")
                {
                    cap32k_value = DataConverter.StrToUInt16(param[param_offset]);
                }
                else
                {
                    is_has_cap32k = false;
                }
                ++param_offset;
            }
            if (is_has_cust)
            {
                if (param[param_offset] != "-1")
                {
                    cust = DataConverter.StrToByte(param[param_offset]);
                }
                else
                {
                    is_has_cust = false;
                }
                ++param_offset;
            }
            if (is_has_pbr_offset)
            {
                if (param[param_offset] != "-1")
                {
                    pbr_offset = DataConverter.StrToUInt16(param[param_offset]);
                }
                else
                {
                    is_has_pbr_offset = false;
                }
                ++param_offset;
            }
            if (is_has_rtt_offset)
            {
                if (param[param_offset] != "-1")
                {
                    rtt_offset = DataConverter.StrToUInt16(param[param_offset]);
                }
                else
                {
                    is_has_rtt_offset = false;
                }
                ++param_offset;
            }

            // The output path is always the token after the last optional value.
            new_sec_jrnl_file_path = param[param_offset];

            ++param_offset;
            // The next command starts right after the output path.
            r.next_task_start_index = param_offset;
            return r;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // The lock flag taken from the parent decides how the source journal is read.
            var o_flash_rram = NVDSFile.LoadSecJrnl(old_sec_jrnl_file_path, is_locked_secjrnl_file);

            // Get the existing CUST_CFG
            var cust_cfg_tag = o_flash_rram.FindTag(NvdsTags.CUST_CFG);
            // Create a new one if not found
            var cust_cfg = null != cust_cfg_tag ? PerthCustCfgHelper.load_cust_cfg_from_bytes(cust_cfg_tag.Value) : PerthCustCfgHelper.create_new_cust_cfg();

            // Update the calibration data
            if (cust_cfg_tag != null)
            {
                // The cast keeps only the low byte, so a stored 0x012A prints as 0x2A.
                Console.WriteLine("Original 32K CAP value in Secure" + string.Format(" Journal is 0x{0:X2}", (byte)cust_cfg.cust_cfg.Cap32K));
            }

            // The version is set to 1 on every run, for an existing CUST_CFG and a new one alike.
            cust_cfg.cust_cfg.version = 1;

            byte[] lna_tia_bytes = File.ReadAllBytes(lna_tia_result_file);
            // A calibration file of any size other than 48 bytes returns InvalidParameter before
            // the journal is changed or saved.
            if (lna_tia_bytes.Length != 48)
            {
                result.msg = "LNA TIA result file must be 48 bytes, " + string.Format("got {0}", lna_tia_bytes.Length);
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            cust_cfg.cust_cfg.SetLnaTiaData(lna_tia_bytes);
            Console.WriteLine("Set LNA TIA calibration data from " + lna_tia_result_file);

            if (is_has_cust == true)
            {
                cust_cfg.cust_cfg.cust = cust;
                // cust is a byte but prints with four hex digits, so 5 shows as 0x0005.
                Console.WriteLine(string.Format("Set CUST to 0x{0:X4}", cust));
            }

            // The presence flags are copied to the helper whether true or false, so an option left
            // out is also marked absent there.
            cust_cfg.is_has_pbr_offset = is_has_pbr_offset;
            if (is_has_pbr_offset == true)
            {
                cust_cfg.cust_cfg.pbr_offset = pbr_offset;
                Console.WriteLine(string.Format("Set pbr_offset to 0x{0:X4}", pbr_offset));
            }

            cust_cfg.is_has_rtt_offset = is_has_rtt_offset;
            if (is_has_rtt_offset == true)
            {
                cust_cfg.cust_cfg.rtt_offset = rtt_offset;
                Console.WriteLine(string.Format("Set rtt_offset to 0x{0:X4}", rtt_offset));
            }

            // Giving a 32K CAP also sets the PMU_TOP_PMU2 presence flag; leaving it out clears
            // that flag.
            cust_cfg.is_has_pmu_top_pmu2 = is_has_cap32k;
            if (is_has_cap32k == true)
            {
                // Also update PMU_TOP_PMU2 since that MUST be set to enable 32K XTAL, must set CAP32K and PMU_TOP_PMU2 together.
                // Set 32kHz XTAL CAP
                cust_cfg.cust_cfg.Cap32K = cap32k_value;
                // PMU_TOP_PMU2 is read after Cap32K is assigned, so the message shows its value as
                // it stands once Cap32K is set.
                Console.WriteLine(string.Format("Set 32k CAP to 0x{0:X4}," + "then PMU_TOP_PMU2 = 0x{1:X8}", cap32k_value, cust_cfg.cust_cfg.PMU_TOP_PMU2));
            }

            // Get the bytes
            var cust_cfg_bytes = cust_cfg.cust_cfg_bytes;
            // Create a new tag from it, and insert it into "secure journal" - TLV collection.
            var cust_cfg_tlv = new TLV(NvdsTags.CUST_CFG, TLV.NOT_LOCKED_ERASED, cust_cfg_bytes);
            // Replace the existing or add a new one
            o_flash_rram.OverwriteTag(cust_cfg_tlv, true);

            // Save to a file
            o_flash_rram.ToTmpFile(new_sec_jrnl_file_path);

            return result;
        }
    }
}
