/*
 * Provides flash commands for the DUT: a FLASH parent node, a protection check, a region dump to a
 * bin file, a chip erase, and a combined firmware plus NVDS programmer registered under four
 * keywords. Each command reads the device id from param[1] and stores the parsed values in fields.
 * Run later passes those fields to the matching AtmMeasure call, where a return of 1 (or true)
 * means success. The programmer chooses its path by file suffix. An .atm image is first checked
 * against the chip's ROM version. Any other file is treated as ELF and needs explicit firmware and
 * NVDS addresses and sizes.
 */
using Belrelin.MPTool;
using Belrelin.Common;

using System;
using System.IO;

namespace RennoDor.Source.CliTask
{
    #region Command "APT <DevID> DUT FLASH"
    /// <summary>
    /// Parent node for the flash commands: it consumes one token and reports success without
    /// touching the device.
    /// </summary>
    [CliCmdDesc("FLASH", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_FLASH : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }
        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
    #endregion

    #region Command "APT <DevID> DUT FLASH CHECK_PROTECTING"
    [CliCmdDesc("CHECK_PROTECTING", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_CHECK_PROTECTING : CliCmd_Base
    {
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT FLASH CHECK_PROTECTING";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            // Only the device id is checked; no further tokens are consumed.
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
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // Any return other than 1 is reported as "not protecting".
            if (AtmMeasure.Atm_CheckIsFlashProtecting(devid) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Flash is not protecting";
            }

            return ret;
        }
    }
    #endregion

    #region Command "APT <DevID> DUT FLASH DUMP BIN <bin file>"
    [CliCmdDesc("BIN", typeof(CliCmd_APT_DUT_FLASH_DUMP))]
    sealed class CliCmd_APT_DUT_FLASH_DUMP_BIN : CliCmd_Base
    {
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT FLASH DUMP BIN <bin file> (<addr>) (<size>)";
        string filename;
        uint addr = 0;
        uint size = 0;        

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // The bin file name sits at param[6] (APT, DevID, DUT, FLASH, DUMP, BIN, file), so at
            // least seven tokens are required.
            if (param.Length < arg_start_index || param.Length < 7)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // The name is used as given; no existence check is made here, unlike the programming
            // command.
            filename = param[6];
            ret.next_task_start_index++;
            if (param.Length >= 8)
            {
                try
                {
                    // The optional address is param[7]. Any exception from StrToUInt32 is turned
                    // into InvalidParameter, with the exception message attached.
                    addr = DataConverter.StrToUInt32(param[7]);
                    ret.next_task_start_index++;
                }
                catch (Exception e)
                {
                    ret.msg = "<mp_region_addr>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
            }
            else
            {
                // Resetting to 0 stops a value from an earlier parse on the same instance from
                // reaching Run.
                addr = 0;               
            }

            if (param.Length >= 9)
            {
                try
                {
                    // The optional size is param[8]; it is handled the same way as the address.
                    size = DataConverter.StrToUInt32(param[8]);
                    ret.next_task_start_index++;
                }
                catch (Exception e)
                {
                    ret.msg = "<mp_region_max_size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
            }
            else
            {
                size = 0;
            }
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };
            // filename, addr and size go to the dump routine exactly as parsed; any result other
            // than 1 becomes Fail.
            if (AtmMeasure.Atm_MpFlashDumpDUT(devid, filename, addr, size) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Pull mp region failed.";
            }
            return ret;
        }
    }    
    #endregion

    #region Command "APT <DevID> DUT FLASH CHIP_ERASE"
    [CliCmdDesc("CHIP_ERASE", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_CHIP_ERASE : CliCmd_Base
    {
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT FLASH CHIP_ERASE";      

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            // There is no early return here, but nothing follows, so an invalid id still returns
            // InvalidParameter and Run is not affected.
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;                
            }            
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };
            // Any result other than 1 becomes Fail.
            if (AtmMeasure.Atm_MpFlashChipEraseDUT(devid) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Chip erase failed.";
            }
            return ret;
        }
    }
    #endregion

    /// <summary>
    /// One class serves four keywords. param[4] holds the keyword that matched, and for .atm files
    /// FBOTH and FFW_NVDS turn on the RAM code path.
    /// </summary>
    [CliCmdDesc("BOTH", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDesc("FBOTH", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDesc("FW_NVDS", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDesc("FFW_NVDS", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_FW_BOTH : CliCmd_Base
    {
        public ushort devid = 0;
        static string CMD_DUT_FLASH_BOTH_ELF_USAGE = "APT <DevID> DUT FLASH BOTH <elf file> <nvds file> <fw addr> <fw max size> <nvds addr> <nvds max size> (<need_ota_erased>) (<need_chip_erase>)";
        static string CMD_DUT_FLASH_BOTH_ATM_USAGE = "APT <DevID> DUT FLASH BOTH <atm file> <nvds file> (<need_ota_erased>) (<need_chip_erase>)";
        static string CMD_DUT_FLASH_FAST_BOTH_ATM_USAGE = "APT <DevID> DUT FLASH FBOTH <atm file> <nvds file> (<need_ota_erased>) (<need_chip_erase>)";

        /// <summary>
        /// All three usage lines are joined so that parameter errors show every form.
        /// </summary>
        public static string CMD = CMD_DUT_FLASH_BOTH_ELF_USAGE + "\n" + CMD_DUT_FLASH_BOTH_ATM_USAGE + "\n" + CMD_DUT_FLASH_FAST_BOTH_ATM_USAGE;

        bool is_atm_file = false;

        string filename;
        UInt32 fw_addr;
        UInt32 fw_max_size;
        string nvds_filename;
        UInt32 nvds_addr;
        UInt32 nvds_max_size;
        /// <summary>
        /// Default flags: upgrade-data erase on, chip erase off, RAM code off. SetParameter resets
        /// them before reading any optional arguments.
        /// </summary>
        bool erase_upgrade_data = true;
        bool use_chip_erase = false;
        bool is_use_ram_code = false;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // The firmware file at param[5] and the NVDS file at param[6] are both required, so at
            // least seven tokens must be present.
            if (param.Length < 7)
            {
                ret.msg = CMD + "\nessential parameter <elf file> or <atm file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            filename = param[5];

            // A missing firmware file is reported as FileNotFound before any other argument is
            // read.
            if (!File.Exists(filename))
            {
                ret.msg = filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            ret.next_task_start_index++;

            // Resetting the flags keeps values from an earlier parse on the same instance from
            // leaking into this one.
            is_atm_file = false;
            erase_upgrade_data = true;
            use_chip_erase = false;
            is_use_ram_code = false;

            // The suffix check ignores case. "fw.Atm" takes the .atm path; any other name, such as
            // "fw.elf", takes the ELF path.
            if (filename.ToUpper().EndsWith(".ATM"))
            {
                is_atm_file = true;
            }

            nvds_filename = param[6];
            if (!File.Exists(nvds_filename))
            {
                ret.msg = nvds_filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            ret.next_task_start_index++;

            // The .atm path takes its two optional flags from param[7] and param[8] and ignores
            // addresses.
            if (is_atm_file)
            {
                if ((param[4] == "FFW_NVDS") || (param[4] == "FBOTH"))
                {
                    is_use_ram_code = true;
                }

                if (param.Length >= 8)
                {
                    // Any non-zero value keeps the upgrade-data erase on. Text that is not a
                    // number from 0 to 255 makes byte.Parse throw instead of returning
                    // InvalidParameter.
                    if (byte.Parse(param[7]) == 0)
                    {
                        erase_upgrade_data = false;
                    }
                    else
                    {
                        erase_upgrade_data = true;
                    }
                    ret.next_task_start_index++;
                }

                if (param.Length >= 9)
                {
                    // Only exactly 1 turns chip erase on; 0, 2 or any other byte leaves it off.
                    if (byte.Parse(param[8]) == 1)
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
                // The ELF path needs the firmware address, firmware size, NVDS address and NVDS
                // size at param[7] to param[10], so at least 11 tokens.
                if (param.Length < 11)
                {
                    ret.msg = CMD_DUT_FLASH_BOTH_ELF_USAGE + "\nessential parameter <fw addr> <fw max size> <nvds addr> <nvds max size> missing.";
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }

                try
                {
                    // Each of the four values is parsed separately, so a bad value reports its own
                    // label with the parser's exception message.
                    fw_addr = DataConverter.StrToUInt32(param[7]);
                }
                catch (Exception e)
                {
                    ret.msg = "<fw addr>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;

                try
                {
                    fw_max_size = DataConverter.StrToUInt32(param[8]);
                }
                catch (Exception e)
                {
                    ret.msg = "<fw max size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;

                try
                {
                    nvds_addr = DataConverter.StrToUInt32(param[9]);
                }
                catch (Exception e)
                {
                    ret.msg = "<nvds addr>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;

                try
                {
                    nvds_max_size = DataConverter.StrToUInt32(param[10]);
                }
                catch (Exception e)
                {
                    ret.msg = "<nvds max size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                // The optional erase flags move to param[11] and param[12] here and follow the
                // same rules as param[7] and param[8] on the .atm path.
                if (param.Length >= 12)
                {
                    if (byte.Parse(param[11]) == 0)
                    {
                        erase_upgrade_data = false;
                    }
                    else
                    {
                        erase_upgrade_data = true;
                    }
                    ret.next_task_start_index++;
                }

                if (param.Length >= 13)
                {
                    if (byte.Parse(param[12]) == 1)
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

            if (is_atm_file)
            {
                Belrelin.Common.ROM_VERSION chip_type;
                bool is_ble_only;

                // The chip's ROM version is read from the device first; if that read fails,
                // nothing is programmed.
                if (!AtmMeasure.AtmChipRomVersion(devid, out chip_type, out is_ble_only))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Read chip type failed.";
                    return ret;
                }

                var fileInfor = AtmMeasure.GetAtmFileInfor(filename);
                // The chip type recorded in the .atm file must equal the device's type; a mismatch
                // stops the command before any write.
                if (fileInfor.chip_type != chip_type)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Chip type is different";
                    return ret;
                }

                // The firmware file, the NVDS file, both erase flags and the RAM code flag from
                // SetParameter are passed in; a false result becomes Fail.
                if (!AtmMeasure.MpProgramAtm(devid, filename, "",
                    AtmMeasure.UserBinFileFrom.Depend_On_Suffix_Or_Name_File, erase_upgrade_data, use_chip_erase, nvds_filename, true, is_use_ram_code, AtmMeasure.NO_SECURE_DEBUG_FILE))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ATM & NVDS failed.";
                }
            }
            else
            {
                // The ELF path passes the addresses and maximum sizes parsed earlier; any result
                // other than 1 becomes Fail.
                if (AtmMeasure.Atm_MpProgramFlashNvdsToDUT_elf(devid, filename, fw_addr, fw_max_size, nvds_filename, nvds_addr, nvds_max_size, erase_upgrade_data, use_chip_erase) != 1)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ELF & NVDS failed.";                   
                }
            }
            return ret;
        }
    }
}
