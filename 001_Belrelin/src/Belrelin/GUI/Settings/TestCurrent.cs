using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    /// <summary>
    /// Current test with an external meter: limits for the sum over all stages and for each
    /// single stage, and how the meter is read.
    /// </summary>
    public class TestCurrent : TestSettingVariable
    {
        private float _ToleranceUpper_All = 10f;
        private float _ToleranceUpper_Each = 5f;
        private int _MeasureRange = 0;
        private int _ReadInterval = 100;
        private int _ReadTimeout = 10000;
        private string _MeterInterface = "";
        private float _MeterRange = 0.01f;
        private float _MeterResolution = 0.000001f;
        private bool _DelayAfterVM = true;

        public TestCurrent()
        {
            IsTest = false;
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public float ToleranceUpper_All { get => _ToleranceUpper_All; set => SetToFieldAndNotifyChanged(ref _ToleranceUpper_All, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public float ToleranceUpper_Each { get => _ToleranceUpper_Each; set => SetToFieldAndNotifyChanged(ref _ToleranceUpper_Each, value); }

        /// <summary>
        /// 0: lower range, 1: upper range.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int MeasureRange { get => _MeasureRange; set => SetToFieldAndNotifyChanged(ref _MeasureRange, value); }

        /// <summary>
        /// Interval between meter reads in milliseconds.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int ReadInterval { get => _ReadInterval; set => SetToFieldAndNotifyChanged(ref _ReadInterval, value); }

        /// <summary>
        /// Timeout of the measurement in milliseconds.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int ReadTimeout { get => _ReadTimeout; set => SetToFieldAndNotifyChanged(ref _ReadTimeout, value); }

        /// <summary>
        /// I/O resource name of the meter.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public string MeterInterface { get => _MeterInterface; set => SetToFieldAndNotifyChanged(ref _MeterInterface, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public float MeterRange { get => _MeterRange; set => SetToFieldAndNotifyChanged(ref _MeterRange, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public float MeterResolution { get => _MeterResolution; set => SetToFieldAndNotifyChanged(ref _MeterResolution, value); }

        /// <summary>
        /// Wait until the supply has settled after VM is switched before measuring.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool DelayAfterVM { get => _DelayAfterVM; set => SetToFieldAndNotifyChanged(ref _DelayAfterVM, value); }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestCurrent), IsTest, nameof(IsTest));
        }

        /// <summary>
        /// Both limits must be positive.
        /// </summary>
        public bool isValid()
        {
            return ToleranceUpper_All > 0 && ToleranceUpper_Each > 0;
        }

        public void GetCriteria(out float all_criteria, out float each_criteria, out int measure_range_type, out int read_interval,
            out string meter_io, out float meter_range, out float resolution, out bool is_setting_stability, out int timeout)
        {
            all_criteria = ToleranceUpper_All;
            each_criteria = ToleranceUpper_Each;
            measure_range_type = MeasureRange;
            read_interval = ReadInterval;
            meter_io = MeterInterface;
            meter_range = MeterRange;
            resolution = MeterResolution;
            is_setting_stability = DelayAfterVM;
            timeout = ReadTimeout;
        }

        public string TestDescString(float all_criteria, float each_criteria, int measure_range_type, int read_interval,
            string meter_io, float meter_range, float resolution, bool is_setting_stability, int timeout)
        {
            return $"All<={all_criteria}, Each<={each_criteria}, Range {measure_range_type}, Timeout {timeout}ms";
        }
    }
}
