/*
 * Holds the settings of the TX test against the golden device and turns them into RSSI limits.
 * Each setter goes through the base class, which raises PropertyChanged only when the new value
 * differs from the stored one. GetCriteria shifts GoldenRssi by Threshold and passes it, with the
 * tolerances, to TestRxByAG.fill_rssi_criteria, which gives every channel slot the same window.
 * TestDescString then reads slot 0 of those arrays.
 */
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
    /// TX test against the golden device (AG): the DUT sends, the golden counts packets and
    /// measures RSSI on each enabled channel slot.
    /// </summary>
    public class TestTxByAG : TestSettingVariable
    {
        /// <summary>
        /// Highest accepted packet error rate in percent; checked only when the GUI layout
        /// enables the TX PER test.
        /// </summary>
        public class PerToleranceValue
        {
            public float value = 30.8f;

            public override string ToString()
            {
                // Formats with the current culture, so 30.8 may show as "30,8".
                return value.ToString();
            }
        }

        /// <summary>
        /// The default GAIN.D00DB is the 0 dBm gain, index 5.
        /// </summary>
        private GAIN _Gain = GAIN.D00DB;
        private int _GoldenRssi = -50;
        private MPSettingTeseter_RFChannel _MultiChannels = new MPSettingTeseter_RFChannel();
        private ushort _PacketCount = 1000;
        private ushort _PacketLength = 37;
        private ATM_PKTTYPE _PacketType = ATM_PKTTYPE.ATM_PKT_TYPE_PRBS9;
        /// <summary>
        /// This class has no Equals of its own, so the base class compares instances by reference:
        /// changing value inside the existing instance raises no PropertyChanged, and only
        /// assigning a different instance does.
        /// </summary>
        private PerToleranceValue _PerTolerance = new PerToleranceValue();
        private TESTPHYS _Phy = new TESTPHYS(new List<TESTPHYS.E>() { TESTPHYS.E.PHY_1M });
        private int _RssiToleranceLower = 10;
        private int _RssiToleranceUpper = 10;
        private int _TestTime = 500;
        /// <summary>
        /// Defaults to 0, which leaves the window centred on GoldenRssi.
        /// </summary>
        private int _Threshold = 0;

        public TestTxByAG()
        {
            // _IsTest already starts false, so this assignment raises no PropertyChanged.
            IsTest = false;
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public GAIN Gain { get => _Gain; set => SetToFieldAndNotifyChanged(ref _Gain, value); }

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

        [DisplayName, Display(Order = 0), Browsable(true)]
        public PerToleranceValue PerTolerance { get => _PerTolerance; set => SetToFieldAndNotifyChanged(ref _PerTolerance, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public TESTPHYS Phy { get => _Phy; set => SetToFieldAndNotifyChanged(ref _Phy, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int RssiToleranceLower { get => _RssiToleranceLower; set => SetToFieldAndNotifyChanged(ref _RssiToleranceLower, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int RssiToleranceUpper { get => _RssiToleranceUpper; set => SetToFieldAndNotifyChanged(ref _RssiToleranceUpper, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int TestTime { get => _TestTime; set => SetToFieldAndNotifyChanged(ref _TestTime, value); }

        /// <summary>
        /// Offset in dB added to both RSSI limits.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int Threshold { get => _Threshold; set => SetToFieldAndNotifyChanged(ref _Threshold, value); }

        public void Update()
        {
            // Passes this type, the current IsTest value and the name of IsTest to
            // MPUtil.SetRrowsableExcept.
            MPUtil.SetRrowsableExcept(typeof(TestTxByAG), IsTest, nameof(IsTest));
        }

        public bool isValid()
        {
            // Both checks must hold; by default Phy selects only PHY_1M.
            return Phy.isValid() && MultiChannels.one_more_channel_testing();
        }

        public void GetCriteria(ushort devid, MPStOthers others, out int[] rssi_min, out int[] rssi_max)
        {
            // Example: GoldenRssi -50, Threshold 3 and tolerances of 10 and 10 give -57 to -37 in
            // every slot; the sum is plain int arithmetic.
            TestRxByAG.fill_rssi_criteria(GoldenRssi + Threshold, RssiToleranceLower, RssiToleranceUpper, out rssi_min, out rssi_max);
        }

        public string TestDescString(MPStOthers others, int[] rssi_min, int[] rssi_max)
        {
            // Reads only slot 0, since fill_rssi_criteria fills every slot alike; with the
            // defaults the range reads -60~-40.
            return $"{Gain.GetDescription()}, RSSI {rssi_min[0]}~{rssi_max[0]}";
        }
    }
}
