/*
 * Test durations in milliseconds. Each member's numeric value equals its duration, so casting a
 * member to int gives the milliseconds directly. The Description text repeats the same number for
 * display.
 */
using System.ComponentModel;

namespace Belrelin.GUI
{
    public enum TESTING_TIME
    {
        /// <summary>
        /// The steps are 50 and 100 ms, then 200 ms increments from 200 up to 3000 ms.
        /// </summary>
        [Description("50 ms")] MS50 = 50,
        [Description("100 ms")] MS100 = 100,
        [Description("200 ms")] MS200 = 200,
        [Description("400 ms")] MS400 = 400,
        [Description("600 ms")] MS600 = 600,
        [Description("800 ms")] MS800 = 800,
        [Description("1000 ms")] MS1000 = 1000,
        [Description("1200 ms")] MS1200 = 1200,
        [Description("1400 ms")] MS1400 = 1400,
        [Description("1600 ms")] MS1600 = 1600,
        [Description("1800 ms")] MS1800 = 1800,
        [Description("2000 ms")] MS2000 = 2000,
        [Description("2200 ms")] MS2200 = 2200,
        [Description("2400 ms")] MS2400 = 2400,
        [Description("2600 ms")] MS2600 = 2600,
        [Description("2800 ms")] MS2800 = 2800,
        [Description("3000 ms")] MS3000 = 3000
    }
}
