/*
 * Holds default settings for the tool as public static fields rather than constants, so any code
 * can change them at run time and every later reader sees the new value.
 */
using System;
using Belrelin;

namespace Belrelin
{
    public sealed class MPConst
    {
        public MPConst() { }

        public static UInt32 DEFAULT_FOS_TESTTIME = 8;
        public static UInt16 DEFAULT_PKT_LENGTH = (UInt16)31;
        public static Int32 DEFAULT_PKT_TYPE = 31;

        public static UInt32 MAX_FREQ_THR = 60;
        public static UInt32 MIN_FREQ_THR = 5;

        public static UInt16 DEFAULT_TX_RSSI_TOLERANCE = (UInt16)((30));

        public static UInt16 DEFAULT_RX_RSSI_TOLERANCE = 30;
        public static UInt16 DEFAULT_PV_TEST_TIMES = 500;

        public static Single DEFAULT_ALL_CURRENT_TOLERANCE = (Single)((16));
        public static Single DEFAULT_CURRENT_TOLERANCE = (Single)((1));

        public static Int32 DEFAULT_CURRENT_INTERVAL = 1000;
        public static Int32 DEFAULT_CURRENT_TIMEOUT = 10000;
        public static String METER_INTERFACE = "GPIB0::22::INSTR";
        public static Single METER_RANGE = (Single)((0.1));
        public static Single METER_RESOLUTION = (Single)((0.1));

        public static UInt16 MAX_TX_TOLERANCE = 10;
        public static Byte TAG_AG_DATA = ((Byte)(0xAF));
        public static Byte DEFAULT_CAP = (Byte)((13));


        public static String DEFAULT_POOL_FILE = "bdaddr.txt";
        public static Int32 DEFAULT_MAX_DEVICES = 16;
        public static String DEFAULT_NAME = "Belrelin BT";

        /// <summary>
        /// Default flash layout of 0x80000 bytes from address 0. The NVDS area at 0x78000 of size
        /// 0x8000 and the MP region at 0x7F000 of size 0x1000 both end exactly at 0x80000, so the
        /// MP region is the last 0x1000 bytes inside the NVDS area.
        /// </summary>
        public static UInt32 DEFAULT_FSTART = (UInt32)0;
        public static UInt32 DEFAULT_FSIZE = (UInt32)0x80000;
        public static UInt32 DEFAULT_NSTART = (UInt32)0x78000;
        public static UInt32 DEFAULT_NSIZE = (UInt32)0x8000;
        public static UInt32 DEFAULT_MP_REGION_SIZE = (UInt32)0x1000;
        public static UInt32 DEFAULT_MP_REGION_START = (UInt32)0x7F000;
        public static UInt32 DEFAULT_MP_REGION_LOCK_SIZE = (UInt32)0;
        /// <summary>
        /// 4092 is 4096 minus 4, the start of the last four bytes of a 4096-byte block.
        /// </summary>
        public static Int64 OTP_HW_BIT_OFFSET = 4092;
        public static Byte APT_BATTIO = (18);
        public static Byte APT_LSIO = (17);
        public static Single DEFAULT_CALIBRATION_VOLT = (Single)((2.5));
        public static Single DEFAULT_CALIBRATION_RATIO = (Single)((3.2));

    }
}
