/*
 * Gain settings from -20 dBm to +4 dBm, plus a None entry, with implicit values 0 through 8 in
 * declaration order.
 */
using System.ComponentModel;

namespace Belrelin.MPTool
{
    public enum GAIN
    {
        [Description("-20 dBm")]
        GAIN_N20_DBM,
        [Description("-10 dBm")]
        GAIN_N10_DBM,
        [Description("-6 dBm")]
        GAIN_N06_DBM,
        [Description("-4 dBm")]
        GAIN_N04_DBM,
        [Description("-2 dBm")]
        GAIN_N02_DBM,
        /// <summary>
        /// TXGAIN copies the values of this member and the next two, 5, 6 and 7.
        /// </summary>
        [Description("0 dBm")]
        GAIN_P00_DBM,
        [Description("2 dBm")]
        GAIN_P02_DBM,
        [Description("4 dBm")]
        GAIN_P04_DBM,
        /// <summary>
        /// GAIN_NONE comes last with value 8, outside the dBm range.
        /// </summary>
        [Description("None")]
        GAIN_NONE
    }
}
