/*
 * Parses and runs the APT device-ID DUT FLASH FW/FFW command, which writes firmware to the device
 * under test. SetParameter reads fixed positions of the whole argument array (param[1] device id,
 * param[4] keyword, param[5] file), picks the ATM or ELF form by file extension, and stores the
 * flags and addresses in fields. Run must come after SetParameter, because it only reads those
 * fields. The ATM form checks the chip's ROM version against the file before programming, while
 * the ELF form passes an explicit address and size. next_task_start_index ends one past the last
 * argument consumed.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    /// <summary>
    /// Declared under both FW and FFW with the same parent type; SetParameter tells the two apart
    /// by the keyword in param[4].
    /// </summary>
    [CliCmdDesc("FW", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDesc("FFW", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_FW : CliCmd_Base
    {
        public static string CMD_DUT_FLASH_ELF_USAGE = "APT <DevID> DUT FLASH FW <elf file> <fw addr> <fw max size> (<need_ota_erased>) (<need_chip_erase>)";
        public static string CMD_DUT_FLASH_ATM_USAGE = "APT <DevID> DUT FLASH FW <atm file> (<need_ota_erased>) (<need_chip_erase>)";
        public static string CMD_DUT_FAST_FLASH_ATM_USAGE = "APT <DevID> DUT FLASH FFW <atm file> (<need_ota_erased>) (<need_chip_erase>)";
            
        /// <summary>
        /// Combined help text shown when the file argument is missing; the ELF-only text is shown
        /// when the address or size is missing.
        /// </summary>
        public static string CMD = CMD_DUT_FLASH_ELF_USAGE +"\n" + CMD_DUT_FLASH_ATM_USAGE+ "\n" +CMD_DUT_FAST_FLASH_ATM_USAGE;
        public ushort devid = 0;
        private bool is_atm_file = false;
        private string filename;
        private uint fw_addr;
        private uint fw_max_size;
        /// <summary>
        /// Set from need_ota_erased; stays true unless that argument is given as 0.
        /// </summary>
        private bool erase_upgrade_data = true;
        /// <summary>
        /// Set from need_chip_erase; true only when that argument is exactly 1.
        /// </summary>
        private bool use_chip_erase = false;
        /// <summary>
        /// Set only for the FFW keyword with an ATM file, and passed through to the ATM programming
        /// call.
        /// </summary>
        private bool is_use_ram_code = false;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            //<dev> 
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Indexes are absolute rather than relative to arg_start_index, so reading the file
            // name at param[5] needs at least six entries.
            if (param.Length < 6)
            {
                ret.msg = CMD + "\nessential parameter <elf file> or <atm file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            //<filename> 
            filename = param[5];
            // Counts the file argument; the keyword itself was already counted by the initial
            // arg_start_index + 1.
            ret.next_task_start_index++;
            if (!System.IO.File.Exists(this.filename))
            {
                ret.msg = this.filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            // Reset before the optional arguments are read, so a second SetParameter on the same
            // instance doesn't keep flags from an earlier command line.
            this.is_atm_file = false;
            this.is_use_ram_code = false;
            this.erase_upgrade_data = true;
            this.use_chip_erase = false;

            // The extension test ignores case: "fw.atm" and "FW.ATM" both select the ATM form, and
            // any other extension selects the ELF form.
            if (this.filename.ToUpper().EndsWith(".ATM"))
                this.is_atm_file = true;

            if (is_atm_file)
            {
                if (param[4] == "FFW")
                    this.is_use_ram_code = true;

                if (param.Length >= 7)
                {
                    // Any nonzero value keeps the erase on: "0" disables it, and "2" leaves it
                    // enabled.
                    if (byte.Parse(param[6]) == 0)
                        this.erase_upgrade_data = false;
                    else this.erase_upgrade_data = true;
                    ret.next_task_start_index++;
                }
                if (param.Length >= 8)
                {
                    // Unlike the erase flag, only exactly 1 enables chip erase, so "2" leaves it
                    // off.
                    if (byte.Parse(param[7]) == 1)
                        this.use_chip_erase = true;
                    else this.use_chip_erase = false;
                    ret.next_task_start_index++;
                }

            }
            else
            {
                // The ELF form needs the address and size at param[6] and param[7], so its
                // optional flags shift two places right, to param[8] and param[9].
                if (param.Length < 7)
                {
                    ret.msg = CliCmd_APT_DUT_FLASH_FW.CMD_DUT_FLASH_ELF_USAGE + "\nessential parameter <fw addr> <fw max size> missing.";
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                //<fw_addr> 
                try
                {
                    // Any exception from the conversion becomes InvalidParameter, with the
                    // exception text prefixed by the argument name.
                    this.fw_addr = DataConverter.StrToUInt32(param[6]);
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
                    //<fw_max_size> 
                    this.fw_max_size = DataConverter.StrToUInt32(param[7]);
                }
                catch (Exception e)
                {
                    ret.msg = "<fw max size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;

                if (param.Length >= 9)
                {
                    if (byte.Parse(param[8]) == 0)
                        this.erase_upgrade_data = false;
                    else this.erase_upgrade_data = true;
                    ret.next_task_start_index++;
                }
                if (param.Length >= 10)
                {
                    if (byte.Parse(param[9]) == 1)
                        this.use_chip_erase = true;
                    else this.use_chip_erase = false;
                    ret.next_task_start_index++;
                }

            }

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            if (is_atm_file)
            {
                ROM_VERSION chip_rom_version;
                bool has_rom_version;
                // Reads the connected chip's ROM version first, so the file can be matched against
                // it before anything is written.
                if (!AtmMeasure.AtmChipRomVersion(this.devid, out chip_rom_version, out has_rom_version, true, false))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Read chip type failed.";
                    return ret;
                }

                AtmMeasure.AtmFile atm_file = AtmMeasure.GetAtmFileInfor(this.filename);
                // Refuses to program when the ATM file names a different chip type than the one
                // read from the device.
                if (atm_file.chip_type != chip_rom_version)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Chip type is different";
                    return ret;
                }

                bool ret1 = AtmMeasure.MpProgramAtm(this.devid, this.filename, "", AtmMeasure.UserBinFileFrom.ATM_FILE, this.erase_upgrade_data, this.use_chip_erase, "", true, is_use_ram_code, AtmMeasure.NO_SECURE_DEBUG_FILE);
                if (!ret1)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ATM failed.";
                }
                    

            }
            else
            {
                var x = AtmMeasure.Atm_MpProgramFlashToDUT_elf(this.devid, this.filename, this.fw_addr, this.fw_max_size, this.erase_upgrade_data, this.use_chip_erase);
                // The ELF programming call reports success with the value 1; any other return
                // counts as a failure.
                if (1 != x)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ELF failed.";
                }
            }


            return ret;
        }
    }
}
