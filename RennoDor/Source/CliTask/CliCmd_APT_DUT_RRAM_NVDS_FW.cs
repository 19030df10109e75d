/*
 * Two RRAM programming subcommands under DUT RRAM. NVDS takes a bin file and an optional address;
 * Run loads the file as NVDS data, saves it again to a temporary file and programs that file at
 * the address. FW and FFW share one class: SetParameter picks the image type from the .atm or
 * .mpbin extension and the fast-download flag from the token itself. When global settings ask for
 * secure debug after programming, Run first checks that the ATM file supports it and that its
 * stored PEM MD5 matches the configured PEM, and only then calls the program routine for the image
 * type.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System.IO;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("NVDS", typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_NVDS : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT RRAM NVDS <bin file> (<nvds addr>)";

        public ushort devid = 0;
        string filename;

        /// <summary>
        /// Address used when the optional &lt;nvds addr&gt; token is absent.
        /// </summary>
        uint addr = 0x00000000;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar o_ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };

            // Device ID comes from the fixed position param[1].
            if (!ushort.TryParse(param[1], out devid))
            {
                o_ret.msg = "param 1 is not device id";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            // Six tokens are needed, with the bin file at param[5].
            if (param.Length < 6)
            {
                o_ret.msg = CMD + "\nessential parameter <bin file> missing.";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            filename = param[5];
            o_ret.next_task_start_index++;

            // A missing file is reported as FileNotFound, not InvalidParameter.
            if (!File.Exists(filename))
            {
                o_ret.msg = filename + " not found";
                o_ret.ret = CommandStatus.FileNotFound;
                return o_ret;
            }
            // The optional address at param[6] is parsed with StrToUInt32, and the index moves
            // past it before the parse.
            if (param.Length >= 7)
            {
                o_ret.next_task_start_index++;
                addr = param[6].StrToUInt32();
            }

            return o_ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            // The loaded data is written out again through ToTmpFile with the argument 4096 passed
            // as given, and filename is replaced by the returned path, so the programming call
            // gets the new file, not the user's file.
            var nvds_file = NVDSFile.load_flash_rram_nvds_file(filename);
            filename = nvds_file.ToTmpFile(null, 4096);

            // Only a return of exactly 1 counts as success.
            if (AtmMeasure.Atm_MpProgramRRamNvdsToDUT(devid, filename, addr) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write NVDS failed.";
            }
            return ret;
        }
    }

    /// <summary>
    /// Both tokens map to this class; SetParameter tells them apart by reading param[4].
    /// </summary>
    [CliCmdDescAttribute("FW", typeof(CliCmd_APT_DUT_RRAM))]
    [CliCmdDescAttribute("FFW", typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_FW : CliCmd_Base
    {
        public enum BinType
        {
            MpBin,
            Atm
        }
        public static string CMD_DUT_RRAM_MPBIN_USAGE = "APT <DevID> DUT RRAM FW <mpbin file> (<boot_on_after_programming=1>)";
        public static string CMD_DUT_RRAM_ATM_USAGE = "APT <DevID> DUT RRAM FW <atm file> (<boot_on_after_programming=1>)";
        public static string CMD_DUT_RRAM_MPBIN_FAST_USAGE = "APT <DevID> DUT RRAM FFW <mpbin file> (<boot_on_after_programming=1>)";
        public static string CMD_DUT_RRAM_ATM_FAST_USAGE = "APT <DevID> DUT RRAM FFW <atm file> (<boot_on_after_programming=1>)";
        public static string CMD = CMD_DUT_RRAM_MPBIN_USAGE + "\n" + CMD_DUT_RRAM_ATM_USAGE
            + "\n" + CMD_DUT_RRAM_MPBIN_FAST_USAGE + "\n" + CMD_DUT_RRAM_ATM_FAST_USAGE;

        public ushort devid = 0;
        string filename;

        /// <summary>
        /// Defaults: mpbin image, boot after programming, normal download speed.
        /// </summary>
        BinType bin_type = BinType.MpBin;
        bool boot_on_after_prog = true;
        bool is_fast_download = false;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar o_ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };

            if (!ushort.TryParse(param[1], out devid))
            {
                o_ret.msg = "param 1 is not device id";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
            if (param.Length < 6)
            {
                o_ret.msg = CMD +  "\nessential parameter <mpbin file> or <atm file> missing.";
                o_ret.ret = CommandStatus.InvalidParameter;
                return o_ret;
            }
             
            // "FFW" turns on fast download; "FW" leaves it off.
            if (param[4] == "FFW")
            {
                is_fast_download = true;
            }

            filename = param[5];
            o_ret.next_task_start_index++;

            if (!File.Exists(filename))
            {
                o_ret.msg = filename + " not found";
                o_ret.ret = CommandStatus.FileNotFound;
                return o_ret;
            }
            // The extension test ignores case, so "Image.Atm" selects Atm; any other extension,
            // such as ".bin", is rejected as FileNotFound even though the file exists.
            if (filename.ToUpper().EndsWith(".ATM"))
            {
                bin_type = BinType.Atm;
            }
            else if (filename.ToUpper().EndsWith(".MPBIN"))
            {
                bin_type = BinType.MpBin;
            }
            else
            {
                o_ret.msg = filename + " is not .atm or .mpbin";
                o_ret.ret = CommandStatus.FileNotFound;
                return o_ret;
            }
            if (param.Length >= 7)
            {
                o_ret.next_task_start_index++;
                // "0" turns off booting after programming and any other value from 1 to 255 turns
                // it on; byte.Parse throws on text that is not a number or is above 255.
                if (byte.Parse(param[6]) == 0)
                {
                    boot_on_after_prog = false;
                }
                else
                {
                    boot_on_after_prog = true;
                }
            }
            return o_ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            // This check runs before the branch on image type, so a .mpbin file is also read
            // through GetAtmFileInfor when the setting is on.
            if (CliGlobalValue.Inst.secure_debug.is_using_secure_debug_after_programmed)
            {
                AtmMeasure.AtmFile atmfile_infor = AtmMeasure.GetAtmFileInfor(this.filename);
                if (atmfile_infor.is_using_secure_debug == false)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "The ATM file doesn't support secure debug";
                    return ret;
                }

                // The MD5 of the runtime PEM must equal the one stored in the ATM file, or the
                // command fails before anything is programmed.
                var md5 = Md5.get_file_md5(CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile);
                if (atmfile_infor.md5_of_secure_debug_pem != md5)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "The ATM file can't authenticate by the pem: "
                                + CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile;
                    return ret;
                }
            }

            if (bin_type == BinType.Atm)
            {
                // Without the post-programming secure-debug setting, the library's
                // NO_SECURE_DEBUG_FILE value is passed instead of a PEM path.
                string secure_debug_pemfile = AtmMeasure.NO_SECURE_DEBUG_FILE;
                if(CliGlobalValue.Inst.secure_debug.is_using_secure_debug_after_programmed)
                {
                    secure_debug_pemfile = CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile;
                    MPLoggerService.LOG(devid).Info("Using secure debug PEM after programmed: {0}",
                        CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile);
                }
                // The boot and fast-download flags from SetParameter are passed on, and a false
                // return is reported as Fail.
                if (AtmMeasure.MpProgramAtm(devid, filename, "", AtmMeasure.UserBinFileFrom.AtmBin,
                                            false, false, "", boot_on_after_prog, is_fast_download,
                                            secure_debug_pemfile) == false)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write ATM & NVDS failed.";
                }
            }
            else if (bin_type == BinType.MpBin)
            {
                if (AtmMeasure.MpProgram_mpbin(devid, filename, false, false, "", boot_on_after_prog, is_fast_download) == false)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write mpbin failed.";
                }
            }
            
            return ret;
        }
    }
}
