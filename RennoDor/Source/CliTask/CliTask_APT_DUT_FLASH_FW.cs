/*
 * CLI task that programs firmware into device devid from either an .atm file or another file given
 * with an explicit address and maximum size. SetParameter chooses the form from the file extension
 * and fills the fields accordingly. Run calls the matching AtmMeasure function and succeeds only
 * when it returns 1.
 */
using Belrelin.MPTool;
using System;
using System.IO;
using System.IO.Ports;

namespace RennoDor.Source.CliTask
{
    class CliTask_APT_DUT_FLASH_FW : CliTask_APT
    {
        public static String CMD_DUT_FLASH_ELF_USAGE = "APT <DevID> DUT FLASH FW <elf file> <fw addr> <fw max size> <(if_ota_erased) (need_chip_erase)>";
        public static String CMD_DUT_FLASH_ATM_USAGE = "APT <DevID> DUT FLASH FW <atm file> <(if_ota_erased) (need_chip_erase)>";
        public static String CMD = CMD_DUT_FLASH_ELF_USAGE + "\n" + CMD_DUT_FLASH_ATM_USAGE;
        private String filename;
        private Boolean is_atm_file = false;
        private UInt32 fw_addr;
        private UInt32 fw_max_size;
        /// <summary>
        /// These defaults apply when the optional flags are omitted: upgrade data is erased and no
        /// chip erase is done.
        /// </summary>
        private Boolean erase_upgrade_data = true;
        private Boolean use_chip_erase = false;


        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            if (param.Length < 6)
            {
                ret.msg = CMD + "\nessential parameter <elf file> or <atm file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            filename = param[5];
            // A missing input file ends parsing at once with FileNotFound.
            if (!File.Exists(filename))
            {
                ret.msg = filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            // The check ignores case, so fw.Atm counts as an .atm file; any other extension takes
            // the address-and-size form.
            if (filename.ToUpper().EndsWith(".ATM"))
            {
                is_atm_file = true;
            }

            if (is_atm_file)
            {
                // For .atm files the flags are tokens 6 and 7. Byte.Parse throws on non-numeric or
                // out-of-range text, and the exception is not caught here, so it reaches the
                // caller.
                if (param.Length >= 7)
                {
                    // Any nonzero value turns erasing on, while the chip-erase flag below is on
                    // only for exactly 1; "2" sets erase_upgrade_data but leaves use_chip_erase
                    // false.
                    if (Byte.Parse(param[6]) == 0)
                    {
                        erase_upgrade_data = false;
                    } else
                    {
                        erase_upgrade_data = true;
                    }
                }
                if (param.Length >= 8)
                {
                    if (Byte.Parse(param[7]) == 1)
                    {
                        use_chip_erase = true;
                    } else
                    {
                        use_chip_erase = false;
                    }
                }
            } else
            {
                // The other form needs tokens 6 and 7 for the address and size, which moves the
                // flags to tokens 8 and 9.
                if (param.Length < 8)
                {
                     ret.msg = CMD_DUT_FLASH_ELF_USAGE + "\nessential parameter <fw addr> <fw max size> missing.";
                     ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                try
                {
                    fw_addr = DataConverter.StrToUInt32(param[6]);
                }
                catch (Exception e)
                {
                    ret.msg = "<fw_addr>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                try
                {
                    fw_max_size = DataConverter.StrToUInt32(param[7]);
                }
                catch (Exception e)
                {
                    ret.msg = "<fw_max_size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                if (param.Length >= 9)
                {
                    if (Byte.Parse(param[8]) == 0)
                    {
                        erase_upgrade_data = false;
                    }
                    else
                    {
                        erase_upgrade_data = true;
                    }
                }
                if (param.Length >= 10)
                {
                    if (Byte.Parse(param[9]) == 1)
                    {
                        use_chip_erase = true;
                    }
                    else
                    {
                        use_chip_erase = false;
                    }
                }
            }


            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            // The .atm call takes no address or size; the other call passes the values parsed from
            // tokens 6 and 7.
            if (is_atm_file)
            {
                ret.ret = AtmMeasure.Atm_MpProgramFlashToDUT_atm(devid, filename, erase_upgrade_data, use_chip_erase) == 1;
            } else
            {
                ret.ret = AtmMeasure.Atm_MpProgramFlashToDUT_elf(devid, filename, fw_addr, fw_max_size, erase_upgrade_data, use_chip_erase) == 1;
            }

            if (!ret.ret)
            {
                ret.msg = "Write flash failed.";
            }

            return ret;
        }
    }
}
