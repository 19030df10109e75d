/*
 * Two flash mp-region subcommands under DUT FLASH. PMPREGION passes a file name, region address
 * and maximum size to the library's NVDS pull call; MPREGION passes an existing file, address,
 * maximum size and lock size to the mp-region program call. Each SetParameter reads the device ID
 * from the fixed position param[1] and its own arguments from param[5] on, stores them in fields,
 * and advances next_task_start_index once per accepted argument. Run reports Fail with a message
 * when the library call reports failure.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using Newtonsoft.Json;
using System;
using System.IO;

namespace RennoDor.Source.CliTask
{
    /// <summary>
    /// The file name is stored without checking that it exists.
    /// </summary>
    [CliCmdDescAttribute("PMPREGION", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_PMPREGION : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT FLASH PMPREGION <mp_region_file> <mp_region_addr> <mp_region_size>";
        public ushort devid = 0;
        string filename;
        uint region_addr;
        uint region_max_size;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1
            };

            // The device ID is taken from param[1] whatever arg_start_index is, so the command
            // line must begin with "APT <DevID>".
            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            // Eight tokens are needed: APT, DevID, DUT, FLASH, PMPREGION, file, address and size,
            // the last at param[7].
            if (param.Length < 8)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[5];
            // With arg_start_index 4 the index starts at 5 and ends at 8 after the three
            // increments, just past param[7].
            ret.next_task_start_index++;

            // StrToUInt32 signals bad text by throwing; the message names the argument, and the
            // index stays on the last argument accepted.
            try { region_addr = param[6].StrToUInt32(); }
            catch (Exception e) { ret.msg = "<mp_region_addr>: " + e.Message; ret.ret = CommandStatus.InvalidParameter; return ret; }
            ret.next_task_start_index++;

            try { region_max_size = param[7].StrToUInt32(); }
            catch (Exception e) { ret.msg = "<mp_region_max_size>: " + e.Message; ret.ret = CommandStatus.InvalidParameter; return ret; }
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

            // The pull call reports failure as false.
            if (!AtmMeasure.PrisaRenFlashNvdsPull(devid, filename, region_addr, region_max_size))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Pull mp region failed.";
            }

            return ret;
        }
    }

    [CliCmdDescAttribute("MPREGION", typeof(CliCmd_APT_DUT_FLASH))]
    class CliCmd_APT_DUT_FLASH_MPREGION : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT FLASH MPREGION <mp_region_file> <mp_region_addr> <mp_region_max_size> <mp_region_lock_size>";
        public ushort devid = 0;
        string filename;
        uint region_addr;
        uint region_max_size;
        uint region_lock_size;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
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
            // Nine tokens are needed, with the lock size at param[8].
            if (param.Length < 9)
            {
                ret.msg = CMD + " parameter missing";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }
            filename = param[5];
            ret.next_task_start_index++;

            // The file is checked before any number is parsed; a relative path is resolved against
            // the current working directory.
            if (!File.Exists(filename))
            {
                ret.msg = "<mp_region_file>: file is not exist!";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            try { region_addr = param[6].StrToUInt32(); }
            catch (Exception e) { ret.msg = "<mp_region_addr>: " + e.Message; ret.ret = CommandStatus.InvalidParameter; return ret; }
            ret.next_task_start_index++;

            try { region_max_size = param[7].StrToUInt32(); }
            catch (Exception e) { ret.msg = "<mp_region_max_size>: " + e.Message; ret.ret = CommandStatus.InvalidParameter; return ret; }
            ret.next_task_start_index++;

            try { region_lock_size = param[8].StrToUInt32(); }
            catch (Exception e) { ret.msg = "<mp_region_lock_size>: " + e.Message; ret.ret = CommandStatus.InvalidParameter; return ret; }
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

            // Only a return of exactly 1 counts as success.
            if (AtmMeasure.Atm_MpProgramMpRegion(devid, filename, region_addr, region_max_size, region_lock_size) != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Write mp region failed.";
            }

            return ret;
        }
    }
}
