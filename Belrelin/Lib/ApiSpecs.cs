/*
 * Defines the numeric codes the library shares for test roles, PHY modes, power levels, packet
 * patterns, gain settings, IO control actions and board types. Several enums number their members
 * implicitly from zero, so a member's value is its position, and inserting one in the middle
 * shifts every later code. ATM_PHY is the base for the zero-based slot indices used by PHYS and
 * TESTPHYS.
 */
namespace Belrelin.Lib
{
    public enum ATM_ROLE
    {
        AG      = 1,
        DUT     = 2,
        APTP_AG = 3,
    }

    /// <summary>
    /// Starts at 1, not 0. PHYS and TESTPHYS subtract one from these values to get array slots, so
    /// LE_CODED_S2 (4) lands in slot 3.
    /// </summary>
    public enum ATM_PHY
    {
        LE_1M = 1,
        LE_2M = 2,
        LE_CODED_S8 = 3,
        LE_CODED_S2 = 4,
    }

    public enum AGPOWERLEVEL : int
    {
        [System.ComponentModel.Description("Level 0 (smallest)")]
        Level0  = 0,
        [System.ComponentModel.Description("Level 1")]
        Level1  = 1,
        [System.ComponentModel.Description("Level 2")]
        Level2  = 2,
        [System.ComponentModel.Description("Level 3")]
        Level3  = 3,
        [System.ComponentModel.Description("Level 4")]
        Level4  = 4,
        [System.ComponentModel.Description("Level 5")]
        Level5  = 5,
        [System.ComponentModel.Description("Level 6")]
        Level6  = 6,
        [System.ComponentModel.Description("Level 7")]
        Level7  = 7,
        [System.ComponentModel.Description("Level 8")]
        Level8  = 8,
        [System.ComponentModel.Description("Level 9")]
        Level9  = 9,
        [System.ComponentModel.Description("Level 10")]
        Level10 = 10,
        [System.ComponentModel.Description("Level 11 (biggest)")]
        Level11 = 11,
    }

    /// <summary>
    /// Only the first member is explicit, so the codes run from 0 to 7 in declaration order:
    /// ATM_PKT_TYPE_PRBS15 is 3 and ATM_PKT_TYPE_01010101 is 7.
    /// </summary>
    public enum ATM_PKTTYPE
    {
        ATM_PKT_TYPE_PRBS9 = 0,
        ATM_PKT_TYPE_11110000,
        ATM_PKT_TYPE_10101010,
        ATM_PKT_TYPE_PRBS15,
        ATM_PKT_TYPE_11111111,
        ATM_PKT_TYPE_00000000,
        ATM_PKT_TYPE_00001111,
        ATM_PKT_TYPE_01010101,
    };

    /// <summary>
    /// Members with the same name as in ATM_GAIN have different codes: P00_DBM is 5 here and 6
    /// there. A cast between the two enums therefore does not keep the name.
    /// </summary>
    public enum ATM2_ATM3_GAIN : byte
    {
        N20_DBM = 0,
        N10_DBM = 1,
        N06_DBM = 2,
        N04_DBM = 3,
        N02_DBM = 4,
        P00_DBM = 5,
        P02_DBM = 6,
        P04_DBM = 7,
    }

    public enum ATM_GAIN : byte
    {
        N20_DBM = 0,      
        N10_DBM = 1,      
        N08_DBM = 2,      
        N06_DBM = 3,      
        N04_DBM = 4,      
        N02_DBM = 5,      
        P00_DBM = 6,      
        P02_DBM = 7,      
        P04_DBM = 8,      
        P06_DBM = 9,      
        P08_DBM = 10,     
        P10_DBM = 11,     
    }

    public enum ATM_IO_CTL
    {
        SETUP = 0,
        GET,
        SET,
    };

    /// <summary>
    /// Implicit numbering from 0 runs from ATM_BOARD_ATMFG at 0 up to KIRIN at 8.
    /// </summary>
    public enum ATM_BOARD_TYPE
    {
        [System.ComponentModel.Description("APT board")]
        ATM_BOARD_ATMFG = 0,
        [System.ComponentModel.Description("Download board")]
        ATM_BOARD_ATMDL,
        [System.ComponentModel.Description("APT Plus board")]
        ATM_BOARD_ATMAPT,
        [System.ComponentModel.Description("Interface board")]
        ATM_BOARD_ATMFI,
        [System.ComponentModel.Description("Duplication")]
        ATM_BOARD_DUPLICATED,
        [System.ComponentModel.Description("Invalid board")]
        ATM_BOARD_INVALID,
        [System.ComponentModel.Description("MP board 1")]
        MPBOARD1,
        [System.ComponentModel.Description("MP board 2")]
        MPBOARD2,
        [System.ComponentModel.Description("Kirin board")]
        KIRIN,

        /// <summary>
        /// Equals the count of members before it, 9. New board types go above it to keep that true.
        /// </summary>
        ATM_BOARD_TYPE_NUM,
    }

}
