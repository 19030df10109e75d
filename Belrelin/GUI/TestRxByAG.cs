using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;

namespace Belrelin.GUI
{
    /// <summary>
    /// RX test against the golden device (AG): the golden sends, the DUT counts packets and
    /// measures RSSI on each enabled channel slot.
    /// </summary>
    public class TestRxByAG : TestSettingVariable
    {
        private GAIN _Gain = GAIN.D00DB;
        private int _GoldenRssi = -50;
        private MPSettingTeseter_RFChannel _MultiChannels = new MPSettingTeseter_RFChannel();
        private ushort _PacketCount = 1000;
        private ushort _PacketLength = 37;
        private ATM_PKTTYPE _PacketType = ATM_PKTTYPE.ATM_PKT_TYPE_PRBS9;
        private float _PerTolerance = 30.8f;
        private TESTPHYS _Phy = new TESTPHYS(new List<TESTPHYS.E>() { TESTPHYS.E.PHY_1M });
        private int _RssiToleranceLower = 10;
        private int _RssiToleranceUpper = 10;
        private int _TestTime = 500;

        public TestRxByAG()
        {
            IsTest = false;
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public GAIN Gain { get => _Gain; set => SetToFieldAndNotifyChanged(ref _Gain, value); }

        /// <summary>
        /// RSSI expected from the golden device; the criteria are this value minus/plus the
        /// tolerances.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int GoldenRssi { get => _GoldenRssi; set => SetToFieldAndNotifyChanged(ref _GoldenRssi, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public MPSettingTeseter_RFChannel MultiChannels { get => _MultiChannels; set => SetToFieldAndNotifyChanged(ref _MultiChannels, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public ushort PacketCount { get => _PacketCount; set => SetToFieldAndNotifyChanged(ref _PacketCount, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public ushort PacketLength { get => _PacketLength; set => SetToFieldAndNotifyChanged(ref _PacketLength, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public ATM_PKTTYPE PacketType { get => _PacketType; set => SetToFieldAndNotifyChanged(ref _PacketType, value); }

        /// <summary>
        /// Highest accepted packet error rate in percent.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public float PerTolerance { get => _PerTolerance; set => SetToFieldAndNotifyChanged(ref _PerTolerance, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public TESTPHYS Phy { get => _Phy; set => SetToFieldAndNotifyChanged(ref _Phy, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int RssiToleranceLower { get => _RssiToleranceLower; set => SetToFieldAndNotifyChanged(ref _RssiToleranceLower, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int RssiToleranceUpper { get => _RssiToleranceUpper; set => SetToFieldAndNotifyChanged(ref _RssiToleranceUpper, value); }

        /// <summary>
        /// Duration of one channel's packet test in milliseconds.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int TestTime { get => _TestTime; set => SetToFieldAndNotifyChanged(ref _TestTime, value); }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestRxByAG), IsTest, nameof(IsTest));
        }

        /// <summary>
        /// At least one PHY and one channel slot must be selected.
        /// </summary>
        public bool isValid()
        {
            return Phy.isValid() && MultiChannels.one_more_channel_testing();
        }

        /// <summary>
        /// RSSI limits of each channel slot, inclusive.
        /// </summary>
        public void GetCriteria(ushort devid, out int[] rssi_min, out int[] rssi_max)
        {
            fill_rssi_criteria(GoldenRssi, RssiToleranceLower, RssiToleranceUpper, out rssi_min, out rssi_max);
        }

        /// <summary>
        /// The same limits, rssi - lower to rssi + upper, for every channel slot.
        /// </summary>
        internal static void fill_rssi_criteria(int rssi, int lower, int upper, out int[] rssi_min, out int[] rssi_max)
        {
            rssi_min = new int[MPSettingTeseter_RFChannel.CHANNEL_COUNTS];
            rssi_max = new int[MPSettingTeseter_RFChannel.CHANNEL_COUNTS];
            for (int i = 0; i < rssi_min.Length; i++)
            {
                rssi_min[i] = rssi - lower;
                rssi_max[i] = rssi + upper;
            }
        }

        public string TestDescString(MPStOthers others, int[] rssi_min, int[] rssi_max)
        {
            return $"{Gain.GetDescription()}, PER<={PerTolerance}%, RSSI {rssi_min[0]}~{rssi_max[0]}";
        }
    }
}
