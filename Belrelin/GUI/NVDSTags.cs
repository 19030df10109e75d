using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    /// <summary>
    /// NVDS tags written for each device: BD address (random or from a sequence), device name,
    /// TX power, a tag file, and the external commands that supply device data.
    /// </summary>
    public class NVDSTags : MPStStorageGroup
    {
        public enum WriteBdaTarget
        {
            [Description("Don't write")]
            No,
            [Description("NVDS")]
            Nvds,
            [Description("Calibration data area")]
            CaliDataArea,
        }

        private string _ADVData_0B = "";
        private string _Bdaddr_01 = "00:00:00:00:00:00";
        private BDAGENTYPE _BdaGenType = BDAGENTYPE.BDATYPE_SEQUENCE;
        private string _CurrBdaddr = "00:00:00:00:00:00";
        private CustomTagFile _CustomTagFile;
        private string _Devname_02 = "";
        private string _FinishCmd = "";
        private string _GetCmd = "";
        private bool _IsEnabled;
        private bool _IsNeedExternalNvdsFinished;
        private bool _IsNeedGetExternalNvds;
        private bool _IsNVDSBurnt;
        private WriteBdaTarget _IsWriteBdaddress = WriteBdaTarget.No;
        private bool _IsWriteDevname;
        private uint _Left;
        private GetInforMethod _Method = GetInforMethod.DISABLE;
        private bool _SaveConfig;
        private uint _Total;
        private GAIN _TxPower = GAIN.D0DB;

        /// <summary>
        /// Sequence addresses handed to devices and not consumed yet, by device index.
        /// </summary>
        private Dictionary<byte, ulong> acquired = new Dictionary<byte, ulong>();
        private static Random random = new Random();

        /// <summary>
        /// Count of sequence addresses acquired and not consumed yet.
        /// </summary>
        [XmlIgnore]
        public int UnderUsed = 0;

        public NVDSTags()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsEnabled { get => _IsEnabled; set => set(ref _IsEnabled, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public GetInforMethod Method { get => _Method; set => set(ref _Method, value); }

        [DisplayName, Display(Order = 1), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public BDAGENTYPE BdaGenType { get => _BdaGenType; set => set(ref _BdaGenType, value); }

        [DisplayName, Display(Order = 1), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public WriteBdaTarget IsWriteBdaddress { get => _IsWriteBdaddress; set => set(ref _IsWriteBdaddress, value); }

        /// <summary>
        /// First address of the sequence, "XX:XX:XX:XX:XX:XX". Setting it restarts the sequence.
        /// </summary>
        [DisplayName, Display(Order = 1), Browsable(true)]
        public string Bdaddr_01
        {
            get => _Bdaddr_01;
            set
            {
                if (MPUtil.String2BDADDR(value) == null)
                {
                    return;
                }
                set(ref _Bdaddr_01, value);
                CurrBdaddr = value;
                Left = Total;
            }
        }

        /// <summary>
        /// Number of addresses in the sequence. Setting it restarts the sequence.
        /// </summary>
        [DisplayName, Display(Order = 1), Browsable(true)]
        public uint Total
        {
            get => _Total;
            set
            {
                set(ref _Total, value);
                CurrBdaddr = Bdaddr_01;
                Left = value;
            }
        }

        // CurrBdaddr and Left come after Bdaddr_01 and Total, which restart the sequence, so a
        // loaded config file keeps its progress.
        /// <summary>
        /// Next address of the sequence that no device has consumed. It moves together with Left,
        /// whose change notification refreshes the setting page.
        /// </summary>
        [DisplayName, Display(Order = 1), Browsable(true), ReadOnly(true)]
        public string CurrBdaddr { get => _CurrBdaddr; set => _CurrBdaddr = value; }

        [DisplayName, Display(Order = 1), Browsable(true), ReadOnly(true)]
        public uint Left { get => _Left; set => set(ref _Left, value); }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public bool IsWriteDevname { get => _IsWriteDevname; set => set(ref _IsWriteDevname, value); }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public string Devname_02 { get => _Devname_02; set => set(ref _Devname_02, value); }

        [DisplayName, Display(Order = 2), Browsable(true)]
        public string ADVData_0B { get => _ADVData_0B; set => set(ref _ADVData_0B, value); }

        /// <summary>
        /// TX power written into the beacon data; D0DB leaves the data as it is.
        /// </summary>
        [DisplayName, Display(Order = 2), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public GAIN TxPower { get => _TxPower; set => set(ref _TxPower, value); }

        [DisplayName, Display(Order = 3), Browsable(true)]
        [Editor(typeof(OpenIniEditor), typeof(UITypeEditor))]
        public CustomTagFile CustomTagFile { get => _CustomTagFile; set => set(ref _CustomTagFile, value); }

        [DisplayName, Display(Order = 4), Browsable(true)]
        public bool IsNeedGetExternalNvds { get => _IsNeedGetExternalNvds; set => set(ref _IsNeedGetExternalNvds, value); }

        [DisplayName, Display(Order = 4), Browsable(true), Editor(typeof(OpenProcessEditor), typeof(UITypeEditor))]
        public string GetCmd { get => _GetCmd; set => set(ref _GetCmd, value); }

        [DisplayName, Display(Order = 4), Browsable(true)]
        public bool IsNeedExternalNvdsFinished { get => _IsNeedExternalNvdsFinished; set => set(ref _IsNeedExternalNvdsFinished, value); }

        [DisplayName, Display(Order = 4), Browsable(true), Editor(typeof(OpenProcessEditor), typeof(UITypeEditor))]
        public string FinishCmd { get => _FinishCmd; set => set(ref _FinishCmd, value); }

        [DisplayName, Display(Order = 5), Browsable(true)]
        public bool IsNVDSBurnt { get => _IsNVDSBurnt; set => set(ref _IsNVDSBurnt, value); }

        [DisplayName, Display(Order = 5), Browsable(true)]
        public bool SaveConfig { get => _SaveConfig; set => set(ref _SaveConfig, value); }

        [DisplayName, Browsable(false), XmlIgnore]
        public bool is_write_bdaddress_to_nvds => IsWriteBdaddress == WriteBdaTarget.Nvds;

        [DisplayName, Browsable(false), XmlIgnore]
        public bool is_write_bdaddress_to_cali_area => IsWriteBdaddress == WriteBdaTarget.CaliDataArea;

        private static ulong to_number(byte[] bda)
        {
            ulong v = 0;
            for (int i = 5; i >= 0; i--) v = (v << 8) | bda[i];
            return v;
        }

        private static byte[] to_bdaddr(ulong v)
        {
            byte[] bda = new byte[6];
            for (int i = 0; i < 6; i++) bda[i] = (byte)(v >> (8 * i));
            return bda;
        }

        /// <summary>
        /// A random static address: random bytes with the two top bits set.
        /// </summary>
        public byte[] AcquireRandomBdaddr()
        {
            byte[] bda = new byte[6];
            lock (random)
            {
                random.NextBytes(bda);
            }
            bda[5] |= 0xC0;
            return bda;
        }

        /// <summary>
        /// The sequence address for the device at index: the one it holds already, else the
        /// next free one. Null when the sequence is used up.
        /// </summary>
        public byte[] AcquireSequenceBdaddr(byte index)
        {
            lock (acquired)
            {
                if (!acquired.TryGetValue(index, out ulong v))
                {
                    byte[] curr = MPUtil.String2BDADDR(CurrBdaddr);
                    if (curr == null || acquired.Count >= Left)
                    {
                        return null;
                    }
                    v = to_number(curr);
                    if (acquired.Count > 0)
                    {
                        v = Math.Max(v, acquired.Values.Max() + 1);
                    }
                    acquired[index] = v;
                    UnderUsed = acquired.Count;
                }
                return to_bdaddr(v);
            }
        }

        /// <summary>
        /// Gives the address back; when it was used, the sequence moves past it.
        /// </summary>
        public void ConsumeBdaddr(ushort devid, byte[] bda, bool has_used)
        {
            lock (acquired)
            {
                ulong v = to_number(bda);
                foreach (var key in acquired.Where(x => x.Value == v).Select(x => x.Key).ToList())
                {
                    acquired.Remove(key);
                    if (has_used && Left > 0)
                    {
                        Left--;
                        ulong curr = to_number(MPUtil.String2BDADDR(CurrBdaddr));
                        if (v >= curr)
                        {
                            CurrBdaddr = MPUtil.BDADDR2String(to_bdaddr(v + 1), "00:00:00:00:00:00");
                        }
                    }
                }
                UnderUsed = acquired.Count;
            }
        }

        public void ResetAcquiredBdaddr()
        {
            lock (acquired)
            {
                acquired.Clear();
                UnderUsed = 0;
            }
        }

        /// <summary>
        /// The device name to write, or null when names come from elsewhere.
        /// </summary>
        public string AcquireName()
        {
            if (Method == GetInforMethod.BY_UI && IsWriteDevname && !string.IsNullOrEmpty(Devname_02))
            {
                return Devname_02;
            }
            return null;
        }

        public override string ToString()
        {
            return Method.ToString();
        }
    }

    /// <summary>
    /// A tag file: each line "tag=value", the tag number and the value in hex, gives one device
    /// its tag. Lines starting with ';', '#' or '[' are skipped. Each line is handed out once.
    /// </summary>
    public class CustomTagFile
    {
        private enum State { Free, Preused, Used }

        public string path = "";
        private List<TLV> tags;
        private List<State> states;
        // the device that each handed-out line went to
        private List<ushort> holders;

        public CustomTagFile()
        {
        }

        public CustomTagFile(string path)
        {
            this.path = path;
            load();
        }

        private void load()
        {
            tags = new List<TLV>();
            states = new List<State>();
            holders = new List<ushort>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line == "" || line[0] == ';' || line[0] == '#' || line[0] == '[' || eq <= 0)
                {
                    continue;
                }
                string tag = line.Substring(0, eq).Trim();
                if (tag.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) tag = tag.Substring(2);
                byte[] value = MPUtil.String2Array(line.Substring(eq + 1).Trim());
                if (!byte.TryParse(tag, NumberStyles.HexNumber, null, out byte t) || value == null)
                {
                    continue;
                }
                tags.Add(new TLV((NvdsTags)t, TLV.NOT_LOCKED_ERASED, value));
                states.Add(State.Free);
                holders.Add(0);
            }
        }

        private void ensure_loaded()
        {
            if (tags == null) load();
        }

        /// <summary>
        /// The tag that this device already holds, else the first free tag, handed out to it; idx
        /// is its line. Null when none is left.
        /// </summary>
        public TLV GetCurTag(ushort dev, out uint idx)
        {
            ensure_loaded();
            lock (states)
            {
                int i = states.IndexOf(State.Free);
                for (int n = 0; n < states.Count; n++)
                {
                    if (states[n] == State.Preused && holders[n] == dev) i = n;
                }
                if (i < 0)
                {
                    idx = uint.MaxValue;
                    return null;
                }
                states[i] = State.Preused;
                holders[i] = dev;
                idx = (uint)i;
                return tags[i];
            }
        }

        public void ConsumCurTag(uint idx)
        {
            ensure_loaded();
            lock (states)
            {
                if (idx < states.Count) states[(int)idx] = State.Used;
            }
        }

        /// <summary>
        /// Gives a handed-out tag back, for a device that failed.
        /// </summary>
        public void RemandPreused(uint idx)
        {
            ensure_loaded();
            lock (states)
            {
                if (idx < states.Count && states[(int)idx] == State.Preused) states[(int)idx] = State.Free;
            }
        }

        public void ResetAcquiredTag()
        {
            ensure_loaded();
            lock (states)
            {
                for (int i = 0; i < states.Count; i++)
                {
                    if (states[i] == State.Preused) states[i] = State.Free;
                }
            }
        }

        public bool IsValid()
        {
            ensure_loaded();
            return tags.Count > 0;
        }

        /// <summary>
        /// True when every line is used up; a handed-out line is still there for its device's run.
        /// </summary>
        public bool IsOut()
        {
            ensure_loaded();
            return states.All(s => s == State.Used);
        }

        public override string ToString()
        {
            return Path.GetFileName(path);
        }
    }
}
