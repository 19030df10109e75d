/*
 * Leaf command APT <DevID> DUT PV_GET <TEST TIMES>, which runs the DUT's PV test a given number of
 * times and prints the returned count. The repeat count may be left out when parsing, but if given
 * it must lie between 500 and 65535.
 */
using Belrelin.Lib;
using System;
using System.Linq;

namespace Belrelin.CLI {
    [CliCmdDesc("PV_GET", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_PV : CliCmd_Base {
        public static string CMD = "APT <DevID> DUT PV_GET <TEST TIMES>";
        public ushort devid = 0;
        public ushort test_times = 0;
        /// <summary>
        /// Token count without the optional repeat count.
        /// </summary>
        const int PREFIX_ARG_COUNTS = 4;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index) {
            SetParamRetVar setParamRetVar = new SetParamRetVar {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            if (!ushort.TryParse(param[1], out this.devid)) {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // pv get
            if (param.Count() == PREFIX_ARG_COUNTS) {
                return setParamRetVar;
            }
            // Text that is not a number is rejected here; a number out of range gets the message below.
            if (!int.TryParse(param[4], out int times)) {
                setParamRetVar.msg = "param 4 is not test times";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // An out-of-range count is reported as Fail rather than InvalidParameter. The upper
            // bound equals ushort.MaxValue, so the cast below cannot wrap; 1000, for example,
            // stays 1000.
            if (times < 500 || times > 65535) {
                setParamRetVar.msg = "The test times must be set between 500~65535";
                setParamRetVar.ret = CommandStatus.Fail;
                return setParamRetVar;
            }
            this.test_times = (ushort)times;
            // Consumes the count token, so for APT 1 DUT PV_GET 1000 the next index becomes 5, the
            // line length.
            setParamRetVar.next_task_start_index++;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run() {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus> {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            ushort pvValue = 0;
            // start pv test
            if (!AtmMeasure.PrisaRenMiscPVTest(this.devid, ATM_ROLE.DUT, this.test_times, ref pvValue)) {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Get PV count failed";
            }
            else {
                returnVar.ret = CommandStatus.Success;
                Console.WriteLine(string.Format("PV count is {0}", pvValue));
            }

            return returnVar;
        }
    }

}
