/*
 * Holds the two switches of the gyro test, self test and calibration. Their setters notify
 * listeners through the base class. isValid requires at least one switch to be on, GetCriteria
 * copies both switches out, and TestDescString formats whatever pair it is given.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    /// <summary>
    /// Gyro (IMU) test: the sensor's self test and its offset calibration.
    /// </summary>
    public class TestGyro : TestSettingVariable
    {
        private bool _SelfTest = true;
        private bool _CalibrationTest = true;

        public TestGyro()
        {
            // _IsTest already starts false, so this assignment raises no PropertyChanged.
            IsTest = false;
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool SelfTest { get => _SelfTest; set => SetToFieldAndNotifyChanged(ref _SelfTest, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool CalibrationTest { get => _CalibrationTest; set => SetToFieldAndNotifyChanged(ref _CalibrationTest, value); }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestGyro), IsTest, nameof(IsTest));
        }

        /// <summary>
        /// At least one of the two parts must be selected.
        /// </summary>
        public bool isValid()
        {
            return SelfTest || CalibrationTest;
        }

        public void GetCriteria(out bool self_test, out bool calibration_test)
        {
            self_test = SelfTest;
            calibration_test = CalibrationTest;
        }

        public string TestDescString(bool self_test, bool calibration_test)
        {
            // Formats its arguments rather than the properties; for example, (true, false) gives
            // "Self test: on, Calibration: off".
            return $"Self test: {(self_test ? "on" : "off")}, Calibration: {(calibration_test ? "on" : "off")}";
        }
    }
}
