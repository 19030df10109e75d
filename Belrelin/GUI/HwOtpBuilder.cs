/*
 * Turns the context's hardware OTP choices into OTP bit programming operations appended to a
 * shared list. The general OTP indexes and the battery-setting bits become two separate
 * ProgramHwOtpBits entries. Each entry is added only when it has at least one index, and the
 * output flags record which ones were added. get_battery_otp_bits maps a battery setting to a
 * fixed set of bit indexes, and build always returns pass.
 */
using System.Collections.Generic;
using Belrelin.Lib;

namespace Belrelin.GUI
{
    /// <summary>
    /// HW OTP and Battery OTP output information
    /// </summary>
    public class HwOtpBuilderOutput
    {
        public bool is_hw_otp_added = false;
        public bool is_battery_otp_added = false;
    }

    /// <summary>
    /// Build HW OTP operations
    /// </summary>
    public class HwOtpBuilder
    {
        /// <summary>
        /// Build HW OTP and Battery OTP into OpenocdInfo list
        /// </summary>
        public InnerErrorContext build(ProgramDeviceContext ctx, List<OpenocdInfo> infos, HwOtpBuilderOutput output)
        {
            // Build general HW OTP bits
            if (ctx.hw_otp_enabled && ctx.hw_otp_indexes.Count > 0)
            {
                // Indexes are copied in the order the context lists them, and duplicates are kept.
                List<byte> indexes = new List<byte>();
                foreach (int idx in ctx.hw_otp_indexes)
                {
                    indexes.Add((byte)idx);
                }
                infos.Add(new ProgramHwOtpBits { indexes = indexes });
                output.is_hw_otp_added = true;
            }

            // Build battery OTP bits
            if (ctx.battery_setting != BatterySetting.NOT_SELECT && ctx.battery_setting != BatterySetting.EXPERIMENT)
            {
                // NOT_SELECT and EXPERIMENT are filtered out above and add no battery entry; every
                // other setting is looked up here.
                List<byte> batteryIndexes = get_battery_otp_bits(ctx.battery_setting);
                if (batteryIndexes.Count > 0)
                {
                    infos.Add(new ProgramHwOtpBits { indexes = batteryIndexes });
                    output.is_battery_otp_added = true;
                }
            }

            return InnerErrorContext.PASS();
        }

        /// <summary>
        /// Get battery OTP bit indexes from battery setting
        /// </summary>
        private List<byte> get_battery_otp_bits(BatterySetting setting)
        {
            // All three flags start false. A setting not handled by the switch therefore yields an
            // empty list and no entry, and so does LE1_8V_VBATLI, which only reassigns false.
            bool isVoltage1_8 = false;
            bool isRecharge = false;
            bool isNonRecharge = false;

            switch (setting)
            {
                case BatterySetting.LE1_8V_VBATLI:
                    isVoltage1_8 = false;
                    break;
                case BatterySetting.LE1_8V_RECHARGE_VBAT:
                    isRecharge = true;
                    break;
                case BatterySetting.LE1_8V_NONRECHARGE_VBAT:
                    isRecharge = true;
                    isNonRecharge = true;
                    break;
                case BatterySetting.G1_8V_VBATLI:
                    isVoltage1_8 = true;
                    break;
                case BatterySetting.G1_8V_RECHARGE_VBAT:
                    isVoltage1_8 = true;
                    isRecharge = true;
                    break;
                case BatterySetting.G1_8V_NONRECHARGE_VBAT:
                    isVoltage1_8 = true;
                    isRecharge = true;
                    isNonRecharge = true;
                    break;
            }

            // Bit 24 follows every G1_8V setting, bit 25 every RECHARGE or NONRECHARGE setting,
            // and bit 26 only NONRECHARGE. For example, G1_8V_NONRECHARGE_VBAT gives [24, 25, 26]
            // and LE1_8V_RECHARGE_VBAT gives [25].
            List<byte> indexes = new List<byte>();
            if (isVoltage1_8)
            {
                indexes.Add(24);
            }
            if (isRecharge)
            {
                indexes.Add(25);
            }
            if (isNonRecharge)
            {
                indexes.Add(26);
            }
            return indexes;
        }
    }
}
