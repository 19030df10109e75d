/*
 * Leaf command APT <DevID> DUT OTP_SET, which collects OTP index bytes from the command line. It
 * passes them all in one set_otp_atm33 call to the programming back end chosen by
 * ProgrammingRouter.
 */
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrelin.CLI
{
    [CliCmdDesc("OTP_SET", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_OTP_SET : CliCmd_Base
    {
        public ushort devid = 0;
        /// <summary>
        /// Filled in token order by SetParameter; duplicates are kept.
        /// </summary>
        public List<byte> indexes = new List<byte>();

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            if (!ushort.TryParse(param[1], out this.devid))
            {
                setParamRetVar.msg = "arg#1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // indexes
            for (; setParamRetVar.next_task_start_index < param.Length; ++setParamRetVar.next_task_start_index)
            {
                byte index;
                if (!byte.TryParse(param[setParamRetVar.next_task_start_index], out index))
                {
                    setParamRetVar.msg = $"The arg#{setParamRetVar.next_task_start_index} " +
                                         "\"" + param[setParamRetVar.next_task_start_index] + "\" is not a valid value, please check again.";
                    setParamRetVar.ret = CommandStatus.InvalidParameter;
                    return setParamRetVar;
                }
                indexes.Add(index);
            }
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // The list length is passed alongside the array; an empty list gives a zero-length
            // array and a count of 0.
            if (!ProgrammingRouter.Resolve().set_otp_atm33(this.devid, true, true, false, indexes.ToArray(), (byte)indexes.Count))
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Set OTP failed";
            }
            return returnVar;
        }
    }

}
