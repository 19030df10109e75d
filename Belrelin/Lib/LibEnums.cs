using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Belrelin.Lib
{
    // Enums and delegates of the native measuring library, passed as 32-bit values.

    public enum Level : int
    {
        ATM_LOG_LV_NONE = 0,
        ATM_LOG_LV_ERROR = 1,
        ATM_LOG_LV_WARN = 2,
        /// <summary>
        /// The levels are single bits (1, 2, 4, 8), not a simple count.
        /// </summary>
        ATM_LOG_LV_INFO = 4,
        ATM_LOG_LV_DEBUG = 8,
        ATM_LOG_LV_FATAL = 16,
    }

    /// <summary>
    /// Where a native log line comes from; the 4th argument of the log callbacks.
    /// </summary>
    public enum LogContextType : int
    {
        LOG_CTX_CLIB = 0,
        LOG_CTX_UART = 1,
        LOG_CTX_SEGGER = 2,
    }

    /// <summary>
    /// The ANSI and wide log callbacks differ only in how the string is marshalled.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool LogDelegate([MarshalAs(UnmanagedType.U4)] Level level, int DevId, [MarshalAs(UnmanagedType.LPStr)] string Str, [MarshalAs(UnmanagedType.U4)] LogContextType log_context_type);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool WLogDelegate([MarshalAs(UnmanagedType.U4)] Level level, int DevId, [MarshalAs(UnmanagedType.LPWStr)] string Str, [MarshalAs(UnmanagedType.U4)] LogContextType log_context_type);

    public enum M2_VERSION : int
    {
        ATM_CHIP_E1_E2 = 0,
        ATM_CHIP_E2_B = 1,
        ATM_CHIP_E3_AB = 2,
        ATM_CHIP_E3_C = 3,
        ATM_CHIP_UNKNOW = 255,
    }

    public enum OTP_ACTION : int
    {
        OTP_ACTION_PULL = 0,
        OTP_ACTION_PUSH = 1,
    }

    public enum OTP_HW_BIT_INDEX : uint
    {
        BIT_INDEX_OF_SWD_DISABLE = 0,
        BIT_INDEX_OF_SYSRAM_SVT_EN_HW = 1,
        BIT_INDEX_OF_SYSRAM_HVT_EN_HW = 2,
        BIT_INDEX_OF_PKG_5X5 = 3,
        BIT_INDEX_OF_STACKED_FLASH = 4,
        BIT_INDEX_OF_PDAC_0 = 5,
        BIT_INDEX_OF_PDAC_1 = 6,
        BIT_INDEX_OF_PDAC_2 = 7,
        BIT_INDEX_OF_OTP_HARV_DISABLED = 8,
        BIT_INDEX_OF_OTP_BROWNOUT_THR_0 = 9,
        BIT_INDEX_OF_OTP_BROWNOUT_THR_1 = 10,
        BIT_INDEX_OF_OTP_BROWNOUT_THR_2 = 11,
        BIT_INDEX_OF_900MHZ_SOURCE = 12,
        BIT_INDEX_OF_OTP_NABG_TRIM_0 = 15,
        BIT_INDEX_OF_OTP_NABG_TRIM_1 = 16,
        BIT_INDEX_OF_OTP_NABG_TRIM_2 = 17,
        BIT_INDEX_OF_OTP_NABG_TRIM_3 = 18,
        BIT_INDEX_OF_OTP_NABG_TRIM_4 = 19,
        BIT_INDEX_OF_OTP_NABG_TRIM_5 = 20,
        BIT_INDEX_OF_OTP_NABG_TRIM_6 = 21,
        BIT_INDEX_OF_OTP_NABG_TRIM_7 = 22,
        BIT_INDEX_OF_OTP_NABG_TRIM_8 = 23,
        BIT_INDEX_OF_IGNORE_32KHZ_XTAL_CHECK = 24,
        BIT_INDEX_OF_OTP_DISABLE_VDDIO = 25,
        BIT_INDEX_OF_OTP_HARV_TYPE = 26,
        BIT_INDEX_OF_OTP_BATT_TYPE_0 = 27,
        BIT_INDEX_OF_OTP_BATT_TYPE_1 = 28,
        BIT_INDEX_OF_OTP_DISABLE_VDD = 29,
        BIT_INDEX_OF_DISABLE_OTP_WRITES = 30,
        BIT_INDEX_OF_NO_32KHZ_XTAL_ON_BOARD = 31,
    }

    public enum RF_ACTION : int
    {
        ATM_RF_CONTINUE_ACTION_OFF = 0,
        ATM_RF_CONTINUE_ACTION_TX = 1,
        ATM_RF_CONTINUE_ACTION_RX = 2,
    }

    /// <summary>
    /// Passed as uint to Atm_MpProgramAtm_openocd, so the numbers matter.
    /// </summary>
    public enum UserBinFileFrom : int
    {
        [Description("From ATM")]
        Atm = 0,
        [Description("From user bin setting file")]
        UserBinSettingFile,
        [Description("Merge user bin setting and atm file")]
        MergeUserBinAndAtmFile,
        [Description("Don't burn user data")]
        SkipUserData,
    }

    /// <summary>
    /// Write type of a program-list entry; ToString() gives the text the native side reads.
    /// </summary>
    public enum MP_DUT_DEVICE
    {
        Flash,
        Rram,
    }

    /// <summary>
    /// TX power, sent as gain index 0..7: D6DB..._P2DB are -20, -10, -6, -4, -2, 0, +2, +4 dBm in
    /// the order of ATM2_ATM3_GAIN (D00DB is 0 dBm, value 5); D0DB leaves the beacon power in an
    /// NVDS unchanged.
    /// </summary>
    public enum GAIN
    {
        [Description("-20 dBm")]
        D6DB,
        [Description("-10 dBm")]
        D4DB,
        [Description("-6 dBm")]
        D3DB,
        [Description("-4 dBm")]
        D2DB,
        [Description("-2 dBm")]
        D1DB,
        [Description("0 dBm")]
        D00DB,
        [Description("+2 dBm")]
        _P1DB,
        [Description("+4 dBm")]
        _P2DB,
        [Description("Unchanged")]
        D0DB,
    }
}
