/*
 * Parses a flash programming command of eight tokens and stores the values in fields: the device
 * id at position 1, BIN or FBIN at position 4, then a file path, a write address and a region
 * size. Run relies on those fields. It wraps them in a single ProgramInfo whose region starts at
 * the write address and hands it to CLib.MpProgramBins from the DI container. Spelling the command
 * FBIN only changes the flag passed as the fourth argument of that call. Parse failures return
 * InvalidParameter with a message naming the bad token, and a false from the programming call
 * becomes Fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;

namespace Belrelin.CLI
{
    //  APT <DevID> DUT FLASH BIN <bin_file> <bin_addr> <bin_region_size>
    [CliCmdDesc("BIN", typeof(CliCmd_APT_DUT_FLASH), CliCmdStatus.Active)]
    [CliCmdDesc("FBIN", typeof(CliCmd_APT_DUT_FLASH), CliCmdStatus.Active)]
    internal class CliCmd_APT_DUT_FLASH_BIN : CliCmd_Base
    {
        // <Dev>
        public ushort devid = 0;
        /// <summary>
        /// Set only when the command token is FBIN and passed as the fourth argument of
        /// MpProgramBins; BIN leaves it false.
        /// </summary>
        private bool is_use_ram_code = false;

        private string filename;
        private uint bin_addr;
        private uint region_size;

        public static string CMD = "APT <DevID> DUT FLASH BIN <bin_file> <bin_addr> <bin_region_size>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            // UInt16.TryParse accepts only a plain decimal from 0 to 65535, so a hex id fails
            // here, before the length check runs.
            if (!UInt16.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // Eight tokens are needed, indices 0 to 7, so that the file, address and size exist at
            // positions 5, 6 and 7.
            if (param.Length < 8)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // param 4
            if (param[4] == "FBIN")
            {
                this.is_use_ram_code = true;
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
                // This overload reports a bad number by throwing, so the catch builds the message
                // from the argument name and the exception text. The size below follows the same
                // pattern.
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
            // Each accepted argument adds one to the index. With the BIN token at arg_start_index
            // 4, the result is 4 + 1 + 3 = 8, just past the size.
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
                storage_base_address = 0, // not applicable for flash via tcl
                write_type = MP_DUT_DEVICE.Flash.ToString(),
            });

            // The fourth argument carries the FBIN choice. Any false return marks the whole
            // command as failed, and the call is not retried.
            if (!DIMgr.get<CLib>().MpProgramBins(devid, pi, false, this.is_use_ram_code, false, "", true, false))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write biu file to flash failed.";
            }
            return ret;
        }
    }
}
