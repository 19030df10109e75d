/*
 * Wraps a native programming and test library behind one class whose methods forward to
 * CLibDllImport and turn its integer status into a bool, with 1 read as success and any other
 * value as failure. Most methods are single pass-through calls. Program lists are the exception:
 * opencod_infos_to_str serializes them into a line-based text list, and
 * generate_secjrnl_bin_from_infos packs secure-journal tags into a temporary binary file. In the
 * other direction, GetBinsFromAtm and GetAtmFileInfor let native code fill caller-sized
 * StringBuilder buffers, then parse that text into ProgramInfo lists or an AtmFile. Instances come
 * from the lazily created static Inst or from Resolve, and the members are virtual so that
 * subclasses can replace them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;

// The unit tests fake the internal virtual members of CLib.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MPTool.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DynamicProxyGenAssembly2")]
namespace Belrelin.Lib
{
    using System.Globalization;
    using Belrelin.XML;

    /// <summary>
    /// Keeps no per-call state in fields; the only stored state is the static g_instance, so one
    /// object can serve every DevId and each call depends only on its arguments and the native
    /// side.
    /// </summary>
    public class CLib
    {
        /// <summary>
        /// Backing field for Inst. It is null until the first read of Inst and then holds the same
        /// object for every later read; Resolve never reads it.
        /// </summary>
        private static CLib g_instance;
        /// <summary>
        /// Together with MaxAgCounts this sizes the detection buffer in find_device_list, giving 16
        /// + 1 = 17 device-id slots.
        /// </summary>
        private const Byte MaxDeviceCounts = 16;
        private const Byte MaxAgCounts = 1;
        /// <summary>
        /// Passes the ELF path and target region straight through; a native 1 becomes true and 0 or
        /// any other code becomes false, the mapping that every bool wrapper below repeats.
        /// </summary>
        public virtual bool Atm_MpProgramFlashToDUT_elf(UInt16 DevId, string FileName, uint region_address, uint region_size, bool is_erase_update_data, bool use_chip_erase)
        {
            return CLibDllImport.Atm_MpProgramFlashToDUT_elf(DevId, FileName, region_address, region_size, is_erase_update_data, use_chip_erase) == 1 ? true : false;
        }
        /// <summary>
        /// Same as the ELF call above, plus a separate NVDS file with its own address and size,
        /// sent in one native call so both regions are programmed together.
        /// </summary>
        public virtual bool Atm_MpProgramFlashNvdsToDUT_elf(UInt16 DevId, string elf_file, uint region_address, uint region_size,
            string nvds_file, uint nvds_address, uint nvds_size, bool is_erase_update_data, bool use_chip_erase) 
        {
            return CLibDllImport.Atm_MpProgramFlashNvdsToDUT_elf(DevId, elf_file, region_address, region_size,
                nvds_file, nvds_address, nvds_size, is_erase_update_data, use_chip_erase) == 1 ? true : false;
        }
        /// <summary>
        /// lock_size goes through unchanged beside the region bounds; nothing here checks that it
        /// fits inside region_size.
        /// </summary>
        public virtual bool Atm_MpProgramMpRegion(UInt16 DevId, string mp_region_file, uint region_address, uint region_size, uint lock_size)
        {
            return CLibDllImport.Atm_MpProgramMpRegion(DevId, mp_region_file, region_address, region_size, lock_size) == 1 ? true : false;
        }
        /// <summary>
        /// user_bin_from is sent as its underlying numeric enum value cast to uint, so reordering
        /// or renumbering UserBinFileFrom members changes what the native side receives.
        /// </summary>
        public virtual bool MpProgramAtm(UInt16 DevId, string FileName, string UserBinFileName, UserBinFileFrom user_bin_from,
            bool is_erase_update_data, bool use_chip_erase, string nvds_file,bool is_normal_boot_when_finished,bool is_fast_download,string secure_debug_pem, bool is_verify_after_programming = true, bool is_need_check_vbat_level = false)
        {
            return CLibDllImport.Atm_MpProgramAtm_openocd(DevId, FileName, UserBinFileName,
                (uint)user_bin_from, is_erase_update_data, use_chip_erase, nvds_file, is_normal_boot_when_finished, is_fast_download,secure_debug_pem, is_verify_after_programming, is_need_check_vbat_level) == 1 ? true : false;
        }
        /// <summary>
        /// The defaults send an empty NVDS path, normal boot, no fast download and verification on,
        /// unless the caller overrides them.
        /// </summary>
        public virtual bool MpProgram_mpbin(UInt16 DevId, string FileName, bool is_erase_update_data, 
            bool use_chip_erase, string nvds_file = "",
            bool is_normal_boot_when_finished = true, bool is_fast_download = false, bool is_verify_after_programming = true)
        {
            return CLibDllImport.Atm_MpProgramRRamFwToDUT_mpbin(DevId, FileName, is_erase_update_data,
                use_chip_erase, nvds_file, is_normal_boot_when_finished, is_fast_download, is_verify_after_programming) ==1 ? true : false;
        }
        /// <summary>
        /// Formats both numbers as 0x-prefixed lowercase hex before the call. The defaults 0x78000
        /// and 0x8000 become the strings "0x78000" and "0x8000", and a value such as 0xABC00
        /// becomes "0xabc00".
        /// </summary>
        public virtual bool PrisaRenFlashNvdsProgram(UInt16 DevId, string FileName, uint nvdsaddr = 0x78000, uint nvdssize = 0x8000)
        {
            string strAddr = null, strSize = null;
            strAddr = string.Format(string.Format("0x{0:x}", nvdsaddr));
            strSize = string.Format(string.Format("0x{0:x}", nvdssize));

            return CLibDllImport.Atm_MpProgramNvdsToDUT(DevId, FileName, strAddr, strSize) == 1 ? true : false;
        }
        public virtual bool Atm_MpProgramRRamNvdsToDUT(UInt16 DevId, string FileName, UInt32 address)
        {
            return CLibDllImport.Atm_MpProgramRRamNvdsToDUT(DevId, FileName, address) == 1 ? true : false;
        }       
        /// <summary>
        /// Public, so objects other than the one held by Inst can be created, each behaving the
        /// same because the class keeps no instance state.
        /// </summary>
        public CLib()
        {
            
        }
        /// <summary>
        /// Builds the shared object on the first get and returns that same reference on every later
        /// get.
        /// </summary>
        public static CLib Inst
        {
            get {
                if (g_instance == null)
                {
                    g_instance = new CLib();
                }
                return g_instance;
            }
        }
        /// <summary>
        /// Asks DIMgr for the CLib instance instead of reading g_instance, so the object returned
        /// is whatever the container supplies.
        /// </summary>
        public static CLib Resolve()
        {
            return DIMgr.get<CLib>();
        }
        public virtual bool MpProgramBins(UInt16 DevId, List<ProgramInfo> infos, bool is_normal_boot_when_finished, bool is_fast_load
            , bool use_chip_erase, string secure_debug_pem, bool is_verify_after_programming = true, bool is_need_check_vbat_level = false) 
        {
            // List<T> is invariant, so a List<ProgramInfo> cannot be passed where
            // List<OpenocdInfo> is expected. The entries are copied into a new list of the base
            // type, and the other overload does the work.
            List<OpenocdInfo> openocd_infos = new List<OpenocdInfo>();
            foreach (ProgramInfo prog_info in infos)
            {
                openocd_infos.Add(prog_info);
            }
            return MpProgramBins(DevId, openocd_infos, is_normal_boot_when_finished, is_fast_load
                , use_chip_erase, secure_debug_pem, is_verify_after_programming, is_need_check_vbat_level);
        }
        public virtual bool MpProgramBins(UInt16 DevId, List<OpenocdInfo> infos, bool is_normal_boot_when_finished, bool is_fast_load,
            bool use_chip_erase, string secure_debug_pem, bool is_verify_after_programming = true, bool is_need_check_vbat_level = false)
        {
            // The whole list goes to native code as one serialized string. When infos holds
            // secure-journal tags, building that string also writes a temporary file.
            return CLibDllImport.Atm_MpProgramBinsToDUT(DevId, opencod_infos_to_str(infos), is_normal_boot_when_finished,
                    is_fast_load, use_chip_erase, secure_debug_pem, is_verify_after_programming, is_need_check_vbat_level) == 1 ? true : false;
        }
        /// <summary>
        /// Builds the newline-separated program list in three passes, so the output order is fixed
        /// whatever order infos has: first every ProgramInfo as a storage line in input order, then
        /// at most one securejournal line, then one hw_otp line per ProgramHwOtpBits. Items that
        /// match none of these type checks add no line.
        /// </summary>
        string opencod_infos_to_str(List<OpenocdInfo> infos)
        {
            // generate new program infos that includes storage and sec jrnl
            StringBuilder program_list_builder = new StringBuilder();
            foreach (OpenocdInfo openocd_info in infos)
            {
                if (openocd_info is ProgramInfo storageXI)
                {
                    // Writes eight comma fields: the word storage, then bin_addr, region_start,
                    // region_size, storage_base_address, bin_name, bin_file and write_type. The
                    // numbers interpolate in decimal, so a bin_addr of 0x1000 is written as 4096.
                    // Nothing is quoted or escaped, so the text fields must contain no comma to
                    // keep their positions.
                    program_list_builder.AppendLine($"storage,{storageXI.bin_addr}" +
                        $",{storageXI.region_start},{storageXI.region_size}" +
                        $",{storageXI.storage_base_address},{storageXI.bin_name}" +
                        "," + $"{storageXI.bin_file}" + "," +
                        $"{storageXI.write_type}");
                    continue;
                }
            }
            (List<byte> sec_jrnl_bin, int minimum_journal_address) = generate_secjrnl_bin_from_infos(infos);
            if (sec_jrnl_bin != null)
            {
                // The bytes go to a fresh temporary file with a .tmp extension. The line carries
                // its path and minimum_journal_address in decimal, for example
                // securejournal,<path>,10.
                String tmp_nvds_sec_file_name = EnhanceFile.GetTempFileName(".tmp").Path;
                System.IO.File.WriteAllBytes(tmp_nvds_sec_file_name, sec_jrnl_bin.ToArray());
                program_list_builder.AppendLine($"securejournal,{tmp_nvds_sec_file_name},{minimum_journal_address}");
            }
            foreach (OpenocdInfo openocd_info in infos)
            {
                if (openocd_info is ProgramHwOtpBits haXI)
                {
                    // The indexes are joined with '#' so they fill a single comma field. Indexes 3
                    // and 5 give hw_otp,3#5, and an empty index set gives hw_otp, with nothing
                    // after the comma.
                    program_list_builder.AppendLine("hw_otp," + String.Join("#",haXI.indexes));
                    continue;
                }
            }
            return program_list_builder.ToString();
        }

        /// <summary>
        /// Encodes every ProgramSecureJournalTag as tag byte, status byte, length and data. All
        /// locked tags are written first and then all unlocked tags, each group in input order, and
        /// a non-empty result is framed by a four-byte prefix and four 0xff bytes. The returned int
        /// is the byte count up to the end of the last locked entry, prefix included, or 0 when no
        /// tag is locked.
        /// </summary>
        static (List<byte>, int) generate_secjrnl_bin_from_infos(List<OpenocdInfo> infos)
        {
            List<byte> result = new List<byte>();
            // Counts locked entries only; unlocked entries are appended after them and never
            // change this value.
            int minimum_journal_address = 0;
            foreach (OpenocdInfo openocd_info in infos)
            {
                if (openocd_info is ProgramSecureJournalTag secJrnlXI)
                {
                    // push locked tags
                    if (!secJrnlXI.locked)
                    {
                        continue;
                    }
                    result.Add(secJrnlXI.tag);
                    result.Add(secJrnlXI.status);
                    // The tag and status take one byte each.
                    minimum_journal_address += 2;
                    var length = secJrnlXI.data.Length;
                    // A length up to 127 takes one byte. A larger length takes two bytes: the
                    // first holds the low seven bits with the top bit set as a marker, and the
                    // second holds the bits from bit 7 up. For 200: (200 & 0x7F) | 0x80 = 72 | 128
                    // = 0xC8, then 200 >> 7 = 1, and 72 + 1 * 128 recovers 200. The byte cast
                    // keeps only bits 7 to 14, so this form covers lengths up to 32767.
                    if (length > 127)
                    {
                        result.Add((byte)((length & 0x7F) | 0x80));
                        result.Add((byte)(length >> 7));
                        minimum_journal_address += 2;
                    }
                    else
                    {
                        result.Add((byte)length);
                        minimum_journal_address += 1;
                    }
                    result.AddRange(secJrnlXI.data);
                    // For example, one locked tag with 3 data bytes adds 2 + 1 + 3 = 6 to the
                    // count.
                    minimum_journal_address += length;
                }
            }
            // The second pass writes unlocked tags with the same encoding, so they always follow
            // every locked tag no matter where they sat in infos.
            foreach (OpenocdInfo openocd_info in infos)
            {
                if (openocd_info is ProgramSecureJournalTag secJrnlXI)
                {
                    // push nornal tags
                    if (secJrnlXI.locked)
                    {
                        continue;
                    }
                    result.Add(secJrnlXI.tag);
                    result.Add(secJrnlXI.status);
                    var length = secJrnlXI.data.Length;
                    if (length > 127)
                    {
                        result.Add((byte)((length & 0x7F) | 0x80));
                        result.Add((byte)(length >> 7));
                    }
                    else
                    {
                        result.Add((byte)length);
                    }
                    result.AddRange(secJrnlXI.data);
                }
            }
            // Only a non-empty body is framed, so a list without tags yields null rather than an
            // eight-byte empty frame.
            if (result.Count != 0)
            {
                // Prefix: 0x4E564453
                result.InsertRange(0, new byte[] { 0x4E, 0x56, 0x44, 0x53 });
                // Suffix: 0xffffffff
                result.AddRange(new byte[] { 0xff, 0xff, 0xff, 0xff });
                // The prefix shifts every locked entry by four bytes, so the count grows by 4;
                // continuing the example, 6 + 4 = 10. With no locked tags the count stays 0, and
                // the suffix is never counted.
                if (minimum_journal_address != 0)
                {
                    minimum_journal_address += 4;
                }
            }
            return (result.Count > 0 ? result : null, minimum_journal_address);
        }
        /// <summary>
        /// The native call writes the program list into a 4096-character buffer whose capacity is
        /// passed with it. On any status other than 1, infos is set to null before returning false,
        /// because an out parameter must be assigned on every path.
        /// </summary>
        public virtual bool GetBinsFromAtm(out List<ProgramInfo> infos, string atm_path)
        {
            StringBuilder program_list_builder = new StringBuilder(4096);
            bool main_ret = (CLibDllImport.Atm_GetBinsFromAtm(program_list_builder, program_list_builder.Capacity,
                atm_path) == 1 ? true : false);
            if (!main_ret)
            {
                infos = null;
                return false;
            }
            // The returned lines carry seven fields with no leading storage keyword, unlike the
            // eight-field lines opencod_infos_to_str writes, so the two formats cannot be swapped.
            infos = str_to_program_info(program_list_builder.ToString());
            return true;
        }
        /// <summary>
        /// Reads the mpbin file through MpBinFileParser without any native call. A valid file
        /// always yields exactly three entries, BOOTLOADER, APP and NVDS, all with write_type Rram.
        /// </summary>
        public virtual bool GetBinsFromMpbin(out List<ProgramInfo> infos, string mpbin_path)
        {
            MpBinFileParser mpbinfileparser = new MpBinFileParser(mpbin_path);
            if (!mpbinfileparser.is_valid)
            {
                infos = null;
                return false;
            }
            // The NVDS entry gets only an address, leaving its bin_file at the ProgramInfo
            // default. The region fields and storage_base_address stay unset on all three entries.
            infos = new List<ProgramInfo> {
                new ProgramInfo { bin_name = "BOOTLOADER", write_type = "Rram", bin_file = mpbinfileparser.bootloader_file, bin_addr = mpbinfileparser.bootloader_start},
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_file = mpbinfileparser.app_file, bin_addr = mpbinfileparser.app_start },
                new ProgramInfo { bin_name = "NVDS", write_type = "Rram", bin_addr = mpbinfileparser.nvds_start },
            };
            return true;
        }
        /// <summary>
        /// Parses one ProgramInfo per line from seven comma fields: four decimal numbers (bin_addr,
        /// region_start, region_size, storage_base_address) followed by bin_name, bin_file and
        /// write_type. A line such as 4096,0,0,0,APP,app.bin,Rram parses. A hex field like 0x1000
        /// or a blank line throws FormatException, fewer than seven fields throws
        /// IndexOutOfRangeException, and fields after the seventh are ignored.
        /// </summary>
        List<ProgramInfo> str_to_program_info(string infos)
        {
            List<ProgramInfo> program_infos = new List<ProgramInfo>();
            using (StringReader sr = new StringReader(infos))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Cuts a trailing carriage return so write_type, the last field, does not
                    // carry it.
                    if (!String.IsNullOrEmpty(line) && line.EndsWith("\r"))
                    {
                        line = line.Substring(0, line.Length - 1);
                    }
                    string[] parsed_info = line.Split(',');
                    ProgramInfo info = new ProgramInfo
                    {
                        bin_addr = UInt32.Parse(parsed_info[0]),
                        region_start = UInt32.Parse(parsed_info[1]),
                        region_size = UInt32.Parse(parsed_info[2]),
                        storage_base_address = UInt32.Parse(parsed_info[3]),
                        bin_name = parsed_info[4],
                        bin_file = parsed_info[5],
                        write_type = parsed_info[6],
                    };
                    program_infos.Add(info);
                }
            }
            return program_infos;
        }

        public virtual bool ProgramHciVendorBins(ushort DevId, List<OpenocdInfo> infos, bool is_fast_load, 
            bool is_verify_after_programming, uint baudrate, byte Tx, byte Rx, byte CTS, byte RTS)
        {
            // Uses the same serialization as MpProgramBins, so journal tags produce a temporary
            // file here too. The baud rate and the four pin numbers go to the native side
            // unchanged.
            return CLibDllImport.Atm_ProgramHciVendorBins(DevId, opencod_infos_to_str(infos), 
                is_fast_load, is_verify_after_programming, baudrate, Tx, Rx, CTS, RTS) == 1 ? true : false;
        }
        public virtual void SetSecureDebugPem(UInt16 DevId, string pemfile)
        {
            // Returns nothing, so callers get no success status from this call.
            CLibDllImport.SetSecureDebugPem(DevId, pemfile);
        }
        public virtual AtmFile GetAtmFileInfor(string atm_path)
        {
            //ATM_File_Infor
            StringBuilder outs = new StringBuilder(5000);

            // Fills a 5000-character buffer and parses it with ClibRet.load_ret. Success is judged
            // by the parsed result flag, and the native return value is not read. Each AtmFile
            // field below is set only when its key is present, so missing keys leave the AtmFile
            // defaults in place.
            CLibDllImport.Atm_GetAtmFileInfor(atm_path, outs, (uint)outs.Capacity);
            ClibRet root = ClibRet.load_ret(outs.ToString());
            if (!root.result)
            {
                return null;
            }
            AtmFile atmFileStruct = new AtmFile();
            var values = root.val;

            // Drops the first two characters, expected to be a 0x prefix, and parses the rest as
            // hex, so 0x78000 gives 491520. A present key with unparsable text sets the field to
            // 0, because TryParse assigns its out value even on failure. Text shorter than two
            // characters makes Substring throw ArgumentOutOfRangeException.
            void read_hex(string key, ref uint value)
            {
                if (values.ContainsKey(key))
                {
                    uint.TryParse(values[key].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
                }
            }
            // Compares case-insensitively with TRUE, so True, true and TRUE give true, while any
            // other text, including 1 or yes, gives false.
            void read_flag(string key, ref bool value)
            {
                if (values.ContainsKey(key))
                {
                    value = Boolean.TrueString.ToUpper() == values[key].ToUpper();
                }
            }

            if (values.ContainsKey("family"))
            {
                atmFileStruct.family = values["family"];
            }
            if (values.ContainsKey("name"))
            {
                atmFileStruct.name = values["name"];
            }
            if (values.ContainsKey("reversion"))
            {
                atmFileStruct.reversion = values["reversion"];
            }
            if (values.ContainsKey("sdk_ver"))
            {
                atmFileStruct.sdk_ver = values["sdk_ver"];
                if (atmFileStruct.sdk_ver != null)
                {
                    try
                    {
                        // Only the first dotted part decides. 24.1.0 and 25.0 set is_zephyr, and
                        // 23.9 leaves it unchanged. A non-integer part such as 24.x, or an empty
                        // string, throws inside the try, is logged at debug level and leaves
                        // is_zephyr as it was.
                        int[] sdk_ver_parts = atmFileStruct.sdk_ver.Split('.').Select(int.Parse).ToArray();
                        if (sdk_ver_parts[0] >= 24)
                        {
                            atmFileStruct.is_zephyr = true;
                        }
                    }
                    catch (Exception)
                    {
                        MPLoggerService.Main.Debug("Can't parse the SDK version");
                    }
                }
            }
            if (values.ContainsKey("partition_map"))
            {
                string partition_map = values["partition_map"];
                if (partition_map != null)
                {
                    // The parser runs only on a non-null value; otherwise partition_map keeps its
                    // default.
                    atmFileStruct.partition_map = PartitionMapParser.to_dict(partition_map);
                }
            }
            read_hex("flash_address", ref atmFileStruct.flash_address);
            read_flag("has_nvds", ref atmFileStruct.has_nvds);
            read_hex("nvds_root_address", ref atmFileStruct.nvds_root_address);
            read_hex("nvds_start", ref atmFileStruct.nvds_start);
            read_hex("nvds_size", ref atmFileStruct.nvds_size);
            read_flag("has_otp_nvds", ref atmFileStruct.has_otp_nvds);
            read_hex("mp_region_start", ref atmFileStruct.mp_region_start);
            read_hex("mp_region_size", ref atmFileStruct.mp_region_size);
            read_hex("mp_region_lock_size", ref atmFileStruct.mp_region_lock_size);
            read_flag("has_rram", ref atmFileStruct.has_rram);
            if (atmFileStruct.has_rram)
            {
                // The count is parsed as decimal, and a missing or unparsable count gives 0 and no
                // entries. Index i reads the keys rram<i>_name, rram<i>_address, rram<i>_start and
                // rram<i>_size, for example rram0_address for the first entry.
                uint rram_count = 0;
                if (values.ContainsKey("rram_count"))
                {
                    uint.TryParse(values["rram_count"], out rram_count);
                }
                for (int index = 0; index < rram_count; index++)
                {
                    string prefix = "rram" + index.ToString();
                    // An entry is added even when none of its keys exist, so a count of 2 always
                    // adds two entries, with missing fields left at their defaults.
                    AtmFile.RRam rram = new AtmFile.RRam();
                    if (values.ContainsKey(prefix + "_name"))
                    {
                        rram.name = values[prefix + "_name"];
                    }
                    read_hex(prefix + "_address", ref rram.rram_address);
                    read_hex(prefix + "_start", ref rram.start);
                    read_hex(prefix + "_size", ref rram.size);
                    atmFileStruct.rrams.Add(rram);
                }
            }
            read_flag("has_flash", ref atmFileStruct.has_flash);
            if (atmFileStruct.has_flash)
            {
                // Follows the RRAM scheme with the flash prefix: keys flash0_name, flash0_address
                // and so on, a decimal count and 0x-hex addresses, and one entry added per index
                // whether or not its keys exist.
                uint flash_count = 0;
                if (values.ContainsKey("flash_count"))
                {
                    uint.TryParse(values["flash_count"], out flash_count);
                }
                for (int index = 0; index < flash_count; index++)
                {
                    string prefix = "flash" + index.ToString();
                    AtmFile.Flash flash = new AtmFile.Flash();
                    if (values.ContainsKey(prefix + "_name"))
                    {
                        flash.name = values[prefix + "_name"];
                    }
                    read_hex(prefix + "_address", ref flash.address);
                    read_hex(prefix + "_start", ref flash.start);
                    read_hex(prefix + "_size", ref flash.size);
                    atmFileStruct.flashs.Add(flash);
                }
            }
            if (values.ContainsKey("is_using_secure_debug"))
            {
                // Uses bool.TryParse instead of read_flag, so a present but unparsable value sets
                // the field to false through the out argument.
                bool.TryParse(values["is_using_secure_debug"], out atmFileStruct.is_using_secure_debug);
            }
            if (values.ContainsKey("md5_of_secure_debug_pem"))
            {
                atmFileStruct.md5_of_secure_debug_pem = values["md5_of_secure_debug_pem"];
            }
            return atmFileStruct;
        }
        public virtual bool PrisaRenFlashFwValidate(UInt16 DevId, string FileName, uint addr = 0x00000U)
        {
            string strAddr = null;
            // Sends addr as 0x-prefixed lowercase hex; the default 0 becomes "0x0".
            strAddr = string.Format(string.Format("0x{0:x}", addr));

            return CLibDllImport.Atm_MpValidateFlash(DevId, FileName, strAddr) == 1 ? true : false;
        }
        public virtual bool set_uart_log_to_info(bool is_display)
        {
            return CLibDllImport.set_uart_log_to_info(is_display) == 1 ? true:false;
        }
        public virtual bool set_openocd_log_to_info(bool is_display)
        {
            return CLibDllImport.set_openocd_log_to_info(is_display) == 1 ? true:false;
        }
        public virtual bool read_lna_tia_cali_result(UInt16 DevId, string lna_tia_result_bin)
        {
            return CLibDllImport.read_lna_tia_cali_result(DevId, lna_tia_result_bin) == 1 ? true : false;
        }
        //! Dump Security journal information of the device.
        /*!
         * @param field DevId 
         * @param field dump_file full path of dump file
         * @param field ratchet_value hold dumpped ratchet value
         * @param field rom_version return the rom version of the chip
         * @param field size_of_rom_version the size of rom_version
         * */
        public virtual bool MpDumpSecJrnlWithChipInfo(UInt16 DevId, string dump_file, StringBuilder ratchet_value, StringBuilder rom_version, int size_of_rom_version)
        {
            // ratchet_value and rom_version are caller-allocated buffers the native side writes
            // into. Only rom_version has its size passed, as size_of_rom_version.
            return CLibDllImport.Atm_MpDumpSecJrnlWithChipInfo(DevId, dump_file, ratchet_value, rom_version, size_of_rom_version) == 1 ? true : false;
        }
        public virtual UInt16[] find_device_list()
        {
            // Offers 17 slots (16 + 1) to native detection, which returns how many it filled, and
            // then trims the array to that count. No boards gives an empty array, and a negative
            // count makes Array.Resize throw ArgumentOutOfRangeException.
            UInt16[] array = new UInt16[MaxDeviceCounts + MaxAgCounts];
            int num = CLibDllImport.Atm_DetectAllMpBoards(array, array.Length);
            Array.Resize(ref array, num);
            return array;
        }
        /// <summary>
        /// The checks run in order and the first match wins, so a string containing both "X0X" and
        /// "X1X" maps to Sydney2_2. No match, or a failed read, gives ROM_not_CHECK.
        /// </summary>
        public static ROM_VERSION convert_to_chip_type(String chip_type_str)
        {
            // A null argument throws NullReferenceException here. Contains is ordinal and
            // case-sensitive, so x0x in lower case does not match.
            if (chip_type_str.Contains("X0X"))
            {
                return ROM_VERSION.Sydney2_2;
            }
            else if (chip_type_str.Contains("X1X"))
            {
                return ROM_VERSION.Sydney2_3;
            }
            else if (chip_type_str.Contains("33XX-5"))
            {
                return ROM_VERSION.Paris_B0;
            }
            else if (chip_type_str.Contains("34XX-5"))
            {
                return ROM_VERSION.Perth;
            }
            else
            {
                return ROM_VERSION.ROM_not_CHECK;
            }
        }
        //! return the actual chip type
        public ROM_VERSION get_chip_type(ushort DevId)
        {
            // Required by the out parameter of the native call but not used afterwards.
            bool isFlashProtecting = false;
            StringBuilder rom_version = new StringBuilder(256);
            // Pre-fills 256 NUL characters so the buffer already has that length when it is handed
            // over together with its capacity.
            rom_version.Append('\0', 256);
            // Asks for a hardware reset and no SWD wakeup. Any status other than 1 maps to
            // ROM_not_CHECK without reading the buffer.
            if (CLibDllImport.Atm_MpChipInfo(DevId, true, false, rom_version, rom_version.Capacity, out isFlashProtecting) != 1)
            {
                return ROM_VERSION.ROM_not_CHECK;
            }
            // Strips the NULs left from the pre-fill so the string passed on ends where the native
            // text ends.
            String full_rom_version = rom_version.ToString().TrimEnd('\0');
            return convert_to_chip_type(full_rom_version);
        }
        public virtual bool SetRTSWaveform(UInt16 DevId, string control_flow)
        {
            return CLibDllImport.Atm_SetRTSWaveform(DevId, control_flow) == 1 ? true : false;
        }
        public virtual bool CheckIsFlashProtecting(UInt16 DevId)
        {
            return CLibDllImport.Atm_CheckIsFlashProtecting(DevId) == 1 ? true : false;
        }
        public virtual bool CheckFlashCanProtect(UInt16 DevId)
        {
            return CLibDllImport.Atm_CheckFlashCanProtect(DevId) == 1 ? true : false;
        }
        public virtual bool CheckMpRegionExists(UInt16 DevId, UInt32 region_start)
        {
            return CLibDllImport.Atm_CheckMpRegionExists(DevId, region_start) == 1 ? true : false;
        }
        public virtual bool MpProgramRRamErase(UInt16 DevId, UInt32 address, UInt32 size)
        {
            return CLibDllImport.Atm_MpProgramRRamErase(DevId, address, size) == 1 ? true : false;
        }
        public virtual bool MpFlashDumpDUT(UInt16 DevId, string FileName, UInt32 address, UInt32 size)
        {
            return CLibDllImport.Atm_MpFlashDumpDUT(DevId, FileName, address, size) == 1 ? true : false;
        }
        public virtual bool MpFlashChipEraseDUT(UInt16 DevId)
        {
            return CLibDllImport.Atm_MpFlashChipEraseDUT(DevId) == 1 ? true : false;
        }
        public virtual bool SetCap(UInt16 DevId, ATM_ROLE TxRole, byte CalValue)
        {
            return CLibDllImport.Atm_SetCap(DevId, TxRole, CalValue) == 1 ? true : false;
        }
        
        public virtual bool MpSetUart0Baudrate(UInt16 DevId, ulong baudrate)
        {
            return CLibDllImport.Atm_MpSetUart0Baudrate(DevId, baudrate) == 1 ? true : false;
        }

        public virtual bool MpSetUartRxEnable(UInt16 DevId)
        {
            return CLibDllImport.Atm_MpSetUartRxEnable(DevId) == 1 ? true : false;
        }
        public virtual bool DecodeFlashFileFromAtm(string atm_path, string target_flash_path, string label)
        {
            return CLibDllImport.Atm_DecodeFlashFileFromAtm(atm_path, target_flash_path, label) == 1 ? true : false;
        }
        public virtual bool DecodeFlashNvdsFileFromAtm(string atm_path, string target_flash_nvds_path)
        {
            return CLibDllImport.Atm_DecodeFlashNvdsFileFromAtm(atm_path, target_flash_nvds_path) == 1 ? true : false;
        }
        public virtual bool FtdiPinControl(ushort DevId, string control_flow, bool has_power_before_control = true)
        {
            return CLibDllImport.Atm_FtdiPinControl(DevId, control_flow, has_power_before_control) == 1 ? true : false;
        }
        public virtual bool FtdiPowerOn(ushort DevId)
        {
            return CLibDllImport.Atm_FtdiPowerOn(DevId) == 1 ? true : false;
        }
        public virtual bool FtdiPowerOff(ushort DevId)
        {
            return CLibDllImport.Atm_FtdiPowerOff(DevId) == 1 ? true : false;
        }
        public virtual bool MpDumpSecJrnl(UInt16 DevId, string FileName, StringBuilder Ratchet_value)
        {
            return CLibDllImport.Atm_MpDumpSecJrnl(DevId, FileName, Ratchet_value) == 1 ? true : false;
        }
        public virtual bool MpEraseSecJrnl(UInt16 DevId)
        {
            return CLibDllImport.Atm_MpEraseSecJrnl(DevId) == 1 ? true : false;
        }
        public virtual bool MpPushSecJrnl(UInt16 DevId, string FileName, int new_ratchet_value = 0)
        {
            return CLibDllImport.Atm_MpPushSecJrnl(DevId, FileName, new_ratchet_value) == 1 ? true : false;
        }
        /// <summary>
        /// Returns the native result enum as is rather than a bool. The reading comes back through
        /// the ref temperature.
        /// </summary>
        public virtual AtmMeasure.CLibGetTempResult Get_LMP6DSOP_Temperature(UInt16 DevId, int max_retry_times, ref Int16 temperature)
        {
            return CLibDllImport.Atm_Get_LMP6DSOP_Temperature(DevId, max_retry_times, ref temperature);
        }
        /// <summary>
        /// The array and its element count are passed separately, so indexes_counts must match how
        /// many entries of indexes the native side should read.
        /// </summary>
        public virtual bool MpSetOtpAtm33(UInt16 DevId, bool is_log_before_set, bool is_log_after_set, bool is_log_after_reset, byte[] indexes, byte indexes_counts)
        {
            return CLibDllImport.Atm_MpSetOtpAtm33(DevId, is_log_before_set, is_log_after_set, is_log_after_reset, indexes, indexes_counts) == 1 ? true : false;
        }
        public virtual bool ReOpenUartComport(UInt16 DevId)
        {
            return CLibDllImport.Atm_ReOpenUartComport(DevId) == 1 ? true : false;
        }
        public virtual bool CloseUartComport(UInt16 DevId)
        {
            return CLibDllImport.Atm_CloseUartComport(DevId) == 1 ? true : false;
        }
        public virtual bool NormalReset(UInt16 DevId)
        {
            return CLibDllImport.Atm_NormalReset(DevId) == 1 ? true : false;
        }
        public virtual bool SetRomVersion(UInt16 DevId, ROM_VERSION rom_version)
        {
            return CLibDllImport.Atm_SetRomVersion(DevId, rom_version) == 1 ? true : false;
        }
        public virtual bool MpDumpRram(UInt16 DevId, string path, uint address, uint size)
        {
            return CLibDllImport.Atm_MpDumpRram(DevId, path, address, size) == 1 ? true : false;
        }
        public virtual bool set_default_tcl_timeout(uint default_timeout)
        {
            return CLibDllImport.atm_set_default_tcl_timeout(default_timeout) == 1 ? true : false;
        }
        public virtual bool add_exclude_proc(string proc, uint timeout)
        {
            return CLibDllImport.atm_add_exclude_proc(proc, timeout) == 1 ? true : false;
        }

        public virtual bool ResetProgramList(UInt16 DevId)
        {
            return CLibDllImport.Atm_ResetProgramList(DevId) == 1 ? true : false;
        }
        /// <summary>
        /// Adds one entry per call with the same seven values, in the same order, that a storage
        /// line from opencod_infos_to_str carries.
        /// </summary>
        public virtual bool MpAddProgramInfo(UInt16 DevId, uint bin_addr, uint region_start, uint region_size,
            uint storage_base_address, string bin_name, string bin_file, string write_type)
        {
            return CLibDllImport.Atm_MpAddProgramInfo(DevId, bin_addr, region_start, region_size,
                storage_base_address, bin_name, bin_file, write_type) == 1 ? true : false;
        }
        public virtual bool MpRunProgramInfoList(UInt16 DevId, bool is_normal_boot_when_finished, bool is_fast_load,
            bool use_chip_erase, string secure_debug_pem, bool is_verify_after_programming, bool is_need_check_vbat_level)
        {
            // Takes the same flags as MpProgramBins but no list and no serialized string.
            return CLibDllImport.Atm_MpRunProgramInfoList(DevId, is_normal_boot_when_finished, is_fast_load,
                use_chip_erase, secure_debug_pem, is_verify_after_programming, is_need_check_vbat_level) == 1 ? true : false;
        }

        //! Detect all MP boards
        internal virtual Int32 DetectAllMpBoards(UInt16[] p_array, Int32 num)
        {
            // Same native call as find_device_list, but the caller owns the array and gets the raw
            // count back without any trimming.
            return CLibDllImport.Atm_DetectAllMpBoards(p_array, num);
        }
        /**
       * get Device board type by DevId from CLib
        *  @DevId  USB devId
       * @return        board type
       */
        internal virtual int GetDutBoardType(UInt16 DevId)
        {
            // Returns the native board type code unchanged, with no mapping or status conversion.
            return CLibDllImport.Atm_GetDutBoardType(DevId);
        }
        /**
        * get Com Port info by DevId from CLib
        *  @DevId  USB devId
        *  @com_port  Device Com Port
        * @return        true on success
        */
        internal virtual Boolean GetComPortInfo(UInt16 DevId, ref byte com_port)
        {
            // The port number comes back through the ref byte, and the bool reports only the
            // native status.
            return (CLibDllImport.Atm_GetComPortInfo(DevId, ref com_port)) == 1 ? true : false;
        }
        /**
        * initial MP board
         * @param     baudrate   uart communication speed
         * @param bool is_hard_flow_control true: hard flow, false: soft flow
         * @return true or false
        */
        internal virtual bool MpInitialDevice(UInt16 DevId, ATM_ROLE Role, uint baudrate, bool is_hard_flow_control)
        {
            return CLibDllImport.Atm_MpInitialDevice(DevId, Role, baudrate, is_hard_flow_control) == 1 ? true : false;
        }

        internal virtual bool MpStopDevice(UInt16 DevId)
        {
            return CLibDllImport.Atm_MpStopDevice(DevId) == 1 ? true : false;
        }

        internal virtual bool ReleaseOneMpBoard(UInt16[] p_array, int num)
        {
            // Takes an array of device ids plus a count, in the same shape the detection call
            // uses.
            return CLibDllImport.Atm_ReleaseOneMpBoard(p_array, num) == 1 ? true : false;
        }

        internal virtual bool MpPullNvdsFromDUT(UInt16 DevId, string FileName, string strAddr, string strSize)
        {
            // Address and size arrive as strings, unlike PrisaRenFlashNvdsProgram, which formats
            // them itself, so callers supply the text form directly.
            return CLibDllImport.Atm_MpPullNvdsFromDUT(DevId, FileName, strAddr, strSize) == 1 ? true : false;
        }
        internal virtual bool MpProgramOtpToDUT(UInt16 DevId, OTP_ACTION OtpAction, string FileName)
        {
            return CLibDllImport.Atm_MpProgramOtpToDUT(DevId, OtpAction, FileName) == 1 ? true : false;
        }
        internal virtual bool MpProgramOtpOnlySwdToDUT(UInt16 DevId, OTP_ACTION OtpAction, string FileName)
        {
            return CLibDllImport.Atm_MpProgramOtpOnlySwdToDUT(DevId, OtpAction, FileName) == 1 ? true : false;
        }
        internal virtual bool MpProgramOtpHwBits(UInt16 DevId, OTP_HW_BIT_INDEX Bits)
        {
            return CLibDllImport.Atm_MpProgramOtpHwBits(DevId, Bits) == 1 ? true : false;
        }
        internal virtual bool MpProgramRamToDUT(UInt16 DevId, string FileName, UInt32 address)
        {
            return CLibDllImport.Atm_MpProgramRamToDUT(DevId, FileName, address) == 1 ? true : false;
        }
        internal virtual bool MpProgramHciVendorRamToDUT(ushort DevId, string FileName, uint address, uint baudrate, byte Tx, byte Rx, byte CTS, byte RTS)
        {
            return CLibDllImport.Atm_MpProgramHciVendorRamToDUT(DevId, FileName, address, baudrate, Tx, Rx, CTS, RTS) == 1 ? true : false;
        }
        internal virtual bool MpFlashEraseDUT(UInt16 DevId, string strAddr, string strSize)
        {
            // Like MpPullNvdsFromDUT, the address and size are sent as caller-formatted strings.
            return CLibDllImport.Atm_MpFlashEraseDUT(DevId, strAddr, strSize) == 1 ? true : false;
        }
        internal virtual bool MpAdvertisingTest(UInt16 DevId, byte[] BDADDR)
        {
            return CLibDllImport.Atm_MpAdvertisingTest(DevId, BDADDR) == 1 ? true : false;
        }
        internal virtual bool MpConnectionTest(UInt16 DevId, byte[] BDADDR)
        {
            return CLibDllImport.Atm_MpConnectionTest(DevId, BDADDR) == 1 ? true : false;
        }
        internal virtual bool AdvStart(UInt16 DevId, ATM_ROLE Role, byte[] payload, int payload_length)
        {
            return CLibDllImport.Atm_AdvStart(DevId, Role, payload, payload_length) == 1 ? true : false;
        }
        internal virtual bool AdvStop(UInt16 DevId, ATM_ROLE Role)
        {
            return CLibDllImport.Atm_AdvStop(DevId, Role) == 1 ? true : false;
        }
        internal virtual bool WuRxSendTxPacket(UInt16 DevId, ATM_ROLE Role)
        {
            return CLibDllImport.Atm_WuRxSendTxPacket(DevId, Role) == 1 ? true : false;
        }
        internal virtual bool WuRxResetRx(UInt16 DevId, ATM_ROLE Role)
        {
            return CLibDllImport.Atm_WuRxResetRx(DevId, Role) == 1 ? true : false;
        }
        internal virtual bool WuRxCheckRxCount(UInt16 DevId, ATM_ROLE Role, int count1_lower, int count2_lower)
        {
            return CLibDllImport.Atm_WuRxCheckRxCount(DevId, Role, count1_lower, count2_lower) == 1 ? true : false;
        }
        internal virtual bool Mp32kCrystalTest(UInt16 DevId)
        {
            return CLibDllImport.Atm_Mp32kCrystalTest(DevId) == 1 ? true : false;
        }
        internal virtual bool MpRf16MXtalCalTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, byte Gain, UInt32 Channel, ref byte CalValue, ref int Fdelta)
        {
            // CalValue and Fdelta come back through ref parameters; the bool reports only the
            // native status.
            return CLibDllImport.Atm_MpRf16MXtalCalTest(DevId, TxRole, RxRole, Gain, Channel, ref CalValue, ref Fdelta) == 1 ? true : false;
        }
        internal virtual bool MpRfFosTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, UInt32 Channel, ATM_PKTTYPE pkt_type, UInt32 PktLen, ref int fos)
        {
            return CLibDllImport.Atm_MpRfFosTest(DevId, TxRole, RxRole, Phy, Channel, pkt_type, PktLen, ref fos) == 1 ? true : false;
        }
        internal virtual bool MpRfPerTest(UInt16 DevId, ATM_ROLE TxRole, ATM_ROLE RxRole, ATM_PHY Phy, UInt32 Channel, ATM_PKTTYPE PktType, UInt32 PktLen, UInt32 DurationMs, ref UInt32 TxCnt, ref UInt16 RxCnt, sbyte[] Rssi, UInt32 RssiCnt)
        {
            // Rssi is a caller-owned array passed with RssiCnt. TxCnt and RxCnt come back through
            // ref.
            return CLibDllImport.Atm_MpRfPerTest(DevId, TxRole, RxRole, Phy, Channel, PktType, PktLen, DurationMs, ref TxCnt, ref RxCnt, Rssi, RssiCnt) == 1 ? true : false;
        }

        internal virtual bool MpDutCalWrite(UInt16 DevId, ATM_ROLE Role, byte CalValue)
        {
            return CLibDllImport.Atm_MpDutCalWrite(DevId, Role, CalValue) == 1 ? true : false;
        }
        internal virtual bool MpDutCalRead(UInt16 DevId, ATM_ROLE Role, ref byte CalValue)
        {
            return CLibDllImport.Atm_MpDutCalRead(DevId, Role, ref CalValue) == 1 ? true : false;
        }
        internal virtual bool RfContinueAction(UInt16 DevId, ATM_ROLE Role, RF_ACTION Action)
        {
            return CLibDllImport.Atm_RfContinueAction(DevId, Role, Action) == 1 ? true : false;
        }
        internal virtual bool RfReceiverTest(UInt16 DevId, ATM_ROLE Role, ATM_PHY Phy, UInt32 Channel, ATM_PKTTYPE PktType, UInt32 PktLen)
        {
            return CLibDllImport.Atm_RfReceiverTest(DevId, Role, Phy, Channel, PktType, PktLen) == 1 ? true : false;
        }
        internal virtual bool RfSwitchTxPowerGain(UInt16 DevId, ATM_ROLE Role, byte Gain)
        {
            return CLibDllImport.Atm_RfSwitchTxPowerGain(DevId, Role, Gain) == 1 ? true : false;
        }
        internal virtual bool RfTestEnd(UInt16 DevId, ATM_ROLE Role, ref UInt16 PktNum)
        {
            return CLibDllImport.Atm_RfTestEnd(DevId, Role, ref PktNum) == 1 ? true : false;
        }
        internal virtual bool RfTestingReadRssi(UInt16 DevId, ATM_ROLE Role, ref sbyte Rssi)
        {
            return CLibDllImport.Atm_RfTestingReadRssi(DevId, Role, ref Rssi) == 1 ? true : false;
        }
        internal virtual bool RfTransmitterReadCount(UInt16 DevId, ATM_ROLE Role, ref UInt32 Count)
        {
            return CLibDllImport.Atm_RfTransmitterReadCount(DevId, Role, ref Count) == 1 ? true : false;
        }
        internal virtual bool RfTransmitterTest(UInt16 DevId, ATM_ROLE Role, ATM_PHY Phy, UInt32 Channel, ATM_PKTTYPE PktType, UInt32 PktLen, sbyte power_dbm = 0)
        {
            // power_dbm defaults to 0 when callers omit it.
            return CLibDllImport.Atm_RfTransmitterTest(DevId, Role, Phy, Channel, PktType, PktLen, power_dbm) == 1 ? true : false;
        }
        internal virtual bool MpChipVersionQuery(UInt16 DevId, ATM_ROLE Role, ref M2_VERSION cv)
        {
            return CLibDllImport.Atm_MpChipVersionQuery(DevId, Role, ref cv) == 1 ? true : false;
        }
        internal virtual bool MpChipInfo(UInt16 DevId, bool enableHWReset, bool enableSWDWakeup, StringBuilder rom_version, int size_of_rom_version, out bool is_flash_protecting)
        {
            return CLibDllImport.Atm_MpChipInfo(DevId, enableHWReset, enableSWDWakeup, rom_version, size_of_rom_version, out is_flash_protecting) == 1 ? true : false;
        }
        internal virtual bool MpResetAndPowerControl(UInt16 DevId, bool enableHWReset, bool enableSWDWakeup)
        {
            return CLibDllImport.Atm_MpResetAndPowerControl(DevId, enableHWReset, enableSWDWakeup) == 1 ? true : false;
        }
        internal virtual bool MpIOControl(UInt16 DevId, ATM_ROLE Role, ATM_IO_CTL ctl, byte IoNum, ref byte value)
        {
            return CLibDllImport.Atm_MpIOControl(DevId, Role, ctl, IoNum, ref value) == 1 ? true : false;
        }
        internal virtual bool MPGadcChResultGet(UInt16 DevId, ATM_ROLE Role, byte ch, ref float volt, ref Int16 raw, ref UInt32 CurCaliVal)
        {
            // Three results come back through ref parameters: volt, raw and CurCaliVal.
            return CLibDllImport.Atm_MPGadcChResultGet(DevId, Role, ch, ref volt, ref raw, ref CurCaliVal) == 1 ? true : false;
        }
        internal virtual bool MPGadcCaliResultGet(UInt16 DevId, ATM_ROLE Role, byte ch, ref UInt32 NewCaliVal)
        {
            return CLibDllImport.Atm_MPGadcCaliResultGet(DevId, Role, ch, ref NewCaliVal) == 1 ? true : false;
        }
        internal virtual bool MPGadcCaliSetting(UInt16 DevId, ATM_ROLE Role, float volt, float ratio)
        {
            return CLibDllImport.Atm_MPGadcCaliSetting(DevId, Role, volt, ratio) == 1 ? true : false;
        }
        internal virtual bool MPGadcCaliStart(UInt16 DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return CLibDllImport.Atm_MPGadcCaliStart(DevId, Role, ch, gext) == 1 ? true : false;
        }
        internal virtual bool MPGadcChStart(UInt16 DevId, ATM_ROLE Role, byte ch, byte gext)
        {
            return CLibDllImport.Atm_MPGadcChStart(DevId, Role, ch, gext) == 1 ? true : false;
        }

        internal virtual bool MpPVTest(UInt16 DevId, ATM_ROLE Role, ushort test_times, ref ushort counts)
        {
            return CLibDllImport.Atm_MpPVTest(DevId, Role, test_times, ref counts) == 1 ? true : false;
        }
        internal virtual bool MpGyroSelfTest(UInt16 DevId, ATM_ROLE Role, StringBuilder result, int size_of_result)
        {
            // The native side writes its result text into the caller's buffer, bounded by
            // size_of_result.
            return CLibDllImport.Atm_MpGyroSelfTest(DevId, Role, result, size_of_result) == 1 ? true : false;
        }
        internal virtual bool MpGyroCalibrationTest(UInt16 DevId, ATM_ROLE Role, StringBuilder result, int size_of_result)
        {
            return CLibDllImport.Atm_MpGyroCalibrationTest(DevId, Role, result, size_of_result) == 1 ? true : false;
        }
        internal virtual bool MpResetDevice(UInt16 DevId, ATM_ROLE Role)
        {
            return CLibDllImport.Atm_MpResetDevice(DevId, Role) == 1 ? true : false;
        }

        internal virtual bool MpDutMonitorLog(UInt16 DevId, int enabled)
        {
            // enabled is passed as an int rather than a bool, so the native side receives the
            // number as given.
            return CLibDllImport.Atm_MpDutMonitorLog(DevId, enabled) == 1 ? true : false;
        }

        internal virtual bool MpDeviceUartPinAssign(UInt16 DevId, UInt16 Tx, UInt16 Rx, UInt16 Cts, UInt16 Rts)
        {
            return CLibDllImport.Atm_MpDeviceUartPinAssign(DevId, Tx, Rx, Cts, Rts) == 1 ? true : false;
        }

        internal virtual void SetDutCommandTimeout(UInt16 DevId, UInt32 timeout)
        {
            // Returns nothing, so a failure to set the timeout is not reported here.
            CLibDllImport.Atm_SetDutCommandTimeout(DevId, timeout);
        }

        internal virtual void SetGoldenCommandTimeout(UInt16 DevId, UInt32 timeout)
        {
            // Sets the timeout for the Golden side rather than the DUT; like the DUT setter it
            // reports no status.
            CLibDllImport.Atm_SetGoldenCommandTimeout(DevId, timeout);
        }

        /**
     * register log print functions of C# to MP board
     * @param[in] Delegate and WDelegate
     * */
        internal virtual void RegisterLogPrintCb(LogDelegate log, WLogDelegate wlog)
        {
            CLibDllImport.RegisterLogPrintCb(log, wlog);
        }

        internal virtual void SetLogLevel(Level LogLevel)
        {
            CLibDllImport.SetLogLevel(LogLevel);
        }
    }
}
