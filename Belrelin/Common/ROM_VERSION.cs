/*
 * Lists ROM versions, each with a Description string; ROM_not_CHECK, the default zero value,
 * carries "Invalid".
 */
using System.ComponentModel;

namespace Belrelin.Common
{
    public enum ROM_VERSION
    {
        [Description("Invalid")]
        ROM_not_CHECK,
        [Description("ATMx2xx-x0x")]
        Sydney2_2,
        [Description("ATMx2xx-x1x")]
        Sydney2_3,
        [Description("ATM33xx-5")]
        Paris_B0,
        [Description("ATM34xx-5")]
        Perth
    }
}
