/*
 * Parses and runs the APT DUT flash command, which writes firmware from an .atm package or an .elf
 * image to the device named by DevID. SetParameter reads the positional arguments into the
 * instance fields and reports through next_task_start_index how many it consumed. Run acts only on
 * those fields, so a successful SetParameter must come first. For an .atm file Run checks the chip
 * type before programming; any other file is flashed at the given address and size limit.
 */
using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.IO;

//==== APT DevID DUT FLASH FW <.elf> fw_addr fw_max_size  [erase_otauf] [force_erase] ====
//==== APT DevID DUT FLASH FW <ATM> [erase_otauf] [force_erase] ====

namespace Belrelin.CLI
{
    /// <summary>
    /// Registered twice under the parent flash command, so "FW" and "FFW" reach the same class;
    /// SetParameter tells them apart by comparing param[4].
    /// </summary>
    [CliCmdDescAttribute("FW", typeof(CliCmd_APT_DUT_FLASH), CliCmdStatus.Active)]
    [CliCmdDescAttribute("FFW", typeof(CliCmd_APT_DUT_FLASH), CliCmdStatus.Active)]
    class CliCmd_APT_DUT_FLASH_FW : CliCmd_Base
    {
        public ushort devid = 0;
        private bool is_atm_file = false;
        private string filename;
        private uint fw_addr;
        private uint fw_max_size;
        /// <summary>
        /// Defaults to true, so upgrade data is erased unless a 0 is passed for
        /// &lt;need_ota_erased&gt;.
        /// </summary>
        private bool erase_upgrade_data = true;
        private bool use_chip_erase = false;
        /// <summary>
        /// Set only for an .atm file given with the FFW word; the ELF path in Run never reads it.
        /// </summary>
        private bool is_use_ram_code = false;
        public static string CMD_DUT_FLASH_ELF_USAGE = "APT <DevID> DUT FLASH FW <elf file> <fw addr> <fw max size> (<need_ota_erased>) (<need_chip_erase>)";
        public static string CMD_DUT_FLASH_ATM_USAGE = "APT <DevID> DUT FLASH FW <atm file> (<need_ota_erased>) (<need_chip_erase>)";
        public static string CMD_DUT_FAST_FLASH_ATM_USAGE = "APT <DevID> DUT FLASH FFW <atm file> (<need_ota_erased>) (<need_chip_erase>)";
        public static string CMD = CMD_DUT_FLASH_ELF_USAGE + "\n" + CMD_DUT_FLASH_ATM_USAGE + "\n" + CMD_DUT_FAST_FLASH_ATM_USAGE;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            // param[1] holds the DevID; param[2] and param[3] are not read here, and param[4] is
            // only compared with "FFW" later.
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            if (param.Length < 6)
            {
                ret.msg = CMD + "\nessential parameter <elf file> or <atm file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // param[5] is the file, and it is counted as consumed, so after a bare file name
            // next_task_start_index is arg_start_index + 2.
            filename = param[5];
            ret.next_task_start_index++;
            if (!File.Exists(filename))
            {
                ret.msg = filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            // The extension test ignores case, so a.Atm counts; every other extension, not only
            // .elf, takes the ELF branch and needs the address and size.
            if (filename.ToUpper().EndsWith(".ATM"))
            {
                is_atm_file = true;
            }
            if (is_atm_file)
            {
                if (param[4] == "FFW")
                {
                    is_use_ram_code = true;
                }
                if (param.Length >= 7)
                {
                    // Any nonzero byte keeps erasing and only 0 turns it off. byte.Parse throws on
                    // text that isn't a number from 0 to 255, and this method doesn't catch it.
                    if (byte.Parse(param[6]) == 0)
                    {
                        erase_upgrade_data = false;
                    }
                    else
                    {
                        erase_upgrade_data = true;
                    }
                    ret.next_task_start_index++;
                }
                if (param.Length >= 8)
                {
                    // Chip erase works the other way round: only exactly 1 turns it on. Example:
                    // "APT 3 DUT FLASH FW a.atm 0 1" gives erase_upgrade_data false,
                    // use_chip_erase true and next_task_start_index arg_start_index + 4.
                    if (byte.Parse(param[7]) == 1)
                    {
                        use_chip_erase = true;
                    }
                    else
                    {
                        use_chip_erase = false;
                    }
                    ret.next_task_start_index++;
                }
            }
            else
            {
                // An ELF call needs at least eight arguments, with <fw addr> at 6 and <fw max
                // size> at 7, so its optional flags sit at 8 and 9 instead of 6 and 7.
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
                catch (Exception ex)
                {
                    ret.msg = "<fw addr>: " + ex.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                try
                {
                    fw_max_size = DataConverter.StrToUInt32(param[7]);
                }
                catch (Exception ex)
                {
                    ret.msg = "<fw max size>: " + ex.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                if (param.Length >= 9)
                {
                    if (byte.Parse(param[8]) == 0)
                    {
                        erase_upgrade_data = false;
                    }
                    else
                    {
                        erase_upgrade_data = true;
                    }
                    ret.next_task_start_index++;
                }
                if (param.Length >= 10)
                {
                    if (byte.Parse(param[9]) == 1)
                    {
                        use_chip_erase = true;
                    }
                    else
                    {
                        use_chip_erase = false;
                    }
                    ret.next_task_start_index++;
                }
            }

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };
            // The ATM path reads the chip's ROM version from the device and the chip type stored
            // in the file, and it programs only if they match. A package for another chip is
            // therefore rejected before anything is written.
            if (is_atm_file)
            {
                //comming new tool must support new chip ROM version
                if (!AtmMeasure.AtmChipRomVersion(devid, out ROM_VERSION chip_type, out _, true, false))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Read chip type failed.";
                    return ret;
                }
                //read ATM file's chip type
                AtmFile atm_file = DI.DIMgr.get<CLib>().GetAtmFileInfor(filename);

                //judge whether in file's chip type
                if (atm_file.chip_type != chip_type)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Chip type is different";
                    return ret;
                }
                // The empty strings and trailing booleans are constants; only devid, the file, the
                // two erase flags and is_use_ram_code come from SetParameter.
                if (!DI.DIMgr.get<CLib>().MpProgramAtm(devid, filename, "",
                    UserBinFileFrom.Atm,
                    erase_upgrade_data, use_chip_erase, "",
                    true, is_use_ram_code, GlobalValue.NO_SECURE_DEBUG_FILE, true, false))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ATM failed.";
                }

            }
            else
            {
                // The ELF path does no chip check; fw_addr and fw_max_size go straight to the
                // library along with the erase flags.
                if (!DI.DIMgr.get<CLib>().Atm_MpProgramFlashToDUT_elf(devid, filename, fw_addr,
                    fw_max_size, erase_upgrade_data, use_chip_erase))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ELF failed.";
                }

            }
            return ret;
        }
    }
}
