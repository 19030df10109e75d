/*
 * Defines the DUT node under APT and three DUT commands: a gyro calibration test, a gyro self test
 * and a PV count read. Each command reads the device id from param[1] and calls an AtmMeasure
 * routine with ATM_ROLE.DUT. The gyro tests also return a text string of space-separated hex
 * bytes. Run decodes that string into little-endian 16-bit values and prints them before mapping
 * the test's boolean result to Success or Fail. The result is printed even when the test fails.
 */
using Belrelin.MPTool;
using System;
using System.Linq;

namespace RennoDor.Source.CliTask
{
    #region Command "APT <DevID> DUT GYRO CALIBRATION_TEST"
    [CliCmdDesc("CALIBRATION_TEST",typeof(CliCmd_APT_DUT_GYRO))]
    class CliCmd_APT_DUT_GYRO_CALIBRATION : CliCmd_Base
    {
        /// <summary>
        /// Five usage tokens: APT, DevID, DUT, GYRO and CALIBRATION_TEST.
        /// </summary>
        const int PREFIX_ARG_COUNTS = 5;
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT GYRO CALIBRATION_TEST";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // When extra tokens follow the prefix, exactly one more token is consumed, however
            // many there are.
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return ret;
            }

            ret.next_task_start_index++;
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            string data;
            string print_data = "";

            // data comes back as hex byte text; Run only decodes it when it is non-empty.
            bool gyro_calibration_ret = AtmMeasure.PrisaRenMiscGyroCalibartionTest(devid, AtmMeasure.ATM_ROLE.DUT, out data);

            if (data != "")
            {
                // Split() with no arguments splits on any whitespace, and each token is parsed as
                // a hex byte. For example, "10 02 FF 00 " gives the bytes 0x10, 0x02, 0xFF, 0x00.
                byte[] barray = data.TrimEnd(' ').Split().Select(t => byte.Parse(t, System.Globalization.NumberStyles.HexNumber)).ToArray();
                for (int i = 0, j = 0; j < barray.Length; j = j + 2)
                {
                    // Bytes are paired low then high. From the example, 0x10,0x02 gives 0x0210 =
                    // 528, printed "gbias[0]:528", and 0xFF,0x00 prints "gbias[1]:255". An odd
                    // byte count makes barray[j + 1] throw IndexOutOfRangeException.
                    UInt16 temp = (UInt16)((barray[j + 1] << 8) | barray[j]);
                    print_data += string.Format("gbias[{0}]:{1}\n", i, temp);
                    i++;
                }
                Console.WriteLine(print_data);
            }

            // The gbias values have already been printed before the boolean result is checked.
            if (!gyro_calibration_ret)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Gyro calibration test failed";
            }
            else
            {
                ret.ret = CommandStatus.Success;
            }

            return ret;
        }
    }
    #endregion

    #region Command "APT <DevID> DUT GYRO SELF_TEST"
    [CliCmdDesc("SELF_TEST", typeof(CliCmd_APT_DUT_GYRO))]
    class CliCmd_APT_DUT_GYRO_SELF : CliCmd_Base
    {
        const int PREFIX_ARG_COUNTS = 5;
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT GYRO SELF_TEST";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return ret;
            }

            ret.next_task_start_index++;
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            string data;
            string print_data = "";
            // Label order for the decoded values; each label covers three 16-bit values.
            string[] print_group = { "acc", "acc_plus", "gyro", "gyro_bias", "acc_minus", "gyro_avg" };

            bool gyro_self_test_ret = AtmMeasure.PrisaRenMiscGyroSelfTest(devid, AtmMeasure.ATM_ROLE.DUT, out data);

            if (data != "")
            {
                // Split(' ') splits on single spaces only, so two spaces in a row produce an empty
                // token, and byte.Parse throws on it.
                byte[] barray = data.TrimEnd(' ').Split(' ').Select(t => byte.Parse(t, System.Globalization.NumberStyles.HexNumber)).ToArray();
                for (int i = 0, j = 0, k = 0; k < barray.Length; k = k + 2)
                {
                    // k steps by 2, so k%3==0 first holds at k=6, then at 12, 18 and so on.
                    // Therefore k=0,2,4 print acc[0..2], and k=6 switches to acc_plus[0]. Six
                    // labels cover 36 bytes; more than that indexes past print_group.
                    if (k % 3 == 0 && k > 0)
                    {
                        j++;
                        i = 0;
                    }
                    // Little-endian: for example, bytes 0x34,0x12 give 0x1234 = 4660.
                    UInt16 temp = (UInt16)((barray[k + 1] << 8) | barray[k]);
                    print_data += string.Format("{0}[{1}]:{2}\n", print_group[j], i, temp);
                    i++;
                }
                Console.WriteLine(print_data);
            }

            if (!gyro_self_test_ret)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Gyro self test failed";
            }
            else
            {
                ret.ret = CommandStatus.Success;
            }

            return ret;
        }
    }
    #endregion

    #region Command "APT <DevID> DUT PV_GET <CYCLE_COUNT>"
    [CliCmdDesc("PV_GET", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_PV : CliCmd_Base
    {
        /// <summary>
        /// Four usage tokens (APT, DevID, DUT, PV_GET); the optional test count is param[4].
        /// </summary>
        const int PREFIX_ARG_COUNTS = 4;
        public ushort devid = 0;
        public ushort test_times = 0;
        public static string CMD = "APT <DevID> DUT PV_GET <TEST TIMES>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (!ushort.TryParse(param[1], out devid))
            {
                ret.msg = "param 1 is not device id";
                ret.ret = CommandStatus.InvalidParameter;
                return ret;
            }

            // Without a count, test_times keeps its value (0 on a new instance) and Run passes
            // that value on.
            if (param.Count() == PREFIX_ARG_COUNTS)
            {
                return ret;
            }
            else
            {
                // Non-numeric input and values above 65535 are rejected here, so the
                // upper-bound check below can never fail on its own.
                if (!ushort.TryParse(param[4], out test_times))
                {
                    ret.msg = "param 4 is not test times";
                    ret.ret = CommandStatus.InvalidParameter;
                    return ret;
                }
                // Counts below 500 return Fail rather than InvalidParameter. For example, "APT 1
                // DUT PV_GET 499" stops here.
                if (test_times < 500 || test_times > ushort.MaxValue)
                {
                    ret.msg = "The test times must be set between 500~65535";
                    ret.ret = CommandStatus.Fail;
                    return ret;
                }
            }
            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            ushort pv_count = 0;
            // pv_count starts at 0 and is filled by reference; it is printed only when the call
            // returns true.
            if (!AtmMeasure.PrisaRenMiscPVTest(devid, AtmMeasure.ATM_ROLE.DUT, test_times, ref pv_count))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Get PV count failed";

            }
            else
            {
                ret.ret = CommandStatus.Success;
                Console.WriteLine(string.Format("PV count is {0}", pv_count));
            }

            return ret;
        }
    }
    #endregion

    #region Command "APT <DevID> DUT"
    /// <summary>
    /// Parent node for the DUT commands: it consumes its own token and reports success without
    /// touching the device. Commands attach to it by naming this type in CliCmdDesc.
    /// </summary>
    [CliCmdDesc("DUT", typeof(CliCmd_APT))]
    class CliCmd_APT_DUT : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }
        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
    #endregion
}
