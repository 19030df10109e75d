/*
 * Parses an RRAM programming command whose token at position 4 has four spellings, then programs
 * one binary through the backend that ProgrammingRouter resolves. The spelling sets two flags that
 * both go to program_bins: an F prefix turns on RAM-code use, and a _WITHOUT_VBAT_CHECK suffix
 * turns off the VBat level check. The file path, write address and region size come from positions
 * 5 to 7. They are wrapped in one ProgramInfo whose region starts at the write address. Parse
 * errors return InvalidParameter, and a false from program_bins becomes Fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    //  APT <DevID> DUT RRAM BIN <bin_file> <bin_addr> <bin_region_size>
    [CliCmdDesc("BIN", typeof(CliCmd_APT_DUT_RRAM), CliCmdStatus.Active)]
    [CliCmdDesc("FBIN", typeof(CliCmd_APT_DUT_RRAM), CliCmdStatus.Active)]
    [CliCmdDesc("BIN_WITHOUT_VBAT_CHECK", typeof(CliCmd_APT_DUT_RRAM), CliCmdStatus.Active)]
    [CliCmdDesc("FBIN_WITHOUT_VBAT_CHECK", typeof(CliCmd_APT_DUT_RRAM), CliCmdStatus.Active)]

    internal class CliCmd_APT_DUT_RRAM_BIN : CliCmd_Base
    {
        // <Dev>
        public ushort devid = 0;
        private bool is_use_ram_code = false;

        private string filename;
        private uint bin_addr;
        private uint region_size;
        /// <summary>
        /// True by default, so BIN and FBIN keep the check; only the two _WITHOUT_VBAT_CHECK
        /// spellings clear it.
        /// </summary>
        private bool is_need_check_vbat_level = true;
        public static string CMD = "APT <DevID> DUT RRAM BIN <bin_file> <bin_addr> <bin_region_size>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            if (!UInt16.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // All eight tokens, up to the region size at index 7, must be present before any of
            // them are read.
            if (param.Length < 8)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // param 4
            if (param[4] == "FBIN")
            {
                // The four spellings map as follows: BIN means no RAM code with the check, FBIN
                // means RAM code with the check, BIN_WITHOUT_VBAT_CHECK means no RAM code without
                // the check, and FBIN_WITHOUT_VBAT_CHECK means RAM code without the check.
                this.is_use_ram_code = true;
            }
            else if (param[4] == "FBIN_WITHOUT_VBAT_CHECK")
            {
                this.is_use_ram_code = true;
                this.is_need_check_vbat_level = false;
            }
            else if (param[4] == "BIN_WITHOUT_VBAT_CHECK")
            {
                this.is_need_check_vbat_level = false;
            }

            // param 5
            filename = param[5];
            ret.next_task_start_index += 1;
            if (!File.Exists(filename))
            {
                ret.msg = "<bin_file>: file is not exist!";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // param 6
            try
            {
                // This overload throws on a bad address, and the catch turns the exception text
                // into the returned message.
                bin_addr = DataConverter.StrToUInt32(param[6], false);
            }
            catch (Exception e)
            {
                ret.msg = "<bin_addr>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            ret.next_task_start_index += 1;

            // param 7
            try
            {
                region_size = DataConverter.StrToUInt32(param[7], false);
            }
            catch (Exception e)
            {
                ret.msg = "<bin_region_size>: " + e.Message;
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // With the command token at 4, the index starts at 5, and one step each for the file,
            // address and size gives 8.
            ret.next_task_start_index += 1;
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>();
            ret.ret = CommandStatus.Success;
            ret.msg = "no error";

            List<ProgramInfo> pi = new List<ProgramInfo>();

            pi.Add(new ProgramInfo()
            {
                bin_file = filename,
                bin_addr = bin_addr,
                region_start = bin_addr,
                region_size = region_size,
                bin_name = "BIN",
                storage_base_address = 0, //no applicable for rram
                write_type = MP_DUT_DEVICE.Rram.ToString(),
            });

            // The fourth argument carries the RAM-code flag and the last one carries the VBat
            // check. A false return becomes Fail.
            if (!ProgrammingRouter.Resolve().program_bins(devid, pi, false, this.is_use_ram_code, false, "", true, this.is_need_check_vbat_level))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write bin file to RRAM failed.";
            }
            return ret;
        }
    }
}
