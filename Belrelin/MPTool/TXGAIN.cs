/*
 * The three non-negative GAIN levels, reusing GAIN's values 5, 6 and 7 so that casts between the
 * two enums match.
 */
using System.ComponentModel;

namespace Belrelin.MPTool
{
    // for power regulation test item
    public enum TXGAIN
    {
        [Description("0dBm")]
        GAIN_P00_DBM = GAIN.GAIN_P00_DBM,
        [Description("2dBm")]
        GAIN_P02_DBM = GAIN.GAIN_P02_DBM,
        [Description("4dBm")]
        GAIN_P04_DBM = GAIN.GAIN_P04_DBM,
    }
}
