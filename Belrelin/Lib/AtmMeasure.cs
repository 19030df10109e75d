/*
 * Wraps a hardware library obtained from CLib.Resolve() in static methods that detect test boards,
 * track their state and drive programming, RF, ADC, gyro, OTP and security-journal operations on
 * them. A single static ApiDevs table, Devices, is filled by refresh_device_list from the
 * detection call and records each board id, whether it was initialized here and a flag decoded
 * from the raw id. Init, stop and release consult and update that table, so a refresh (or
 * ensure_device_list) must run before PrisaRenBoardInit or PrisaRenBoardStop. Nearly every other
 * method is a pass-through: the private Atm_* wrapper turns the library's bool into 1 or 0, and
 * the public wrapper compares with 1 to turn it back into bool. Two methods do real work of their
 * own: AtmAdvStart builds a fixed 32-byte advertising payload from command-line style arguments,
 * and PrisaRenWritePrivateKey pads a key into a slot file and runs the reset, add and run program
 * sequence to write it.
 */
using Belrelin.Common;
using Belrelin.XML;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Belrelin.Lib
{
    public class AtmMeasure
    {


        /// <summary>
        /// Three parallel arrays where position i in Id, Inited and mfg_installed describes the
        /// same board; all three are sized once by the constructor, and only Id is later shrunk to
        /// the detected count.
        /// </summary>
        private class ApiDevs
        {
            /// <summary>
            /// Holds board ids with bit 15 already cleared by refresh_device_list, so lookups here
            /// compare against masked ids.
            /// </summary>
            public ushort[] Id;
            /// <summary>
            /// Set true only by a successful PrisaRenBoardInit and set false by PrisaRenBoardStop;
            /// release_active_devices reads it to decide which boards to hand back to the library.
            /// </summary>
            public bool[] Inited;
            /// <summary>
            /// Derived from bit 15 of the raw detected id: true when that bit is clear.
            /// </summary>
            public bool[] mfg_installed;

            /// <summary>
            /// All entries start at 0 or false, so a fresh table reports every board as not
            /// initialized.
            /// </summary>
            public ApiDevs(int num)
            {
                Id = new ushort[num];
                Inited = new bool[num];
                mfg_installed = new bool[num];
            }

            /// <summary>
            /// Linear search of the class-wide Devices table rather than this instance's arrays,
            /// returning the first matching position. When Devices or its Id is null, the lifted
            /// comparison i &lt; null is false, so the loop does not run and -1 comes back.
            /// </summary>
            public int index_of_dev(int DevId)
            {
                for (int i = 0; i < AtmMeasure.Devices?.Id?.Length; i++)
                {
                    if (DevId == AtmMeasure.Devices.Id[i])
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Returns false both for an unknown id and for a known board that has not been
            /// initialized, so callers that must tell these apart check index_of_dev first.
            /// </summary>
            public bool is_dev_inited(int DevId)
            {
                var index = index_of_dev(DevId);
                if (index == -1)
                    return false;

                return AtmMeasure.Devices.Inited[index];
            }

            /// <summary>
            /// An unknown id is ignored silently, leaving the table unchanged.
            /// </summary>
            public void set_dev_inited(int DevId, bool is_inited)
            {
                var index = index_of_dev(DevId);
                if (index == -1)
                    return;

                AtmMeasure.Devices.Inited[index] = is_inited;
            }

            /// <summary>
            /// Unlike the two methods above, an unknown id here is an error and raises
            /// ArgumentException instead of returning a default.
            /// </summary>
            public bool is_mfg_installed(int DevId)
            {
                var index = index_of_dev(DevId);
                if (index == -1)
                    throw new ArgumentException("Can't find the device.");

                return AtmMeasure.Devices.mfg_installed[index];
            }
        };

        /// <summary>
        /// Together with MaxAgCounts this gives 16 + 1 = 17 slots, the most ids a single detection
        /// call can write into the table.
        /// </summary>
        const byte MaxDeviceCounts = 16;
        const byte MaxAgCounts = 1;

        /// <summary>
        /// Null before the first refresh and again after release_active_devices. Methods that
        /// dereference it without ensure_device_list (PrisaRenBoardInit, PrisaRenBoardStop,
        /// is_aptpag_mfg_installed) throw NullReferenceException if no refresh has happened.
        /// </summary>
        private static ApiDevs Devices;

        /// <summary>
        /// Id used by the AG and aptag helpers; AtmAgChipType passes the literal 0, which is the
        /// same value.
        /// </summary>
        public const UInt16 APTP_AG_DEVID = 0;

        public const UInt64 RAMCODE_DEFAULT_BAUDRATE = 460800;
        const string SYDNEY_2_3_VERSION_KEY_WORD = "x1x";

        /// <summary>
        /// Written only through set_startup_type.
        /// </summary>
        static StartupType startup_type;

        /// <summary>
        /// Holds the delegates last passed to PrisaRenMiscLogCbReg.
        /// </summary>
        private class AvoidLogDelegateGC
        {
            public LogDelegate log;
            public WLogDelegate wlog;
        }

        /// <summary>
        /// Returned unchanged by Atm_Get_LMP6DSOP_Temperature, so callers can tell a not-ready
        /// reading apart from a failure instead of getting the usual 1 or 0.
        /// </summary>
        public enum CLibGetTempResult
        {
            Fail,
            Success,
            NotReady
        }

        /// <summary>
        /// A static field, so the log delegates stored in it stay referenced for the life of the
        /// process.
        /// </summary>
        private static AvoidLogDelegateGC avoid_log_delegategc = new AvoidLogDelegateGC();
        /// <summary>
        /// Four bytes in the order Tx, Rx, Cts, Rts, overwritten by each PrisaRenMiscDutUartSetPin
        /// call.
        /// </summary>
        private static byte[] pins_setting = new byte[4];

        /// <summary>
        /// Re-detects boards from scratch and returns the new masked id array. Any initialized
        /// state is lost, because the old table is released and replaced by one whose Inited flags
        /// all start false.
        /// </summary>
        public static ushort[] refresh_device_list()
        {
            // Releasing first hands any boards initialized through the old table back to the
            // library before that table is discarded.
            release_active_devices();

            Devices = new ApiDevs(MaxDeviceCounts + MaxAgCounts);

            // Detection fills Id from index 0 and returns how many entries it wrote. The array
            // length passed in caps how many slots it may use.
            int num_of_device = Atm_DetectAllMpBoards(Devices.Id, Devices.Id.Length);

            // Shrinks only Id to the detected count, so Length, Contains and the loops see just
            // real entries. Inited and mfg_installed keep all 17 slots, and positions past the
            // count are never read.
            Array.Resize(ref Devices.Id, num_of_device);

            for (int i = 0; i < Devices.Id.Length; ++i)
            {
                // Bit 15 of the raw value carries the flag. For example, raw 0x8005 gives
                // mfg_installed false and id 5, while raw 0x0003 gives mfg_installed true and id
                // 3.
                bool is_mfg_installed = (Devices.Id[i] & 0x8000) == 0;
                // The mask must come after the test above, because it clears the very bit the test
                // reads.
                Devices.Id[i] &= 0x7fff;
                Devices.mfg_installed[i] = is_mfg_installed;
            }

            // Returns the table's own array rather than a copy, so a caller that writes into it
            // changes the ids the class looks up.
            return Devices.Id;
        }

        /// <summary>
        /// Detects boards lazily on first use. If detection finds no boards, Id.Length stays 0, so
        /// every later call runs the release and detection again.
        /// </summary>
        private static void ensure_device_list()
        {
            if (Devices == null || Devices.Id == null || Devices.Id.Length == 0)
            {
                refresh_device_list();
            }
        }

        /// <summary>
        /// Compares against the masked ids, so a raw id with bit 15 set will not match.
        /// </summary>
        public static bool is_device_exist(UInt16 dev_id)
        {
            ensure_device_list();
            return Devices.Id.Contains(dev_id);
        }

        public static bool is_aptag_exist()
        {
            return is_device_exist(AtmMeasure.APTP_AG_DEVID);
        }

        /// <summary>
        /// Refreshes if needed, then throws ArgumentException from ApiDevs when the id is still not
        /// among the detected boards.
        /// </summary>
        public static bool is_mfg_installed(UInt16 devid)
        {
            ensure_device_list();
            return Devices.is_mfg_installed(devid);
        }

        /// <summary>
        /// Skips ensure_device_list, so it depends on Devices having been filled already.
        /// </summary>
        public static bool is_aptpag_mfg_installed()
        {
            return Devices.is_mfg_installed(AtmMeasure.APTP_AG_DEVID);
        }

        /// <summary>
        /// Hands initialized boards back to the library and drops the table, so the next
        /// ensure_device_list detects again.
        /// </summary>
        public static void release_active_devices()
        {
            // Returns early only when a table exists with an empty Id. When Devices is null, null
            // == 0 is false, so execution continues with nothing to collect.
            if (Devices?.Id?.Length == 0)
            {
                return;
            }

            List<ushort> closed_list = new List<ushort>();

            // When Devices is null the loop condition is false from the start, and closed_list
            // stays empty.
            for (int i = 0; i < Devices?.Id?.Length; i++)
            {
                if (Devices.Inited[i])
                    closed_list.Add(Devices.Id[i]);
            }

            // Passes only ids whose Inited flag is set, with a count equal to the array length.
            // The call is made even when the list is empty.
            Atm_ReleaseOneMpBoard(closed_list.ToArray(), closed_list.Count);
            // Clearing the table forces redetection, and the new table's Inited flags all start
            // false.
            Devices = null;
        }

        /// <summary>
        /// Casts the library's int straight to ATM_BOARD_TYPE without checking its range.
        /// </summary>
        public static ATM_BOARD_TYPE PrisaRenBoardCheckType(UInt16 DevId)
        {
            return (ATM_BOARD_TYPE)Atm_GetDutBoardType(DevId);
        }

        /// <summary>
        /// Yields 1 when the library fills com_port successfully and 0 otherwise.
        /// </summary>
        public static int PrisaRenBoardComPort(UInt16 DevId, ref byte com_port)
        {
            return Atm_GetComPortInfo(DevId, ref com_port);
        }

        /// <summary>
        /// Initializes a detected board once and records the result, so repeated calls do not
        /// reconfigure it.
        /// </summary>
        public static bool PrisaRenBoardInit(UInt16 DevId, ATM_ROLE Role, uint baudrate, bool is_hard_flow_control)
        {
            // Needs a refreshed table. An id not in it returns false without calling the library.
            if (Devices.index_of_dev(DevId) == -1)
            {
                MPLoggerService.LOG(DevId).Debug("PrisaRenBoardInit can't find " + String.Format("deivce {0}", DevId));
                return false;
            }

            // An already initialized board returns true without applying the new role, baudrate or
            // flow-control arguments. PrisaRenBoardStop must run first for new settings to take
            // effect.
            if (Devices.is_dev_inited(DevId))
            {
                MPLoggerService.LOG(DevId).Debug("Device has inited, return");
                return true;
            }

            // The library's bool comes back through the private wrapper as 1 or 0 and is turned
            // back into bool here.
            bool ret = Atm_MpInitialDevice(DevId, Role, baudrate, is_hard_flow_control) == 1 ? true : false;

            if (!ret)
            {
                MPLoggerService.LOG(DevId).Debug("Init fails, maybe com port is occupied");
            }

            // Records the actual outcome, so a failed init leaves the flag false and the next call
            // tries again instead of short-circuiting.
            Devices.set_dev_inited(DevId, ret);
            return ret;
        }

        /// <summary>
        /// Initializes the board at APTP_AG_DEVID with the APTP_AG role, using the same once-only
        /// rule as PrisaRenBoardInit.
        /// </summary>
        public static bool AtmAgBoardInit(uint baudrate, bool is_hard_flow_control)
        {
            return PrisaRenBoardInit(AtmMeasure.APTP_AG_DEVID, ATM_ROLE.APTP_AG, baudrate, is_hard_flow_control);
        }

        /// <summary>
        /// Stops a board and clears its Inited flag; an unknown id returns false.
        /// </summary>
        public static bool PrisaRenBoardStop(UInt16 DevId)
        {
            if (Devices.index_of_dev(DevId) == -1)
            {
                MPLoggerService.LOG(DevId).Debug("PrisaRenBoardStop can't find " + String.Format("deivce {0}", DevId));
                return false;
            }


            // Stopping a board that was never initialized counts as success and makes no library
            // call.
            if (!Devices.is_dev_inited(DevId))
            {
                MPLoggerService.LOG(DevId).Debug(
                    "Skip PrisaRenBoardStop, " +
                    String.Format("device {0} not inited.", DevId));
                return true;
            }

            bool ret = Atm_MpStopDevice(DevId) == 1 ? true : false;

            if (!ret)
            {
                MPLoggerService.LOG(DevId).Debug("Stop fails, maybe com port is occupied");
            }

            // Clears the flag even when the stop failed, so release_active_devices will not
            // include this board later.
            Devices.set_dev_inited(DevId, false);
            return ret;
        }

        /// <summary>
        /// Does not consult or change the device table, so a reset leaves the Inited flag as it
        /// was.
        /// </summary>
        public static bool PrisaRenBoardReset(UInt16 DevId, ATM_ROLE Role)
        {
            return Atm_MpResetDevice(DevId, Role) == 1 ? true : false;
        }

        /// <summary>
        /// Returns the library's bool as 1 or 0 so it fits the int convention of the other public
        /// Atm_* calls.
        /// </summary>
        public static int Atm_SetRTSWaveform(UInt16 DevId, String control_flow)
        {
            return CLib.Resolve().SetRTSWaveform(DevId, control_flow) ? 1 : 0;
        }

        #region new MP API.
        //--------------------------------------------------------------------------------------
        // new MP API
        //--------------------------------------------------------------------------------------


        private static int Atm_DetectAllMpBoards(UInt16[] p_array, int num)
        {
            // Unlike the bool wrappers, this passes the library's int straight through as the
            // count of ids written into p_array.
            return CLib.Resolve().DetectAllMpBoards(p_array, num);
        }

        private static int Atm_GetDutBoardType(UInt16 DevId)
        {
            // Passes the library's int value through; PrisaRenBoardCheckType casts it to
            // ATM_BOARD_TYPE.
            return CLib.Resolve().GetDutBoardType(DevId);
        }

        private static int Atm_GetComPortInfo(UInt16 DevId, ref byte com_port)
        {
            // Shows the convention used by most private wrappers below: the library's true becomes
            // 1 and false becomes 0, and the public callers test for == 1.
            return CLib.Resolve().GetComPortInfo(DevId, ref com_port) ? 1 : 0;
        }

        private static int Atm_MpInitialDevice(UInt16 DevId, ATM_ROLE Role, uint baudrate, bool is_hard_flow_control)
        {
            return CLib.Resolve().MpInitialDevice(DevId, Role, baudrate, is_hard_flow_control) ? 1 : 0;
        }

        private static int Atm_MpStopDevice(UInt16 DevId)
        {
            return CLib.Resolve().MpStopDevice(DevId) ? 1 : 0;
        }

        private static int Atm_ReleaseOneMpBoard(UInt16[] p_array, int num)
        {
            return CLib.Resolve().ReleaseOneMpBoard(p_array, num) ? 1 : 0;
        }

        public enum RamCodeType
        {
            Normal,
            PvTest,
            FastDownload
        }

        /// <summary>
        /// Only path and program_address are read, by the RAM programming wrappers, which forward
        /// both unchanged.
        /// </summary>
        public class RamCodeInfo
        {
            public String path = "";
            public uint program_address = 0;
        }


        /// <summary>
        /// Address and size are sent as lower-case hex strings with a 0x prefix. With the defaults,
        /// 491520 becomes "0x78000" and 32768 becomes "0x8000".
        /// </summary>
        public static bool PrisaRenFlashNvdsPull(UInt16 DevId, String FileName, uint nvdsaddr = 491520, uint nvdssize = 32768)
        {
            String strAddr = null;
            String strSize = null;

            strAddr = String.Format("0x{0:x}", nvdsaddr);
            strSize = String.Format("0x{0:x}", nvdssize);
            return Atm_MpPullNvdsFromDUT(DevId, FileName, strAddr, strSize) == 1 ? true : false;
        }

        /// <summary>
        /// Uses the general OTP call with the PULL action, whereas PrisaRenOtpProgram pushes
        /// through the SWD-only call.
        /// </summary>
        public static bool PrisaRenOtpPull(UInt16 DevId, String FileName)
        {
            return Atm_MpProgramOtpToDUT(DevId, OTP_ACTION.OTP_ACTION_PULL, FileName) == 1 ? true : false;
        }

        /// <summary>
        /// Returns the success flag together with a message appended to ret.msg, so the caller gets
        /// text on both paths.
        /// </summary>
        public static ReturnVar<bool> PrisaRenOtpProgram(UInt16 DevId, String FileName)
        {
            var ret = new ReturnVar<bool>();
            ret.ret = Atm_MpProgramOtpOnlySwdToDUT(DevId, OTP_ACTION.OTP_ACTION_PUSH, FileName) == 1 ? true : false;
            if (!ret.ret)
            {
                // Returns straight away so the success text is not appended after the failure
                // text.
                ret.msg += "Program OTP by SWD failed!";
                return ret;
            }
            ret.msg += "SUCCESS";
            return ret;
        }

        public static bool PrisaRenOtpProgramHwBits(UInt16 DevId, OTP_HW_BIT_INDEX bit_index)
        {
            return Atm_MpProgramOtpHwBits(DevId, bit_index) == 1 ? true : false;
        }

        public static bool PrisaRenRamFwProgram(UInt16 DevId, RamCodeInfo hci_code_info)
        {
            // Sends only the file path and program address from hci_code_info to the library.
            return Atm_MpProgramRamToDUT(DevId, hci_code_info.path, hci_code_info.program_address) == 1 ? true : false;
        }

        public static bool PrisaRenProgramHciVendorRamToDUT(UInt16 DevId, RamCodeInfo hci_code_info, uint baudrate, byte Tx, byte Rx, byte CTS, byte RTS)
        {
            // Takes the UART pin numbers and baudrate as arguments for this call; the values
            // stored in pins_setting are not read here.
            return Atm_MpProgramHciVendorRamToDUT(DevId, hci_code_info.path, hci_code_info.program_address, baudrate, Tx, Rx, CTS, RTS) == 1 ? true : false;
        }

        /// <summary>
        /// Formats addresses the same way as the NVDS pull. For example, addr 4096 and size 256
        /// become "0x1000" and "0x100".
        /// </summary>
        public static Boolean PrisaRenFlashErase(UInt16 DevId, uint addr, uint size)
        {
            String strAddr = String.Format("0x{0:x}", addr);
            String strSize = String.Format("0x{0:x}", size);
            return Atm_MpFlashEraseDUT(DevId, strAddr, strSize) == 1 ? true : false;
        }

        /// <summary>
        /// These public checks return the raw 1 or 0, so callers compare with 1 themselves.
        /// </summary>
        public static int Atm_CheckIsFlashProtecting(UInt16 DevId)
        {
            return CLib.Resolve().CheckIsFlashProtecting(DevId) ? 1 : 0;
        }
        public static int Atm_CheckFlashCanProtect(UInt16 DevId)
        {
            return CLib.Resolve().CheckFlashCanProtect(DevId) ? 1 : 0;
        }
        public static int Atm_CheckMpRegionExists(UInt16 DevId, uint region_start)
        {
            return CLib.Resolve().CheckMpRegionExists(DevId, region_start) ? 1 : 0;
        }
        /// <summary>
        /// Takes numeric address and size, unlike the flash erase path, which sends hex strings.
        /// </summary>
        public static int Atm_MpProgramRRamErase(UInt16 DevId, uint address, uint size)
        {
            return CLib.Resolve().MpProgramRRamErase(DevId, address, size) ? 1 : 0;
        }

        private static int Atm_MpPullNvdsFromDUT(UInt16 DevId, String FileName, String strAddr, String strSize)
        {
            return CLib.Resolve().MpPullNvdsFromDUT(DevId, FileName, strAddr, strSize) ? 1 : 0;
        }
        private static int Atm_MpProgramOtpToDUT(UInt16 DevId, OTP_ACTION OtpAction, String FileName)
        {
            return CLib.Resolve().MpProgramOtpToDUT(DevId, OtpAction, FileName) ? 1 : 0;
        }

        private static int Atm_MpProgramOtpOnlySwdToDUT(UInt16 DevId, OTP_ACTION OtpAction, String FileName)
        {
            return CLib.Resolve().MpProgramOtpOnlySwdToDUT(DevId, OtpAction, FileName) ? 1 : 0;
        }

        private static int Atm_MpProgramOtpHwBits(UInt16 DevId, OTP_HW_BIT_INDEX Bits)
        {
            return CLib.Resolve().MpProgramOtpHwBits(DevId, Bits) ? 1 : 0;
        }

        private static int Atm_MpProgramRamToDUT(UInt16 DevId, String FileName, uint address)
        {
            return CLib.Resolve().MpProgramRamToDUT(DevId, FileName, address) ? 1 : 0;
        }

        private static int Atm_MpProgramHciVendorRamToDUT(UInt16 DevId, String FileName, uint address, uint baudrate, byte Tx, byte Rx, byte CTS, byte RTS)
        {
            return CLib.Resolve().MpProgramHciVendorRamToDUT(DevId, FileName, address, baudrate, Tx, Rx, CTS, RTS) ? 1 : 0;
        }

        /// <summary>
        /// Writes size bytes starting at address into FileName through the library and returns 1 or
        /// 0.
        /// </summary>
        public static int Atm_MpFlashDumpDUT(UInt16 DevId, String FileName, uint address, uint size)
        {
            return CLib.Resolve().MpFlashDumpDUT(DevId, FileName, address, size) ? 1 : 0;
        }

        public static int Atm_MpFlashChipEraseDUT(UInt16 DevId)
        {
            return CLib.Resolve().MpFlashChipEraseDUT(DevId) ? 1 : 0;
        }

        private static int Atm_MpFlashEraseDUT(UInt16 DevId, String strAddr, String strSize)
        {
            return CLib.Resolve().MpFlashEraseDUT(DevId, strAddr, strSize) ? 1 : 0;
        }

        public static Boolean PrisaRenAptAdvTest(UInt16 DevId, Byte[] BDADDR)
        {
            // Forwards BDADDR as given; its length is not checked here.
            return Atm_MpAdvertisingTest(DevId, BDADDR) == 1 ? true : false;
        }

        public static Boolean PrisaRenAptConnTest(UInt16 DevId, Byte[] BDADDR)
        {
            return Atm_MpConnectionTest(DevId, BDADDR) == 1 ? true : false;
        }

        private static int Atm_MpAdvertisingTest(UInt16 DevId, byte[] BDADDR)
        {
            return CLib.Resolve().MpAdvertisingTest(DevId, BDADDR) ? 1 : 0;
        }
        private static int Atm_MpConnectionTest(UInt16 DevId, byte[] BDADDR)
        {
            return CLib.Resolve().MpConnectionTest(DevId, BDADDR) ? 1 : 0;
        }

        /// <summary>
        /// Groups the transmitting and receiving roles for PrisaRenAptXtalCal.
        /// </summary>
        public struct RfTestRoles
        {
            public ATM_ROLE Tx;
            public ATM_ROLE Rx;
        }

        /// <summary>
        /// Groups the channel and gain for PrisaRenAptXtalCal.
        /// </summary>
        public struct RfTestParam
        {
            public uint Channel;
            public byte Gain;
        }

        public static bool PrisaRenAptXtalCal(UInt16 DevId, RfTestRoles roles, RfTestParam param, ref byte CalValue, ref int Fdelta)
        {
            // Unpacks the structs into the library's order, with gain before channel. CalValue and
            // Fdelta are filled in by the library call.
            return Atm_MpRf16MXtalCalTest(DevId, roles.Tx, roles.Rx, param.Gain, param.Channel, ref CalValue, ref Fdelta) == 1 ? true : false;
        }
        public static bool PrisaRenAptFosTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen, ref int Fdelta)
        {
            // Fdelta is filled in by the library; the int result is mapped to bool by testing for
            // 1.
            int ret = Atm_MpRfFosTest(DevId, TxRole, RxRole, Phy, Channel, PktType, PktLen, ref Fdelta);
            return ret == 1 ? true : false;
        }

        public static bool PrisaRenAptPerTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen, uint DurationMs, ref uint TxCnt, ref UInt16 RxCnt, sbyte[] Rssi, uint RssiCnt)
        {
            // Rssi and RssiCnt are forwarded unchanged, so keeping RssiCnt within the array's
            // length is up to the caller. TxCnt and RxCnt are written back through ref.
            return Atm_MpRfPerTest(DevId, TxRole, RxRole, Phy, Channel, PktType, PktLen, DurationMs, ref TxCnt, ref RxCnt, Rssi, RssiCnt) == 1 ? true : false;
        }

        /// <summary>
        /// Returns 1 or 0 directly instead of bool, unlike the Prisa* wrappers.
        /// </summary>
        public static int Atm_SetCap(ushort DevId, ATM_ROLE TxRole, byte CalValue)
        {
            return CLib.Resolve().SetCap(DevId, TxRole, CalValue) ? 1 : 0;
        }

        private static int Atm_MpRf16MXtalCalTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, Byte Gain, uint Channel, ref Byte CalValue, ref int Fdelta)
        {
            return CLib.Resolve().MpRf16MXtalCalTest(DevId, TxRole, RxRole, Gain, Channel, ref CalValue, ref Fdelta) ? 1 : 0;

        }
        private static int Atm_MpRfFosTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, uint Channel, ATM_PKTTYPE pkt_type, uint PktLen, ref int fos)
        {
            return CLib.Resolve().MpRfFosTest(DevId, TxRole, RxRole, Phy, Channel, pkt_type, PktLen, ref fos) ? 1 : 0;

        }
        private static int Atm_MpRfPerTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen, uint DurationMs, ref uint TxCnt, ref UInt16 RxCnt, sbyte[] Rssi, uint RssiCnt)
        {
            return CLib.Resolve().MpRfPerTest(DevId, TxRole, RxRole, Phy, Channel, PktType, PktLen, DurationMs, ref TxCnt, ref RxCnt, Rssi, RssiCnt) ? 1 : 0;
        }

        private static int Atm_AdvStart(ushort DevId, ATM_ROLE Role, byte[] payload, int payload_length)
        {
            // Takes the already built payload and its length; AtmAdvStart always supplies 32
            // bytes.
            return CLib.Resolve().AdvStart(DevId, Role, payload, payload_length) ? 1 : 0;
        }

        private static int Atm_AdvStop(ushort DevId, ATM_ROLE Role)
        {
            return CLib.Resolve().AdvStop(DevId, Role) ? 1 : 0;
        }

        /// <summary>
        /// Builds an advertising payload from arguments of the form --0xTT.ascii=text or
        /// --0xTT.hex=digits. Each becomes a length, type, data structure behind one leading count
        /// byte, zero-padded to 32 bytes.
        /// </summary>
        public static bool AtmAdvStart(UInt16 DevId, ATM_ROLE Role, params string[] args)
        {
            List<byte> payload = new List<byte>();

            // for adv bin, first byte is length.
            try
            {
                // Placeholder for the leading count byte, filled in once every argument has been
                // parsed.
                payload.Add(0);

                // Arguments that do not start with "--0x" are skipped without error.
                for (int i = 0; i < args.Length; i++)
                {
                    //[Case]
                    //--0x09.hex=0FAE7ED5C601
                    // means set type 0x09 with hex value.

                    //[Case]
                    //--0x09.ascii="text"
                    // means set type 0x09 with ascii value.

                    if (args[i].StartsWith("--0x"))
                    {
                        // The two characters after "--0x" are the type id. An argument too short
                        // to hold them makes Substring throw, and the catch below turns that into
                        // false.
                        string str_type_id = args[i].Substring(4, 2);

                        byte type_id = 0;
                        // Parsed as hex, so "09" becomes 9 and "FF" becomes 255, while something
                        // like "0G" is rejected.
                        if (!byte.TryParse(str_type_id, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type_id))
                        {
                            throw new Exception("Illegal format of type id: " + str_type_id);
                        }

                        // Everything after the six-character "--0xTT" prefix must begin with
                        // ".ascii=" or ".hex=", or the branch below throws.
                        string type_argument = args[i].Substring(6);

                        if (type_argument.StartsWith(".ascii="))
                        {
                            var payload_string = type_argument.Substring(".ascii=".Length);
                            // The length byte counts the type byte plus the data. For example,
                            // "--0x09.ascii=text" adds 5, 0x09, then the four characters.
                            payload.Add((byte)(payload_string.Length + 1)); //plus type itself.
                            payload.Add(type_id);

                            foreach (char c in payload_string)
                            {
                                // The cast keeps only the low 8 bits of each UTF-16 character, so
                                // characters above 0xFF do not come through intact.
                                payload.Add((byte)c);
                            }
                        }
                        else if (type_argument.StartsWith(".hex="))
                        {
                            var payload_string = type_argument.Substring(".hex=".Length);
                            byte[] payload_value = null;

                            // The bytes come from DataConverter; a conversion exception is handled
                            // by the surrounding catch.
                            payload_value = DataConverter.HexStringToByteArray(payload_string);

                            // The same rule as ascii applies: the length byte is the data length
                            // plus one for the type.
                            payload.Add((byte)(payload_value.Length + 1)); //plus type itself.
                            payload.Add(type_id);
                            payload.AddRange(payload_value);
                        }
                        else
                        {
                            throw new Exception("0x" + str_type_id + " has no datatype, please use --0x" + str_type_id + ".{datatype}=...");
                        }
                    }
                }

                // The limit is 32 bytes including the leading count byte. For example, two 6-byte
                // hex fields give 1 + 8 + 8 = 17 bytes and pass.
                if (payload.Count > 32)
                {
                    throw new Exception("After converter, payload is to long!");
                }

                // The count byte is the number of bytes after it, before padding.
                // "--0x09.ascii=AB" produces [4, 3, 0x09, 'A', 'B'].
                payload[0] = (byte)(payload.Count - 1);

                // Zero-pads to exactly 32 bytes, so the length passed to Atm_AdvStart is always
                // 32.
                for (int i = payload.Count; i < 32; i++)
                    payload.Add(0);

            }
            catch (Exception e)
            {
                // Any parsing, conversion or length error is printed to the console and returns
                // false without calling the library.
                Console.WriteLine(e.Message);
                return false;
            }

            return Atm_AdvStart(DevId, Role, payload.ToArray(), payload.Count) == 1 ? true : false;
        }

        /// <summary>
        /// Stops advertising for the given role; it has no link to the payload built by
        /// AtmAdvStart.
        /// </summary>
        public static bool AtmAdvStop(UInt16 DevId, ATM_ROLE Role)
        {
            return Atm_AdvStop(DevId, Role) == 1 ? true : false;
        }

        private static int Atm_WuRxSendTxPacket(UInt16 DevId, ATM_ROLE Role)
        {
            return CLib.Resolve().WuRxSendTxPacket(DevId, Role) ? 1 : 0;
        }

        private static int Atm_WuRxResetRx(UInt16 DevId, ATM_ROLE Role)
        {
            return CLib.Resolve().WuRxResetRx(DevId, Role) ? 1 : 0;
        }

        /// <summary>
        /// Forwards the two lower count bounds unchanged; the comparison itself happens in the
        /// library.
        /// </summary>
        private static int Atm_WuRxCheckRxCount(UInt16 DevId, ATM_ROLE Role, int count1_lower, int count2_lower)
        {
            return CLib.Resolve().WuRxCheckRxCount(DevId, Role, count1_lower, count2_lower) ? 1 : 0;
        }

        public static bool AtmWuRxSendTxPacket(UInt16 DevId, ATM_ROLE Role)
        {
            return Atm_WuRxSendTxPacket(DevId, Role) == 1 ? true : false;
        }

        public static bool AtmWuRxResetRx(UInt16 DevId, ATM_ROLE Role)
        {
            return Atm_WuRxResetRx(DevId, Role) == 1 ? true : false;
        }

        /// <summary>
        /// Returns true only when the library reports success for the given lower bounds on the two
        /// receive counts.
        /// </summary>
        public static bool AtmWuRxCheckRxCount(UInt16 DevId, ATM_ROLE Role, int count1_lower, int count2_lower)
        {
            return Atm_WuRxCheckRxCount(DevId, Role, count1_lower, count2_lower) == 1 ? true : false;
        }

        private static int Atm_Mp32kCrystalTest(UInt16 DevId)
        {
            return CLib.Resolve().Mp32kCrystalTest(DevId) ? 1 : 0;
        }

        /// <summary>
        /// Maps the library's result to bool through the 1/0 wrapper.
        /// </summary>
        public static bool PrisaRen32kCrystalTest(UInt16 DevId)
        {
            return Atm_Mp32kCrystalTest(DevId) == 1 ? true : false;
        }

        /// <summary>
        /// Takes the baudrate as UInt64, the same type as RAMCODE_DEFAULT_BAUDRATE.
        /// </summary>
        public static int Atm_MpSetUart0Baudrate(UInt16 DevId, UInt64 baudrate)
        {
            return CLib.Resolve().MpSetUart0Baudrate(DevId, baudrate) ? 1 : 0;
        }
        public static int Atm_MpSetUartRxEnable(UInt16 DevId)
        {
            return CLib.Resolve().MpSetUartRxEnable(DevId) ? 1 : 0;
        }
        /// <summary>
        /// CalValue is filled in by the library on success.
        /// </summary>
        public static bool PrisaRenUnitCalRead(UInt16 DevId, ATM_ROLE Role, ref byte CalValue)
        {
            return Atm_MpDutCalRead(DevId, Role, ref CalValue) == 1 ? true : false;
        }
        /// <summary>
        /// Writes CalValue to the given role through the library.
        /// </summary>
        public static bool PrisaRenUnitCalWrite(UInt16 DevId, ATM_ROLE Role, byte CalValue)
        {
            return Atm_MpDutCalWrite(DevId, Role, CalValue) == 1 ? true : false;
        }

        /// <summary>
        /// Starts continuous transmission by sending the TX value of RF_ACTION to the shared
        /// continue-action call.
        /// </summary>
        public static bool PrisaRenUnitRfTxContinue(UInt16 DevId, ATM_ROLE Role)
        {
            return Atm_RfContinueAction(DevId, Role, RF_ACTION.ATM_RF_CONTINUE_ACTION_TX) == 1 ? true : false;
        }
        public static bool PrisaRenUnitRfRxStart(UInt16 DevId, ATM_ROLE Role, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen)
        {
            // Starts reception; results are collected later through PrisaRenUnitRfEnd and the read
            // methods below.
            return Atm_RfReceiverTest(DevId, Role, Phy, Channel, PktType, PktLen) == 1 ? true : false;
        }

        public static bool PrisaRenUnitRfTxGainSet(UInt16 DevId, ATM_ROLE Role, byte Gain)
        {
            return Atm_RfSwitchTxPowerGain(DevId, Role, Gain) == 1 ? true : false;
        }


        public static bool PrisaRenUnitRfEnd(UInt16 DevId, ATM_ROLE Role, ref UInt16 PktNum)
        {
            // PktNum is written back by the library when the test ends.
            return Atm_RfTestEnd(DevId, Role, ref PktNum) == 1 ? true : false;
        }

        public static bool PrisaRenUnitRfRxRssiRead(UInt16 DevId, ATM_ROLE Role, ref sbyte Rssi)
        {
            // Rssi receives the library's reading on success.
            return Atm_RfTestingReadRssi(DevId, Role, ref Rssi) == 1 ? true : false;
        }

        public static bool PrisaRenUnitRfTxPktCountRead(UInt16 DevId, ATM_ROLE Role, ref uint Count)
        {
            // Count receives the library's transmit counter on success.
            return Atm_RfTransmitterReadCount(DevId, Role, ref Count) == 1 ? true : false;
        }

        public static bool PrisaRenUnitRfTxStart(UInt16 DevId, ATM_ROLE Role, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen)
        {
            // Always passes 0 for power_dbm, so transmit power is not set through this wrapper.
            return Atm_RfTransmitterTest(DevId, Role, Phy, Channel, PktType, PktLen, 0) == 1 ? true : false;
        }


        private static int Atm_MpDutCalWrite(UInt16 DevId, ATM_ROLE Role, byte CalValue)
        {
            return CLib.Resolve().MpDutCalWrite(DevId, Role, CalValue) ? 1 : 0;
        }
        private static int Atm_MpDutCalRead(UInt16 DevId, ATM_ROLE Role, ref byte CalValue)
        {
            return CLib.Resolve().MpDutCalRead(DevId, Role, ref CalValue) ? 1 : 0;
        }
        private static int Atm_RfContinueAction(UInt16 DevId, ATM_ROLE Role, RF_ACTION Action)
        {
            return CLib.Resolve().RfContinueAction(DevId, Role, Action) ? 1 : 0;
        }
        private static int Atm_RfReceiverTest(UInt16 DevId, ATM_ROLE Role, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen)
        {
            return CLib.Resolve().RfReceiverTest(DevId, Role, Phy, Channel, PktType, PktLen) ? 1 : 0;
        }
        private static int Atm_RfSwitchTxPowerGain(UInt16 DevId, ATM_ROLE Role, byte Gain)
        {
            return CLib.Resolve().RfSwitchTxPowerGain(DevId, Role, Gain) ? 1 : 0;
        }
        private static int Atm_RfTestEnd(UInt16 DevId, ATM_ROLE Role, ref UInt16 PktNum)
        {
            return CLib.Resolve().RfTestEnd(DevId, Role, ref PktNum) ? 1 : 0;
        }

        private static int Atm_RfTestingReadRssi(UInt16 DevId, ATM_ROLE Role, ref sbyte Rssi)
        {
            return CLib.Resolve().RfTestingReadRssi(DevId, Role, ref Rssi) ? 1 : 0;
        }
        private static int Atm_RfTransmitterReadCount(UInt16 DevId, ATM_ROLE Role, ref uint Count)
        {
            return CLib.Resolve().RfTransmitterReadCount(DevId, Role, ref Count) ? 1 : 0;
        }
        /// <summary>
        /// power_dbm defaults to 0 and is forwarded unchanged.
        /// </summary>
        private static int Atm_RfTransmitterTest(UInt16 DevId, ATM_ROLE Role, ATM_PHY Phy, uint Channel, ATM_PKTTYPE PktType, uint PktLen, sbyte power_dbm = 0)
        {
            return CLib.Resolve().RfTransmitterTest(DevId, Role, Phy, Channel, PktType, PktLen, power_dbm) ? 1 : 0;
        }

        public static bool PrisaRenMiscChipVerGet(UInt16 DevId, ATM_ROLE Role, ref M2_VERSION ChipVersion)
        {
            // ChipVersion is written back through ref by the library.
            return Atm_MpChipVersionQuery(DevId, Role, ref ChipVersion) == 1 ? true : false;
        }

        /// <summary>
        /// Connect with chip.
        /// Call this before detect ATM33 eflash protection.
        /// </summary>
        public static bool Atm_ResetAndPowerControl(ushort DevId, bool EnableHWReset, bool EnableSWDWakeup)
        {
            // Forwards both flags and maps the library result to bool.
            return AtmMeasure.Atm_MpResetAndPowerControl(DevId, EnableHWReset, EnableSWDWakeup) == 1 ? true : false;
        }

        /// <summary>
        /// Reads the chip's type text and maps it to ROM_VERSION. It returns true even when the
        /// text matches no known marker, in which case RomVer is ROM_not_CHECK.
        /// </summary>
        public static bool AtmChipRomVersion(ushort DevId, out ROM_VERSION RomVer, out bool is_flash_protecting, bool EnableHWReset = true, bool EnableSWDWakeup = false)
        {
            string chip_type_str;
            // Defaults to a hardware reset without SWD wakeup, as AtmAgChipType also uses.
            if (!AtmChipTypeStr(DevId, out chip_type_str, out is_flash_protecting, EnableHWReset, EnableSWDWakeup))
            {
                // On failure RomVer is ROM_not_CHECK; is_flash_protecting has already been
                // assigned by AtmChipTypeStr, because an out argument must be set.
                RomVer = ROM_VERSION.ROM_not_CHECK;
                return false;
            }
            RomVer = convert_to_chip_type(chip_type_str);
            return true;
        }

        public static bool AtmChipTypeStr(ushort DevId, out string chip_type_str, out bool is_flash_protecting, bool EnableHWReset = true, bool EnableSWDWakeup = false)
        {
            // A 100-character buffer whose capacity is passed as its size, so the library knows
            // how much text it may write.
            var ROM_Version = new StringBuilder(100);
            if (Atm_MpChipInfo(DevId, EnableHWReset, EnableSWDWakeup, ROM_Version, ROM_Version.Capacity, out is_flash_protecting) != 1)
            {
                // On failure the text is empty; the flash protection flag still holds whatever the
                // library assigned.
                chip_type_str = "";
                return false;
            }

            chip_type_str = ROM_Version.ToString();

            return true;
        }


        /// <summary>
        /// Dumps the security journal to sec_jrnl_file and returns the chip type text and the
        /// ratchet value from the same library call.
        /// </summary>
        public static bool AtmLoadChipContext(ushort DevId, String sec_jrnl_file, out int sec_jrnl_ratchat, out string chip_type_str)
        {
            var ROM_Version = new StringBuilder(100);
            // A 20-character buffer for the ratchet text; unlike the ROM buffer, its size is not
            // passed to the library.
            var Ratchet_value = new StringBuilder(20);
            if (Atm_MpDumpSecJrnlWithChipInfo(DevId, sec_jrnl_file, Ratchet_value, ROM_Version, ROM_Version.Capacity) != 1)
            {
                sec_jrnl_ratchat = 0;
                chip_type_str = "";
                return false;
            }
            // The ratchet text is converted to an int with DataConverter.StrToInt32.
            sec_jrnl_ratchat = DataConverter.StrToInt32(Ratchet_value.ToString(), false);
            chip_type_str = ROM_Version.ToString();

            return true;
        }
        /// <summary>
        /// The checks run in order and the first substring that matches wins. Any string with no
        /// known marker maps to ROM_not_CHECK.
        /// </summary>
        public static ROM_VERSION convert_to_chip_type(string chip_type_str)
        {
            // String.Contains is ordinal and case-sensitive, so only the exact upper-case markers
            // match. Because "X0X" is tested first, a string containing both "X0X" and "X1X" maps
            // to Sydney2_2.
            if (chip_type_str.Contains("X0X"))
                return ROM_VERSION.Sydney2_2;

            if (chip_type_str.Contains("X1X"))
                return ROM_VERSION.Sydney2_3;

            if (chip_type_str.Contains("33XX-5"))
                return ROM_VERSION.Paris_B0;

            if (chip_type_str.Contains("34XX-5"))
                return ROM_VERSION.Perth;


            return ROM_VERSION.ROM_not_CHECK;
        }

        /// <summary>
        /// Get golden chip rom version.
        /// </summary>
        public static bool AtmAgChipType(out ROM_VERSION RomVer)
        {
            bool is_flash_protected = false;
            // Queries device 0, the same value as APTP_AG_DEVID, with the default reset flags, and
            // discards the flash protection result.
            return AtmChipRomVersion(0, out RomVer, out is_flash_protected, true, false);
        }

        public static bool PrisaRenMiscIoCtrl(UInt16 DevId, ATM_ROLE Role, ATM_IO_CTL ctl, Byte io, ref Byte value)
        {
            // value is both input and output, depending on the ATM_IO_CTL operation the library
            // performs.
            return Atm_MpIOControl(DevId, Role, ctl, io, ref value) == 1 ? true : false;
        }

        public static bool PrisaRenMiscGadcChResultGet(UInt16 DevId, ATM_ROLE Role, byte ch, ref float volt, ref short raw, ref uint CurCaliVal)
        {
            // volt, raw and CurCaliVal are all written back by the library in one call.
            return Atm_MPGadcChResultGet(DevId, Role, ch, ref volt, ref raw, ref CurCaliVal) == 1 ? true : false;
        }
        public static bool PrisaRenMiscGadcCaliResultGet(UInt16 DevId, ATM_ROLE Role, byte ch, ref uint NewCaliVal)
        {
            return Atm_MPGadcCaliResultGet(DevId, Role, ch, ref NewCaliVal) == 1 ? true : false;
        }
        public static bool PrisaRenMiscGadcCaliSetting(UInt16 DevId, ATM_ROLE Role, float volt, float ratio)
        {
            // Sends the reference voltage and ratio to the library for calibration.
            return Atm_MPGadcCaliSetting(DevId, Role, volt, ratio) == 1 ? true : false;
        }
        public static bool PrisaRenMiscGadcCaliStart(UInt16 DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return Atm_MPGadcCaliStart(DevId, Role, ch, gext) == 1 ? true : false;
        }
        public static bool PrisaRenMiscGadcChStart(UInt16 DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return Atm_MPGadcChStart(DevId, Role, ch, gext) == 1 ? true : false;
        }
        public static bool PrisaRenMiscPVTest(UInt16 DevId, ATM_ROLE Role, UInt16 test_times, ref UInt16 counts)
        {
            // counts is written back by the library after test_times runs.
            return Atm_MpPVTest(DevId, Role, test_times, ref counts) == 1 ? true : false;
        }

        /// <summary>
        /// Runs the gyro self test into a 200-character buffer and returns its text through Result.
        /// </summary>
        public static bool PrisaRenMiscGyroSelfTest(UInt16 DevId, ATM_ROLE Role, out string Result)
        {
            var result = new StringBuilder(200);
            int ret = Atm_MpGyroSelfTest(DevId, Role, result, result.Capacity);

            // A return of 2 leaves Result empty instead of copying the buffer.
            if (ret == 2)
                Result = "";
            else
                Result = result.ToString();

            // Success needs both a return of 1 and non-empty text, so a successful call with an
            // empty buffer still counts as failure.
            return (Result != "" && ret == 1) ? true : false;
        }

        public static bool PrisaRenMiscGyroCalibartionTest(UInt16 DevId, ATM_ROLE Role, out string Result)
        {
            var result = new StringBuilder(200);
            // Same buffer size and result handling as the self test above.
            int ret = Atm_MpGyroCalibrationTest(DevId, Role, result, result.Capacity);

            if (ret == 2)
                Result = "";
            else
                Result = result.ToString();

            return (Result != "" && ret == 1) ? true : false;
        }

        public static void PrisaRenMiscDutToutSet(UInt16 DevId, UInt32 TimeoutMs)
        {
            // Returns nothing, so the caller cannot tell whether the DUT timeout was applied.
            Atm_SetDutCommandTimeout(DevId, TimeoutMs);
        }
        public static void PrisaRenMiscAgToutSet(UInt16 DevId, UInt32 TimeoutMs)
        {
            // Sets the golden command timeout for DevId; like the DUT variant, it reports no
            // status.
            Atm_SetGoldenCommandTimeout(DevId, TimeoutMs);
        }
        // log callback register.
        public static void PrisaRenMiscLogCbReg(LogDelegate log, WLogDelegate wlog)
        {
            // Stores the delegates in the static holder before registering them, so they stay
            // referenced for as long as the process runs.
            avoid_log_delegategc.log = log;
            avoid_log_delegategc.wlog = wlog;
            // Passes the same delegate instances that were just stored, so the registered
            // callbacks and the held references match.
            RegisterLogPrintCb(log, wlog);
        }

        public static void PrisaRenMiscLogLevelSet(Level LogLevel)
        {
            SetLogLevel(LogLevel);
        }

        public static bool PrisaRenMiscDutFwLogEn(UInt16 DevId, bool enable)
        {
            // The bool is sent to the library as 1 or 0.
            return Atm_MpDutMonitorLog(DevId, enable ? 1 : 0) == 1 ? true : false;
        }

        public static bool PrisaRenMiscDutUartSetPin(UInt16 DevId, byte Tx, byte Rx, byte Cts, byte Rts)
        {
            // Records the requested pins before calling the library, so pins_setting holds them
            // even when the assignment fails.
            pins_setting[0] = Tx;
            pins_setting[1] = Rx;
            pins_setting[2] = Cts;
            pins_setting[3] = Rts;
            // The byte pin numbers are widened to ushort by the private wrapper's parameters.
            return Atm_MpDeviceUartPinAssign(DevId, Tx, Rx, Cts, Rts) == 1 ? true : false;
        }

        private static int Atm_MpChipVersionQuery(UInt16 DevId, ATM_ROLE Role, ref M2_VERSION cv)
        {
            return CLib.Resolve().MpChipVersionQuery(DevId, Role, ref cv) ? 1 : 0;
        }

        private static int Atm_MpChipInfo(UInt16 DevId, bool enableHWReset, bool enableSWDWakeup, StringBuilder rom_version, int size_of_rom_version, out bool is_flash_protecting)
        {
            // is_flash_protecting is assigned by the library call itself, whatever its result.
            return CLib.Resolve().MpChipInfo(DevId, enableHWReset, enableSWDWakeup, rom_version, size_of_rom_version, out is_flash_protecting) ? 1 : 0;
        }

        private static int Atm_MpResetAndPowerControl(ushort DevId, bool enableHWReset, bool enableSWDWakeup)
        {
            return CLib.Resolve().MpResetAndPowerControl(DevId, enableHWReset, enableSWDWakeup) ? 1 : 0;
        }

        private static int Atm_MpIOControl(UInt16 DevId, ATM_ROLE Role, ATM_IO_CTL ctl, Byte IoNum, ref Byte value)
        {
            return CLib.Resolve().MpIOControl(DevId, Role, ctl, IoNum, ref value) ? 1 : 0;
        }

        private static int Atm_MPGadcChResultGet(UInt16 DevId, ATM_ROLE Role, byte ch, ref float volt, ref short raw, ref uint CurCaliVal)
        {
            return CLib.Resolve().MPGadcChResultGet(DevId, Role, ch, ref volt, ref raw, ref CurCaliVal) ? 1 : 0;
        }
        private static int Atm_MPGadcCaliResultGet(UInt16 DevId, ATM_ROLE Role, byte ch, ref uint NewCaliVal)
        {
            return CLib.Resolve().MPGadcCaliResultGet(DevId, Role, ch, ref NewCaliVal) ? 1 : 0;
        }
        private static int Atm_MPGadcCaliSetting(UInt16 DevId, ATM_ROLE Role, float volt, float ratio)
        {
            return CLib.Resolve().MPGadcCaliSetting(DevId, Role, volt, ratio) ? 1 : 0;
        }
        private static int Atm_MPGadcCaliStart(UInt16 DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return CLib.Resolve().MPGadcCaliStart(DevId, Role, ch, gext) ? 1 : 0;
        }
        private static int Atm_MPGadcChStart(UInt16 DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return CLib.Resolve().MPGadcChStart(DevId, Role, ch, gext) ? 1 : 0;
        }
        private static int Atm_MpPVTest(UInt16 DevId, ATM_ROLE Role, UInt16 test_times, ref UInt16 counts)
        {
            return CLib.Resolve().MpPVTest(DevId, Role, test_times, ref counts) ? 1 : 0;
        }
        private static int Atm_MpGyroSelfTest(UInt16 DevId, ATM_ROLE Role, StringBuilder result, int size_of_result)
        {
            return CLib.Resolve().MpGyroSelfTest(DevId, Role, result, size_of_result) ? 1 : 0;
        }
        private static int Atm_MpGyroCalibrationTest(UInt16 DevId, ATM_ROLE Role, StringBuilder result, int size_of_result)
        {
            return CLib.Resolve().MpGyroCalibrationTest(DevId, Role, result, size_of_result) ? 1 : 0;
        }

        private static int Atm_MpResetDevice(ushort DevId, ATM_ROLE Role)
        {
            return CLib.Resolve().MpResetDevice(DevId, Role) ? 1 : 0;
        }

        private static void Atm_SetDutCommandTimeout(UInt16 DevId, uint timeout)
        {
            // Returns nothing, so no success or failure comes back from the library here.
            CLib.Resolve().SetDutCommandTimeout(DevId, timeout);
        }
        private static void Atm_SetGoldenCommandTimeout(UInt16 DevId, uint timeout)
        {
            CLib.Resolve().SetGoldenCommandTimeout(DevId, timeout);
        }

        private static void RegisterLogPrintCb(LogDelegate log, WLogDelegate wlog)
        {
            CLib.Resolve().RegisterLogPrintCb(log, wlog);
        }

        private static void SetLogLevel(Level LogLevel)
        {
            CLib.Resolve().SetLogLevel(LogLevel);
        }

        private static int Atm_MpDutMonitorLog(ushort DevId, int enabled)
        {
            return CLib.Resolve().MpDutMonitorLog(DevId, enabled) ? 1 : 0;
        }

        private static int Atm_MpDeviceUartPinAssign(UInt16 DevId, ushort Tx, ushort Rx, ushort Cts, ushort Rts)
        {
            // Passes pin numbers as ushort, matching the library call.
            return CLib.Resolve().MpDeviceUartPinAssign(DevId, Tx, Rx, Cts, Rts) ? 1 : 0;
        }

        public static int Atm_DecodeFlashFileFromAtm(String atm_path, String target_flash_path, String label)
        {
            // Decodes the file at atm_path into target_flash_path for the given label and returns
            // 1 or 0.
            return CLib.Resolve().DecodeFlashFileFromAtm(atm_path, target_flash_path, label) ? 1 : 0;
        }

        public static int Atm_DecodeFlashNvdsFileFromAtm(String atm_path, String target_flash_nvds_path)
        {
            return CLib.Resolve().DecodeFlashNvdsFileFromAtm(atm_path, target_flash_nvds_path) ? 1 : 0;
        }

        public static int Atm_FtdiPinControl(UInt16 DevId, String control_flow, bool has_power_before_control = true)
        {
            // control_flow is a string handed to the library; an empty string is used by
            // Atm_FtdiAllPinLow.
            return CLib.Resolve().FtdiPinControl(DevId, control_flow, has_power_before_control) ? 1 : 0;
        }

        public static int Atm_FtdiAllPinLow(UInt16 DevId)
        {
            // Passes an empty control flow with has_power_before_control false, relying on the
            // library to treat that as driving all pins low.
            return Atm_FtdiPinControl(DevId, "", false);
        }

        public static int Atm_FtdiPowerOn(UInt16 DevId)
        {
            return CLib.Resolve().FtdiPowerOn(DevId) ? 1 : 0;
        }
        public static int Atm_FtdiPowerOff(UInt16 DevId)
        {
            return CLib.Resolve().FtdiPowerOff(DevId) ? 1 : 0;
        }

        public static int Atm_MpDumpSecJrnl(UInt16 DevId, String FileName, StringBuilder Ratchet_value)
        {
            // Ratchet_value receives the ratchet text from the library alongside the dump file.
            return CLib.Resolve().MpDumpSecJrnl(DevId, FileName, Ratchet_value) ? 1 : 0;
        }

        public static int Atm_MpEraseSecJrnl(UInt16 DevId)
        {
            return CLib.Resolve().MpEraseSecJrnl(DevId) ? 1 : 0;
        }

        public static int Atm_MpDumpSecJrnlWithChipInfo(UInt16 DevId, String FileName, StringBuilder Ratchet_value, StringBuilder rom_version, int size_of_rom_version)
        {
            return CLib.Resolve().MpDumpSecJrnlWithChipInfo(DevId, FileName, Ratchet_value, rom_version, size_of_rom_version) ? 1 : 0;
        }

        public static int Atm_MpPushSecJrnl(UInt16 DevId, String FileName, int new_ratchet_value = 0)

        {
            // new_ratchet_value defaults to 0 and is forwarded unchanged.
            return CLib.Resolve().MpPushSecJrnl(DevId, FileName, new_ratchet_value) ? 1 : 0;
        }

        public static CLibGetTempResult Atm_Get_LMP6DSOP_Temperature(UInt16 DevId, int max_retry_times, ref short temperature)
        {
            // Passes the library's three-state result through unchanged; temperature is written
            // back on success.
            return CLib.Resolve().Get_LMP6DSOP_Temperature(DevId, max_retry_times, ref temperature);
        }
        public static int Atm_MpSetOtpAtm33(ushort DevId, bool is_log_before_set, bool is_log_after_set, bool is_log_after_reset, byte[] indexes, byte indexes_counts)
        {
            // The indexes array and its count are forwarded together, so the count must not exceed
            // the array length.
            return CLib.Resolve().MpSetOtpAtm33(DevId, is_log_before_set, is_log_after_set, is_log_after_reset, indexes, indexes_counts) ? 1 : 0;
        }

        public static int Atm_ReOpenUartComport(UInt16 DevId)
        {
            // Returns 1 when the library reopens the UART port and 0 otherwise.
            return CLib.Resolve().ReOpenUartComport(DevId) ? 1 : 0;
        }

        public static int Atm_CloseUartComport(UInt16 DevId)
        {
            return CLib.Resolve().CloseUartComport(DevId) ? 1 : 0;
        }

        public static int Atm_NormalReset(UInt16 DevId)
        {
            return CLib.Resolve().NormalReset(DevId) ? 1 : 0;
        }

        public static int Atm_SetRomVersion(UInt16 DevId, ROM_VERSION rom_version)
        {
            // Sets the ROM version for DevId through the library.
            return CLib.Resolve().SetRomVersion(DevId, rom_version) ? 1 : 0;
        }

        public static int Atm_SetAgRomVersion(ROM_VERSION rom_version)
        {
            // Applies the ROM version to the APTP_AG_DEVID board.
            return Atm_SetRomVersion(AtmMeasure.APTP_AG_DEVID, rom_version);
        }

        public static void set_startup_type(StartupType startup_type)
        {
            // The parameter shares the field's name, so the class name is needed to reach the
            // static field.
            AtmMeasure.startup_type = startup_type;
        }
        public static int Atm_MpDumpRram(ushort DevId, String path, uint address, uint size)
        {
            // Dumps size bytes of RRAM starting at address into path.
            return CLib.Resolve().MpDumpRram(DevId, path, address, size) ? 1 : 0;
        }

        /// <summary>
        /// Set default MCL cmd execution timeout in ms. 
        /// Must be called right after PrisaRenBoardInit()
        /// and before any other operation 
        /// </summary>
        public static int atm_set_default_tcl_timeout(UInt32 default_timeout)
        {
            // Returns 1 when the library accepts the default timeout.
            return CLib.Resolve().set_default_tcl_timeout(default_timeout) ? 1 : 0;
        }

        /// <summary>
        /// Added excluded command with specified timeout value in ms. 
        /// Must be called right after PrisaRenBoardInit()
        /// and before any other operation 
        /// </summary>
        public static int atm_add_exclude_proc(String proc, UInt32 timeout)
        {
            // Registers proc with its own timeout in place of the default.
            return CLib.Resolve().add_exclude_proc(proc, timeout) ? 1 : 0;

        }

        /// <summary>
        /// Reset the program sequence.
        /// Must be called before add.
        /// </summary> 
        public static int Atm_ResetProgramList(ushort DevId)
        {
            // Returns 1 or 0; PrisaRenWritePrivateKey stops when this does not return 1.
            return CLib.Resolve().ResetProgramList(DevId) ? 1 : 0;
        }

        /// <summary>
        /// Program reset sequence by following order. 
        /// Must call after Atm_ResetProgramList
        /// and before Atm_MpRunProgramInfoList.
        /// </summary> 
        public static int Atm_MpAddProgramInfo(ushort DevId,
            uint bin_addr,
            uint region_start,
            uint region_size,
            uint storage_base_address,
            string bin_name,
            String bin_file,
            string write_type)
        {
            // Passes all region and file parameters unchanged; write_type is a string such as
            // "Rram" in PrisaRenWritePrivateKey.
            return CLib.Resolve().MpAddProgramInfo(DevId, bin_addr, region_start, region_size, 
                storage_base_address, bin_name, bin_file, write_type) ? 1 : 0;
        }

        /// <summary>
        /// Execute the whole reset sequence.
        /// Must call after Atm_MpAddProgramInfo.
        /// </summary> 
        public static int Atm_MpRunProgramInfoList(ushort DevId, bool is_normal_boot_when_finished, bool is_fast_load, bool use_chip_erase, string secure_debug_pem, bool is_verify_after_programming, bool is_need_check_vbat_level)
        {
            // The six flags are forwarded unchanged; a result of 1 means the whole queued sequence
            // succeeded.
            return CLib.Resolve().MpRunProgramInfoList(DevId, is_normal_boot_when_finished, is_fast_load, use_chip_erase, secure_debug_pem, is_verify_after_programming, is_need_check_vbat_level) ? 1 : 0;
        }

        /// <summary>
        /// Slot n begins at 0x8FF00 + 0x20 * n, and each slot is 0x20 (32) bytes.
        /// </summary>
        private static uint ATM33_PRIVATE_KEY_ADDR = 0x8FF00;
        private static uint ATM33_PRIVATE_KEY_SLOT_SIZE = 0x20;
        private static uint ATM33_RRAM_BASE_ADDR = 0x10000000;

        /// <summary>
        /// Writes one private key slot by putting the padded key in a temp file and running a
        /// one-entry program list. The result carries a flag and a message naming the step that
        /// failed.
        /// </summary>
        public static ReturnVar<bool> PrisaRenWritePrivateKey(ushort DevId, byte slot_index, byte[] private_key)
        {
            var ret = new ReturnVar<bool>();

            // Starts out as success with "no error", which is returned unchanged when every step
            // passes.
            ret.ret = true;
            ret.msg = "no error";
            // The file always holds a full 32-byte slot, whatever the key length.
            byte[] PDKey = new byte[ATM33_PRIVATE_KEY_SLOT_SIZE];

            // A key longer than 32 bytes makes Array.Copy throw ArgumentException, and a null key
            // throws ArgumentNullException.
            Array.Copy(private_key, PDKey, private_key.Length);
            // Fills the rest of the slot with 0xFF. For example, a 16-byte key gives bytes 16 to
            // 31 set to 0xFF.
            for (int i = private_key.Length; i < PDKey.Length; i++)
                PDKey[i] = 0xff;

            UniqueTempFilePath tmp_file_name = EnhanceFile.GetAutoDeleteTempFileName(".pkey");

            // The library reads the key from this file path, so the file must be written before
            // the program list runs.
            File.WriteAllBytes(tmp_file_name.Path, PDKey);

            // Follows the required order reset, add, run; each failure returns at once with its
            // own message.
            if (AtmMeasure.Atm_ResetProgramList(DevId) != 1)
            {
                ret.msg = "Reset program list failed.";
                ret.ret = false;
                return ret;
            }

            // byte slot_index is promoted for uint arithmetic. Slot 3 starts at 0x8FF00 + 0x20 * 3
            // = 0x8FF60.
            UInt32 ATM33_PRIVATE_KEY_REGION_START = ATM33_PRIVATE_KEY_ADDR + ATM33_PRIVATE_KEY_SLOT_SIZE * slot_index;
            // Uses the slot start as both bin address and region start, with a region of exactly
            // one slot and the RRAM base as storage base.
            if (AtmMeasure.Atm_MpAddProgramInfo(DevId, ATM33_PRIVATE_KEY_REGION_START,
                ATM33_PRIVATE_KEY_REGION_START, ATM33_PRIVATE_KEY_SLOT_SIZE, ATM33_RRAM_BASE_ADDR, // Rram
                string.Format("PRIVATE_KEY_{0}", slot_index), tmp_file_name.Path, "Rram") != 1)
            {
                ret.msg = "Add program list failed.";
                ret.ret = false;
                return ret;
            }

            // Runs without normal boot, fast load or chip erase, with no secure debug file,
            // verifying after programming and skipping the battery level check.
            if (AtmMeasure.Atm_MpRunProgramInfoList(DevId, false, false, false, GlobalValue.NO_SECURE_DEBUG_FILE, true, false) != 1)
            {
                ret.msg = "Program failed.";
                ret.ret = false;
                return ret;
            }

            // Reached only when all three steps returned 1, so ret still holds true and "no
            // error".
            return ret;
        }
        #endregion
    }
}
