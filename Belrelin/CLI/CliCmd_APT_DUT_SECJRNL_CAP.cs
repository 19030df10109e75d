/*
 * Dumps a device's secure journal and prints its crystal CAP settings. SetParameter reads only the
 * device id, from param[1]. Run has the library dump the journal into a temporary .nvds file; the
 * same call returns the journal's start offset as text and a chip-info string. The file is parsed
 * at that offset, and the chip info selects the ROM version, which decides the tags and struct
 * layouts the CAP values are read from. Missing tags print a note but keep Success; only a failed
 * dump or an unrecognised chip returns Fail.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using System;
using System.Linq;
using System.Text;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command Syntax = "Atm CLI" Name = "APT &lt;DevID&gt; DUT SECJRNL CAP" Type = "query" Description = "Dump Secure Journal CAP from device"/>

    [CliCmdDesc("CAP", typeof(CliCmd_APT_DUT_SECJRNL))]
    public class CliCmd_APT_DUT_SECJRNL_CAP : CliCmd_Base
    {
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT SECJRNL CAP";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            if (!ushort.TryParse(param[1], out devid))
            {
                result.msg = "param 1 is not device id";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }


            // Only the command keyword is consumed; no further tokens are read.
            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            UniqueTempFilePath tmpfile = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            // Receives the journal's start offset as text, which is parsed further down.
            StringBuilder sb = new StringBuilder(20);
            StringBuilder chip_info_str = new StringBuilder(100);

            // chip_info_str.Capacity (100) is passed as the buffer size, so the call knows how
            // much of the buffer it may fill.
            if (!CLib.Resolve().MpDumpSecJrnlWithChipInfo(devid, tmpfile.Path, sb, chip_info_str, chip_info_str.Capacity))
            {
                result.ret = CommandStatus.Fail;
                result.msg = "Dump secure journal NVDS failed.";
                return result;
            }

            // The offset text becomes an int that tells load_serjrnl_file where the journal begins
            // inside the dumped file.
            int off = DataConverter.StrToInt32(sb.ToString());
            NVDSFile sec_jrnl = NVDSFile.load_serjrnl_file(tmpfile.Path, off);
            ROM_VERSION rom_type = AtmMeasure.convert_to_chip_type(chip_info_str.ToString());
            // Paris_B0 keeps both CAP values in CUST_CFG, so when that one tag is missing neither
            // value can be shown.
            if (rom_type == ROM_VERSION.Paris_B0)
            {
                TLV cust_cfg_tag_value = sec_jrnl.FindTag(NvdsTags.CUST_CFG);
                if (cust_cfg_tag_value == null)
                {
                    // Returns Success, not Fail: an absent CUST_CFG is reported but not treated as
                    // an error.
                    Console.WriteLine("No 16MHz or 32kHz CAP value, NVDS has" + string.Format(" no tag 0x{0:X2} (CUST_CFG)", (byte)NvdsTags.CUST_CFG));
                    return result;
                }

                paris_cust_cfg cust_cfg = DataConverter.FromBytes<paris_cust_cfg>(cust_cfg_tag_value.Value);
                // Each value prints in hex and then decimal, so a Cap of 0x1A shows as "0x1A(26)".
                Console.WriteLine("\nSecure journal(CAP): " + string.Format("0x{0:X2}({1})", cust_cfg.Cap, cust_cfg.Cap));
                Console.WriteLine("Secure journal(32K CAP): " + string.Format("0x{0:X2}({1})", cust_cfg.Cap32K, cust_cfg.Cap32K));
            }
            else if (rom_type == ROM_VERSION.Perth)
            {
                // Perth splits the values: the main CAP comes from XTAL_CAL and the 32K CAP from
                // CUST_CFG. Each tag is checked and reported on its own.
                TLV xtal_cal_tag_value = sec_jrnl.FindTag(NvdsTags.XTAL_CAL);
                if (xtal_cal_tag_value != null)
                {
                    atm34_xtal_cal xtal_cal = DataConverter.FromBytes<atm34_xtal_cal>(xtal_cal_tag_value.Value);
                    Console.WriteLine("\nSecure journal(CAP): " + string.Format("0x{0:X2}({1})", xtal_cal.Cap, xtal_cal.Cap));
                }
                else
                {
                    Console.WriteLine("\nWarning: NVDS has no tag " + string.Format("0x{0:X2} (XTAL_CAL)", (byte)NvdsTags.XTAL_CAL));
                }

                // Get 32k CAP
                TLV cust_cfg_tag_value = sec_jrnl.FindTag(NvdsTags.CUST_CFG);
                if (cust_cfg_tag_value != null)
                {
                    // Perth reads the same CUST_CFG tag through its own perth_cust_cfg layout, not
                    // paris_cust_cfg.
                    perth_cust_cfg cust_cfg = DataConverter.FromBytes<perth_cust_cfg>(cust_cfg_tag_value.Value);
                    Console.WriteLine("Secure journal(32K CAP): " + string.Format("0x{0:X2}({1})", cust_cfg.Cap32K, cust_cfg.Cap32K));
                }
                else
                {
                    Console.WriteLine("No 32kHz CAP value, NVDS has no tag " + string.Format("0x{0:X2} (CUST_CFG)", (byte)NvdsTags.CUST_CFG));
                }
            }
            else
            {
                // Any ROM version other than Paris_B0 and Perth ends with Fail.
                result.ret = CommandStatus.Fail;
                result.msg = "Unsupported chip type";
                return result;
            }

            return result;
        }
    }
}
