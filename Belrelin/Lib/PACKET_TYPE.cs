/*
 * Test packet payload patterns: two pseudo-random sequences and six fixed bit patterns, with
 * implicit values 0 to 7 in declaration order.
 */
using System.ComponentModel;

namespace Belrelin.Lib
{
    public enum PACKET_TYPE
    {
        [Description("PBRS9")]
        _PRBS9,
        /// <summary>
        /// The leading underscores let member names spell out the bit pattern, since C# identifiers
        /// cannot begin with a digit.
        /// </summary>
        [Description("11110000")]
        _11110000,
        [Description("10101010")]
        _10101010,
        [Description("PBRS15")]
        _PRBS15,
        [Description("11111111")]
        _11111111,
        [Description("00000000")]
        _00000000,
        [Description("00001111")]
        _00001111,
        [Description("01010101")]
        _01010101,
    }
}
