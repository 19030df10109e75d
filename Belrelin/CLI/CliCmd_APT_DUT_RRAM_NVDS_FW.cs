/*
 * Implements the APT DUT RRAM subcommands that program an NVDS image or a firmware image into a
 * device's RRAM. As elsewhere in the CLI, SetParameter reads fixed token positions, checks the
 * file and records options in fields, and Run acts only on those fields. The NVDS path reloads the
 * given file and writes it out again as a temporary file before programming. The firmware path
 * takes either an .mpbin, sent whole to the library, or an .atm. An .atm is split into its bins,
 * loses one data bin and goes through the programming router with secure-debug and boot options.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

namespace Belrelin.CLI
{
    // APT <DevID> DUT RRAM NVDS <bin file> (<nvds addr>)
    [CliCmdDescAttribute("NVDS", typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_NVDS : CliCmd_Base
    {
        /// <summary>
        /// The NVDS address is optional and stays 0 when not given.
        /// </summary>
        public static string CMD = "APT <DevID> DUT RRAM NVDS <bin file> (<nvds addr>)";
        public ushort devid = 0;
        private string filename;
        private uint addr = 0;
        /// <summary>
        /// Token 5 must name an existing file; token 6, if present, is the address. The index is
        /// advanced before the address is parsed, and StrToUInt32 is called outside any try, so a
        /// malformed address throws out of the method instead of returning InvalidParameter.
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
            else if (param.Length < 6)
            {
                ret.msg = CliCmd_APT_DUT_RRAM_NVDS.CMD + "\nessential parameter <bin file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[5];
            ret.next_task_start_index++;
            if (!File.Exists(filename))
            {
                ret.msg = filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            if (param.Length > 6)
            {
                ret.next_task_start_index++;
                this.addr = Common.DataConverter.StrToUInt32(param[6]);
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
            // The file is loaded with the RRAM NVDS loader and rewritten by ToTmpFile with the
            // arguments null and 0x1000. The temporary path replaces filename, so a second Run on
            // this instance would start from that temporary file rather than the one given on the
            // command line.
            NVDSFile file_info = NVDSFile.load_flash_rram_nvds_file(this.filename);
            this.filename = file_info.ToTmpFile(null, 0x1000);
            // The address from SetParameter, 0 when none was given, is passed unchanged.
            if (!DIMgr.get<CLib>().Atm_MpProgramRRamNvdsToDUT(this.devid, this.filename, this.addr))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write NVDS failed.";
                return ret;
            }
            return ret;
        }
    }
}
namespace Belrelin.CLI
{
    // APT <DevID> DUT RRAM FW <mpbin file> (<boot_on_after_programming=1>)
    // APT <DevID> DUT RRAM FW <atm file> (<boot_on_after_programming=1>)
    // APT <DevID> DUT RRAM FFW <mpbin file> (<boot_on_after_programming=1>)
    // APT <DevID> DUT RRAM FFW <atm file> (<boot_on_after_programming=1>)
    [CliCmdDescAttribute("FW", typeof(CliCmd_APT_DUT_RRAM))]
    [CliCmdDescAttribute("FFW", typeof(CliCmd_APT_DUT_RRAM))]
    [CliCmdDescAttribute("FW_WITHOUT_VBAT_CHECK", typeof(CliCmd_APT_DUT_RRAM))]
    [CliCmdDescAttribute("FFW_WITHOUT_VBAT_CHECK", typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_FW : CliCmd_Base
    {

        public static string CMD_DUT_RRAM_MPBIN_USAGE = "APT <DevID> DUT RRAM FW <mpbin file> (<boot_on_after_programming=1>)";
        public static string CMD_DUT_RRAM_ATM_USAGE = "APT <DevID> DUT RRAM FW <atm file> (<boot_on_after_programming=1>)";
        public static string CMD_DUT_RRAM_MPBIN_FAST_USAGE = "APT <DevID> DUT RRAM FFW <mpbin file> (<boot_on_after_programming=1>)";
        public static string CMD_DUT_RRAM_ATM_FAST_USAGE = "APT <DevID> DUT RRAM FFW <atm file> (<boot_on_after_programming=1>)";
        /// <summary>
        /// The four usage lines are joined with newlines into CMD, which is shown when the image
        /// argument is missing.
        /// </summary>
        public static string CMD = CMD_DUT_RRAM_MPBIN_USAGE + "\n" + CMD_DUT_RRAM_ATM_USAGE + "\n" + CMD_DUT_RRAM_MPBIN_FAST_USAGE + "\n" + CMD_DUT_RRAM_ATM_FAST_USAGE;
        public ushort devid = 0;
        /// <summary>
        /// Chosen from the image extension in SetParameter; it picks which programming path Run
        /// takes.
        /// </summary>
        public enum BinType
        {
            MpBin,
            Atm
        };
        private string filename;
        private BinType bin_type = BinType.MpBin;
        /// <summary>
        /// The defaults are booting after programming, normal rather than fast download, and the
        /// battery-level check on; only the keyword and the optional token 6 change them.
        /// </summary>
        private bool boot_on_after_prog = true;
        private bool is_fast_download = false;
        private bool is_need_check_vbat_level = true;

        /// <summary>
        /// The keyword at token 4 sets the download mode. FFW gives fast download,
        /// FW_WITHOUT_VBAT_CHECK skips the battery check, FFW_WITHOUT_VBAT_CHECK does both, and FW
        /// keeps the defaults. The image at token 5 must exist and end in .atm or .mpbin in any
        /// letter case. Token 6, if present, is a boot flag where only 0 turns booting off.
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
            else if (param.Length < 6)
            {
                ret.msg = CliCmd_APT_DUT_RRAM_FW.CMD + "\nessential parameter <mpbin file> or <atm file> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            if (param[4] == "FFW")
            {
                is_fast_download = true;
            }
            else if (param[4] == "FFW_WITHOUT_VBAT_CHECK")
            {
                is_fast_download = true;
                is_need_check_vbat_level = false;
            }
            else if (param[4] == "FW_WITHOUT_VBAT_CHECK")
            {
                is_need_check_vbat_level = false;
            }
            filename = param[5];
            ret.next_task_start_index++;
            if (!File.Exists(filename))
            {
                ret.msg = filename + " not found";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            else
            {
                if (filename.ToUpper().EndsWith(".ATM"))
                {
                    this.bin_type = BinType.Atm;
                }
                else if (filename.ToUpper().EndsWith(".MPBIN"))
                {
                    this.bin_type = BinType.MpBin;
                }
                else
                {
                    // An existing file with any other extension is also reported with
                    // FileNotFound.
                    ret.msg = filename + " is not .atm or .mpbin";
                    ret.ret = CommandStatus.FileNotFound;
                    return ret;
                }
                if (param.Length > 6)
                {
                    ret.next_task_start_index++;
                    // byte.Parse is not guarded, so text that is not a number from 0 to 255 throws
                    // out of the method after the index has already been advanced.
                    if (byte.Parse(param[6]) == 0)
                    {
                        this.boot_on_after_prog = false;
                    }
                    else
                    {
                        this.boot_on_after_prog = true;
                    }
                }
                return ret;
            }
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // ATM images are checked against the secure-debug settings, decoded into a list of
            // bins, pruned and programmed through the router; .mpbin images go to a single library
            // call.
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };
            if (this.bin_type == BinType.Atm)
            {
                //check the image valid or not, there check in the 1 stage api
                //if using secure debug after normal application programmed, check the atm file md5 to confirm using which PEM
                if (CliGlobalValue.Inst.secure_debug.is_using_secure_debug_after_programmed)
                {
                    // When secure debug after programming is on, the image must carry secure-debug
                    // support, and the MD5 it records for its PEM must equal the MD5 of the PEM
                    // file set at runtime; otherwise Run fails before programming.
                    AtmFile atm_file = DIMgr.get<CLib>().GetAtmFileInfor(this.filename);
                    if (!atm_file.is_using_secure_debug)
                    {
                        ret.ret = CommandStatus.Fail;
                        ret.msg = "The ATM file doesn't support secure debug";
                        return ret;
                    }
                    String programmed_pem_md5 = Common.Md5.get_file_md5(CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile);
                    if (atm_file.md5_of_secure_debug_pem != programmed_pem_md5)
                    {
                        ret.ret = CommandStatus.Fail;
                        ret.msg = "The ATM file can't authenticate by the pem: " + CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile;
                        return ret;
                    }
                }

                //everytime program the atm we need to update the global value, to avoid the pem using accroding 1st entry or specified
                String pem_of_normalapp = GlobalValue.NO_SECURE_DEBUG_FILE;
                if (CliGlobalValue.Inst.secure_debug.is_using_secure_debug_after_programmed)
                {
                    pem_of_normalapp = CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile;
                    MPLoggerService.LOG((int)this.devid).Info("Using secure debug PEM after programmed: {0}", CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile);
                }

                // The header is decoded again here, outside the secure-debug branch, and a null
                // result is treated as an undecodable file.
                AtmFile atmfile = DIMgr.get<CLib>().GetAtmFileInfor(this.filename);
                if (atmfile == null)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "ATM file cannot be decoded.";
                    return ret;
                }
                List<ProgramInfo> plist;
                // GetBinsFromAtm fills plist with the bins in the image; a false return means the
                // image could not be split.
                bool callok = DIMgr.get<CLib>().GetBinsFromAtm(out plist, this.filename);
                if (!callok)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "ATM file cannot be decoded.";
                    return ret;
                }

                //to align with fw bin download
                if (atmfile.is_zephyr)
                {
                    // Zephyr images lose their NVDS bin and all others their FACTORY_DATA bin, so
                    // only the remaining bins are programmed.
                    ProgramInfo oldnvdspdata = plist.Find(x => x.bin_name == "NVDS");
                    plist.Remove(oldnvdspdata);
                }
                else
                {
                    ProgramInfo oldnvdspdata = plist.Find(x => x.bin_name == "FACTORY_DATA");
                    plist.Remove(oldnvdspdata);
                }

                // The boot, fast-download and battery-check flags come from SetParameter and the
                // PEM from the secure-debug branch above; the other boolean arguments are fixed
                // here.
                bool ok = ProgrammingRouter.Resolve().program_bins(this.devid, plist, this.boot_on_after_prog, this.is_fast_download, false, pem_of_normalapp, true, this.is_need_check_vbat_level);
                if (!ok)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Program ATM failed.";
                    return ret;
                }
            }
            else if (this.bin_type == BinType.MpBin)
            {
                // Only the boot and fast-download flags from SetParameter are passed along with
                // the .mpbin path.
                if (!DIMgr.get<CLib>().MpProgram_mpbin(this.devid, this.filename, false, false, "", this.boot_on_after_prog, this.is_fast_download, true))
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Write mpbin failed.";
                    return ret;
                }
            }
            return ret;
        }
    }
}
