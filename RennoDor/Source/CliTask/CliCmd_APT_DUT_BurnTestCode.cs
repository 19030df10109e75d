/*
 * Downloads the RAM test code matching the chip's ROM version into one device. Two keywords map to
 * this class, and SLOW_BURN_TEST_CODE differs only by turning off fast download for .mpbin images.
 * Run reads the ROM version and looks up the test code image path and program address for it. It
 * then checks that the file exists and picks a programming routine by file extension. After a
 * successful download, the ROM version is stored in the shared CLI state for later commands.
 */
using System;
using System.IO;

using Belrelin.Common;
using Belrelin.MPTool;
#pragma warning disable 618

namespace RennoDor.Source.CliTask
{
    /// <summary>
    /// Both attributes register the same class, so SetParameter tells them apart by the keyword
    /// text at token 3.
    /// </summary>
    [CliCmdDesc("BURN_TEST_CODE", typeof(CliCmd_APT_DUT))]
    [CliCmdDesc("SLOW_BURN_TEST_CODE", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_BurnTestCode : CliCmd_Base
    {
        public ushort devid = 0;
        /// <summary>
        /// Stays true for BURN_TEST_CODE, and only the .MPBIN branch passes it on.
        /// </summary>
        bool is_fast_download = true;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar {
                 ret = CommandStatus.Success
                ,msg = "no error"
                ,next_task_start_index = arg_start_index + 1
            };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (param[3] == "SLOW_BURN_TEST_CODE")
            {
                is_fast_download = false;
            }

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> {
                 ret = CommandStatus.Success
                ,msg = "no error"
            };

            MPLoggerService.LOG((int)devid).Trace("Call AtmChipRomVersion");
            // If the ROM version cannot be read, the command fails before any file lookup.
            if (!AtmMeasure.AtmChipRomVersion(devid, out ROM_VERSION romVersion, out bool unexpected_version, true, false))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Get chip info failed.";
                return ret;
            }
            MPLoggerService.LOG((int)devid).Debug("ROM_VERSION: " + romVersion.ToString());

            var hci_code_info = AtmMeasure.GetCliHciCodePath(romVersion, AtmMeasure.RamCodeType.RAM_TEST_CODE);
            MPLoggerService.LOG((int)devid).Debug(string.Format("HCI code path: {0}, address: {1}", hci_code_info.path, hci_code_info.program_address));

            if (!File.Exists(hci_code_info.path))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "RAM file not exist";
                return ret;
            }

            bool program_result;
            // The extension is upper-cased, so ".bin" and ".Bin" also match. For example
            // "test.mpbin" takes the .MPBIN branch.
            switch (Path.GetExtension(hci_code_info.path).ToUpper())
            {
                case ".BIN":
                    // .BIN images go to the RAM programming call with both path and program
                    // address, while .MPBIN images pass only the path plus flags.
                    program_result = AtmMeasure.PrisaRenRamFwProgram(devid, hci_code_info);
                    break;
                case ".MPBIN":
                    program_result = AtmMeasure.MpProgram_mpbin(devid, hci_code_info.path, true, true, "", true, is_fast_download);
                    break;
                default:
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "HCI files \"" + hci_code_info.path + "\" do not have a matching burn method.";
                    return ret;
            }

            if (!program_result)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "download HCI vendor file failed";
                return ret;
            }

            // This is recorded only after programming succeeds, so a failed burn leaves the
            // previously stored version in place.
            CliGlobalValue.Inst.test_code_rom_version = romVersion;

            return ret;
        }
    }
}
