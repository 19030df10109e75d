/*
 * Seven power levels ordered from smallest to biggest, labelled Level 0 to Level 6.
 */
using System.ComponentModel;

namespace Belrelin.MPTool
{
    public enum AGPOWERLEVEL
    {
        [Description("Level 0 (smallest)")]
        N20_DBM,
        [Description("Level 1")]
        N10_DBM,
        [Description("Level 2")]
        N06_DBM,
        /// <summary>
        /// The explicit 4 skips value 3, so Levels 3 to 6 map to 4 through 7. This matches the GAIN
        /// values for the same dBm names.
        /// </summary>
        [Description("Level 3")]
        N02_DBM = 4,
        [Description("Level 4")]
        P00_DBM,
        [Description("Level 5")]
        P02_DBM,
        [Description("Level 6 (biggest)")]
        P04_DBM
    }
}
