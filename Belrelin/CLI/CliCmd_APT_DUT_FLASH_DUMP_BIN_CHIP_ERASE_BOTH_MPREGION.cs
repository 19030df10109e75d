/*
 * Implements the APT DUT FLASH subcommands: a flash dump into a bin file, a whole-chip erase,
 * firmware plus NVDS programming from an ATM or ELF image, and MP-region pull and program. Each
 * class is bound to its keyword(s) through CliCmdDescAttribute, and all follow the same two-step
 * contract. SetParameter reads the tokenised command by fixed position, with the device id at
 * index 1 and arguments after the subcommand keyword. It stores the values in fields and reports
 * through next_task_start_index how many tokens it consumed. Run then makes one device or library
 * call from those fields and maps its result to Success or Fail with a message.
 */
using System;
using System.Linq;
using System.CodeDom;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    //// APT <DevID> DUT FLASH DUMP BIN <bin file> (<mp_region_addr>) (<mp_region_size>)
    [CliCmdDescAttribute("BIN", typeof(CliCmd_APT_DUT_FLASH_DUMP))]
    sealed class CliCmd_APT_DUT_FLASH_DUMP_BIN : CliCmd_Base
    {
        /// <summary>
        /// Usage text, also put into the message returned when fewer than seven tokens are given;
        /// the parenthesised address and size are optional.
        /// </summary>
        public static string CMD = "APT <DevID> DUT FLASH DUMP BIN <bin file> (<addr>) (<size>)";
        /// <summary>
        /// Device id parsed from token 1; it starts at 0, which is what Run would pass if
        /// SetParameter had not succeeded first.
        /// </summary>
        public ushort devid = 0;
        private string filename;
        /// <summary>
        /// Address and size stay 0 when their optional tokens are absent and are passed to the dump
        /// call as they are.
        /// </summary>
        private uint addr = 0;
        private uint size = 0;
        /// <summary>
        /// Tokens are read by absolute position: 1 is the device id, 6 the bin file, 7 and 8 the
        /// optional address and size. next_task_start_index starts one past arg_start_index and
        /// grows by one per consumed argument, so with arg_start_index 5 and tokens up to index 7
        /// it ends at 5+1+1+1 = 8. Any failure returns at once with InvalidParameter and leaves the
        /// later fields as they were.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            // The device id is checked before the length, so a non-numeric id is reported even
            // when arguments are also missing.
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else if (param.Length < 7)
            {
                ret.msg = CliCmd_APT_DUT_FLASH_DUMP_BIN.CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // The path is stored as given; unlike the programming commands, no existing file is
            // required.
            filename = param[6];
            ret.next_task_start_index++;
            // Absent optional arguments are reset to 0 in the else branches, so an address or size
            // from an earlier call on the same instance does not carry into this one; the size
            // token at 8 is only read when the address token is present too.
            if (param.Length > 7)
            {
                try
                {
                    // StrToUInt32 signals bad text by throwing; the exception message is returned
                    // with the argument label in front of it.
                    this.addr = Common.DataConverter.StrToUInt32(param[7]);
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
                this.addr = 0;

            if (param.Length > 8)
            {
                try
                {
                    this.size = Common.DataConverter.StrToUInt32(param[8]);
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
                this.size = 0;

            return ret;
        }

        /// <summary>
        /// Success depends on the dump call returning exactly 1; any other value, including other
        /// non-zero codes, becomes Fail.
        /// </summary>
        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            if (AtmMeasure.Atm_MpFlashDumpDUT(this.devid, this.filename, this.addr, this.size) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Pull mp region failed.";
                return ret;
            }
            return ret;
        }
    }
}

namespace Belrelin.CLI
{
    //// APT <DevID> DUT FLASH CHIP_ERASE
    [CliCmdDescAttribute("CHIP_ERASE", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_CHIP_ERASE : CliCmd_Base
    {
        /// <summary>
        /// CHIP_ERASE takes no arguments after the keyword, so next_task_start_index only moves one
        /// past arg_start_index.
        /// </summary>
        public static string CMD = "APT <DevID> DUT FLASH CHIP_ERASE";
        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            // A bad device id sets InvalidParameter but then falls through to the same return,
            // which gives the same result as returning early.
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
            }
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            // The erase result must be exactly 1 to count as success.
            if (AtmMeasure.Atm_MpFlashChipEraseDUT(this.devid) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Chip erase failed.";
                return ret;
            }
            return ret;
        }
    }
}

namespace Belrelin.CLI
{
    // APT <DevID> DUT FLASH BOTH <elf file> <nvds file> <fw addr> <fw max size> <nvds addr> <nvds max size> <need OTA erased>
    // - <need OTA erased>: need erase the OTA area after flash bin file done
    //APT <DevID> DUT FLASH BOTH <atm file> <nvds file> <need OTA erased> <need chip erased>
    [CliCmdDescAttribute("BOTH", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDescAttribute("FBOTH", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDescAttribute("FW_NVDS", typeof(CliCmd_APT_DUT_FLASH))]
    [CliCmdDescAttribute("FFW_NVDS", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_FW_BOTH : CliCmd_Base
    {
        /// <summary>
        /// Three usage forms, joined with newlines into CMD for the missing-argument message; the
        /// ELF form needs four extra numeric arguments, the ATM forms none.
        /// </summary>
        private static string CMD_DUT_FLASH_BOTH_ELF_USAGE = "APT <DevID> DUT FLASH BOTH <elf file> <nvds file> <fw addr> <fw max size> <nvds addr> <nvds max size> (<need_ota_erased>) (<need_chip_erase>)";
        private static string CMD_DUT_FLASH_BOTH_ATM_USAGE = "APT <DevID> DUT FLASH BOTH <atm file> <nvds file> (<need_ota_erased>) (<need_chip_erase>)";
        private static string CMD_DUT_FLASH_FAST_BOTH_ATM_USAGE = "APT <DevID> DUT FLASH FBOTH <atm file> <nvds file> (<need_ota_erased>) (<need_chip_erase>)";
        public static string CMD = CMD_DUT_FLASH_BOTH_ELF_USAGE + "\n" + CMD_DUT_FLASH_BOTH_ATM_USAGE + "\n" + CMD_DUT_FLASH_FAST_BOTH_ATM_USAGE;
        public ushort devid = 0;
        private string filename;
        /// <summary>
        /// Flash addresses and size limits are parsed only on the ELF path; on the ATM path they
        /// keep their earlier values and Run does not read them.
        /// </summary>
        private uint fw_addr;
        private uint fw_max_size;
        private string nvds_filename;
        private uint nvds_addr;
        private uint nvds_max_size;
        /// <summary>
        /// Set when the image name ends in .ATM in any letter case; it selects both the argument
        /// layout in SetParameter and the programming call in Run.
        /// </summary>
        private bool is_atm_file = false;
        /// <summary>
        /// Because it starts true, OTA data is erased unless the optional flag is given as 0.
        /// </summary>
        private bool erase_upgrade_data = true;//set true for eng library, default
        /// <summary>
        /// Chip erase stays off unless the optional flag is exactly 1.
        /// </summary>
        private bool use_chip_erase = false;

        /// <summary>
        /// Turned on only for the FBOTH and FFW_NVDS keywords with an ATM image; the ELF call does
        /// not take it.
        /// </summary>
        private bool is_use_ram_code = false;
        /// <summary>
        /// Token 5 is the firmware image and token 6 the NVDS file, and both must exist. The image
        /// extension then decides the rest. An ATM image takes up to two optional byte flags at 7
        /// and 8. Any other file is treated as ELF and needs four numeric arguments at 7 to 10,
        /// plus the same optional flags at 11 and 12. For example, an ATM call with both flags and
        /// arg_start_index 4 advances the index to 4+1+1+1+1+1 = 9.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else if (param.Length <= 6)
            {
                // Six or fewer tokens means at least one of the two file names is missing.
                ret.msg = CliCmd_APT_DUT_FLASH_FW_BOTH.CMD + "\nessential parameter <elf file> or <atm file> or <nvds file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[5];
            // Missing files are reported as FileNotFound rather than InvalidParameter, and nothing
            // after this point is parsed.
            if (!File.Exists(filename))
            {
                ret.msg = filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            ret.next_task_start_index++;
            // Any name not ending in .ATM, whatever its extension, falls to the ELF branch below.
            if (filename.ToUpper().EndsWith(".ATM"))
            {
                this.is_atm_file = true;
            }
            nvds_filename = param[6];
            if (!File.Exists(nvds_filename))
            {
                ret.msg = nvds_filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            ret.next_task_start_index++;
            if (is_atm_file)
            {
                // Token 4 holds the keyword the class was matched under; only the F-prefixed forms
                // turn on RAM code.
                if (param[4] == "FFW_NVDS" || param[4] == "FBOTH")
                {
                    is_use_ram_code = true;
                }
                //atm and ATM4 with the same 3 params
                if (param.Length > 7)
                {
                    // byte.Parse throws for text that is not a number from 0 to 255, and nothing
                    // here catches it, so the exception leaves SetParameter. Only 0 turns OTA
                    // erase off; 1, 2 or 255 all leave it on.
                    if (byte.Parse(param[7]) == 0)
                    {
                        //no need erase ota data from flash, use in the mp testing after procuction tesing done, suggest unchecked
                        this.erase_upgrade_data = false;
                    }
                    else
                    {
                        //need erase ota data from flash, use in the production testing stage when ota data areas are not empty
                        this.erase_upgrade_data = true;
                    }
                    ret.next_task_start_index++;
                }
                if (param.Length > 8)
                {
                    // This flag reads the other way round: only 1 turns chip erase on, so an
                    // argument of 2 at the previous token and 2 here gives OTA erase on but chip
                    // erase off.
                    if (byte.Parse(param[8]) == 1)
                    {
                        this.use_chip_erase = true;
                    }
                    else
                    {
                        this.use_chip_erase = false;
                    }
                    ret.next_task_start_index++;
                }
            }
            else
            {
                //elf need few params
                if (param.Length < 11)
                {
                    // The ELF form needs eleven tokens: the five before the image, the image, the
                    // NVDS file and four numeric arguments.
                    ret.msg = CMD_DUT_FLASH_BOTH_ELF_USAGE + "\nessential parameter <fw addr> <fw max size> <nvds addr> <nvds max size> missing.";
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                try
                {
                    // Each numeric argument is parsed in its own try so the message names the one
                    // that failed; fields parsed before it keep their new values.
                    this.fw_addr = Common.DataConverter.StrToUInt32(param[7]);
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
                    this.fw_max_size = Common.DataConverter.StrToUInt32(param[8]);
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
                    this.nvds_addr = Common.DataConverter.StrToUInt32(param[9]);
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
                    this.nvds_max_size = Common.DataConverter.StrToUInt32(param[10]);
                }
                catch (Exception e)
                {
                    ret.msg = "<nvds max size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                //elf extra param, but same with atm
                if (param.Length > 11)
                {
                    // Same flag meanings as the ATM form, shifted four places by the ELF address
                    // arguments.
                    if (byte.Parse(param[11]) == 0)
                    {
                        //no need erase ota data from flash, use in the mp testing after procuction tesing done, suggest unchecked
                        this.erase_upgrade_data = false;
                    }
                    else
                    {
                        //need erase ota data from flash, use in the production testing stage when ota data areas are not empty
                        this.erase_upgrade_data = true;
                    }
                    ret.next_task_start_index++;
                }
                if (param.Length > 12)
                {
                    if (byte.Parse(param[12]) == 1)
                    {
                        this.use_chip_erase = true;
                    }
                    else
                    {
                        this.use_chip_erase = false;
                    }
                    ret.next_task_start_index++;
                }
            }
            return ret;
        }
        /// <summary>
        /// CLI running entry point.
        /// </summary>
        public override ReturnVar<CommandStatus> Run()
        {
            // For an ATM image the chip's ROM version is read first and compared with the chip
            // type recorded in the file, so a mismatched image is refused before anything is
            // written; the ATM and NVDS are then programmed in one library call. For an ELF image
            // the parsed addresses and size limits go straight to the ELF programming call.
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            if (is_atm_file)
            {
                ROM_VERSION romver;
                bool romver_need_recovery;
                if (!AtmMeasure.AtmChipRomVersion(this.devid, out romver, out romver_need_recovery, true, false))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Read chip type failed.";
                    return ret;
                }
                // The ATM header is decoded through the library resolved from DIMgr to get the
                // chip type it was built for.
                AtmFile f = DIMgr.get<CLib>().GetAtmFileInfor(this.filename);
                if (f.chip_type != romver)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Chip type is different";
                    return ret;
                }
                // Both erase flags and the RAM-code flag chosen in SetParameter take effect only
                // here, with an empty user-bin path and no secure-debug file.
                if (!DIMgr.get<CLib>().MpProgramAtm(this.devid, this.filename, "", UserBinFileFrom.SkipUserData, this.erase_upgrade_data, this.use_chip_erase, this.nvds_filename, true, this.is_use_ram_code, GlobalValue.NO_SECURE_DEBUG_FILE, true, false))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ATM & NVDS failed.";
                    return ret;
                }
            }
            else
            {
                // fw_addr, fw_max_size, nvds_addr and nvds_max_size are set only on the ELF path
                // of SetParameter, which is also the only path that reaches this call.
                if (!DIMgr.get<CLib>().Atm_MpProgramFlashNvdsToDUT_elf(this.devid, this.filename, this.fw_addr, this.fw_max_size, this.nvds_filename, this.nvds_addr, this.nvds_max_size, this.erase_upgrade_data, this.use_chip_erase))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ELF & NVDS failed.";
                    return ret;
                }
            }

            return ret;
        }
    }
}
namespace Belrelin.CLI
{
    // APT <DevID> DUT FLASH PMPREGION <mp_region_file> <mp_region_addr> <mp_region_size>
    [CliCmdDescAttribute("PMPREGION", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_PMPREGION : CliCmd_Base
    {
        /// <summary>
        /// All three arguments are required, so eight tokens are the minimum.
        /// </summary>
        public static string CMD = "APT <DevID> DUT FLASH PMPREGION <mp_region_file> <mp_region_addr> <mp_region_size>";
        public ushort devid = 0;
        private string filename;
        private uint region_addr;
        private uint region_max_size;
        /// <summary>
        /// Token 5 is the region file path, taken as given with no existence check; tokens 6 and 7
        /// are the address and size limit, each parsed with its own error label. With
        /// arg_start_index 4 the index ends at 4+1+1+1+1 = 8.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else if (param.Length < 8)
            {
                ret.msg = CliCmd_APT_DUT_FLASH_PMPREGION.CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[5];
            ret.next_task_start_index++;
            try
            {
                this.region_addr = Common.DataConverter.StrToUInt32(param[6]);
            }
            catch (Exception e)
            {
                ret.msg = "<mp_region_addr>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            ret.next_task_start_index++;
            try
            {
                this.region_max_size = Common.DataConverter.StrToUInt32(param[7]);
            }
            catch (Exception e)
            {
                ret.msg = "<mp_region_max_size>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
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
            // Success here is the boolean result of the pull call, not a numeric code as in DUMP
            // BIN.
            if (!AtmMeasure.PrisaRenFlashNvdsPull(this.devid, this.filename, this.region_addr, this.region_max_size))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Pull mp region failed.";
                return ret;
            }
            return ret;
        }
    }
}
namespace Belrelin.CLI
{
    // APT <DevID> DUT FLASH MPREGION <mp_region_file> <mp_region_addr> <mp_region_max_size> <mp_region_lock_size>
    [CliCmdDescAttribute("MPREGION", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_MPREGION : CliCmd_Base
    {
        /// <summary>
        /// Nine tokens are needed: the region file and three numeric arguments after the keyword.
        /// </summary>
        public static string CMD = "APT <DevID> DUT FLASH MPREGION <mp_region_file> <mp_region_addr> <mp_region_max_size> <mp_region_lock_size>";
        public ushort devid = 0;
        private string filename;
        private uint region_addr;
        private uint region_max_size;
        /// <summary>
        /// The lock size is passed alongside the address and max size; no relation between the
        /// three is checked here.
        /// </summary>
        private uint region_lock_size;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else if (param.Length < 9)
            {
                ret.msg = CliCmd_APT_DUT_FLASH_MPREGION.CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[5];
            ret.next_task_start_index++;
            // A missing file is reported as InvalidParameter, not FileNotFound as in the other
            // commands, and the index has already moved past it.
            if (!File.Exists(filename))
            {
                ret.msg = "<mp_region_file>: file is not exist!";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            else
            {
                // Address, max size and lock size are parsed in that order; the first that fails
                // ends the method and names itself in the message.
                try
                {
                    this.region_addr = Common.DataConverter.StrToUInt32(param[6]);
                }
                catch (Exception e)
                {
                    ret.msg = "<mp_region_addr>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                try
                {
                    this.region_max_size = Common.DataConverter.StrToUInt32(param[7]);
                }
                catch (Exception e)
                {
                    ret.msg = "<mp_region_max_size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                try
                {
                    this.region_lock_size = Common.DataConverter.StrToUInt32(param[8]);
                }
                catch (Exception e)
                {
                    ret.msg = "<mp_region_lock_size>: " + e.Message;
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                ret.next_task_start_index++;
                return ret;
            }
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            // Programs the region through the library resolved from DIMgr; a false return becomes
            // Fail.
            if (!DIMgr.get<CLib>().Atm_MpProgramMpRegion(this.devid, this.filename, this.region_addr, this.region_max_size, this.region_lock_size))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write mp region failed.";
                return ret;
            }
            return ret;
        }
    }
}
