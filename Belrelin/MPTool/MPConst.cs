/*
 * Default values and fixed parameters for the tool, kept as public static fields. None of them is
 * readonly, so any code can change them at run time. The class has a public constructor but no
 * instance members.
 */
using System.Linq;

namespace Belrelin.MPTool
{
    public sealed class MPConst
    {
        public MPConst()
        {
        }

        //
        // general
        //
        public static uint  DEFAULT_FOS_TESTTIME = 8;
        public static ushort DEFAULT_PKT_LENGTH = 31;
        public static int DEFAULT_PKT_TYPE = 31;
        // Phase detection
        // Note: The unit of freq is in MHz
        public static uint MAX_FREQ_THR = 0x3c;
        /// <summary>
        /// Together with MAX_FREQ_THR (0x3C) this gives a range of 5 to 60 MHz.
        /// </summary>
        public static uint MIN_FREQ_THR = 0x05;
        public static ushort DEFAULT_TX_RSSI_TOLERANCE = 30;
        public static ushort DEFAULT_RX_RSSI_TOLERANCE = 30;
        public static ushort DEFAULT_PV_TEST_TIMES = 500;
        public static float DEFAULT_ALL_CURRENT_TOLERANCE = 16;
        public static float DEFAULT_CURRENT_TOLERANCE = 1;
        public static int DEFAULT_CURRENT_INTERVAL = 1000;
        public static int DEFAULT_CURRENT_TIMEOUT = 10000;
        /// <summary>
        /// This is a VISA resource string: GPIB board 0, instrument address 22.
        /// </summary>
        public static string METER_INTERFACE = "GPIB0::22::INSTR";
        public static float METER_RANGE = 0.1f;
        public static float METER_RESOLUTION = 0.1f;

        public static ushort MAX_TX_TOLERANCE = 10;

        public static byte TAG_AG_DATA = 0xAF; // about NVDS data format

        public static string DEFAULT_PASSWORD = "<DEFAULT_PASSWORD>";

        public static byte DEFAULT_CAP = 13;

        public static string DEFAULT_POOL_FILE = "bdaddr.txt";

        public static int DEFAULT_MAX_DEVICES = 16;

        public static string DEFAULT_NAME = "Belrelin BT";

        public static uint DEFAULT_FSTART = 0x00000000;
        /// <summary>
        /// 0x00080000 is 512 KiB.
        /// </summary>
        public static uint DEFAULT_FSIZE = 0x00080000;
        public static uint DEFAULT_NSTART = 0x00078000;
        /// <summary>
        /// NSTART + NSIZE = 0x78000 + 0x8000 = 0x80000, so this region ends where the default F
        /// range ends.
        /// </summary>
        public static uint DEFAULT_NSIZE = 0x00008000;

        public static uint DEFAULT_MP_REGION_SIZE = 0x00001000;
        /// <summary>
        /// 0x7F000 + 0x1000 = 0x80000, so this region is the last 4 KiB, inside the N region.
        /// </summary>
        public static uint DEFAULT_MP_REGION_START = 0x0007F000;
        public static uint DEFAULT_MP_REGION_LOCK_SIZE = 0; // zero means no defect for MP Tool

        public static long OTP_HW_BIT_OFFSET = 0xFFC;

        public static byte APT_BATTIO = (byte)18;
        public static byte APT_LSIO = (byte)17;

        //
        //  factory data program
        //
        // voltage for voltage calibration from VDCDC up to 2.5V
        public static float DEFAULT_CALIBRATION_VOLT = 2.5f;

        public static float DEFAULT_CALIBRATION_RATIO = 3.2f;
    }
}
