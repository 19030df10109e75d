/*
 * Describes what is written into a device as a tree of property-grid groups under MPStStorage:
 * programming, OTP, calibration, permanent data, NVDS tags and the bin-generation hook. Every
 * group derives from MPStStorageGroup, whose set helper stores a value and raises PropertyChanged
 * named after the calling property. Some values are worked out on read: calibration_target falls
 * back to a chip-family default taken from GuiXmlSetting, FlashNvdsBin decodes and caches the NVDS
 * from the firmware path, and is_zephyr_atm asks CLib through DIMgr about the ATM file. Each
 * group's ToString gives the text shown beside it in the grid.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.IO;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    /// <summary>
    /// Base of the storage groups: change notification by property name.
    /// </summary>
    public class MPStStorageGroup : INotifyPropertyChanged
    {
        /// <summary>
        /// Each group object has its own event, so a listener on MPStStorage hears only its six
        /// group properties being replaced, not changes made inside programming, otp or the other
        /// groups.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling member, so from the otp setter the event
        /// carries "otp"; if called from anything other than a property setter, the event would
        /// carry that method's name. The event fires on every call, even when value equals the old
        /// field.
        /// </summary>
        protected void set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// What is written into the device: firmware and NVDS, OTP, calibration data, permanent data,
    /// NVDS tags and the hooks that generate data.
    /// </summary>
    public class MPStStorage : MPStStorageGroup
    {
        /// <summary>
        /// Each group is created here so the nested properties are never null on a new MPStStorage;
        /// _FlashNvdsTags is created the same way.
        /// </summary>
        private MPStStorage_BinGenerateHook _bin_gen_hook = new MPStStorage_BinGenerateHook();
        private MPStStorage_Calibration _calibration = new MPStStorage_Calibration();
        private MPStStorage_Otp _otp = new MPStStorage_Otp();
        private MPStStorage_PermanentData _permanent_data = new MPStStorage_PermanentData();
        private MPStStorage_Programming _programming = new MPStStorage_Programming();
        private NVDSTags _FlashNvdsTags = new NVDSTags();

        public MPStStorage()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        [DisplayName, Display(Order = 0), Browsable(true), TypeConverter(typeof(ExpandableObjectConverter))]
        public MPStStorage_Programming programming { get => _programming; set => set(ref _programming, value); }

        [DisplayName, Display(Order = 1), Browsable(true), TypeConverter(typeof(ExpandableObjectConverter))]
        public MPStStorage_Otp otp { get => _otp; set => set(ref _otp, value); }

        [DisplayName, Display(Order = 2), Browsable(true), TypeConverter(typeof(ExpandableObjectConverter))]
        public MPStStorage_Calibration calibration { get => _calibration; set => set(ref _calibration, value); }

        [DisplayName, Display(Order = 3), Browsable(true), TypeConverter(typeof(ExpandableObjectConverter))]
        public MPStStorage_PermanentData permanent_data { get => _permanent_data; set => set(ref _permanent_data, value); }

        [DisplayName, Display(Order = 4), Browsable(true), TypeConverter(typeof(ExpandableObjectConverter))]
        [Editor(typeof(TagCustomizationEditor), typeof(UITypeEditor))]
        public NVDSTags FlashNvdsTags { get => _FlashNvdsTags; set => set(ref _FlashNvdsTags, value); }

        [DisplayName, Display(Order = 5), Browsable(true), TypeConverter(typeof(ExpandableObjectConverter))]
        public MPStStorage_BinGenerateHook bin_gen_hook { get => _bin_gen_hook; set => set(ref _bin_gen_hook, value); }
    }

    /// <summary>
    /// Commands that generate a custom bin for each device and take its result back.
    /// </summary>
    public class MPStStorage_BinGenerateHook : MPStStorageGroup
    {
        private string _GenerateCmd = "";
        private string _ResultCallbackCmd = "";

        public MPStStorage_BinGenerateHook()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(OpenProcessEditor), typeof(UITypeEditor))]
        public string GenerateCmd { get => _GenerateCmd; set => set(ref _GenerateCmd, value); }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(OpenProcessEditor), typeof(UITypeEditor))]
        public string ResultCallbackCmd { get => _ResultCallbackCmd; set => set(ref _ResultCallbackCmd, value); }

        /// <summary>
        /// The grid shows the generate command as the group's summary, empty by default.
        /// </summary>
        public override string ToString()
        {
            return GenerateCmd;
        }
    }

    /// <summary>
    /// Where the calibration data (CAP, BD address, time stamp) is written.
    /// </summary>
    public class MPStStorage_Calibration : MPStStorageGroup
    {
        /// <summary>
        /// The Description texts are display labels; calling ToString on a value still gives the
        /// member name.
        /// </summary>
        public enum DataTarget
        {
            [Description("MP region")]
            MP_region,
            [Description("OTP")]
            OTP,
            [Description("OTP secure journal")]
            OTP_SecJrnl,
        }

        public enum TIMESTAMP_GEN_TYPE
        {
            [Description("Auto")]
            TIMESTAMP_GEN_TYPE_AUTO,
            [Description("Manual")]
            TIMESTAMP_GEN_TYPE_MANUAL,
        }

        /// <summary>
        /// Nullable so that null means never assigned; the getter replaces null with a default on
        /// every read. Note that OTP_SecJrnl makes both IsWriteToOtp and IsWriteToMpregion false.
        /// </summary>
        private DataTarget? _calibration_target;
        private bool _IsCapOtpForce;
        private bool _IsWriteBdaddrToMpregion;
        private bool _IsWriteBdaddrToOtp;
        private bool _IsWriteCapToMpregion;
        private bool _IsWriteCapToOtp;
        private bool _IsWriteTimeStamp;
        private bool _IsWriteTimeStampToOtp;
        private TIMESTAMP_GEN_TYPE _TimeStampGenerateMethod = TIMESTAMP_GEN_TYPE.TIMESTAMP_GEN_TYPE_AUTO;
        private string _TimeStampValue = "";

        public MPStStorage_Calibration()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        /// <summary>
        /// Until set, the target that the loaded layout's chip family needs: the secure journal for
        /// ATM33 and ATM34, OTP otherwise.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public DataTarget calibration_target
        {
            // The default is recomputed on each read from the static GuiXmlSetting state, so it
            // follows a later layout load; with loaded_setting_path null it is OTP whatever the
            // chip family. Example: unset, a layout loaded and chip_family ATM34 gives
            // OTP_SecJrnl.
            get => _calibration_target ?? (GuiXmlSetting.loaded_setting_path != null &&
                (GuiXmlSetting.Inst.chip_family == ROM_GROUP.ATM33 || GuiXmlSetting.Inst.chip_family == ROM_GROUP.ATM34) ? DataTarget.OTP_SecJrnl : DataTarget.OTP);
            // The property offers no way back to null: any assignment, even one equal to the
            // current default, fixes the value from then on.
            set => set(ref _calibration_target, value);
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsCapOtpForce { get => _IsCapOtpForce; set => set(ref _IsCapOtpForce, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsWriteBdaddrToMpregion { get => _IsWriteBdaddrToMpregion; set => set(ref _IsWriteBdaddrToMpregion, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsWriteBdaddrToOtp { get => _IsWriteBdaddrToOtp; set => set(ref _IsWriteBdaddrToOtp, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsWriteCapToMpregion { get => _IsWriteCapToMpregion; set => set(ref _IsWriteCapToMpregion, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsWriteCapToOtp { get => _IsWriteCapToOtp; set => set(ref _IsWriteCapToOtp, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsWriteTimeStamp { get => _IsWriteTimeStamp; set => set(ref _IsWriteTimeStamp, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsWriteTimeStampToOtp { get => _IsWriteTimeStampToOtp; set => set(ref _IsWriteTimeStampToOtp, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public TIMESTAMP_GEN_TYPE TimeStampGenerateMethod { get => _TimeStampGenerateMethod; set => set(ref _TimeStampGenerateMethod, value); }

        /// <summary>
        /// The time stamp written when it is entered by hand.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public string TimeStampValue { get => _TimeStampValue; set => set(ref _TimeStampValue, value); }

        /// <summary>
        /// The calibration data goes into OTP.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public bool IsWriteToOtp => calibration_target == DataTarget.OTP;

        /// <summary>
        /// The calibration data goes into the MP region.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public bool IsWriteToMpregion => calibration_target == DataTarget.MP_region;

        /// <summary>
        /// Gives the enum member name, such as OTP_SecJrnl, not its Description text, and reads
        /// through the getter, so an unset target shows its current default.
        /// </summary>
        public override string ToString()
        {
            return calibration_target.ToString();
        }
    }

    /// <summary>
    /// OTP content: hardware configuration bits and the OTP NVDS image.
    /// </summary>
    public class MPStStorage_Otp : MPStStorageGroup
    {
        /// <summary>
        /// Bit set for OTP hardware configuration; the order of E is the bit index, and the
        /// constructor sets no bit itself.
        /// </summary>
        public class HwCfg : bools_array
        {
            public enum E { Disable_32K, Ignore_32K_check, Disable_Swd };

            public HwCfg() : base(3)
            {
                names[(int)E.Disable_32K] = "Disable 32K";
                names[(int)E.Ignore_32K_check] = "Ignore 32K check";
                names[(int)E.Disable_Swd] = "Disable SWD";
            }

            /// <summary>
            /// Reads one bit by enum member; Inst(E.Disable_Swd) reads index 2.
            /// </summary>
            public bool Inst(E bit)
            {
                return get((int)bit);
            }

            /// <summary>
            /// Joins the names of all set bits in index order, each followed by a space: with
            /// Disable_32K and Disable_Swd set the result is "Disable 32K Disable SWD " with a
            /// trailing space, and with no bit set it is an empty string.
            /// </summary>
            public override string ToString()
            {
                string x = "";
                for (int i = 0; i < cnt(); i++)
                {
                    if (get(i)) x += names[i] + " ";
                }
                return x;
            }
        }

        private HwCfg _Hwcfg = new HwCfg();
        private bool _IsCheckFixOtp;
        /// <summary>
        /// Has no initializer, so OtpNvdsBin is null until an NVDS file is assigned.
        /// </summary>
        private NVDSFile _OtpNvdsBin;

        public MPStStorage_Otp()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public HwCfg Hwcfg { get => _Hwcfg; set => set(ref _Hwcfg, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsCheckFixOtp { get => _IsCheckFixOtp; set => set(ref _IsCheckFixOtp, value); }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(OpenNVMBinEditor), typeof(UITypeEditor))]
        public NVDSFile OtpNvdsBin { get => _OtpNvdsBin; set => set(ref _OtpNvdsBin, value); }

        /// <summary>
        /// Summarises the OTP group by its set hardware configuration bits only.
        /// </summary>
        public override string ToString()
        {
            return Hwcfg.ToString();
        }
    }

    /// <summary>
    /// Data that stays in the device for good: the fixed 32k CAP and the secure journal rules.
    /// </summary>
    public class MPStStorage_PermanentData : MPStStorageGroup
    {
        private ushort _fixed_32k_cap;
        private SecJrnlRules _secjrnl_rule = new SecJrnlRules();

        public MPStStorage_PermanentData()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        /// <summary>
        /// 0: keep the CAP of the device.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public ushort fixed_32k_cap { get => _fixed_32k_cap; set => set(ref _fixed_32k_cap, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(OpenSecJrnlRuleEditor), typeof(UITypeEditor)), TypeConverter(typeof(SecJrnlRuleConverter))]
        public SecJrnlRules secjrnl_rule { get => _secjrnl_rule; set => set(ref _secjrnl_rule, value); }

        /// <summary>
        /// Returns an empty string, so the grid shows no summary beside this group.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
    }

    /// <summary>
    /// What is programmed: firmware, NVDS, user bins, MP region and secure debug.
    /// </summary>
    public class MPStStorage_Programming : MPStStorageGroup
    {
        /// <summary>
        /// secure_debug_status starts at NOT_SET; only the last two members make
        /// is_use_secure_debug_auth true.
        /// </summary>
        public enum SecureDebugType
        {
            [Description("Not set")]
            NOT_SET,
            [Description("Disabled")]
            Disabled,
            [Description("Enabled after programming")]
            EnabledAfterProgramming,
            [Description("Already enabled secure debug")]
            AlreadyEnabledSecureDebug,
        }

        /// <summary>
        /// Chooses what the FlashNvdsBin getter returns: FwFile decodes the NVDS from FlashFwPath,
        /// BinFile returns the stored _FlashNvdsBin.
        /// </summary>
        public enum NvdsFileFrom
        {
            [Description("From the FW file")]
            FwFile,
            [Description("From the NVDS bin file")]
            BinFile,
        }

        /// <summary>
        /// Starts empty rather than null, so the FlashNvdsBin cache check compares against an empty
        /// path and File.Exists fails on it.
        /// </summary>
        private string _FlashFwPath = "";
        private bool _EraseFullyFlash;
        /// <summary>
        /// Holds the NVDS set through the FlashNvdsBin setter; returned only while nvds_file_from
        /// is BinFile.
        /// </summary>
        private NVDSFile _FlashNvdsBin;
        /// <summary>
        /// Cache of the NVDS decoded from FlashFwPath; written only by the FlashNvdsBin getter.
        /// </summary>
        private NVDSFile _FwNvds;
        private bool _IndepenFlashNvdsBin;
        private NvdsFileFrom _nvds_file_from = NvdsFileFrom.FwFile;
        private bool _IsKeepMpRegion;
        private bool _IsUseRamCode;
        private uint _MpRegionStart;
        private uint _MpRegionSize;
        private uint _MpRegionLockSize;
        private uint _NvdsStart;
        private uint _NvdsSize;
        private bool _RDUsage;
        private string _secure_debug_pem = "";
        private SecureDebugType _secure_debug_status = SecureDebugType.NOT_SET;
        private uint _TypingFlashSize;
        private uint _TypingNvdsSize;
        private uint _TypingNvdsStart;
        private UserBinFileFrom _user_bin_file_from = UserBinFileFrom.Atm;
        private string _UserBinFilePath = "";

        public MPStStorage_Programming()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(OpenElfEditor), typeof(UITypeEditor))]
        public string FlashFwPath { get => _FlashFwPath; set => set(ref _FlashFwPath, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool EraseFullyFlash { get => _EraseFullyFlash; set => set(ref _EraseFullyFlash, value); }

        /// <summary>
        /// The NVDS that the flow customises: with nvds_file_from FwFile the one decoded from
        /// FlashFwPath (decoded again when the path changes), with BinFile the chosen NVDS bin.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(OpenNVDSBinEditor), typeof(UITypeEditor))]
        public NVDSFile FlashNvdsBin
        {
            get
            {
                // In BinFile mode the chosen bin is returned as it is, and _FwNvds is neither read
                // nor refreshed.
                if (nvds_file_from == NvdsFileFrom.BinFile) return _FlashNvdsBin;
                // The cache is reused only while its BinFile equals FlashFwPath; when they differ,
                // or nothing is cached and the path is not null, the getter loads again and stores
                // null for a missing file. So while the file is missing, every read repeats
                // File.Exists.
                if (_FwNvds?.BinFile != FlashFwPath) _FwNvds = File.Exists(FlashFwPath) ? NVDSFile.load_flash_rram_nvds_from_atm(FlashFwPath) : null;
                return _FwNvds;
            }
            // The setter always writes _FlashNvdsBin, even in FwFile mode, where the value shows
            // only once nvds_file_from becomes BinFile; the event is still named FlashNvdsBin.
            set => set(ref _FlashNvdsBin, value);
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IndepenFlashNvdsBin { get => _IndepenFlashNvdsBin; set => set(ref _IndepenFlashNvdsBin, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public NvdsFileFrom nvds_file_from { get => _nvds_file_from; set => set(ref _nvds_file_from, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsKeepMpRegion { get => _IsKeepMpRegion; set => set(ref _IsKeepMpRegion, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsUseRamCode { get => _IsUseRamCode; set => set(ref _IsUseRamCode, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint MpRegionStart { get => _MpRegionStart; set => set(ref _MpRegionStart, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint MpRegionSize { get => _MpRegionSize; set => set(ref _MpRegionSize, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint MpRegionLockSize { get => _MpRegionLockSize; set => set(ref _MpRegionLockSize, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint NvdsStart { get => _NvdsStart; set => set(ref _NvdsStart, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint NvdsSize { get => _NvdsSize; set => set(ref _NvdsSize, value); }

        /// <summary>
        /// Set to change the MP region address and range, which are kept in the RD page by
        /// default.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool RDUsage { get => _RDUsage; set => set(ref _RDUsage, value); }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(PemFileEditor), typeof(UITypeEditor))]
        public string secure_debug_pem { get => _secure_debug_pem; set => set(ref _secure_debug_pem, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public SecureDebugType secure_debug_status { get => _secure_debug_status; set => set(ref _secure_debug_status, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint TypingFlashSize { get => _TypingFlashSize; set => set(ref _TypingFlashSize, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint TypingNvdsSize { get => _TypingNvdsSize; set => set(ref _TypingNvdsSize, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public uint TypingNvdsStart { get => _TypingNvdsStart; set => set(ref _TypingNvdsStart, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public UserBinFileFrom user_bin_file_from { get => _user_bin_file_from; set => set(ref _user_bin_file_from, value); }

        [DisplayName, Display(Order = 0), Browsable(true), Editor(typeof(SettingPageEditor), typeof(UITypeEditor))]
        public string UserBinFilePath { get => _UserBinFilePath; set => set(ref _UserBinFilePath, value); }

        /// <summary>
        /// Secure debug is on during or after programming, so resets need PEM authentication.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public bool is_use_secure_debug_auth => secure_debug_status == SecureDebugType.EnabledAfterProgramming
            || secure_debug_status == SecureDebugType.AlreadyEnabledSecureDebug;

        /// <summary>
        /// The FW file is an ATM file built for Zephyr.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public bool is_zephyr_atm
        {
            // Worked out on every read with no caching: the path must be non-empty, exist and have
            // the .atm extension in any letter case (fw.ATM passes after ToLower) before the file
            // is parsed.
            get
            {
                if (string.IsNullOrEmpty(FlashFwPath) || !File.Exists(FlashFwPath)
                    || Path.GetExtension(FlashFwPath).ToLower() != ".atm")
                {
                    return false;
                }
                // CLib is resolved through DIMgr on each read; a null result from GetAtmFileInfor
                // counts as not Zephyr.
                AtmFile info = DIMgr.get<CLib>().GetAtmFileInfor(FlashFwPath);
                return info != null && info.is_zephyr;
            }
        }

        /// <summary>
        /// Shows only the file name of FlashFwPath, so a path ending in app.atm shows as app.atm,
        /// and the default empty path shows as an empty string.
        /// </summary>
        public override string ToString()
        {
            return Path.GetFileName(FlashFwPath);
        }
    }
}
