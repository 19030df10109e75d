/*
 * Wraps a native measurement-control library for production-test boards in static methods.
 * P/Invoke declarations bind the native entry points, and most public wrappers turn the native
 * status into a bool by comparing it with 1. Board lifecycle runs through the shared static
 * Devices record. PrisaRenBoardEnum fills it with the IDs the native enumerator reports,
 * PrisaRenBoardInit and PrisaRenBoardStop set per-board init flags, and PrisaRenBoardFree releases
 * the inited boards and clears the record, so enumeration must come before init or stop. Other
 * wrappers cover flash, NVDS, OTP and RRAM programming, RF and ADC tests, building advertising
 * payloads, log callback registration, and parsing a package description from the native library
 * into an AtmFile object.
 */
using Belrelin.Common;
using JalraNor.XmlSetting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Belrelin.MPTool
{
    /// <summary>
    /// This is a activity for external APT board.
    /// This activity call diffrent processing as the Request
    /// [The nanme is AtmeasureM3]
    /// </summary>

    public class AtmMeasure
    {
        /// <summary>
        /// Passed as the secure_debug_pem argument when PrisaRenWritePrivateKey runs its program
        /// list.
        /// </summary>
        public static readonly string NO_SECURE_DEBUG_FILE = "";

        /// <summary>
        /// Typed ulong to match the baudrate parameter of Atm_MpSetUart0Baudrate, which is
        /// marshaled as an unsigned 64-bit value.
        /// </summary>
        public const ulong RAMCODE_DEFAULT_BAUDRATE = 460800UL;
        private const string SYDNEY_2_3_VERSION_KEY_WORD = "x1x";

        /// <summary>
        /// Holds the last UART pins given to PrisaRenMiscDutUartSetPin, in the order Tx, Rx, Cts,
        /// Rts. Because the field is static, every board shares this one record.
        /// </summary>
        private static byte[] pins_setting = new byte[4];

        /// <summary>
        /// Base of the private-key slots used by PrisaRenWritePrivateKey; slot n is placed at this
        /// value plus n times ATM33_PRIVATE_KEY_SLOT_SIZE.
        /// </summary>
        private static UInt32 ATM33_PRIVATE_KEY_ADDR = 0x8FF00;
        /// <summary>
        /// Slot size in bytes. It matches the 32-byte padded buffer that PrisaRenWritePrivateKey
        /// builds and is also the region size it adds to the program list.
        /// </summary>
        private static UInt32 ATM33_PRIVATE_KEY_SLOT_SIZE = 32;
        /// <summary>
        /// Handed to Atm_MpAddProgramInfo as storage_base_address when a private key is written.
        /// </summary>
        private static UInt32 ATM33_RRAM_BASE_ADDR = 0x10000000;

        #region Device Inited Record list. This should be ref of real board!!!
        /// <summary>
        /// This is record a list of boards that used as Device what it found in this computer
        /// </summary>
        private class ApiDevs
        {
            /// <summary>
            /// ID of the boards
            /// </summary>
            public ushort[] Id;
            /// <summary>
            /// Inited the boards or not
            /// </summary>
            public bool[] Inited;
            /// <summary>
            /// Both arrays start with the same length. PrisaRenBoardEnum later shrinks only Id to
            /// the enumerated count, so Inited can be longer than Id; every loop and lookup here is
            /// bounded by Id.Length.
            /// </summary>
            public ApiDevs(int num)
            {
                Id = new ushort[num];
                Inited = new bool[num];
            }
            /// <summary>
            /// Which slot for input DevId in Devices. -1 means not found.
            /// </summary>
            /// <param name="DevId"></param>
            /// <returns></returns>
            public int index_of_dev(int DevId)
            {
                // Scans the shared static Devices record, not this instance. When Devices or its
                // Id array is null, the lifted comparison with a null length is false, so the loop
                // runs zero times and the method returns -1.
                for (int i = 0; i < Devices?.Id?.Length; i++)
                {
                    if (DevId == Devices.Id[i])
                    {
                        return i;
                    }
                }
                // -1 marks an ID that enumeration did not report; is_dev_inited reads it as not
                // inited and set_dev_inited ignores it.
                return -1;
            }
            /// <summary>
            /// For input DevId is inited or not
            /// </summary>
            /// <param name="DevId"></param>
            /// <returns></returns>
            public bool is_dev_inited(int DevId)
            {
                int id = index_of_dev(DevId);
                if (id == -1)
                {
                    return false;
                }
                // Id and Inited are parallel by position, so the index found in Id selects that
                // board's flag.
                return Devices.Inited[id];
            }
            /// <summary>
            /// For input DevId set Init flag
            /// </summary>
            /// <param name="DevId"></param>
            /// <param name="is_inited"></param>
            public void set_dev_inited(int DevId, bool is_inited)
            {
                int id = index_of_dev(DevId);
                if (id == -1)
                {
                    // An unknown ID is ignored without adding an entry, so only boards listed by
                    // enumeration can carry a flag.
                    return;
                }
                Devices.Inited[id] = is_inited;
            }
        }
        /// <summary>
        /// Max number of the board in this computer
        /// </summary>
        private const byte MaxDeviceCounts = 16;
        /// <summary>
        /// Max number of this kind of boards.
        /// </summary>
        private const byte MaxAgCounts = 1;
        /// <summary>
        /// And Record the these is inited or not.
        /// </summary>
        private static ApiDevs Devices;
        #endregion
        #region DLL call of the library
        /// <summary>
        /// Takes the control flow as a UTF-16 string, the same string form that Atm_FtdiPinControl
        /// takes.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_SetRTSWaveform(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.LPWStr)]string control_flow);
        /// <summary>
        /// Writes up to num board IDs into p_array. PrisaRenBoardEnum and FindDevice use the return
        /// value as the count of valid entries.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_EnumMpBoard(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] ushort[] p_array,
            [MarshalAs(UnmanagedType.I4)] int num);

        /// <summary>
        /// Returns a board type code that PrisaRenBoardCheckType casts straight to ATM_BOARD_TYPE.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_GetDutBoardType(
            [MarshalAs(UnmanagedType.U2)]ushort DevId);
        /// <summary>
        /// Writes the COM port number into com_port by reference as a single byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_GetComPortInfo(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.U1)]ref byte com_port);

        /// <summary>
        /// A return of 1 means success; PrisaRenBoardInit stores that result as the board's inited
        /// flag.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpInitialDevice(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.U4)]uint baudrate,
            bool is_hard_flow_control);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpStopDevice(
            [MarshalAs(UnmanagedType.U2)]ushort DevId);
        /// <summary>
        /// PrisaRenBoardFree passes only the IDs flagged as inited, and it can pass an empty array
        /// with num 0.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_FreeMpBoard(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] ushort[] p_array,
            [MarshalAs(UnmanagedType.I4)] int num);

        /// <summary>
        /// Takes separate address and size pairs for the program region and for the NVDS file, plus
        /// erase flags, all in one call.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpProgramFlashNvdsToDUT_elf(ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string elf_file,
            UInt32 region_address, UInt32 region_size,
            [MarshalAs(UnmanagedType.LPWStr)] string nvds_file,
            UInt32 nvds_address, UInt32 nvds_size,
            bool is_erase_update_data, bool use_chip_erase);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpProgramFlashToDUT_elf(ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string FileName,
            UInt32 region_address, UInt32 region_size,
            bool is_erase_update_data, bool use_chip_erase);

        /// <summary>
        /// Wrapped by MpProgramAtm, which converts the UserBinFileFrom enum into the uint
        /// user_bin_from expected here.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramAtm_openocd(ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string FileName,
            [MarshalAs(UnmanagedType.LPWStr)] string UserBinFileName,
            uint user_bin_from,
            bool is_erase_update_data,
            bool use_chip_erase,
            [MarshalAs(UnmanagedType.LPWStr)] string nvds_file,
            bool is_normal_boot_when_finished,
            bool is_fast_load,
            [MarshalAs(UnmanagedType.LPWStr)] string secure_debug_pem
            );
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_CheckIsFlashProtecting(ushort DevId);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_CheckFlashCanProtect(ushort DevId);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_CheckMpRegionExists(ushort DevId, uint region_start);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpProgramMpRegion(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string mp_region_file,
            uint region_address, uint region_size, uint lock_size);
        /// <summary>
        /// Address and size travel as hex strings rather than integers; PrisaRenFlashNvdsProgram
        /// formats them as "0x" followed by lowercase hex digits.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramNvdsToDUT(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.LPWStr)]string FileName,  // The designed program code
            [MarshalAs(UnmanagedType.LPWStr)]string strAddr,     // Program start Address
            [MarshalAs(UnmanagedType.LPWStr)]string strSize);    // Program Size
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpProgramRRamNvdsToDUT(ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)]string FileName,  // The designed program code
            uint address);     // Program start Address

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpProgramRRamErase(ushort DevId,
            uint address, uint size);

        /// <summary>
        /// Uses the same string-based address and size form as Atm_MpProgramNvdsToDUT;
        /// PrisaRenFlashNvdsPull is its caller.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpPullNvdsFromDUT(ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)]string FileName,  // The designed program code
            [MarshalAs(UnmanagedType.LPWStr)]string strAddr,
            [MarshalAs(UnmanagedType.LPWStr)]string strSize);


        /// <summary>
        /// Serves both OTP directions, selected by OtpAction; PrisaRenOtpPull calls it only with
        /// OTP_ACTION_PULL.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramOtpToDUT(
            [MarshalAs(UnmanagedType.U2)] ushort DevId,
            [MarshalAs(UnmanagedType.U4)] OTP_ACTION OtpAction,
            [MarshalAs(UnmanagedType.LPWStr)]string FileName);

        /// <summary>
        /// Same signature as Atm_MpProgramOtpToDUT; PrisaRenOtpProgram calls it with
        /// OTP_ACTION_PUSH.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramOtpOnlySwdToDUT(
            [MarshalAs(UnmanagedType.U2)] ushort DevId,
            [MarshalAs(UnmanagedType.U4)] OTP_ACTION OtpAction,
            [MarshalAs(UnmanagedType.LPWStr)]string FileName);
        /// <summary>
        /// Takes one OTP_HW_BIT_INDEX per call, passed as the enum's underlying uint.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramOtpHwBits(ushort DevId, OTP_HW_BIT_INDEX Bits);

        /// <summary>
        /// address is the RAM load address taken from HciCodeInfo.program_address, not a flash
        /// storage address.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramRamToDUT(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.LPWStr)]string FileName,  // The designed program code
            [MarshalAs(UnmanagedType.U4)]uint address);     // Program start Address
        /// <summary>
        /// Adds a baud rate and four UART pin numbers to the RAM load; each pin is marshaled as one
        /// byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramHciVendorRamToDUT(
                [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
                [MarshalAs(UnmanagedType.LPWStr)]string FileName,  // The designed program code
                [MarshalAs(UnmanagedType.U4)]uint address,     // Program start Address
                [MarshalAs(UnmanagedType.U4)]uint baudrate,
                [MarshalAs(UnmanagedType.U1)]byte Tx,
                [MarshalAs(UnmanagedType.U1)]byte Rx,
                [MarshalAs(UnmanagedType.U1)]byte CTS,
                [MarshalAs(UnmanagedType.U1)]byte RTS);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpFlashDumpDUT(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,         // The Device board
            [MarshalAs(UnmanagedType.LPWStr)]string FileName,     // Flash dump file name
            UInt32 address,                                       // Dump start Address 
            UInt32 size);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpFlashChipEraseDUT(
            [MarshalAs(UnmanagedType.U2)] ushort DevId);

        /// <summary>
        /// Uses the same hex-string form as the NVDS calls; PrisaRenFlashErase documents that size
        /// 0 erases the whole flash.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpFlashEraseDUT(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,         // The Device board
            [MarshalAs(UnmanagedType.LPWStr)]string strAddr,     // Program start Address
            [MarshalAs(UnmanagedType.LPWStr)]string strSize);
        /// <summary>
        /// Takes a start address string but, unlike the NVDS and erase calls, no size string.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpValidateFlash(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.LPWStr)]string FileName,  // The designed program code
            [MarshalAs(UnmanagedType.LPWStr)]string strAddr);    // Program Size

        /// <summary>
        /// BDADDR is passed as a raw byte array with no separate length argument.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpAdvertisingTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.LPArray)]byte[] BDADDR);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpConnectionTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.LPArray)]byte[] BDADDR);
        /// <summary>
        /// CalValue is marshaled as I1 here but as U1 in Atm_MpDutCalWrite; both carry the same 8
        /// bits.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_SetCap(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE TxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.I1)]byte CalValue);    // The Cal value

        /// <summary>
        /// Returns the calibration byte and a frequency delta by reference. PrisaRenAptXtalCal
        /// fills the roles, gain and channel from RfTestRoles and RfTestParam.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpRf16MXtalCalTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE TxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE RxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_GAIN Gain,
            [MarshalAs(UnmanagedType.U4)]uint Channel,      // The RF test channel no.
            [MarshalAs(UnmanagedType.I1)]ref byte CalValue,    // The Cal result
            [MarshalAs(UnmanagedType.I4)]ref int Fdelta);

        /// <summary>
        /// The fos result comes back by reference as a signed 32-bit value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpRfFosTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE TxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE RxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)]uint Channel,      // The RF test channel no.
            [MarshalAs(UnmanagedType.U4)]ATM_PKTTYPE pkt_type,
            [MarshalAs(UnmanagedType.U4)]uint PktLen,
            [MarshalAs(UnmanagedType.I4)]ref int fos);

        /// <summary>
        /// TxCnt and RxCnt come back by reference. Rssi is a caller-supplied sbyte array, passed
        /// together with RssiCnt.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpRfPerTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE TxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE RxRole,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)]uint Channel,      // The RF test channel no.
            [MarshalAs(UnmanagedType.U4)]ATM_PKTTYPE PktType,
            [MarshalAs(UnmanagedType.U4)]uint PktLen,
            [MarshalAs(UnmanagedType.U4)]uint DurationMs,
            [MarshalAs(UnmanagedType.U2)]ref ushort TxCnt,  // The TX Packets Num
            [MarshalAs(UnmanagedType.U2)]ref ushort RxCnt,  // The RX Packets Num
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]sbyte[] Rssi,    // The Rssi of the RX packets
            [MarshalAs(UnmanagedType.U4)]uint RssiCnt);

        /// <summary>
        /// AtmAdvStart passes the padded array length here, not the used length stored in the
        /// payload's first byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_AdvStart([MarshalAs(UnmanagedType.U2)]ushort DevId,
                                        [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,
                                        [MarshalAs(UnmanagedType.LPArray, SizeConst = 255)]byte[] payload,
                                        int payload_length);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_AdvStop([MarshalAs(UnmanagedType.U2)]ushort DevId, [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_WuRxSendTxPacket([MarshalAs(UnmanagedType.U2)]ushort DevId, [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_WuRxResetRx([MarshalAs(UnmanagedType.U2)]ushort DevId, [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role);
        /// <summary>
        /// Takes two lower bounds, one for each RX counter; AtmWuRxCheckRxCount passes them through
        /// unchanged.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_WuRxCheckRxCount([MarshalAs(UnmanagedType.U2)]ushort DevId, [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role, int count1_lower, int count2_lower);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_Mp32kCrystalTest([MarshalAs(UnmanagedType.U2)]ushort DevId);

        /// <summary>
        /// baudrate is marshaled as an unsigned 64-bit value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpSetUart0Baudrate([MarshalAs(UnmanagedType.U2)]ushort DevId,
                                                        [MarshalAs(UnmanagedType.U8)]ulong baudrate);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpSetUartRxEnable([MarshalAs(UnmanagedType.U2)] ushort DevId);
        /// <summary>
        /// Write half of a write/read pair for one calibration byte per role; Atm_MpDutCalRead is
        /// the read half.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpDutCalWrite(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // Role
            [MarshalAs(UnmanagedType.U1)]byte CalValue);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpDutCalRead(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // Role
            [MarshalAs(UnmanagedType.U1)]ref byte CalValue);

        /// <summary>
        /// Takes one RF_ACTION; the only wrapper here, PrisaRenUnitRfTxContinue, sends
        /// ATM_RF_CONTINUE_ACTION_TX.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfContinueAction(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]RF_ACTION Action
            );

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfReceiverTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)]uint Channel,      // The RF test channel no.
            [MarshalAs(UnmanagedType.U4)]ATM_PKTTYPE PktType,
            [MarshalAs(UnmanagedType.U4)]uint PktLen);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfSwitchTxPowerGain(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Tx Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_GAIN Gain);

        /// <summary>
        /// PktNum receives the collected packet count by reference when the test ends.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfTestEnd(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Role in the Device
            [MarshalAs(UnmanagedType.U2)]ref ushort PktNum);  // The Collected pkts num

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfTestingReadRssi(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Role in the Device
            [MarshalAs(UnmanagedType.I1)]ref sbyte Rssi);     // The Rssi collected

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfTransmitterReadCount(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Role in the Device
            [MarshalAs(UnmanagedType.U2)]ref ushort Count);   // The Tx Packets Number

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_RfTransmitterTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Role in the Device
            [MarshalAs(UnmanagedType.U4)]ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)]uint Channel,      // The RF test channel no.
            [MarshalAs(UnmanagedType.U4)]ATM_PKTTYPE PktType,   // The Packet Type
            [MarshalAs(UnmanagedType.U4)]uint PktLen);    // The Packet Len



        /// <summary>
        /// The chip version is written back through a by-reference 32-bit M2_VERSION.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpChipVersionQuery(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // the Role in the Device
            [MarshalAs(UnmanagedType.U4)]ref M2_VERSION cv);  // the pointer of the chip version

        /// <summary>
        /// ANSI call. rom_version is a caller buffer limited to size_of_rom_version, and
        /// is_flash_protecting comes back as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int Atm_MpChipInfo(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            bool enableHWReset,
            bool enableSWDWakeup,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder rom_version,
            [MarshalAs(UnmanagedType.U4)] int size_of_rom_version,
            [MarshalAs(UnmanagedType.Bool)] out bool is_flash_protecting);

        /// <summary>
        /// Takes the same reset and SWD wake-up flags as Atm_MpChipInfo but returns no chip
        /// information.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int Atm_MpResetAndPowerControl(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            bool enableHWReset,
            bool enableSWDWakeup);

        /// <summary>
        /// One entry point serves setup, read and write of an IO, selected by ATM_IO_CTL. value is
        /// passed by reference, so it can carry data in and out.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpIOControl(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            [MarshalAs(UnmanagedType.U4)]ATM_IO_CTL ctl,// The Control
            [MarshalAs(UnmanagedType.U1)]byte IoNum,    // The Number of the IO
            [MarshalAs(UnmanagedType.U1)]ref byte value);     // The value: 0/1 for Lo/Hi


        /// <summary>
        /// ch is documented as 0 to 15 but is not checked on the managed side.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MPGadcChResultGet(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            [MarshalAs(UnmanagedType.U1)]byte ch,       // 0~15
            [MarshalAs(UnmanagedType.R4)]ref float volt,
            [MarshalAs(UnmanagedType.I2)]ref short raw,
            [MarshalAs(UnmanagedType.U4)]ref uint CurCaliVal);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MPGadcCaliResultGet(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            [MarshalAs(UnmanagedType.U1)]byte ch,       // 0~15
            [MarshalAs(UnmanagedType.U4)]ref uint NewCaliVal);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MPGadcCaliSetting(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            [MarshalAs(UnmanagedType.R4)]float volt,
            [MarshalAs(UnmanagedType.R4)]float ratio);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MPGadcCaliStart(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            [MarshalAs(UnmanagedType.U1)]byte ch,       // 0~15
            [MarshalAs(UnmanagedType.U1)]byte gext);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MPGadcChStart(
        [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
        [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
        [MarshalAs(UnmanagedType.U1)]byte ch,       // 0~15
        [MarshalAs(UnmanagedType.U1)]byte gext);

        /// <summary>
        /// test_times is an input; counts comes back by reference.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpPVTest(
        [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
        [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
        [MarshalAs(UnmanagedType.U2)]ushort test_times,
        [MarshalAs(UnmanagedType.U2)]ref ushort counts
            );

        /// <summary>
        /// result is a caller buffer whose capacity is passed in size_of_result.
        /// PrisaRenMiscGyroSelfTest returns the text shapes listed above to its caller.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int Atm_MpGyroSelfTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            // The result:
            // Pass: "SelfTest-Pass/ChipId=%d/X:%d,%d/Y:%d,%d/Z:%d,%d/ZST:%d,%d"
            // Fail: "SelfTest-Fail/ChipId=%d/X:%d,%d/Y:%d,%d/Z:%d,%d/ZST:%d,%d"
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder result,
            [MarshalAs(UnmanagedType.U4)] int size_of_result);

        /// <summary>
        /// Same buffer contract as Atm_MpGyroSelfTest, with the calibration text shapes listed
        /// above.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int Atm_MpGyroCalibrationTest(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role,   // The Role
            // The result:
            // Pass: "3X3 Calibration-PASS/ChipId=%d/1.82,-2.74,-0.61/0.98,-0.40,1.48/0.05,0.36,0.10/0.08/60.60/30.0,27.0"
            // Fail: "3X3 Calibration-Fail/ChipId=%d/1.82,-2.74,-0.61/0.98,-0.40,1.48/0.05,0.36,0.10/0.08/60.60/30.0,27.0"
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder result,
            [MarshalAs(UnmanagedType.U4)] int size_of_result);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpResetDevice(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]ATM_ROLE Role);   // The Role

        /// <summary>
        /// Comes from a separate DUT control library and returns void, so setting a timeout here
        /// reports no status.
        /// </summary>
        [DllImport("ATM_DutCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Atm_SetDutCommandTimeout(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]uint timeout);

        /// <summary>
        /// Counterpart of Atm_SetDutCommandTimeout, in the golden-unit control library.
        /// </summary>
        [DllImport("ATM_GoldenCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Atm_SetGoldenCommandTimeout(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,      // The Device board
            [MarshalAs(UnmanagedType.U4)]uint timeout);

        /// <summary>
        /// Native log callback with an ANSI string; WLogDelegate is its UTF-16 twin. The bool
        /// return value goes back to the native caller.
        /// </summary>
        public delegate bool LogDelegate([MarshalAs(UnmanagedType.U4)] Level level, int DevId, [MarshalAs(UnmanagedType.LPStr)] string Str);
        public delegate bool WLogDelegate([MarshalAs(UnmanagedType.U4)] Level level, int DevId, [MarshalAs(UnmanagedType.LPWStr)] string Str);
        /// <summary>
        /// Keeps the registered log delegates reachable from a static field, so the garbage
        /// collector does not reclaim them while native code holds their function pointers.
        /// </summary>
        private class AvoidLogDelegateGC
        {
            public LogDelegate log;
            public WLogDelegate wlog;
        }
        /// <summary>
        /// Single process-wide holder; each new registration replaces both delegates.
        /// </summary>
        private static AvoidLogDelegateGC avoid_log_delegategc = new AvoidLogDelegateGC();

        /// <summary>
        /// Receives function pointers built from the delegates. PrisaRenMiscLogCbReg stores the
        /// delegates in avoid_log_delegategc before calling this.
        /// </summary>
        [DllImport("Atm_Log.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RegisterLogPrintCb(
            [MarshalAs(UnmanagedType.FunctionPtr)]LogDelegate log,
            [MarshalAs(UnmanagedType.FunctionPtr)]WLogDelegate wlog);

        [DllImport("Atm_Log.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogLevel(
            [MarshalAs(UnmanagedType.U4)]Level LogLevel);

        /// <summary>
        /// enabled is an int flag; PrisaRenMiscDutFwLogEn maps true to 1 and false to 0.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpDutMonitorLog(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.I4)]int enabled);

        /// <summary>
        /// Pins are widened to 16-bit values here, while PrisaRenMiscDutUartSetPin takes them as
        /// bytes.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpDeviceUartPinAssign(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.U2)]ushort Tx,
            [MarshalAs(UnmanagedType.U2)]ushort Rx,
            [MarshalAs(UnmanagedType.U2)]ushort Cts,
            [MarshalAs(UnmanagedType.U2)]ushort Rts);

        /// <summary>
        /// Writes a result string of at most xml_size characters into xml, which GetAtmFileInfor
        /// parses with ClibRet. atm_path has no MarshalAs attribute, so it uses the default string
        /// marshaling.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_GetAtmFileInfor(string atm_path,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder xml, UInt32 xml_size);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_DecodeFlashFileFromAtm(string atm_path, string target_flash_path, string label);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_DecodeFlashNvdsFileFromAtm(string atm_path, string target_flash_nvds_path);


        /// <summary>
        /// has_power_before_control defaults to true; Atm_FtdiAllPinLow is the shown caller that
        /// passes false.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_FtdiPinControl(
            ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string control_flow,
            bool has_power_before_control = true);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_FtdiPowerOn(ushort DevId);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_FtdiPowerOff(ushort DevId);


        /// <summary>
        /// Wrapped by MpProgram_mpbin, which supplies defaults for the NVDS file and the boot
        /// options.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Atm_MpProgramRRamFwToDUT_mpbin(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName,
            bool is_erase_update_data, bool use_chip_erase, [MarshalAs(UnmanagedType.LPWStr)] string nvds_file,
            bool is_normal_boot_when_finished, bool is_fast_download);

        /// <summary>
        /// Ratchet_value is an ANSI output buffer supplied by the caller.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpDumpSecJrnl(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.LPStr)] StringBuilder Ratchet_value);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpPushSecJrnl(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, bool is_ratchet_data);

        /// <summary>
        /// The numeric values must line up with the native return codes: Fail 0, Success 1,
        /// NotReady 2.
        /// </summary>
        public enum CLibGetTempResult
        {
            Fail = 0,
            Success,
            NotReady
        }
        /// <summary>
        /// Returns CLibGetTempResult directly instead of an int, and writes the temperature by
        /// reference as a 16-bit value; max_retry_times is passed unchanged.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CLibGetTempResult Atm_Get_LMP6DSOP_Temperature(ushort DevId,
            int max_retry_times, [MarshalAs(UnmanagedType.I2)] ref short temperature);

        /// <summary>
        /// indexes is marshaled as a fixed-size byte array, and indexes_counts travels alongside it
        /// as a single byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpSetOtpAtm33(ushort DevId, bool is_log_before_set, bool is_log_after_set, bool is_log_after_reset, [MarshalAs(UnmanagedType.LPArray, SizeConst = 64)] byte[] indexes, [MarshalAs(UnmanagedType.U1)] byte indexes_counts);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_ReOpenUartComport(ushort DevId);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_CloseUartComport(ushort DevId);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_NormalReset(ushort DevId);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_SetRomVersion(ushort DevId, [MarshalAs(UnmanagedType.U4)] ROM_VERSION rom_version);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpDumpRram(
            [MarshalAs(UnmanagedType.U2)]ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.U4)] uint address,
            [MarshalAs(UnmanagedType.U4)]uint size);

        /// <summary>
        /// Sets a process-wide default; unlike the per-board timeout calls, it takes no DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int atm_set_default_tcl_timeout([MarshalAs(UnmanagedType.U4)] uint default_timeout);

        /// <summary>
        /// Registers a procedure name together with its own timeout, again without a DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int atm_add_exclude_proc([MarshalAs(UnmanagedType.LPWStr)] string proc, uint timeout);

        /// <summary>
        /// First step of the program-list sequence shown in PrisaRenWritePrivateKey: reset the
        /// list, add entries with Atm_MpAddProgramInfo, then run it with Atm_MpRunProgramInfoList.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_ResetProgramList([MarshalAs(UnmanagedType.U2)] ushort DevId);

        /// <summary>
        /// bin_file is a BIN file, do not support varity apple file like mpbin, mphex etc.
        /// Add a BIN file to the program list
        /// </summary>
        /// <param name="DevId">device id</param>
        /// <param name="bin_addr">bin file you wnat to program</param>
        /// <param name="region_start">program program region start addr</param>
        /// <param name="region_size">program program region size</param>
        /// <param name="storage_base_address">program program region storage base address</param>
        /// <param name="bin_name">bin name</param>
        /// <param name="bin_file">bin file name</param>
        /// <param name="write_type">supports "Normal" or "Rram"</param>
        /// <returns></returns>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpAddProgramInfo([MarshalAs(UnmanagedType.U2)] ushort DevId, [MarshalAs(UnmanagedType.U4)] UInt32 bin_addr,
            [MarshalAs(UnmanagedType.U4)] UInt32 region_start, [MarshalAs(UnmanagedType.U4)] UInt32 region_size,
            [MarshalAs(UnmanagedType.U4)] UInt32 storage_base_address,
            [MarshalAs(UnmanagedType.LPWStr)] string bin_name, [MarshalAs(UnmanagedType.LPWStr)] string bin_file,
            [MarshalAs(UnmanagedType.LPWStr)] string write_type);

        /// <summary>
        /// Runs the queued list; the boot, fast-load and chip-erase flags and secure_debug_pem
        /// apply to the whole run.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Atm_MpRunProgramInfoList([MarshalAs(UnmanagedType.U2)] ushort DevId,
            bool is_normal_boot_when_finished,
            bool is_fast_load,
            bool use_chip_erase,
            [MarshalAs(UnmanagedType.LPWStr)] string secure_debug_pem
            );

        /// <summary>
        /// Returns void, so there is no status to check.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetSecureDebugPem(
            [MarshalAs(UnmanagedType.U2)] ushort DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string pemfile);

        #endregion
        #region Board
        /// <summary>
        /// Enum all the boards found on this computer.
        /// </summary>
        /// <returns></returns>
        public static ushort[] PrisaRenBoardEnum()
        {
            // Releases the boards inited under the previous record before the record is replaced,
            // so their init state is not dropped unreleased.
            PrisaRenBoardFree();
            // Makes room for 17 IDs, one more than MaxDeviceCounts; every init flag starts false.
            Devices = new ApiDevs(MaxDeviceCounts + 1);
            // The native call writes up to the array length and returns how many IDs it wrote.
            int cnt = Atm_EnumMpBoard(Devices.Id, Devices.Id.Length);
            // Trims Id to the real count. For example, 2 boards found leaves a 2-element Id while
            // Inited keeps its 17 entries.
            Array.Resize(ref Devices.Id, cnt);
            // Returns the record's own array, so any change a caller makes to it also changes the
            // IDs that later lookups use.
            return Devices.Id;
        }

        /// <summary>
        /// Check whether the board is found on this computer
        /// </summary>
        /// <returns></returns>
        public static bool FindDevice(ushort dev_id)
        {
            // found works inverted: it starts true and becomes false on a match, so the final
            // !found is true exactly when dev_id is listed.
            bool found = true;
            //check if the device is not in list
            ushort[] ids = new ushort[MaxDeviceCounts + 1];
            // Enumerates into a local array and leaves the Devices record and its init flags
            // untouched, so this check does not depend on PrisaRenBoardEnum.
            int cnt = Atm_EnumMpBoard(ids, ids.Length);
            // Take(cnt) skips the unused tail of the buffer; a cnt larger than the buffer stops at
            // its end, and a cnt of 0 or below yields no IDs.
            foreach (ushort id in ids.Take(cnt))
            {
                if (dev_id == id)
                {
                    found = false;
                    break;
                }
            }
            return !found;
        }

        /// <summary>
        /// Free all the boards
        /// </summary>
        public static void PrisaRenBoardFree()
        {
            // With a null record this test is false, because null does not equal 0, so the method
            // continues and calls Atm_FreeMpBoard with an empty list. Only a record holding zero
            // IDs returns early here.
            if (Devices?.Id?.Length == 0)
            {
                return;
            }

            var id_boards = new List<ushort>();
            // Collects only boards whose Inited flag is set; boards that were enumerated but never
            // inited are not passed to the free call.
            for (int i = 0; i < Devices?.Id?.Length; i++)
            {
                if (Devices.Inited[i] == true)
                {
                    id_boards.Add(Devices.Id[i]);
                }
            }
            Atm_FreeMpBoard(id_boards.ToArray(), id_boards.Count);
            // After the record is cleared, PrisaRenBoardInit and PrisaRenBoardStop need a new
            // PrisaRenBoardEnum before they can be used.
            Devices = null;
        }

        /// <summary>
        /// Values run from 0 to 5 in declaration order, and ATM_BOARD_TYPE_NUM equals 6, the number
        /// of named types. Because PrisaRenBoardCheckType casts native codes directly, this order
        /// has to match the native numbering.
        /// </summary>
        public enum ATM_BOARD_TYPE : int
        {
            #region binder
            [Description("APT board")]
            ATM_BOARD_ATMFG = 0,
            [Description("Download board")]
            ATM_BOARD_ATMDL,
            [Description("APT Plus board")]
            ATM_BOARD_ATMAPT,
            [Description("Interface board")]
            ATM_BOARD_ATMFI,
            [Description("Duplication")]
            ATM_BOARD_DUPLICATED,
            [Description("Invalid board")]
            ATM_BOARD_INVALID,
            ATM_BOARD_TYPE_NUM,
            #endregion
        }

        /// <summary>
        /// Get the board information of the input DevId
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static ATM_BOARD_TYPE PrisaRenBoardCheckType(ushort DevId)
        {
            // Any int from the native side is cast as is, so an out-of-range code yields an
            // unnamed enum value rather than an error.
            return (ATM_BOARD_TYPE)Atm_GetDutBoardType(DevId);
        }

        /// <summary>
        /// Get the board COM INFO of the input DevId
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static int PrisaRenBoardComPort(ushort DevId, ref byte com_port)
        {
            // Passes the native status through unchanged instead of converting it to bool.
            return Atm_GetComPortInfo(DevId, ref com_port);
        }

        /// <summary>
        /// Init the Device Board And Record it
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static bool PrisaRenBoardInit(ushort DevId, uint baudrate, bool is_hard_flow_control)
        {
            // Devices must already be filled by PrisaRenBoardEnum. If it is null, this line throws
            // NullReferenceException instead of returning false.
            if (Devices.index_of_dev(DevId) == -1)
            {
                MPLoggerService.LOG(DevId).Debug("PrisaRenBoardInit can't find " + $"deivce {DevId}");
                return false;
            }
            // An already inited board returns true without calling the native layer, so the
            // baudrate and flow control given in this call are not applied.
            if (Devices.is_dev_inited(DevId))
            {
                MPLoggerService.LOG(DevId).Debug("Device has inited, return");
                return true;
            }
            // Native success is 1; any other value counts as failure.
            bool ret = Atm_MpInitialDevice(DevId, baudrate, is_hard_flow_control) == 1;

            if (!ret)
            {
                MPLoggerService.LOG(DevId).Debug("Init fails, maybe com port is occupied");
            }

            // Stores the outcome either way, so a failed init leaves the flag false and a later
            // call tries the native init again.
            Devices.set_dev_inited(DevId, ret);
            return ret;
        }
        /// <summary>
        /// Stop the Device Board And Mark It
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static bool PrisaRenBoardStop(ushort DevId)
        {
            // Like PrisaRenBoardInit, this depends on the record filled by PrisaRenBoardEnum; an
            // unlisted ID returns false.
            if (Devices.index_of_dev(DevId) == -1)
            {
                MPLoggerService.LOG(DevId).Debug("PrisaRenBoardStop can't find " + $"deivce {DevId}");
                return false;
            }
            // Stopping a board that was never inited counts as success, and no native call is
            // made.
            if (!Devices.is_dev_inited(DevId))
            {
                MPLoggerService.LOG(DevId).Debug("Skip PrisaRenBoardStop, " + $"device {DevId} not inited.");
                return true;
            }

            bool ret = Atm_MpStopDevice(DevId) == 1;

            if (!ret)
            {
                MPLoggerService.LOG(DevId).Debug("Stop fails, maybe com port is occupied");
            }

            // The flag is cleared even when the native stop fails, so the next PrisaRenBoardInit
            // calls the native init again.
            Devices.set_dev_inited(DevId, false);
            return ret;
        }

        /// <summary>
        /// Reset the Device Board
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static bool PrisaRenBoardReset(ushort DevId, ATM_ROLE Role)
        {
            return Atm_MpResetDevice(DevId, Role) == 1;
        }
        #endregion

        #region FLASH
        /// <summary>
        /// validate a flash file
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="FileName"></param>
        /// <param name="addr">program start address of flash</param>
        /// <returns></returns>
        public static bool PrisaRenFlashFwValidate(ushort DevId, string FileName, uint addr = 0)
        {
            // Turns the address into a hex string; for example, 0x78000 becomes "0x78000" and 0
            // becomes "0x0". The outer string.Format has no arguments and returns the text
            // unchanged, since that text contains no braces.
            string strAddr = string.Format(string.Format("0x{0:x}", addr));
            return Atm_MpValidateFlash(DevId, FileName, strAddr) == 1;
        }

        /// <summary>
        /// The defaults give a 0x8000-byte NVDS window starting at 0x78000, which ends at 0x80000.
        /// Both values are sent as hex strings, here "0x78000" and "0x8000".
        /// </summary>
        public static bool PrisaRenFlashNvdsProgram(ushort DevId, string FileName, uint nvdsaddr = 0x78000, uint nvdssize = 0x8000)
        {
            string strAddr = null, strSize = null;
            strAddr = string.Format(string.Format("0x{0:x}", nvdsaddr));
            strSize = string.Format(string.Format("0x{0:x}", nvdssize));

            return Atm_MpProgramNvdsToDUT(DevId, FileName, strAddr, strSize) == 1;
        }
        /// <summary>
        /// Pull Nvds of DEV board.
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="FileName"></param>
        /// <param name="nvdsaddr"></param>
        /// <param name="nvdssize"></param>
        /// <returns></returns>
        public static bool PrisaRenFlashNvdsPull(ushort DevId, string FileName, uint nvdsaddr = 0x78000, uint nvdssize = 0x8000)
        {
            // Uses the same default NVDS window and hex-string form as PrisaRenFlashNvdsProgram, so a
            // pull and a push of the defaults cover the same bytes.
            string strAddr = null, strSize = null;
            strAddr = string.Format(string.Format("0x{0:x}", nvdsaddr));
            strSize = string.Format(string.Format("0x{0:x}", nvdssize));
            return Atm_MpPullNvdsFromDUT(DevId, FileName, strAddr, strSize) == 1;
        }
        /// <summary>
        /// Pull Otp of DUT board
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public static bool PrisaRenOtpPull(ushort DevId, string FileName)
        {
            // Reads OTP into FileName through the general OTP entry point with the pull action.
            return Atm_MpProgramOtpToDUT(DevId, OTP_ACTION.OTP_ACTION_PULL, FileName) == 1;
        }
        /// <summary>
        /// Program Otp of Dut board
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public static ReturnVar<bool> PrisaRenOtpProgram(ushort DevId, string FileName)
        {

            // Returns a ReturnVar so the caller receives a message as well as the result:
            // "SUCCESS" is appended on success and a failure note otherwise.
            ReturnVar<bool> ret = new ReturnVar<bool>();
            // Programming uses the SWD-only native entry point, while PrisaRenOtpPull uses the
            // general one.
            ret.ret = Atm_MpProgramOtpOnlySwdToDUT(DevId, OTP_ACTION.OTP_ACTION_PUSH, FileName) == 1;
            if (!ret.ret)
            {
                ret.msg += "Program OTP by SWD failed!";
                return ret;
            }
            ret.msg += "SUCCESS";
            return ret;
        }

        /// <summary>
        /// Programs one OTP hardware bit per call.
        /// </summary>
        public static bool PrisaRenOtpProgramHwBits(ushort DevId, OTP_HW_BIT_INDEX bit_index)
        {
            return Atm_MpProgramOtpHwBits(DevId, bit_index) == 1;
        }
        /// <summary>
        /// Program Fw of DUT
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="hci_code_info">the file and the runram address, NOTE: this is not the program storage address</param>
        /// <returns></returns>
        public static bool PrisaRenRamFwProgram(ushort DevId, HciCodeInfo hci_code_info)
        {
            // Loads the file at hci_code_info.path to its program_address, the RAM run address;
            // resume_address is not passed on.
            return Atm_MpProgramRamToDUT(DevId, hci_code_info.path, hci_code_info.program_address) == 1;
        }
        /// <summary>
        /// Same as PrisaRenRamFwProgram, but also passes a UART baud rate and four pin numbers.
        /// </summary>
        public static bool PrisaRenProgramHciVendorRamToDUT(ushort DevId, HciCodeInfo hci_code_info, uint baudrate, byte Tx, byte Rx, byte CTS, byte RTS)
        {
            return Atm_MpProgramHciVendorRamToDUT(DevId, hci_code_info.path, hci_code_info.program_address, baudrate, Tx, Rx, CTS, RTS) == 1;
        }
        /// <summary>
        /// Erase all flash if size = 0
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="addr">NOTE: this is not a flash storage address.</param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static bool PrisaRenFlashErase(ushort DevId, uint addr, uint size)
        {
            // Both values go out as hex strings; for example, addr 0x1000 with size 0 becomes
            // "0x1000" and "0x0", which is the whole-flash case described above.
            string strAddr = null, strSize = null;
            strAddr = string.Format(string.Format("0x{0:x}", addr));
            strSize = string.Format(string.Format("0x{0:x}", size));
            return Atm_MpFlashEraseDUT(DevId, strAddr, strSize) == 1;
        }
        public static bool MpProgramAtm(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.LPWStr)] string UserBinFileName,
            UserBinFileFrom user_bin_from, bool is_erase_update_data, bool use_chip_erase, [MarshalAs(UnmanagedType.LPWStr)] string nvds_file,
            bool is_normal_boot_when_finished,
            bool is_fast_download,
            string secure_debug_pem)
        {
            // user_bin_from is sent as its numeric enum value; for example, MergeUserBinAndAtmFile
            // becomes 2.
            return Atm_MpProgramAtm_openocd(DevId, FileName, UserBinFileName, (UInt32)user_bin_from, is_erase_update_data, use_chip_erase, nvds_file, is_normal_boot_when_finished, is_fast_download, secure_debug_pem) == 1;
        }
        #endregion
        #region Applications
        /// <summary>
        /// Using BTMate board test on the DUT
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static bool PrisaRenAptAdvTest(ushort DevId, byte[] BDADDR)
        {
            // BDADDR is forwarded as is; the wrapper does not check its length.
            return Atm_MpAdvertisingTest(DevId, BDADDR) == 1;
        }
        /// <summary>
        /// Creat a connection betwwen BTMate and DUT
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        public static bool PrisaRenAptConnTest(ushort DevId, byte[] BDADDR)
        {
            return Atm_MpConnectionTest(DevId, BDADDR) == 1;
        }
        public static bool PrisaRenAptXtalCal(ushort DevId, RfTestRoles roles, RfTestParam param, ref byte CalValue, ref int Fdelta)
        {
            // Unpacks roles.Tx, roles.Rx, param.Gain and param.Channel into the native calibration
            // call; CalValue and Fdelta are written back through the refs.
            return Atm_MpRf16MXtalCalTest(DevId, roles.Tx, roles.Rx, param.Gain, param.Channel, ref CalValue, ref Fdelta) == 1;
        }
        public static bool PrisaRenAptFosTest(ushort DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen, ref int Fdelta)
        {
            int ret = Atm_MpRfFosTest(DevId, TxRole, RxRole, Phy, Channel, PktType, PktLen, ref Fdelta);
            return ret == 1;
        }
        /// <summary>
        /// The caller must allocate Rssi before the call; it is passed on as is with RssiCnt.
        /// </summary>
        public static bool PrisaRenAptPerTest(ushort DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen, uint DurationMs, ref ushort TxCnt, ref ushort RxCnt, sbyte[] Rssi, uint RssiCnt)
        {
            return Atm_MpRfPerTest(DevId, TxRole, RxRole, Phy, Channel, PktType, PktLen, DurationMs, ref TxCnt, ref RxCnt, Rssi, RssiCnt) == 1;
        }
        #endregion Applications
        #region ADV
        /// <summary>
        /// Builds a length-prefixed advertising payload from arguments shaped like
        /// --0xTT.ascii=text or --0xTT.hex=digits, where TT is a two-digit hex type. Each argument
        /// becomes an entry made of a length byte, the type byte and the data, and the first byte
        /// of the payload holds the total length of all entries. Arguments that do not start with
        /// --0x are skipped.
        /// </summary>
        public static bool AtmAdvStart(ushort DevId, ATM_ROLE Role, string[] args)
        {

            //Input args sample:
            //[--0x09.ascii=EC 26-D780-UD][--0x03.hex=AA55BB039843DE37][--0x02.ascii=1234][--0x04.ascii=werqw]
            // AtmeasureM eng -m4 -I RennoDor.xml adv start --0x09.ascii=EC 26-D780-UD --0x03.hex="AA55BB039843DE37" --0x02.ascii=1234 --0x04.ascii=werqw
            List<byte> pl = new List<byte>();

            try
            {
                // Placeholder for the total length, filled in after every entry has been added.
                pl.Add(0);
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].StartsWith("--0x"))
                    {
                        // Takes the two characters after "--0x". An argument shorter than six
                        // characters makes Substring throw, and the catch below turns that into a
                        // false result.
                        string typestr = args[i].Substring(4, 2);
                        byte type = 0;
                        // Parses the type as hex, so "09" gives 0x09 and "FF" gives 0xFF; a
                        // non-hex pair such as "0G" throws, and the method returns false.
                        if (!byte.TryParse(typestr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type))
                        {
                            throw new System.Exception("Illegal format of type id: " + typestr);
                        }
                        // The remainder after the type; for example, "--0x09.ascii=AB" yields
                        // ".ascii=AB".
                        string str = args[i].Substring(6);

                        if (str.StartsWith(".ascii="))
                        {
                            string str2 = str.Substring(".ascii=".Length);
                            // The entry length counts the type byte plus the data, so "AB" gives a
                            // length of 3.
                            pl.Add((byte)(str2.Length + 1));
                            pl.Add(type);

                            foreach (char ch in str2)
                            {
                                // Each char is cast to a byte, which keeps only its low 8 bits, so
                                // characters above U+00FF do not survive unchanged.
                                pl.Add((byte)ch);
                            }
                        }
                        else if (str.StartsWith(".hex="))
                        {
                            string str2 = str.Substring(".hex=".Length);
                            byte[] bte = null;
                            // Converts the hex text with the shared converter; any exception it
                            // raises lands in the catch below.
                            bte = Belrelin.Common.DataConverter.HexStringToByteArray(str2);
                            // Follows the same length rule as the ASCII branch; for example, 8 hex
                            // bytes give a length byte of 9.
                            pl.Add((byte)(bte.Length + 1));
                            pl.Add(type);
                            pl.AddRange(bte);

                        }
                        else
                        {
                            // A type with neither .ascii= nor .hex= stops the whole build, and the
                            // method returns false.
                            throw new System.Exception("0x" + typestr + " has no datatype, please use --0x" + typestr + ".{datatype}=...");
                        }
                    }
                }
                // The limit includes the leading total-length byte, so at most 31 bytes of entries
                // fit.
                if (pl.Count > ADV_MAX_PAYLOAD_LEN)
                {
                    throw new System.Exception("After converter, payload is to long!");
                }
                // For example, a single --0x09.ascii=AB gives [0, 3, 0x09, 'A', 'B'], which is
                // five bytes, so the first byte becomes 4.
                pl[0] = (byte)(pl.Count - 1);

                // Zero-pads up to ADV_MAX_PAYLOAD_LEN; together with the check above, this makes
                // the array sent below exactly 32 bytes.
                for (int i = pl.Count; i < ADV_MAX_PAYLOAD_LEN; i++)
                {
                    pl.Add(0);
                }

            }
            catch (System.Exception ex)
            {

                // The error goes to the console rather than to MPLoggerService, and the native
                // advertising start is not called.
                Console.WriteLine(ex.Message);
                return false;
            }

            // Passes the padded count of 32 as payload_length, not the used length stored in the
            // first byte.
            return Atm_AdvStart(DevId, Role, pl.ToArray(), pl.Count) == 1;
        }
        /// <summary>
        /// Stop the Adv running in BTMate
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <returns></returns>
        public static bool AtmAdvStop(ushort DevId, ATM_ROLE Role)
        {
            // Only maps the native status to bool; it keeps no advertising state on the managed
            // side.
            return Atm_AdvStop(DevId, Role) == 1;
        }
        #endregion
        #region WURX
        /// <summary>
        /// Send a Wurx packet from DUT
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <returns></returns>
        public static bool AtmWuRxSendTxPacket(ushort DevId, ATM_ROLE Role)
        {
            return Atm_WuRxSendTxPacket(DevId, Role) == 1;
        }
        /// <summary>
        /// Reset the Wurx RX
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <returns></returns>
        public static bool AtmWuRxResetRx(ushort DevId, ATM_ROLE Role)
        {
            return Atm_WuRxResetRx(DevId, Role) == 1;
        }
        /// <summary>
        /// Chech the two counter of the Wurx RX
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="count1_lower"></param>
        /// <param name="count2_lower"></param>
        /// <returns></returns>
        public static bool AtmWuRxCheckRxCount(ushort DevId, ATM_ROLE Role, int count1_lower, int count2_lower)
        {
            // Both lower bounds go to the native side, which makes the pass or fail decision; this
            // wrapper only maps its status to bool.
            return Atm_WuRxCheckRxCount(DevId, Role, count1_lower, count2_lower) == 1;
        }
        #endregion
        #region miscellaneous
        public static bool PrisaRen32kCrystalTest(ushort DevId)
        {
            return Atm_Mp32kCrystalTest(DevId) == 1;
        }

        /// <summary>
        /// Read cal value from OTP of Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="CalValue"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitCalRead(ushort DevId, ATM_ROLE Role, ref byte CalValue)
        {
            return Atm_MpDutCalRead(DevId, Role, ref CalValue) == 1;
        }
        /// <summary>
        /// Write cal value into OTP of Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="CalValue"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitCalWrite(ushort DevId, ATM_ROLE Role, byte CalValue)
        {
            return Atm_MpDutCalWrite(DevId, Role, CalValue) == 1;
        }

        /// <summary>
        /// Make the Dut TX a packet once
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfTxContinue(ushort DevId, ATM_ROLE Role)
        {
            // Sends only the TX continue action; no wrapper here sends the OFF or RX actions.
            return (Atm_RfContinueAction(DevId, Role, RF_ACTION.ATM_RF_CONTINUE_ACTION_TX) == 1);
        }
        /// <summary>
        /// Open the Dut RF-RX
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfRxStart(ushort DevId, ATM_ROLE Role, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen)
        {
            return (Atm_RfReceiverTest(DevId, Role, Phy, Channel, PktType, PktLen) == 1);
        }
        /// <summary>
        /// Set the Dut RF-TX power gain
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="Gain"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfTxGainSet(ushort DevId, ATM_ROLE Role, ATM_GAIN Gain)
        {
            return Atm_RfSwitchTxPowerGain(DevId, Role, Gain) == 1;
        }
        /// <summary>
        /// End a test of RF on Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="PktNum"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfEnd(ushort DevId, ATM_ROLE Role, ref ushort PktNum)
        {
            // PktNum receives the packet count the native side reports when the test ends.
            return (Atm_RfTestEnd(DevId, Role, ref PktNum) == 1);
        }
        /// <summary>
        /// Read the RF-RX Rssi of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="Rssi"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfRxRssiRead(ushort DevId, ATM_ROLE Role, ref sbyte Rssi)
        {
            return (Atm_RfTestingReadRssi(DevId, Role, ref Rssi) == 1);
        }
        /// <summary>
        /// Read the RF-TX packets num of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="Count"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfTxPktCountRead(ushort DevId, ATM_ROLE Role, ref ushort Count)
        {
            return (Atm_RfTransmitterReadCount(DevId, Role, ref Count) == 1);
        }
        /// <summary>
        /// Start the RF-TX of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="Phy"></param>
        /// <param name="Channel"></param>
        /// <param name="PktType"></param>
        /// <param name="PktLen"></param>
        /// <returns></returns>
        public static bool PrisaRenUnitRfTxStart(ushort DevId, ATM_ROLE Role, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen)
        {
            return (Atm_RfTransmitterTest(DevId, Role, Phy, Channel, PktType, PktLen) == 1);
        }
        /// <summary>
        /// Get the chip version of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="ChipVersion"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscChipVerGet(ushort DevId, ATM_ROLE Role, ref M2_VERSION ChipVersion)
        {
            return Atm_MpChipVersionQuery(DevId, Role, ref ChipVersion) == 1;
        }

        /// <summary>
        /// Path of the Dut CLI hci code
        /// </summary>
        public class HciCodeInfo
        {
            /// <summary>
            /// The empty path and zero addresses remain for any branch of GetCliHciCodePath that
            /// does not overwrite them; for example, the 33XX_5 case without FastDownload leaves
            /// both addresses at 0.
            /// </summary>
            public string path = "";
            public uint program_address = 0;
            public uint resume_address = 0;
        }
        /// <summary>
        /// Picks the RAM code file and its addresses by ROM version and code type. Paths come from
        /// the CLI XML settings singleton and addresses from the SDK values singleton. Only
        /// ROM_VERSION_X1X_E4C and ROM_VERSION_33XX_5 are handled, and any other version throws.
        /// </summary>
        public static HciCodeInfo GetCliHciCodePath(ROM_VERSION RomVersion, RamCodeType ram_code_type)
        {
            HciCodeInfo info = new HciCodeInfo();
            var setting = RennoDor.CliXmlSetting.Inst;
            switch (RomVersion)
            {
                case ROM_VERSION.ROM_VERSION_X1X_E4C:
                    // PvTest selects the PV test image; every other type, Normal included, falls
                    // into the shared default and FastDownload section.
                    switch (ram_code_type)
                    {
                        case RamCodeType.PvTest:
                            info.path = setting.hci_vendor_ram_code_path_pv_test_2_3;
                            info.program_address = RennoDor.SdkValues.Inst.RAM_ADDRESS_PV_x1x;
                            break;
                        default:
                        case RamCodeType.FastDownload:
                            info.path = setting.hci_vendor_ram_code_path_2_3;
                            info.program_address = RennoDor.SdkValues.Inst.RAM_ADDRESS_x1x;
                            break;
                    }
                    break;
                case ROM_VERSION.ROM_VERSION_33XX_5:
                    switch (ram_code_type)
                    {
                        // FastDownload is the only branch in this code that also fills
                        // resume_address.
                        case RamCodeType.FastDownload:
                            info.path = RennoDor.SdkValues.Inst.ram_info_33_enhance.absolute_filepath;
                            info.program_address = RennoDor.SdkValues.Inst.ram_info_33_enhance.program_address;
                            info.resume_address = RennoDor.SdkValues.Inst.ram_info_33_enhance.resume_address;
                            break;
                        // Other code types get only a path; program_address and resume_address
                        // stay 0.
                        default:
                            info.path = setting.hci_vendor_rram_code_path_33_5;
                            break;
                    }
                    break;
                // Every version other than the two above reaches this branch and throws.
                default:
                    throw new Exception("please give a valid ROM_VERSION");
            }
            return info;
        }
        public static bool Atm_ResetAndPowerControl(ushort DevId, bool EnableHWReset, bool EnableSWDWakeup)
        {
            return Atm_MpResetAndPowerControl(DevId, EnableHWReset, EnableSWDWakeup) == 1;
        }
        /// <summary>
        /// Get the info of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <returns></returns>
        ///<param name="EnableHwReset">tell if we need reset the device before this action</param>
        public static bool AtmChipRomVersion(ushort DevId, out ROM_VERSION RomVer, out bool is_flash_protecting,
            bool EnableHWReset = true, bool EnableSWDWakeup = false)
        {
            // A 100-character buffer; its capacity is passed as the size limit on what the native
            // side may write.
            StringBuilder rom_version = new StringBuilder(100);
            //set with the above input
            if (Atm_MpChipInfo(DevId, EnableHWReset, EnableSWDWakeup, rom_version, rom_version.Capacity, out is_flash_protecting) != 1)
            {
                // On native failure the version is set to ROM_VERSION_NA; is_flash_protecting
                // keeps whatever the call wrote back.
                RomVer = ROM_VERSION.ROM_VERSION_NA;
                return false;
            }
            string FromDeviceRomVer = rom_version.ToString();
            // Case-sensitive substring tests run in this order, and the first match wins, so text
            // containing both "X0X" and "X1X" maps to X0X. Unlike AtmFile.chip_type, the text is
            // not upper-cased here, and the 34XX match needs the "-2" suffix.
            if (FromDeviceRomVer.Contains("X0X"))
            {
                RomVer = ROM_VERSION.ROM_VERSION_X0X;
            }
            else if (FromDeviceRomVer.Contains("X1X"))
            {
                RomVer = ROM_VERSION.ROM_VERSION_X1X_E4C;
            }
            else if (FromDeviceRomVer.Contains("33XX-3"))
            {
                RomVer = ROM_VERSION.ROM_VERSION_33XX_3;
            }
            else if (FromDeviceRomVer.Contains("33XX-5"))
            {
                RomVer = ROM_VERSION.ROM_VERSION_33XX_5;
            }
            else if (FromDeviceRomVer.Contains("34XX-2"))
            {
                RomVer = ROM_VERSION.ROM_VERSION_34XX_2;
            }
            else
            {
                // Unrecognised text still returns true, so callers must compare RomVer with
                // ROM_VERSION_NA to detect it.
                RomVer = ROM_VERSION.ROM_VERSION_NA;
            }
            return true;
        }

        /// <summary>
        /// Control GPIO IOs of Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="ctl"></param>
        /// <param name="io"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscIoCtrl(ushort DevId, ATM_ROLE Role, ATM_IO_CTL ctl, byte io, ref byte value)
        {
            // value is passed by reference, so depending on ctl it carries a level in or receives
            // one back.
            return Atm_MpIOControl(DevId, Role, ctl, io, ref value) == 1;
        }
        /// <summary>
        /// Read the gadc result of Dut's internal voltage measurement
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="ch"></param>
        /// <param name="volt"></param>
        /// <param name="raw"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscGadcChResultGet(ushort DevId, ATM_ROLE Role, byte ch, ref float volt, ref short raw, ref uint CurCaliVal)
        {
            return (Atm_MPGadcChResultGet(DevId, Role, ch, ref volt, ref raw, ref CurCaliVal) == 1);
        }
        /// <summary>
        /// Read the new cal value of the Dut's internal voltage measurement
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="ch"></param>
        /// <param name="NewCaliVal"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscGadcCaliResultGet(ushort DevId, ATM_ROLE Role, byte ch, ref uint NewCaliVal)
        {
            return (Atm_MPGadcCaliResultGet(DevId, Role, ch, ref NewCaliVal) == 1);
        }
        /// <summary>
        /// Set the volt and volt ratio before cal the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="volt"></param>
        /// <param name="ratio"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscGadcCaliSetting(ushort DevId, ATM_ROLE Role, float volt, float ratio)
        {
            return Atm_MPGadcCaliSetting(DevId, Role, volt, ratio) == 1;
        }
        /// <summary>
        /// Start the cal of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="ch"></param>
        /// <param name="gext"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscGadcCaliStart(ushort DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return (Atm_MPGadcCaliStart(DevId, Role, ch, gext) == 1);
        }
        /// <summary>
        /// Start a gadc measure of the Dut
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="ch"></param>
        /// <param name="gext"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscGadcChStart(ushort DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return (Atm_MPGadcChStart(DevId, Role, ch, gext) == 1);
        }
        /// <summary>
        /// Test the PV of the Dut's circuit
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="Role"></param>
        /// <param name="test_times"></param>
        /// <param name="counts"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscPVTest(ushort DevId, ATM_ROLE Role, ushort test_times, ref ushort counts)
        {
            return (Atm_MpPVTest(DevId, Role, test_times, ref counts) == 1);
        }

        public static bool PrisaRenMiscGyroSelfTest(ushort DevId, ATM_ROLE Role, out string Result)
        {
            StringBuilder result = new StringBuilder(200);
            int ret = Atm_MpGyroSelfTest(DevId, Role, result, result.Capacity);
            // Status 2 clears the result text; since the return line needs non-empty text, status
            // 2 always ends in false.
            if (ret == 2)
            {
                Result = "";
            }
            else
            {
                Result = result.ToString();
            }
            // True only for status 1 with non-empty text; status 1 with an empty buffer still
            // gives false.
            return ret == 1 && Result != "" ? true : false;
        }

        public static bool PrisaRenMiscGyroCalibartionTest(ushort DevId, ATM_ROLE Role, out string Result)
        {
            StringBuilder result = new StringBuilder(200);
            // Handles status the same way as PrisaRenMiscGyroSelfTest: 2 empties the result, and
            // only 1 with text returns true.
            int ret = Atm_MpGyroCalibrationTest(DevId, Role, result, result.Capacity);
            if (ret == 2)
            {
                Result = "";
            }
            else
            {
                Result = result.ToString();
            }
            return ret == 1 && Result != "" ? true : false;
        }
        /// <summary>
        /// Set the Timeout of any actions of Dut.
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="TimeoutMs"></param>
        public static void PrisaRenMiscDutToutSet(ushort DevId, uint TimeoutMs)
        {
            // Goes through the DUT control library rather than the measurement library most calls
            // here use; there is no status to return.
            Atm_SetDutCommandTimeout(DevId, TimeoutMs);
        }
        /// <summary>
        /// Set the Timeout of any actions of Ag.
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="TimeoutMs"></param>
        public static void PrisaRenMiscAgToutSet(ushort DevId, uint TimeoutMs)
        {
            // Sets the timeout through the golden-unit library; nothing comes back to confirm it.
            Atm_SetGoldenCommandTimeout(DevId, TimeoutMs);
        }
        /// <summary>
        /// Register dll's log Callback fucntion
        /// </summary>
        /// <param name="log"></param>
        /// <param name="wlog"></param>
        public static void PrisaRenMiscLogCbReg(LogDelegate log, WLogDelegate wlog)
        {
            // The delegates are stored before registration, so both are already rooted by the time
            // native code can call them.
            avoid_log_delegategc.log = log;
            avoid_log_delegategc.wlog = wlog;
            RegisterLogPrintCb(log, wlog);
        }
        /// <summary>
        /// Set the level of Log.
        /// </summary>
        /// <param name="LogLevel"></param>
        public static void PrisaRenMiscLogLevelSet(Level LogLevel)
        {
                // The level applies process-wide; no DevId is involved.
                SetLogLevel(LogLevel);
        }
        /// <summary>
        /// Enable the monitoring of the Log output from the CLI on the Dut board
        /// </summary>
        /// <param name="DevId"></param>
        /// <param name="enable"></param>
        /// <returns></returns>
        public static bool PrisaRenMiscDutFwLogEn(ushort DevId, bool enable)
        {
            // Maps the bool to the int flag the native call expects: 1 for true, 0 for false.
            return (Atm_MpDutMonitorLog(DevId, enable == true ? 1 : 0) == 1);
        }

        public static bool PrisaRenMiscDutUartSetPin(ushort DevId, byte Tx, byte Rx, byte Cts, byte Rts)
        {
            // The pins are recorded before the native assign runs, so pins_setting holds the new
            // values even when that call fails.
            pins_setting[0] = Tx;
            pins_setting[1] = Rx;
            pins_setting[2] = Cts;
            pins_setting[3] = Rts;
            return Atm_MpDeviceUartPinAssign(DevId, Tx, Rx, Cts, Rts) == 1;
        }

        /// <summary>
        /// Pin defines for TX.
        /// </summary>
        public enum TX_PINS : int
        {
            #region binder
            /// <summary>
            /// Each member's numeric value equals the pin number in its name; for example, P23 is
            /// 23.
            /// </summary>
            [Description("P11")]
            P11 = 11,
            [Description("P23")]
            P23 = 23,
            [Description("P30")]
            P30 = 30,
            #endregion
        }
        /// <summary>
        /// Pin defines for RX.
        /// </summary>
        public enum RX_PINS : int
        {
            #region binder
            [Description("P10")]
            P10 = 10,
            [Description("P22")]
            P22 = 22,
            [Description("P25")]
            P25 = 25,
            #endregion
        }
        /// <summary>
        /// Pin defines for CTS.
        /// </summary>
        public enum CTS_PINS : int
        {
            #region binder
            /// <summary>
            /// None is 0; the other members use their pin number as the value.
            /// </summary>
            [Description("None")]
            None = 0,
            [Description("P11")]
            P11 = 11,
            [Description("P12")]
            P12 = 12,
            [Description("P21")]
            P21 = 21,
            #endregion
        }
        /// <summary>
        /// Pin defines for RTS.
        /// </summary>
        public enum RTS_PINS : int
        {
            #region binder
            /// <summary>
            /// Same scheme as CTS_PINS: None is 0 and the rest are pin numbers.
            /// </summary>
            [Description("None")]
            None = 0,
            [Description("P13")]
            P13 = 13,
            [Description("P24")]
            P24 = 24,
            #endregion
        }
        /// <summary>
        /// Plain data holder filled by GetAtmFileInfor. Fields whose keys are missing from the
        /// native description keep their defaults of null, 0 or false.
        /// </summary>
        public class AtmFile
        {
            public string family;
            public string name;
            public string reversion;
            public string sdk_ver;
            public Dictionary<string, string> partition_map;
            /// <summary>
            /// Like most uint fields below, it is parsed from hex text after the first two
            /// characters are dropped.
            /// </summary>
            public uint flash_address;
            /// <summary>
            /// the start address of the whole flash, do not use it for programing flash
            /// </summary>
            public uint flash_start;
            public uint flash_size;
            public bool has_nvds;
            public uint nvds_root_address;
            public uint nvds_start;
            public uint nvds_size;
            public bool has_otp_nvds;
            public uint mp_region_start;
            public uint mp_region_size;
            public uint mp_region_lock_size;
            public bool has_rram;
            /// <summary>
            /// GetAtmFileInfor adds one entry per index, from rram0 up to rram_count minus 1.
            /// </summary>
            public class RRam
            {
                public string name;
                public uint rram_address;
                public uint start;
                public uint size;
            }
            /// <summary>
            /// Flash entries use the same per-index key scheme, with the flash prefix.
            /// </summary>
            public class Flash
            {
                public string name;
                public uint address;
                public uint start;
                public uint size;
            }
            public bool has_flash;
            public bool is_using_secure_debug;
            public string md5_of_secure_debug_pem;
            /// <summary>
            /// Derived from name on each access, so a null name makes the getter throw
            /// NullReferenceException. Checks run in order and the first match wins: "X0X" or
            /// "ATM2XE3C", then "X1X", "33XX-3", "33XX-5", and finally any "34XX".
            /// </summary>
            public ROM_VERSION chip_type
            {
                get
                {
                    if (name.ToString().ToUpper().Contains("X0X") ||
                        name.ToString().ToUpper().Contains("ATM2XE3C"))
                    {
                        return ROM_VERSION.ROM_VERSION_X0X;
                    }
                    else if (name.ToString().ToUpper().Contains("X1X"))
                    {
                        return ROM_VERSION.ROM_VERSION_X1X_E4C;
                    }
                    else if (name.ToUpper().Contains("33XX-3"))
                    {
                        return ROM_VERSION.ROM_VERSION_33XX_3;
                    }
                    else if (name.ToUpper().Contains("33XX-5"))
                    {
                        return ROM_VERSION.ROM_VERSION_33XX_5;
                    }
                    else if (name.ToUpper().Contains("34XX"))
                    {
                        return ROM_VERSION.ROM_VERSION_34XX_2;
                    }
                    else
                    {
                        return ROM_VERSION.ROM_VERSION_NA;
                    }
                }
            }
            /// <summary>
            /// Set by GetAtmFileInfor when the SDK major version is 24 or higher.
            /// </summary>
            public bool is_zephyr = false;
            public List<RRam> rrams = new List<RRam>();
            public List<Flash> flashs = new List<Flash>();
        }
        /// <summary>
        /// Asks the native library to describe the package file, parses the returned text with
        /// ClibRet, and copies the known keys into a new AtmFile. Returns null when the parsed
        /// result reports failure.
        /// </summary>
        public static AtmFile GetAtmFileInfor(string atm_path)
        {
            // The buffer holds 5000 characters, and that capacity is the size limit passed to the
            // native call.
            StringBuilder sb = new StringBuilder(5000);
            // The native return code is ignored; success is judged only from the parsed text.
            Atm_GetAtmFileInfor(atm_path, sb, (UInt32)sb.Capacity);
            RennoDor.ClibRet ret = RennoDor.ClibRet.load_ret(sb.ToString());
            if (!ret.result)
            {
                return null;
            }
            AtmFile atm_file = new AtmFile();

            if (ret.val.ContainsKey("family"))
            {
                atm_file.family = ret.val["family"];
            }

            if (ret.val.ContainsKey("name"))
            {
                atm_file.name = ret.val["name"];
            }
            if (ret.val.ContainsKey("reversion"))
            {
                atm_file.reversion = ret.val["reversion"];
            }


            if (ret.val.ContainsKey("sdk_ver"))
            {
                atm_file.sdk_ver = ret.val["sdk_ver"];
                if (atm_file.sdk_ver != null)
                {
                    try
                    {
                        // Splits the version on dots; for example, "24.1.0" gives [24, 1, 0] and
                        // sets is_zephyr, while "23.5" leaves it false. A non-numeric part such as
                        // "24.1-rc" throws FormatException, which is caught below.
                        int[] sdk_ver = atm_file.sdk_ver.Split('.').Select(int.Parse).ToArray();
                        if (sdk_ver[0] >= 24)
                        {
                            atm_file.is_zephyr = true;
                        }
                    }
                    catch (Exception)
                    {
                        // A parse failure is only logged; is_zephyr stays false and the rest of
                        // the description is still read.
                        MPLoggerService.Main.Debug("Can't parse the SDK version");
                    }
                }
            }

            if (ret.val.ContainsKey("partition_map"))
            {
                string partition_map = ret.val["partition_map"];
                if (partition_map != null)
                {
                    // Parsed into a dictionary by the shared partition map parser; left null when
                    // the key is missing or its value is null.
                    atm_file.partition_map = PartitionMapParser.to_dict(partition_map);
                }
            }
            if (ret.val.ContainsKey("flash_address"))
            {
                // Substring(2) drops the first two characters, so "0x78000" becomes "78000" and
                // parses to 0x78000. Invalid hex leaves the field 0, and a value shorter than two
                // characters throws ArgumentOutOfRangeException, which nothing here catches.
                uint.TryParse(ret.val["flash_address"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.flash_address);
            }
            if (ret.val.ContainsKey("flash_start"))
            {
                uint.TryParse(ret.val["flash_start"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.flash_start);
            }
            if (ret.val.ContainsKey("flash_size"))
            {
                uint.TryParse(ret.val["flash_size"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.flash_size);
            }
            if (ret.val.ContainsKey("has_nvds"))
            {
                // Upper-cases the value and compares it with "TRUE"; any other text, such as "yes"
                // or "1", gives false.
                atm_file.has_nvds = "TRUE" == ret.val["has_nvds"].ToUpper();
            }
            if (ret.val.ContainsKey("nvds_root_address"))
            {
                uint.TryParse(ret.val["nvds_root_address"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.nvds_root_address);
            }
            if (ret.val.ContainsKey("nvds_start"))
            {
                uint.TryParse(ret.val["nvds_start"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.nvds_start);
            }
            if (ret.val.ContainsKey("nvds_size"))
            {
                uint.TryParse(ret.val["nvds_size"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.nvds_size);
            }

            if (ret.val.ContainsKey("has_otp_nvds"))
            {
                atm_file.has_otp_nvds = "TRUE" == ret.val["has_otp_nvds"].ToUpper();
            }
            if (ret.val.ContainsKey("mp_region_start"))
            {
                uint.TryParse(ret.val["mp_region_start"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.mp_region_start);
            }
            if (ret.val.ContainsKey("mp_region_size"))
            {
                uint.TryParse(ret.val["mp_region_size"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.mp_region_size);
            }
            if (ret.val.ContainsKey("mp_region_lock_size"))
            {
                uint.TryParse(ret.val["mp_region_lock_size"].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out atm_file.mp_region_lock_size);
            }
            if (ret.val.ContainsKey("has_rram"))
            {
                atm_file.has_rram = "TRUE" == ret.val["has_rram"].ToUpper();
            }
            // RRAM entries are read only when has_rram is true, even if rram_count is present.
            if (atm_file.has_rram)
            {
                uint rram_count = 0;
                if (ret.val.ContainsKey("rram_count"))
                {
                    // The count is parsed as decimal, unlike the hex address fields; an unparsable
                    // value leaves it 0, and then no entries are read.
                    uint.TryParse(ret.val["rram_count"], out rram_count);
                }
                for (uint i = 0; i < rram_count; i++)
                {
                    // Keys follow the pattern rramN_name, rramN_address, rramN_start and
                    // rramN_size; for example, with rram_count 2 the loop reads the rram0 keys and
                    // then the rram1 keys.
                    string rram = "rram" + i.ToString();
                    string rram_name = rram + "_name";
                    string rram_address = rram + "_address";
                    string rram_start = rram + "_start";
                    string rram_size = rram + "_size";
                    AtmFile.RRam rram_info = new AtmFile.RRam();
                    if (ret.val.ContainsKey(rram_name))
                    {
                        rram_info.name = ret.val[rram_name];
                    }
                    if (ret.val.ContainsKey(rram_address))
                    {
                        uint.TryParse(ret.val[rram_address].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rram_info.rram_address);
                    }
                    if (ret.val.ContainsKey(rram_start))
                    {
                        uint.TryParse(ret.val[rram_start].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rram_info.start);
                    }
                    if (ret.val.ContainsKey(rram_size))
                    {
                        uint.TryParse(ret.val[rram_size].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rram_info.size);
                    }
                    // An entry is added for every index even when all its keys are missing, giving
                    // a null name and zero numbers.
                    atm_file.rrams.Add(rram_info);
                }
            }
            if (ret.val.ContainsKey("has_flash"))
            {
                atm_file.has_flash = "TRUE" == ret.val["has_flash"].ToUpper();
            }
            if (atm_file.has_flash)
            {
                // Reuses the rram local names, but the keys are built from the flash prefix:
                // flashN_name, flashN_address, flashN_start and flashN_size. Like the RRAM count,
                // flash_count is parsed as decimal.
                uint rram_count = 0;
                if (ret.val.ContainsKey("flash_count"))
                {
                    uint.TryParse(ret.val["flash_count"], out rram_count);
                }
                for (uint i = 0; i < rram_count; i++)
                {
                    string flash_idx = "flash" + i.ToString();
                    string rram_name = flash_idx + "_name";
                    string rram_address = flash_idx + "_address";
                    string rram_start = flash_idx + "_start";
                    string rram_size = flash_idx + "_size";
                    AtmFile.Flash flash_info = new AtmFile.Flash();
                    if (ret.val.ContainsKey(rram_name))
                    {
                        flash_info.name = ret.val[rram_name];
                    }
                    if (ret.val.ContainsKey(rram_address))
                    {
                        uint.TryParse(ret.val[rram_address].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flash_info.address);
                    }
                    if (ret.val.ContainsKey(rram_start))
                    {
                        uint.TryParse(ret.val[rram_start].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flash_info.start);
                    }
                    if (ret.val.ContainsKey(rram_size))
                    {
                        uint.TryParse(ret.val[rram_size].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flash_info.size);
                    }
                    atm_file.flashs.Add(flash_info);
                }
            }

            if (ret.val.ContainsKey("is_using_secure_debug"))
            {
                // bool.TryParse accepts "true" in any letter case but not "1"; on failure the
                // field stays false.
                bool.TryParse(ret.val["is_using_secure_debug"], out atm_file.is_using_secure_debug);
            }
            if (ret.val.ContainsKey("md5_of_secure_debug_pem"))
            {
                atm_file.md5_of_secure_debug_pem = ret.val["md5_of_secure_debug_pem"];
            }
            return atm_file;
        }


        /// <summary>
        /// Calls Atm_FtdiPinControl with has_power_before_control set to false and returns its
        /// status unchanged.
        /// </summary>
        public static int Atm_FtdiAllPinLow(ushort DevId)
        {
            return Atm_FtdiPinControl(DevId, "", false);
        }
        /// <summary>
        /// Upper bound for the payload AtmAdvStart builds, counting its leading length byte.
        /// </summary>
        private const int ADV_MAX_PAYLOAD_LEN = 32;
        #endregion
        /// <summary>
        /// Sent to the native layer as its int value, 0 to 3 in declaration order.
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

        public static bool MpProgram_mpbin(ushort DevId, string FileName, bool is_erase_update_data, bool use_chip_erase, string nvds_file = "",
            bool is_normal_boot_when_finished = true,
            bool is_fast_download = false)
        {
            // Defaults to a normal boot when finished and no fast download; native status 1 maps
            // to true.
            return Atm_MpProgramRRamFwToDUT_mpbin(DevId, FileName, is_erase_update_data, use_chip_erase, nvds_file, is_normal_boot_when_finished, is_fast_download) == 1;
        }

        /// <summary>
        /// Process-wide value, replaced on each set_startup_type call.
        /// </summary>
        static StartupType startup_type;
        public static void set_startup_type(StartupType startup_type)
        {
            AtmMeasure.startup_type = startup_type;
        }
        /// <summary>
        /// Writes one private key into an RRAM slot through the program-list sequence: pad the key
        /// to 32 bytes, write it to a temporary file, reset the list, add one entry and run the
        /// list. Each native step stops the method on failure, and the returned ReturnVar names the
        /// step that failed.
        /// </summary>
        public static ReturnVar<bool> PrisaRenWritePrivateKey(ushort DevId, byte slot_index, byte[] private_key)
        {
            ReturnVar<bool> ret = new ReturnVar<bool>()
            {
                ret = true,
                msg = "no error"
            };
            // Keys shorter than 32 bytes are padded with 0xFF; for example, a 16-byte key gets
            // 0xFF in bytes 16 to 31. A key longer than 32 bytes makes Array.Copy throw
            // ArgumentException.
            byte[] data_with_fill = new byte[32];
            Array.Copy(private_key, data_with_fill, private_key.Length);
            for (int i = private_key.Length; i < data_with_fill.Length; i++)
            {
                data_with_fill[i] = 0xff;
            }
            // The key passes through a temporary ".pkey" file because Atm_MpAddProgramInfo takes a
            // file path, not bytes.
            var file_path = EnhanceFile.GetAutoDeleteTempFileName(".pkey");
            File.WriteAllBytes(file_path.Path, data_with_fill);
            if (Atm_ResetProgramList(DevId) != 1)
            {
                ret.msg = "Reset program list failed.";
                ret.ret = false;
                return ret;
            }

            // For example, slot 2 gives 0x8FF00 + 32 * 2 = 0x8FF40. Because the slot is a byte,
            // the product is at most 8160, so it cannot overflow.
            UInt32 address = AtmMeasure.ATM33_PRIVATE_KEY_ADDR + AtmMeasure.ATM33_PRIVATE_KEY_SLOT_SIZE * slot_index;
            // Uses the same address for bin_addr and region_start, with a region exactly one slot
            // long and the "Rram" write type.
            if (Atm_MpAddProgramInfo(DevId, address, address, AtmMeasure.ATM33_PRIVATE_KEY_SLOT_SIZE, AtmMeasure.ATM33_RRAM_BASE_ADDR,
                $"PRIVATE_KEY_{slot_index}", file_path.Path, "Rram") != 1)
            {
                ret.msg = "Add program list failed.";
                ret.ret = false;
                return ret;
            }

            // Runs the list with normal boot, fast load and chip erase all switched off.
            if (Atm_MpRunProgramInfoList(DevId, false, false, false, NO_SECURE_DEBUG_FILE) != 1)
            {
                ret.msg = "Program failed.";
                ret.ret = false;
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Values run from 0 to 7 in declaration order, matching the gain codes sent to
        /// Atm_RfSwitchTxPowerGain and the calibration call.
        /// </summary>
        public enum ATM_GAIN : int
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
        public enum ATM_IO_CTL : int
        {
            SETUP = 0,
            GET = 1,
            SET = 2,
        }
        /// <summary>
        /// Numbering starts at 1, not 0.
        /// </summary>
        public enum ATM_PHY : int
        {
            LE_1M = 1,
            LE_2M = 2,
            LE_CODED_S8 = 3,
            LE_CODED_S2 = 4,
        }
        public enum ATM_PKTTYPE : int
        {
            ATM_PKT_TYPE_PRBS9 = 0,
            ATM_PKT_TYPE_11110000 = 1,
            ATM_PKT_TYPE_10101010 = 2,
            ATM_PKT_TYPE_PRBS15 = 3,
            ATM_PKT_TYPE_11111111 = 4,
            ATM_PKT_TYPE_00000000 = 5,
            ATM_PKT_TYPE_00001111 = 6,
            ATM_PKT_TYPE_01010101 = 7,
        }
        /// <summary>
        /// Role codes start at 1; DUT is 2.
        /// </summary>
        public enum ATM_ROLE : int
        {
            AG = 1,
            DUT = 2,
            APTP_AG = 3,
        }
        /// <summary>
        /// After NONE the values are single bits (1, 2, 4, 8); they travel as 32-bit values to
        /// SetLogLevel and in the log callbacks.
        /// </summary>
        public enum Level : int
        {
            ATM_LOG_LV_NONE = 0,
            ATM_LOG_LV_ERROR = 1,
            ATM_LOG_LV_WARN = 2,
            ATM_LOG_LV_INFO = 4,
            ATM_LOG_LV_DEBUG = 8,
        }
        /// <summary>
        /// ATM_CHIP_UNKNOW is 255, outside the 0 to 3 run of known versions.
        /// </summary>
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
        /// <summary>
        /// Bit positions passed to Atm_MpProgramOtpHwBits; positions 13 and 14 have no member.
        /// </summary>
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
        /// Read by GetCliHciCodePath: PvTest and FastDownload have their own branches there, and
        /// Normal takes the default branches.
        /// </summary>
        public enum RamCodeType : int
        {
            Normal = 0,
            PvTest = 1,
            FastDownload = 2,
        }
        /// <summary>
        /// Passed by value to PrisaRenAptXtalCal, which reads Channel and Gain from it.
        /// </summary>
        public struct RfTestParam
        {
            public uint Channel;
            public ATM_GAIN Gain;
        }
        /// <summary>
        /// Pairs the transmitting and receiving roles for PrisaRenAptXtalCal.
        /// </summary>
        public struct RfTestRoles
        {
            public ATM_ROLE Tx;
            public ATM_ROLE Rx;
        }
    }
}
