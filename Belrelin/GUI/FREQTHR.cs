/*
 * Frequency threshold options in parts per million, each with a Description label, taking implicit
 * values 0 to 3.
 */
using System.ComponentModel;

namespace Belrelin.GUI
{
    public enum FREQTHR
    {
        [Description("5 PPM")]
        FREQTHR_5PPM,
        [Description("10 PPM")]
        FREQTHR_10PPM,
        [Description("15 PPM")]
        FREQTHR_15PPM,
        [Description("20 PPM")]
        FREQTHR_20PPM
    }
}
