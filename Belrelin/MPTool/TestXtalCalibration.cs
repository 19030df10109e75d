/*
 * Holds the settings for crystal calibration. The test either calibrates, using the FreThr
 * threshold, or writes the fixed_cap value. Changing CalibrationOrWriteFixed switches which of
 * those two properties is browsable, and Update recomputes every property's visibility from IsTest
 * and the chosen action. IsCalibration and IsOnlyWriteFixedCap combine IsTest with the chosen
 * action into read-only checks for the rest of the program.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;

using RennoDor;
using RennoDor.Source;
using MpApilibrary;

namespace Belrelin.MPTool
{
    public class TestXtalCalibration : TestSettingVariable
    {
        public enum XtalAction
        {
            Calibration,
            WriteFixed,
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public bool IsCalibration { get => IsTest && CalibrationOrWriteFixed == XtalAction.Calibration; }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public bool IsOnlyWriteFixedCap { get => IsTest && CalibrationOrWriteFixed == XtalAction.WriteFixed; }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(EnumConverter))]
        public GAIN Gain { get => _gain; set => SetToFieldAndNotifyChanged(ref _gain, value); }

        GAIN _gain;

        XtalAction _CalibrationOrWriteFixed = XtalAction.Calibration;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public XtalAction CalibrationOrWriteFixed
        {
            get => _CalibrationOrWriteFixed;
            set
            {
                // Setting the same value again returns early, so nothing is notified and
                // visibility is left alone.
                if (value == _CalibrationOrWriteFixed)
                    return;
                // This call only looks at the action, not IsTest. Update also takes IsTest into
                // account.
                MPUtil.SetRrowsable(typeof(TestXtalCalibration), value == XtalAction.Calibration, "FreThr");
                MPUtil.SetRrowsable(typeof(TestXtalCalibration), value == XtalAction.WriteFixed, "fixed_cap");
                SetToFieldAndNotifyChanged(ref _CalibrationOrWriteFixed, value);
            }
        }

        uint _freqthr = 5;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint FreThr
        {
            get => _freqthr;
            set
            {
                // Clamps to 5–50: 3 becomes 5, 80 becomes 50 and 20 stays 20.
                var tmp = value > 50 ? (uint)50 : (value < 5 ? (uint)5 : value);
                SetToFieldAndNotifyChanged(ref _freqthr, tmp);
            }
        }

        uint _fixed_cap;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public uint fixed_cap { get => _fixed_cap; set => SetToFieldAndNotifyChanged(ref _fixed_cap, value); }

        bool _write_to_cali_data;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool WriteToCaliData { get => _write_to_cali_data; set => SetToFieldAndNotifyChanged(ref _write_to_cali_data, value); }
        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestXtalCalibration), IsTest, "IsTest");
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), false, "IsCalibration");
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), false, "IsOnlyWriteFixedCap");
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), false, "Gain");
            // A property is shown only when the test is on and the action uses it.
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), IsTest && CalibrationOrWriteFixed == XtalAction.Calibration, "FreThr");
            MPUtil.SetRrowsable(typeof(TestXtalCalibration), IsTest && CalibrationOrWriteFixed == XtalAction.WriteFixed, "fixed_cap");
        }

        public TestXtalCalibration() : base()
        {
            // The action is not set here. It keeps its field default of Calibration, so the
            // setter's visibility calls do not run during construction.
            Gain = GAIN.GAIN_P00_DBM;
            fixed_cap = MPConst.DEFAULT_CAP;
        }


    }
}
