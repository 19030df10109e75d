/*
 * Defines APT command handlers that work in two steps: SetParameter parses the token array into
 * fields and returns, through SetParamRetVar, the index just past the tokens it consumed, and Run
 * then acts on those fields and reports success or failure through ReturnVar. Each handler is tied
 * to a parent command by a CliCmdDescAttribute, and all but the AG handler read the device ID from
 * param[1]. The handlers erase the unprotected secure journal, read LNA/TIA calibration data to a
 * file, identify the AG chip, and download test code chosen by the chip's ROM version. The last
 * two store their results in CliGlobalValue for later commands.
 */
using System;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

namespace Belrelin.CLI
{
    /// <summary>
    /// Adds two abstract flags that every derived subcommand must implement, on top of the
    /// CliCmd_Base contract.
    /// </summary>
    internal abstract class CliCmd_APT_SubCmdBase : CliCmd_Base
    {
        public abstract bool is_need_init_dut { get; }
        public abstract bool is_need_init_ag { get; }
    }

    [CliCmdDescAttribute("ERASE_UNPROTECTED", typeof(CliCmd_APT_DUT_SECJRNL), CliCmdStatus.Active)]
    class CliCmd_APT_DUT_SECJRNL_EraseUnprotected : CliCmd_Base
    {

        public ushort devid = 0;
        string filename;

        public static string CMD = "APT <DevID> DUT SECJRNL ERASE_UNPROTECTED";

        /// <summary>
        /// Only the device ID at param[1] is read; the returned index skips just the subcommand
        /// token, so any tokens after it are left for the next task.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {

            SetParamRetVar ret = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (ushort.TryParse(param[1], out devid) == false)
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };

            // The native call signals success only by returning exactly 1; any other value is
            // treated as failure.
            bool result = (1 == AtmMeasure.Atm_MpEraseSecJrnl(devid));
            if (!result)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Erase unprotected secure journal failed.";
            }
            return ret;
        }
    }

    [CliCmdDescAttribute("READ_LNA_TIA_CAL_RESULT", typeof(CliCmd_APT_DUT), CliCmdStatus.Active)]
    class CliCmd_APT_DUT_ReadLnaTiaCaliResult : CliCmd_Base
    {
        public ushort devid = 0;
        public string output_bin_file = "";

        public static string CMD = "APT <DevID> DUT READ_LNA_TIA_CAL_RESULT <output_bin_path>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {

            SetParamRetVar ret = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (ushort.TryParse(param[1], out devid) == false)
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // The path is required: for 'APT 3 DUT READ_LNA_TIA_CAL_RESULT out.bin' param has 5
            // tokens, so fewer than 5 means the path is absent.
            if (param.Length < 5)
            {
                ret.msg = CliCmd_APT_DUT_ReadLnaTiaCaliResult.CMD + "\n" + "essential parameter <output_bin_path> missing.";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // The path is read relative to arg_start_index: if the subcommand sits at param[3],
            // the path is param[4] and the returned next index becomes 5.
            output_bin_file = param[ret.next_task_start_index];
            ret.next_task_start_index++;
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // Reading the data and writing the file are both delegated to the CLib instance from
            // the DI container; a false result becomes a Fail status.
            if (!DIMgr.get<CLib>().read_lna_tia_cali_result(devid, output_bin_file))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Read LNA TIA calibration failed";
            }
            return ret;
        }
    }


    [CliCmdDescAttribute("IDENTIFIES_AG_IC", typeof(CliCmd_APT_AG), CliCmdStatus.Active)]
    class CliCmd_APT_AG_IdentifiesAgIc : CliCmd_Base
    {
        /// <summary>
        /// Takes no arguments beyond the subcommand token itself.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // When the chip type cannot be read the stored AG ROM version keeps its earlier value.
            if (!AtmMeasure.AtmAgChipType(out Common.ROM_VERSION version))
                return new ReturnVar<CommandStatus> { msg = "Get AG chip type fail.", ret = CommandStatus.Fail };
            CliGlobalValue.Inst.ag_rom_version = version;
            // Saving right after the assignment stores the identified AG ROM version with the
            // other global values.
            CliGlobalValue.Inst.save_values();
            return new ReturnVar<CommandStatus> { msg = "success", ret = CommandStatus.Success };
        }
    }

    /// <summary>
    /// Both command names map to this class; SetParameter tells them apart by the token at
    /// param[3].
    /// </summary>
    [CliCmdDescAttribute("BURN_TEST_CODE", typeof(CliCmd_APT_DUT), CliCmdStatus.Active)]
    [CliCmdDescAttribute("SLOW_BURN_TEST_CODE", typeof(CliCmd_APT_DUT), CliCmdStatus.Active)]
    class CliCmd_APT_DUT_BurnTestCode : CliCmd_Base
    {
        public ushort devid = 0;

        /// <summary>
        /// By default the download is fast and not verified; SetParameter can switch each of these.
        /// </summary>
        bool is_fast_download = true;
        bool is_verify_after_programming = false;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {

            SetParamRetVar ret = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (ushort.TryParse(param[1], out devid) == false)
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Only this exact upper-case token selects the slow download; any other token keeps
            // the fast path.
            if (param[3] == "SLOW_BURN_TEST_CODE")
            {
                is_fast_download = false;
            }

            // The optional fifth token works inversely: 0 turns on verify after programming, and
            // any nonzero value leaves it off. For 'APT 1 DUT SLOW_BURN_TEST_CODE 0' the download
            // is slow and verified, and the extra token is consumed by bumping the next index.
            // uint.Parse needs a plain unsigned decimal number here.
            if (param.Length >= 5)
            {
                if (uint.Parse(param[4]) == 0)
                {
                    is_verify_after_programming = true;
                }
                ret.next_task_start_index++;
            }

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            MPLoggerService.LOG((int)this.devid).Trace("Call AtmChipRomVersion");
            // The ROM version read here is the key for choosing the test code; if it fails, the
            // command stops before anything is programmed.
            if (!AtmMeasure.AtmChipRomVersion(this.devid, out ROM_VERSION version, out bool chip_has_otp_trimcode, true, false))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Get chip info failed.";
                return ret;
            }
            MPLoggerService.LOG((int)this.devid).Debug("ROM_VERSION: " + version.ToString());

            // test_code_map is keyed by the ROM version's description text, so the same
            // description is used for the lookup and the error message.
            if (!CliXmlSetting.Inst.test_code_map.ContainsKey(AttributeUtils.GetDescription(version)))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Can't find the default test code for " + AttributeUtils.GetDescription(version);
                return ret;
            }
            TestCodeDescriptor cur = CliXmlSetting.Inst.test_code_map[AttributeUtils.GetDescription(version)];
            MPLoggerService.LOG((int)this.devid).Debug(string.Format("HCI code path: {0}, address: {1}", cur.filepath, cur.program_address));
            // A missing file fails here, before any programming call is made.
            if (!File.Exists(cur.filepath))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "RAM file not exist";
                return ret;
            }

            bool r = false;
            // The extension picks the programming method, and ToUpper makes the match
            // case-insensitive, so '.bin' and '.BIN' both take the first branch.
            switch (Path.GetExtension(cur.filepath).ToUpper())
            {
                case ".BIN":
                    AtmMeasure.RamCodeInfo ram_info = new AtmMeasure.RamCodeInfo();
                    ram_info.path = cur.filepath;
                    ram_info.program_address = cur.program_address;
                    // .BIN files are loaded through RamCodeInfo with the configured program
                    // address; the fast-download and verify flags are not passed on this path.
                    r = AtmMeasure.PrisaRenRamFwProgram(devid, ram_info);
                    break;

                case ".MPBIN":
                    // .MPBIN and .ATM files both receive is_fast_download and
                    // is_verify_after_programming, so the slow and verify options affect only
                    // these two formats.
                    r = DIMgr.get<CLib>().MpProgram_mpbin(this.devid, cur.filepath, true, true, "", true, is_fast_download, is_verify_after_programming);
                    break;
                case ".ATM":
                    r = ProgrammingRouter.Resolve().program_atm(this.devid, cur.filepath, "", UserBinFileFrom.SkipUserData, false, false, "", true, is_fast_download, "", is_verify_after_programming, false);
                    break;

                // An unsupported extension fails with no programming attempt, returning before r
                // is checked.
                default:
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "HCI files \"" + cur.filepath + "\" do not have a matching burn method.";
                    return ret;

            }
            if (!r)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "download HCI vendor file failed";
                return ret;
            }
            // Recorded only after a successful download so later steps know which ROM version's
            // test code is loaded; the setter saves it as the global ROM version.
            CliGlobalValue.Inst.set_test_code_rom_version(version);

            return ret;
        }
    }


}
