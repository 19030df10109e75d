/*
 * Adds the GYRO level under DUT and its two leaf commands, CALIBRATION_TEST and SELF_TEST, which
 * the runner reaches as APT <DevID> DUT GYRO <test>. Each leaf reads the device id from the fixed
 * token position 1 in SetParameter. In Run it calls an AtmMeasure gyro routine for the DUT role,
 * which returns pass or fail plus a string of space-separated hex bytes. Those bytes are paired
 * low byte first into 16-bit values and written to the console, whether or not the test passed.
 */
using Belrelin.Lib;
using System;
using System.Globalization;
using System.Linq;

namespace Belrelin.CLI
{
    [CliCmdDesc("GYRO", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_GYRO : CliCmd_Base
    {

        /// <summary>
        /// Grouping step only: it consumes its own token, so the runner matches the next token
        /// against the classes that name this one as parent.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus> { msg = $"success", ret = CommandStatus.Success };
        }
    }

    [CliCmdDesc("CALIBRATION_TEST", typeof(CliCmd_APT_DUT_GYRO))]
    class CliCmd_APT_DUT_GYRO_CALIBRATION : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT GYRO CALIBRATION_TEST";
        public ushort devid = 0;
        /// <summary>
        /// Token count of a bare APT &lt;DevID&gt; DUT GYRO CALIBRATION_TEST line.
        /// </summary>
        const int PREFIX_ARG_COUNTS = 5;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            // The id is read from param[1] regardless of arg_start_index, so this command relies
            // on the APT <DevID> prefix shown in CMD.
            if (!ushort.TryParse(param[1], out this.devid))
            {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // gyro cmd
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return setParamRetVar;
            }
            // With any extra token, the index moves one further. For APT 1 DUT GYRO
            // CALIBRATION_TEST X it goes from 5 to 6, which is the line length, so the runner
            // stops and X is never read.
            setParamRetVar.next_task_start_index++;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            // start gyro calibration test
            string calibartionValue = "";
            string message = "";
            // The returned string is checked below whether or not the call reported success.
            if (!AtmMeasure.PrisaRenMiscGyroCalibartionTest(this.devid, ATM_ROLE.DUT, out calibartionValue))
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Gyro calibration test failed";
            }
            else
            {
                returnVar.ret = CommandStatus.Success;
            }
            if (calibartionValue != "")
            {
                // Split() with no arguments splits on any whitespace, and each token is parsed as
                // one hex byte. For example, "34 12 " gives {0x34, 0x12}.
                var dataByteArr = calibartionValue.TrimEnd(' ').Split().Select(t => byte.Parse(t, NumberStyles.HexNumber)).ToArray();
                for (int index = 0, i = 0; i < dataByteArr.Length; i += 2)
                {
                    // Low byte first: 0x34 and 0x12 combine to 0x1234, printed as gbias[0]:4660.
                    var dataU16 = (ushort)((dataByteArr[i + 1] << 8) | dataByteArr[i]);
                    message += string.Format("gbias[{0}]:{1}\n", index, dataU16);
                    index++;
                }
                Console.WriteLine(message);
            }
            return returnVar;
        }
    }


    [CliCmdDesc("SELF_TEST", typeof(CliCmd_APT_DUT_GYRO))]
    class CliCmd_APT_DUT_GYRO_SELF : CliCmd_Base
    {
        public static string CMD = "APT <DevID> DUT GYRO SELF_TEST";
        public ushort devid = 0;
        const int PREFIX_ARG_COUNTS = 5;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            if (!ushort.TryParse(param[1], out this.devid))
            {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // gyro cmd
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return setParamRetVar;
            }
            setParamRetVar.next_task_start_index++;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // start gyro self test
            string selfTestValue = "";
            string message = "";
            // Labels for successive groups of three values, in the order the self-test string is
            // decoded.
            string[] powerState = new string[] { "acc", "acc_plus", "gyro", "gyro_bias", "acc_minus", "gyro_avg" };
            if (!AtmMeasure.PrisaRenMiscGyroSelfTest(this.devid, ATM_ROLE.DUT, out selfTestValue))
            {
                returnVar.ret = CommandStatus.Fail;
                returnVar.msg = "Gyro self test failed";
            }
            else
            {
                returnVar.ret = CommandStatus.Success;
            }

            if (selfTestValue != "")
            {
                // Splits on single spaces only, unlike the calibration decode. A double space
                // inside the string would give an empty token for byte.Parse.
                var dataByteArr = selfTestValue.TrimEnd(' ').Split(' ').Select(t => byte.Parse(t, NumberStyles.HexNumber)).ToArray();
                for (int index = 0, j = 0, i = 0; i < dataByteArr.Length; i += 2)
                {
                    // i advances by 2, so i % 3 == 0 first holds at i = 6, then at 12 and 18.
                    // Every six bytes (three values) the label moves on and the index restarts:
                    // bytes 0-5 give acc[0..2] and bytes 6-11 give acc_plus[0..2].
                    if ((i % 3 == 0) && i > 0)
                    {
                        j++;
                        index = 0;
                    }
                    // Same low-byte-first pairing as the calibration decode.
                    var dataU16 = (ushort)((dataByteArr[i + 1] << 8) | dataByteArr[i]);
                    message += string.Format("{0}[{1}]:{2}\n", powerState[j], index, dataU16);
                    index++;
                }
                Console.WriteLine(message);
            }

            return returnVar;
        }
    }

}
