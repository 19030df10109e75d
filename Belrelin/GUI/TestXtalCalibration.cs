/*
 * Holds crystal settings that either calibrate or write a fixed capacitance value, with change
 * notification through SetToFieldAndNotifyChanged. CalibrationOrWriteFixed selects the mode and
 * shows either FreThr or fixed_cap in the grid, depending on that mode. IsCalibration and
 * IsOnlyWriteFixedCap combine the mode with IsTest into flags that are read but not shown. Update
 * redoes the whole visibility setup from IsTest and the current mode.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;

namespace Belrelin.GUI
{
    public class TestXtalCalibration
        : TestSettingVariable
    {
        #region properties
        public enum XtalAction {
            Calibration = 0,
            WriteFixed = 1,
        }

        /// <summary>
        /// Starts as Calibration through the field initialiser, so the setter's visibility changes
        /// do not run until the mode is changed or Update is called.
        /// </summary>
        private XtalAction _CalibrationOrWriteFixed = XtalAction.Calibration;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public bool IsCalibration
        {
            get {
                // False whenever testing is off, whatever mode is chosen.
                return IsTest && CalibrationOrWriteFixed == XtalAction.Calibration;
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public bool IsOnlyWriteFixedCap
        {
            get
            {
                return IsTest && CalibrationOrWriteFixed == XtalAction.WriteFixed;
            }
        }

        private GAIN _gain;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(EnumConverter))]
        public GAIN Gain
        {
            get { return _gain; }
            set { this.SetToFieldAndNotifyChanged<GAIN>(ref _gain, value, nameof(Gain)); }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public XtalAction CalibrationOrWriteFixed
        {
            get { return _CalibrationOrWriteFixed; }
            set {
                // Setting the current mode again does nothing: no visibility change and no
                // notification.
                if (value == _CalibrationOrWriteFixed) return;

                // These calls use the new mode alone and do not look at IsTest; Update also takes
                // IsTest into account.
                MPUtil.SetRrowsable(typeof(TestXtalCalibration), value == XtalAction.Calibration, nameof(FreThr));
                MPUtil.SetRrowsable(typeof(TestXtalCalibration), value == XtalAction.WriteFixed, nameof(fixed_cap));

                this.SetToFieldAndNotifyChanged<XtalAction>(ref _CalibrationOrWriteFixed, value, nameof(CalibrationOrWriteFixed));
            }
        }

        private uint _freqthr = 5;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint FreThr
        {
            get { return _freqthr; }
            set {
                // Clamped to 5..50, so 60 becomes 50 and 0 becomes 5.
                var clamped = value > 50 ? (uint)50 : value < 5 ? (uint)5 : value;
                this.SetToFieldAndNotifyChanged<uint>(ref _freqthr, clamped, nameof(FreThr));
            }
        }

        private uint _fixed_cap;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint fixed_cap
        {
            get { return _fixed_cap; }
            set { this.SetToFieldAndNotifyChanged<uint>(ref _fixed_cap, value, nameof(fixed_cap)); }
        }

        private bool _write_to_cali_data = false;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool WriteToCaliData
        {
            get { return _write_to_cali_data; }
            set { this.SetToFieldAndNotifyChanged<bool>(ref _write_to_cali_data, value, nameof(WriteToCaliData)); }
        }
        #endregion

        public void Update()
        {
            // Shows or hides every property except IsTest according to IsTest; the calls below
            // then override the flags, Gain and the two mode-specific properties, so they must
            // stay after this one.
            MPUtil.SetRrowsableExcept(typeof(TestXtalCalibration), IsTest, "IsTest");

            MPUtil.SetRrowsable(typeof(TestXtalCalibration), false, "IsCalibration");
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), false, "IsOnlyWriteFixedCap");

            MPUtil.SetRrowsable(typeof(TestXtalCalibration), false, nameof(Gain));

            // FreThr is visible only in Calibration mode with testing on, and fixed_cap only in
            // WriteFixed mode with testing on.
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), IsTest && CalibrationOrWriteFixed == XtalAction.Calibration, nameof(FreThr));
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), IsTest && CalibrationOrWriteFixed == XtalAction.WriteFixed, nameof(fixed_cap));
        }

        public TestXtalCalibration() : base()
        {
            // The mode is not assigned here; it keeps its field default of Calibration.
            Gain = GAIN.D00DB;
            fixed_cap = MPConst.DEFAULT_CAP;
        }

    }

}
