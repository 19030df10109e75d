using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.Collections.Generic;

namespace Belrelin.GUI
{
    /// <summary>
    /// Holds the property-grid settings for one test item (a FOS test by gain). Each setter stores
    /// its value through SetToFieldAndNotifyChanged so that changes are announced. Attributes
    /// choose the grid editor and converter for each property. The constructor assigns defaults
    /// through the setters, so any clamping applies to them too. Update changes which properties
    /// the grid shows, and isValid requires testing to be enabled and both option arrays to be
    /// valid.
    /// </summary>
    public class TestFosByAG : TestSettingVariable
    {
        #region properties
        
        private GAIN _Gain;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(EnumConverter))]
        public GAIN Gain
        {
            get { return _Gain; }
            set { this.SetToFieldAndNotifyChanged<GAIN>(ref _Gain, value, nameof(Gain)); }
        }

        /// <summary>
        /// Sixteen channel numbers by default, edited in a separate window and shown through a
        /// 2D-to-1D converter.
        /// </summary>
        private uint[] _Channels = new uint[] { 12,17,22,27,32,37,2,7,12,17,22,27,32,37,2,7 };

        [DisplayName("")]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(OpenWindowEditor<FosChannelEditor>), typeof(UITypeEditor))]
        [TypeConverter(typeof(IntArray2Dto1DConverter))]
        public uint[] Channels
        {
            get { return _Channels; }
            set { this.SetToFieldAndNotifyChanged<uint[]>(ref _Channels, value, nameof(Channels)); }
        }

        private TESTPHYS _Phy;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public TESTPHYS Phy {
            get { return _Phy; }
            set { this.SetToFieldAndNotifyChanged<TESTPHYS>(ref _Phy, value, nameof(Phy)); }
        }

        private TXRX _Txrx;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public TXRX Txrx {
            get { return _Txrx; }
            set { this.SetToFieldAndNotifyChanged<TXRX>(ref _Txrx, value, nameof(Txrx)); }
        }

        private ATM_PKTTYPE _PacketType;
        
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(EnumConverter))]
        public ATM_PKTTYPE PacketType {
            get { return _PacketType; }
            set { this.SetToFieldAndNotifyChanged<ATM_PKTTYPE>(ref _PacketType, value, nameof(PacketType)); }
        }

        private ushort packetlength;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public ushort PacketLength {
            get {
                return packetlength;
            }
            set {
                // Values are clamped to 1..31, so 0 becomes 1 and 40 becomes 31.
                ushort tmp = value > 31 ? (ushort)31 : value < 1 ? (ushort)1 : value;
                this.SetToFieldAndNotifyChanged<ushort>(ref packetlength, tmp, nameof(PacketLength));
            }
        }

        private uint _Testtimes;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint Testtimes
        {
            get { return _Testtimes; }
            set { this.SetToFieldAndNotifyChanged<uint>(ref _Testtimes, value, nameof(Testtimes)); }
        }

        /// <summary>
        /// The starting value 5 is set on the field directly, so it bypasses the clamp in the
        /// setter.
        /// </summary>
        private uint _freqthr = 5;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint FreThr
        {
            get { return _freqthr; }
            set {
                // Clamped to the range MPConst.MIN_FREQ_THR..MPConst.MAX_FREQ_THR before it is
                // stored.
                var clamped = value > MPConst.MAX_FREQ_THR ? MPConst.MAX_FREQ_THR : value < MPConst.MIN_FREQ_THR ? MPConst.MIN_FREQ_THR : value;
                this.SetToFieldAndNotifyChanged<uint>(ref _freqthr, clamped, nameof(FreThr));
            }
        }
        #endregion

        public void Update()
        {
            // Shows or hides every property except IsTest according to IsTest; the calls below
            // then hide these properties again. Those calls must stay after this one.
            MPUtil.SetRrowsableExcept(typeof(TestFosByAG), IsTest, "IsTest");

            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Phy");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Txrx");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "PacketLength");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "PacketType");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Gain");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Testtimes");
        }

        public TestFosByAG() : base()
        {
            // Phy and Txrx start with one option each: PHY_1M and TX.
            Phy = new TESTPHYS(new List<TESTPHYS.E>() { TESTPHYS.E.PHY_1M });
            Txrx = new TXRX(new List<TXRX.E>() { TXRX.E.TX });
            // Goes through the clamping setter, so a default outside 1..31 would be stored
            // clamped.
            PacketLength = MPConst.DEFAULT_PKT_LENGTH;
            Testtimes = MPConst.DEFAULT_FOS_TESTTIME;
            PacketType = ATM_PKTTYPE.ATM_PKT_TYPE_PRBS9;
            Gain = GAIN.D00DB;
        }

        public bool isValid() {
            // Short-circuits on IsTest, so Phy and Txrx are only checked when testing is enabled.
            return IsTest && Phy.isValid() && Txrx.isValid();
        }
    }

}
