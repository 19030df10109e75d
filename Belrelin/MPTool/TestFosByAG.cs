/*
 * Holds the settings for the FOS test: gain, a channel list, PHY and TX/RX selection, packet type,
 * packet length, test count and a frequency threshold. The setters report changes through
 * SetToFieldAndNotifyChanged. PacketLength and FreThr clamp their input into a range instead of
 * rejecting it. The constructor fills in defaults through the setters, so the same clamping
 * applies to them. Update hides several properties after the general IsTest-based pass. isValid
 * needs the test switched on and valid PHY and TX/RX selections.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Drawing.Design;

using RennoDor;
using RennoDor.Source;
using MpApilibrary;
using System.Windows.Forms;

namespace Belrelin.MPTool
{
    public class TestFosByAG : TestSettingVariable
    {
        [DisplayName(  ) ]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(EnumConverter))]
        public GAIN Gain { get => _Gain; set => SetToFieldAndNotifyChanged(ref _Gain, value); }

        /// <summary>
        /// The channel array is edited in a FosChannelEditor window and converted for display by
        /// IntArray2Dto1DConverter.
        /// </summary>
        [DisplayName("")]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(OpenWindowEditor<FosChannelEditor>), typeof(UITypeEditor))]
        [TypeConverter(typeof(IntArray2Dto1DConverter))]
        public uint[] Channels { get => _Channels; set => SetToFieldAndNotifyChanged(ref _Channels, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public TESTPHYS Phy { get => _Phy; set => SetToFieldAndNotifyChanged(ref _Phy, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public TXRX Txrx { get => _Txrx; set => SetToFieldAndNotifyChanged(ref _Txrx, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(EnumConverter))]
        public PACKET_TYPE PacketType { get => _PacketType; set => SetToFieldAndNotifyChanged(ref _PacketType, value); }
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public ushort PacketLength
        {
            get { return packetlength; }
            set { 
                // Clamps to the range 1–31: 0 becomes 1, 40 becomes 31 and 20 stays 20.
                var tmp = value <= 31 ? value < 1 ? (ushort)1 : value : (ushort)31;
                SetToFieldAndNotifyChanged(ref packetlength, tmp);
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint Testtimes { get => _Testtimes; set => SetToFieldAndNotifyChanged(ref _Testtimes, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint FreThr 
        { 
            get => _freqthr; 
            set
            {
                // Clamps to the MPConst minimum and maximum, so a value outside the range is
                // replaced by the nearer bound.
                var tmp = value > MPConst.MAX_FREQ_THR ? MPConst.MAX_FREQ_THR: (value < MPConst.MIN_FREQ_THR ? MPConst.MIN_FREQ_THR: value);
                SetToFieldAndNotifyChanged(ref _freqthr, tmp);
            }
        }

        GAIN _Gain;

        /// <summary>
        /// The default list holds 16 entries: the sequence 12, 17, 22, 27, 32, 37, 2, 7, given
        /// twice.
        /// </summary>
        uint[] _Channels = { 12, 17, 22, 27, 32, 37, 2, 7, 12, 17, 22, 27, 32, 37, 2, 7 };

        TESTPHYS _Phy;
        TXRX _Txrx;
        PACKET_TYPE _PacketType;
        ushort packetlength;
        uint _Testtimes;

        /// <summary>
        /// The field starts at 5 without going through the setter, so this default is not clamped.
        /// </summary>
        uint _freqthr = 5;
        public TestFosByAG() : base()
        {
            // PHY and TX/RX are given one selection each, 1M and TX, which gives isValid something
            // to check from the start.
            Phy = new TESTPHYS(new List<TESTPHYS.E> { TESTPHYS.E.PHY_1M });
            Txrx = new TXRX(new List<TXRX.E> { TXRX.E.TX });
            // The default length goes through the setter, so it is clamped to 1–31 like any other
            // value.
            PacketLength = MPConst.DEFAULT_PKT_LENGTH;
            Testtimes = MPConst.DEFAULT_FOS_TESTTIME;
            PacketType = PACKET_TYPE._PRBS9;
            Gain = GAIN.GAIN_P00_DBM;
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestFosByAG), IsTest, "IsTest");
            // These calls come after the blanket call on the same type, so their false setting for
            // these six names is the last one applied.
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Phy");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Txrx");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "PacketLength");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "PacketType");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Gain");
            MPUtil.SetRrowsable(typeof(TestFosByAG), false, "Testtimes");
        }

        public bool isValid()
        {
            // The test has to be switched on and both the PHY and the TX/RX selections have to
            // report themselves valid.
            return (IsTest && Phy.isValid() && Txrx.isValid());
        }
    }
}
