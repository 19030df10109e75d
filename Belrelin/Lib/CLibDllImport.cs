/*
 * Declares the managed entry points into native measurement, device-control, golden-control and
 * logging libraries, covering board detection, memory programming and dumping, RF, ADC and sensor
 * tests, pin and power control, and log routing. Every declaration uses the C calling convention
 * and returns an int, void or a result type, so callers interpret any status. Each string is
 * marshaled either explicitly as UTF-16 or ANSI, or by the ANSI default. Results come back through
 * StringBuilder buffers, ref or out scalars, and caller-allocated arrays, and the caller must size
 * all of these correctly. Most calls take a 16-bit DevId as their first argument.
 */
using Belrelin.Common;
using static Belrelin.Lib.AtmMeasure;
using System;
using System.Runtime.InteropServices;

namespace Belrelin.Lib
{
    /// <summary>
    /// Holds only extern declarations and no state. A bool parameter without MarshalAs is passed as
    /// a 4-byte Win32 BOOL. A string without MarshalAs follows the default ANSI character set,
    /// unlike the parameters marked LPWStr, which are passed as UTF-16.
    /// </summary>
    internal static class CLibDllImport
    {
        /// <summary>
        /// Passes an ELF file path as UTF-16 together with a numeric region start and size. The two
        /// flags select between erasing update data and using a chip erase.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramFlashToDUT_elf(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, uint region_address, uint region_size, bool is_erase_update_data, bool use_chip_erase);

        /// <summary>
        /// Extends the previous ELF call with a second file and its own address and size. The
        /// native side therefore receives two independent address ranges in one call.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramFlashNvdsToDUT_elf(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string elf_file, uint region_address, uint region_size, [MarshalAs(UnmanagedType.LPWStr)] string nvds_file, uint nvds_address, uint nvds_size, bool is_erase_update_data, bool use_chip_erase);

        /// <summary>
        /// Takes a lock_size beside the region address and size, as a separate 32-bit value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramMpRegion(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string mp_region_file, uint region_address, uint region_size, uint lock_size);

        /// <summary>
        /// Has the longest parameter list here, and the native signature must match it in exact
        /// order. It takes three UTF-16 paths (the main file, a user bin and an nvds file) plus a
        /// PEM path, each of which may be null if the native side accepts that. The trailing flags
        /// share names with those of Atm_MpProgramBinsToDUT.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramAtm_openocd(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName,
            [MarshalAs(UnmanagedType.LPWStr)] string UserBinFileName, uint user_bin_from, bool is_erase_update_data, bool use_chip_erase,
            [MarshalAs(UnmanagedType.LPWStr)] string nvds_file, bool is_normal_boot_when_finished, bool is_fast_load, [MarshalAs(UnmanagedType.LPWStr)] string secure_debug_pem,
        bool is_verify_after_programming, bool is_need_check_vbat_level);

        /// <summary>
        /// Takes no address or size, only a file, an optional nvds path and behavior flags. Any
        /// placement must therefore come from the file itself or from the native defaults.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramRRamFwToDUT_mpbin(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName,
            bool is_erase_update_data, bool use_chip_erase,
            [MarshalAs(UnmanagedType.LPWStr)] string nvds_file,
            bool is_normal_boot_when_finished, bool is_fast_download, bool is_verify_after_programming);

        /// <summary>
        /// Receives the address and size as text rather than numbers, so the caller must format
        /// them in whatever form the native side parses.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramNvdsToDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.LPWStr)] string strAddr, [MarshalAs(UnmanagedType.LPWStr)] string strSize);

        /// <summary>
        /// Takes the target address as a number, unlike the string-based nvds call above.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramRRamNvdsToDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, uint address);

        /// <summary>
        /// Takes str_infos, a UTF-16 string with the same name as the buffer that
        /// Atm_GetBinsFromAtm fills. A string produced there can be passed on here.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramBinsToDUT(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string str_infos, bool is_normal_boot_when_finished, bool is_fast_load,
           bool use_chip_erase, [MarshalAs(UnmanagedType.LPWStr)] string secure_debug_pem, bool is_verify_after_programming, bool is_need_check_vbat_level);

        /// <summary>
        /// The StringBuilder is an output buffer marshaled as UTF-16. Its Capacity must be at least
        /// max_str_infos characters so the native side cannot write past it. The marshaler copies
        /// the text back into the builder when the call returns.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_GetBinsFromAtm([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder str_infos, int max_str_infos, [MarshalAs(UnmanagedType.LPWStr)] string atm_path);

        /// <summary>
        /// Pairs a str_infos string with explicit UART settings: a 32-bit baud rate and four
        /// single-byte pin numbers. Each pin number is therefore limited to 0–255.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_ProgramHciVendorBins(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string str_infos, bool is_fast_load,
         bool is_verify_after_programming, uint baudrate, byte Tx, byte Rx, byte CTS, byte RTS);

        /// <summary>
        /// Returns void, so the caller gets no status back from this call.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static void SetSecureDebugPem([MarshalAs(UnmanagedType.U2)] ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string pemfile);

        /// <summary>
        /// atm_path has no MarshalAs and there is no CharSet, so it is sent as ANSI. Characters
        /// outside the current code page may not survive the trip. The xml buffer is also ANSI, and
        /// its Capacity must cover xml_size.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_GetAtmFileInfor(string atm_path, [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder xml, uint xml_size);

        /// <summary>
        /// Sends the address as text, like the nvds and erase calls, rather than as a number.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpValidateFlash([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.LPWStr)] string strAddr);

        /// <summary>
        /// Both log switches take a single BOOL, and they are independent of the DevId-based calls.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int set_uart_log_to_info(bool is_display);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int set_openocd_log_to_info(bool is_display);

        /// <summary>
        /// Names a UTF-16 output path for the result file.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int read_lna_tia_cali_result([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string lna_tia_result_bin);

        /// <summary>
        /// Fills two ANSI StringBuilder buffers. Only rom_version has a size argument, so the
        /// ratchet_value builder needs a capacity large enough for whatever the native side writes.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDumpSecJrnlWithChipInfo(UInt16 DevId,
            [MarshalAs(UnmanagedType.LPWStr)] string dump_file,
           [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder ratchet_value,
            [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder rom_version,
            int size_of_rom_version);

        /// <summary>
        /// p_array is a blittable ushort array, so the native side works on the caller's array
        /// directly. The array must be at least as long as num and the SizeConst of 32 indicate.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_DetectAllMpBoards([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] UInt16[] p_array, [MarshalAs(UnmanagedType.I4)] int num);

        /// <summary>
        /// rom_version is an ANSI buffer whose Capacity must cover size_of_rom_version.
        /// is_flash_protecting is an out 4-byte BOOL, so the caller does not need to initialise it.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpChipInfo([MarshalAs(UnmanagedType.U2)] UInt16 DevId, bool enableHWReset, bool enableSWDWakeup,
               [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder rom_version, [MarshalAs(UnmanagedType.U4)] int size_of_rom_version, [MarshalAs(UnmanagedType.Bool)] out bool is_flash_protecting);

        /// <summary>
        /// Takes a UTF-16 control_flow text describing the waveform.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_SetRTSWaveform([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string control_flow);

        /// <summary>
        /// Returns the flash state as an int with no out parameter, so the result code alone
        /// carries the answer.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_CheckIsFlashProtecting(UInt16 DevId);

        /// <summary>
        /// Also reports only through its int return.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_CheckFlashCanProtect(UInt16 DevId);

        /// <summary>
        /// Takes a numeric region start and reports through the return value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_CheckMpRegionExists(UInt16 DevId, uint region_start);

        /// <summary>
        /// Erases a range given as a numeric address and size, unlike Atm_MpFlashEraseDUT, which
        /// takes strings.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramRRamErase([MarshalAs(UnmanagedType.U2)] UInt16 DevId, uint address, uint size);

        /// <summary>
        /// Writes a numeric range to the UTF-16 path FileName.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpFlashDumpDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, uint address, uint size);

        /// <summary>
        /// Takes only the DevId, so there is no range to limit what it erases.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpFlashChipEraseDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId);

        /// <summary>
        /// The role is sent as a 32-bit value and CalValue as a single byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_SetCap([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE TxRole, [MarshalAs(UnmanagedType.I1)] byte CalValue);

        /// <summary>
        /// baudrate is a ulong and so crosses as a 64-bit integer. The other baud-rate parameters
        /// in this class are 32-bit, so the native signature must take a 64-bit type here.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpSetUart0Baudrate(ushort DevId, ulong baudrate);

        /// <summary>
        /// Takes only the DevId; no pin or mode is passed.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpSetUartRxEnable([MarshalAs(UnmanagedType.U2)] UInt16 DevId);

        /// <summary>
        /// None of the three strings has MarshalAs, and no CharSet is set, so all three go as ANSI
        /// rather than UTF-16.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_DecodeFlashFileFromAtm(string atm_path, string target_flash_path, string label);
        /// <summary>
        /// Also passes both paths as ANSI.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_DecodeFlashNvdsFileFromAtm(string atm_path, string target_flash_nvds_path);

        /// <summary>
        /// has_power_before_control defaults to true. A C# default is compiled into each call site,
        /// so callers that omit the argument always send true.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_FtdiPinControl(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string control_flow, bool has_power_before_control = true);
        /// <summary>
        /// The power-on and power-off calls take only the DevId and report through their return
        /// values.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_FtdiPowerOn(ushort DevId);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_FtdiPowerOff(ushort DevId);

        /// <summary>
        /// Ratchet_value is an ANSI StringBuilder with no length argument. The builder must be
        /// given enough capacity beforehand.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDumpSecJrnl(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder Ratchet_value);
        /// <summary>
        /// Takes only the DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpEraseSecJrnl(ushort DevId);
        /// <summary>
        /// new_ratchet_value defaults to 0 at every call site that omits it.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpPushSecJrnl(ushort DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, int new_ratchet_value = 0);

        /// <summary>
        /// Returns CLibGetTempResult directly instead of an int. temperature is a ref 16-bit signed
        /// value, so the caller's variable is both sent and overwritten. max_retry_times is a plain
        /// 32-bit count.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static CLibGetTempResult Atm_Get_LMP6DSOP_Temperature(ushort DevId, int max_retry_times, [MarshalAs(UnmanagedType.I2)] ref short temperature);

        /// <summary>
        /// indexes is a caller-owned byte array, and indexes_counts is one byte. The count can
        /// therefore never exceed 255, and the array must hold at least as many entries as the
        /// count says; SizeConst is 64.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpSetOtpAtm33(ushort DevId, bool is_log_before_set, bool is_log_after_set, bool is_log_after_reset,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 64)] byte[] indexes, [MarshalAs(UnmanagedType.U1)] byte indexes_counts);

        /// <summary>
        /// The reopen, close and reset calls take only the DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_ReOpenUartComport(ushort DevId);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_CloseUartComport(ushort DevId);
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_NormalReset(ushort DevId);
        /// <summary>
        /// The ROM version enum crosses as a 32-bit unsigned value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_SetRomVersion(ushort DevId, [MarshalAs(UnmanagedType.U4)] ROM_VERSION rom_version);

        /// <summary>
        /// Every argument is annotated explicitly. The address and size go as 32-bit unsigned
        /// values and the path as UTF-16.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDumpRram([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.U4)] uint address,
            [MarshalAs(UnmanagedType.U4)] uint size);

        /// <summary>
        /// A process-wide setting with no DevId. The timeout is a 32-bit unsigned value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int atm_set_default_tcl_timeout([MarshalAs(UnmanagedType.U4)] UInt32 default_timeout);

        /// <summary>
        /// Also process-wide. It pairs a UTF-16 name with its own 32-bit timeout.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int atm_add_exclude_proc([MarshalAs(UnmanagedType.LPWStr)] string proc, UInt32 timeout);

        /// <summary>
        /// Takes only the DevId. Together with Atm_MpAddProgramInfo and Atm_MpRunProgramInfoList,
        /// it forms a group of three calls that all work against the same DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_ResetProgramList([MarshalAs(UnmanagedType.U2)] UInt16 DevId);

        /// <summary>
        /// Describes one entry with four 32-bit addresses or sizes and three UTF-16 strings.
        /// write_type is passed as text.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpAddProgramInfo([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] uint bin_addr,
            [MarshalAs(UnmanagedType.U4)] uint region_start,
            [MarshalAs(UnmanagedType.U4)] uint region_size,
            [MarshalAs(UnmanagedType.U4)] uint storage_base_address,
            [MarshalAs(UnmanagedType.LPWStr)] string bin_name,
            [MarshalAs(UnmanagedType.LPWStr)] string bin_file,
            [MarshalAs(UnmanagedType.LPWStr)] string write_type);

        /// <summary>
        /// Carries the same flags, in the same order, as Atm_MpProgramBinsToDUT but no str_infos,
        /// so what it runs must come from state already held for this DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpRunProgramInfoList([MarshalAs(UnmanagedType.U2)] UInt16 DevId, bool is_normal_boot_when_finished, bool is_fast_load,
           bool use_chip_erase, [MarshalAs(UnmanagedType.LPWStr)] string secure_debug_pem, bool is_verify_after_programming, bool is_need_check_vbat_level);

        /// <summary>
        /// Returns the board type as the int result itself.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_GetDutBoardType([MarshalAs(UnmanagedType.U2)] UInt16 DevId);

        /// <summary>
        /// com_port is a ref byte, so the reported port number must fit in 0–255.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_GetComPortInfo([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U1)] ref byte com_port);

        /// <summary>
        /// The role goes as a 32-bit value and the baud rate as 32-bit unsigned.
        /// is_hard_flow_control is a 4-byte BOOL.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpInitialDevice([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.U4)] uint baudrate, bool is_hard_flow_control);

        /// <summary>
        /// Takes only the DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpStopDevice([MarshalAs(UnmanagedType.U2)] UInt16 DevId);

        /// <summary>
        /// Has the same array and count shape as Atm_DetectAllMpBoards, so the same sizing rule
        /// applies to p_array.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_ReleaseOneMpBoard([MarshalAs(UnmanagedType.LPArray, SizeConst = 32)] UInt16[] p_array,
                   [MarshalAs(UnmanagedType.I4)] int num);

        /// <summary>
        /// The address and size go as text, matching the push-direction nvds call.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpPullNvdsFromDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.LPWStr)] string strAddr, [MarshalAs(UnmanagedType.LPWStr)] string strSize);

        /// <summary>
        /// The OTP action enum crosses as 32-bit unsigned beside a UTF-16 file path.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramOtpToDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] OTP_ACTION OtpAction, [MarshalAs(UnmanagedType.LPWStr)] string FileName);
        /// <summary>
        /// Has the same parameters as the OTP call above and is a separate native entry point.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramOtpOnlySwdToDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] OTP_ACTION OtpAction, [MarshalAs(UnmanagedType.LPWStr)] string FileName);

        /// <summary>
        /// The bit index enum crosses as a 32-bit unsigned value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramOtpHwBits([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] OTP_HW_BIT_INDEX Bits);

        /// <summary>
        /// Loads a file at a numeric 32-bit address.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramRamToDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.U4)] uint address);

        /// <summary>
        /// Adds a 32-bit baud rate and four byte-sized pin numbers to the RAM load, in the same
        /// layout as Atm_ProgramHciVendorBins.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpProgramHciVendorRamToDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string FileName, [MarshalAs(UnmanagedType.U4)] uint address,
        [MarshalAs(UnmanagedType.U4)] uint baudrate, [MarshalAs(UnmanagedType.U1)] byte Tx, [MarshalAs(UnmanagedType.U1)] byte Rx, [MarshalAs(UnmanagedType.U1)] byte CTS, [MarshalAs(UnmanagedType.U1)] byte RTS);

        /// <summary>
        /// The range goes as text, unlike Atm_MpProgramRRamErase, which takes numbers.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpFlashEraseDUT([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPWStr)] string strAddr, [MarshalAs(UnmanagedType.LPWStr)] string strSize);

        /// <summary>
        /// BDADDR is sent as a pointer to the caller's array with no length, so the array must be
        /// as long as the native side reads.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpAdvertisingTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPArray)] byte[] BDADDR);

        /// <summary>
        /// Follows the same BDADDR rule as the advertising test.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpConnectionTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.LPArray)] byte[] BDADDR);

        /// <summary>
        /// payload is caller-owned with SizeConst 255, and payload_length tells the native side how
        /// many bytes to use. A length above the array's real size would read past the array.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_AdvStart([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 255)] byte[] payload, int payload_length);

        /// <summary>
        /// Takes only the DevId and role.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_AdvStop([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role);

        /// <summary>
        /// The send, reset and count-check calls each take a 32-bit role.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_WuRxSendTxPacket([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_WuRxResetRx([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role);

        /// <summary>
        /// count1_lower and count2_lower are signed 32-bit thresholds passed by value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_WuRxCheckRxCount([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, int count1_lower, int count2_lower);

        /// <summary>
        /// Takes only the DevId.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_Mp32kCrystalTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId);

        /// <summary>
        /// Two values come back by ref: CalValue as a single byte and Fdelta as a signed 32-bit
        /// value. The caller's variables are overwritten on return.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpRf16MXtalCalTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE TxRole,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE RxRole,
            [MarshalAs(UnmanagedType.U1)] byte Gain,
            [MarshalAs(UnmanagedType.U4)] uint Channel,
            [MarshalAs(UnmanagedType.I1)] ref byte CalValue,
            [MarshalAs(UnmanagedType.I4)] ref int Fdelta);

        /// <summary>
        /// The PHY and packet-type enums and the channel and length all cross as 32-bit unsigned
        /// values. fos is returned through a signed 32-bit ref.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpRfFosTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE TxRole,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE RxRole,
            [MarshalAs(UnmanagedType.U4)] ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)] uint Channel,
            [MarshalAs(UnmanagedType.U4)] ATM_PKTTYPE pkt_type,
            [MarshalAs(UnmanagedType.U4)] uint PktLen,
            [MarshalAs(UnmanagedType.I4)] ref int fos);

        /// <summary>
        /// TxCnt is a 32-bit ref but RxCnt is only 16-bit, so a receive count above 65535 cannot be
        /// represented. Rssi is a caller-owned sbyte array, and RssiCnt tells the native side how
        /// many entries to use; SizeConst is 8.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpRfPerTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE TxRole,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE RxRole,
            [MarshalAs(UnmanagedType.U4)] ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)] uint Channel,
            [MarshalAs(UnmanagedType.U4)] ATM_PKTTYPE PktType,
            [MarshalAs(UnmanagedType.U4)] uint PktLen,
            [MarshalAs(UnmanagedType.U4)] uint DurationMs,
            [MarshalAs(UnmanagedType.U4)] ref uint TxCnt,
            [MarshalAs(UnmanagedType.U2)] ref ushort RxCnt,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)] sbyte[] Rssi,
            [MarshalAs(UnmanagedType.U4)] uint RssiCnt);

        /// <summary>
        /// Writes a single byte value for the given role.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDutCalWrite([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.U1)] byte CalValue);

        /// <summary>
        /// Reads the value back through a ref byte, so the caller's variable is replaced.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDutCalRead([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.U1)] ref byte CalValue);

        /// <summary>
        /// The RF action enum crosses as a 32-bit unsigned value.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfContinueAction([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.U4)] RF_ACTION Action);

        /// <summary>
        /// All of the setup values are 32-bit.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfReceiverTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.U4)] ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)] uint Channel,
            [MarshalAs(UnmanagedType.U4)] ATM_PKTTYPE PktType,
            [MarshalAs(UnmanagedType.U4)] uint PktLen);

        /// <summary>
        /// Gain is a single unsigned byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfSwitchTxPowerGain([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.U1)] byte Gain);

        /// <summary>
        /// PktNum is a 16-bit ref, so the packet count it reports is limited to 0–65535.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfTestEnd([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.U2)] ref ushort PktNum);

        /// <summary>
        /// Rssi is a signed byte, so readings range from -128 to 127.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfTestingReadRssi([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.I1)] ref sbyte Rssi);

        /// <summary>
        /// Count is a 32-bit unsigned ref.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfTransmitterReadCount([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role, [MarshalAs(UnmanagedType.U4)] ref uint Count);

        /// <summary>
        /// power_dbm is a signed byte with a C# default of 0, which is baked into call sites that
        /// omit it.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_RfTransmitterTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.U4)] ATM_PHY Phy,
            [MarshalAs(UnmanagedType.U4)] uint Channel,
            [MarshalAs(UnmanagedType.U4)] ATM_PKTTYPE PktType,
            [MarshalAs(UnmanagedType.U4)] uint PktLen, [MarshalAs(UnmanagedType.I1)] sbyte power_dbm = 0);

        /// <summary>
        /// cv is passed by ref and annotated as 32-bit unsigned, so M2_VERSION must match that
        /// size.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpChipVersionQuery([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
                 [MarshalAs(UnmanagedType.U4)] ref M2_VERSION cv);

        /// <summary>
        /// Sets CharSet.Ansi, but the signature has no string parameters, so the setting has no
        /// effect on these arguments.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal extern static int Atm_MpResetAndPowerControl([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            bool enableHWReset, bool enableSWDWakeup);

        /// <summary>
        /// value is a ref byte, so one call can both send and receive a value depending on ctl.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpIOControl([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
         [MarshalAs(UnmanagedType.U4)] ATM_IO_CTL ctl, [MarshalAs(UnmanagedType.U1)] byte IoNum, [MarshalAs(UnmanagedType.U1)] ref byte value);

        /// <summary>
        /// Returns three values by ref: volt as a 4-byte float, raw as a signed 16-bit value, and
        /// CurCaliVal as 32-bit unsigned.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MPGadcChResultGet([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
                 [MarshalAs(UnmanagedType.U1)] byte ch, [MarshalAs(UnmanagedType.R4)] ref float volt,
                 [MarshalAs(UnmanagedType.I2)] ref short raw, [MarshalAs(UnmanagedType.U4)] ref uint CurCaliVal);

        /// <summary>
        /// Returns NewCaliVal through a 32-bit unsigned ref for the given channel.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MPGadcCaliResultGet([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.U1)] byte ch, [MarshalAs(UnmanagedType.U4)] ref uint NewCaliVal);

        /// <summary>
        /// Passes volt and ratio as 4-byte floats, so they carry single precision only.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MPGadcCaliSetting([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
                 [MarshalAs(UnmanagedType.R4)] float volt, [MarshalAs(UnmanagedType.R4)] float ratio);

        /// <summary>
        /// The calibration start and channel start calls share one signature: a role, a channel
        /// byte and a gext byte.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MPGadcCaliStart([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
                 [MarshalAs(UnmanagedType.U1)] byte ch, [MarshalAs(UnmanagedType.U1)] byte gext);

        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MPGadcChStart([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
                 [MarshalAs(UnmanagedType.U1)] byte ch, [MarshalAs(UnmanagedType.U1)] byte gext);

        /// <summary>
        /// test_times is sent by value and counts comes back through a 16-bit ref.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpPVTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.U2)] ushort test_times, [MarshalAs(UnmanagedType.U2)] ref ushort counts);

        /// <summary>
        /// result is an ANSI StringBuilder whose Capacity must cover size_of_result.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpGyroSelfTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder result, [MarshalAs(UnmanagedType.U4)] int size_of_result);

        /// <summary>
        /// Follows the same buffer rule as the gyro self test.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpGyroCalibrationTest([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role,
            [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder result, [MarshalAs(UnmanagedType.U4)] int size_of_result);

        /// <summary>
        /// Takes the DevId and a 32-bit role.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpResetDevice([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] ATM_ROLE Role);

        /// <summary>
        /// enabled is a 32-bit int rather than a bool.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDutMonitorLog([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.I4)] int enabled);

        /// <summary>
        /// Pins go as 16-bit values here, while the HCI vendor calls use single bytes.
        /// </summary>
        [DllImport("Atm_MeasureCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int Atm_MpDeviceUartPinAssign([MarshalAs(UnmanagedType.U2)] UInt16 DevId,
            [MarshalAs(UnmanagedType.U2)] UInt16 Tx, [MarshalAs(UnmanagedType.U2)] UInt16 Rx, [MarshalAs(UnmanagedType.U2)] UInt16 Cts, [MarshalAs(UnmanagedType.U2)] UInt16 Rts);

        /// <summary>
        /// Is loaded from a separate library and returns void, so the caller gets no status.
        /// </summary>
        [DllImport("ATM_DutCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static void Atm_SetDutCommandTimeout([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] UInt32 timeout);
        /// <summary>
        /// Is loaded from yet another library and has the same shape as the call above.
        /// </summary>
        [DllImport("ATM_GoldenCtrl.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static void Atm_SetGoldenCommandTimeout([MarshalAs(UnmanagedType.U2)] UInt16 DevId, [MarshalAs(UnmanagedType.U4)] UInt32 timeout);

        /// <summary>
        /// Each delegate is turned into a native function pointer. If the native side stores them,
        /// the caller must keep both delegate instances referenced for as long as they may be
        /// called, or the garbage collector can reclaim them.
        /// </summary>
        [DllImport("Atm_Log.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static void RegisterLogPrintCb([MarshalAs(UnmanagedType.FunctionPtr)] LogDelegate log, [MarshalAs(UnmanagedType.FunctionPtr)] WLogDelegate wlog);

        /// <summary>
        /// The level enum crosses as a 32-bit unsigned value and nothing is returned.
        /// </summary>
        [DllImport("Atm_Log.dll", CallingConvention = CallingConvention.Cdecl)]
        internal extern static void SetLogLevel([MarshalAs(UnmanagedType.U4)] Level LogLevel);
    }
}
