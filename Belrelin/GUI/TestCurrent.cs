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
        private int _DelayAfterVM = 0;

        public TestCurrent()
        {
            IsTest = false;
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public float ToleranceUpper_All { get => _ToleranceUpper_All; set => SetToFieldAndNotifyChanged(ref _ToleranceUpper_All, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public float ToleranceUpper_Each { get => _ToleranceUpper_Each; set => SetToFieldAndNotifyChanged(ref _ToleranceUpper_Each, value); }

        /// <summary>
        /// 0: lower range (each device is measured alone), 1: upper range (all devices are measured
        /// together).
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
        /// Delay in milliseconds after VM is switched, before measuring.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int DelayAfterVM { get => _DelayAfterVM; set => SetToFieldAndNotifyChanged(ref _DelayAfterVM, value); }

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

        /// <summary>
        /// The slots as the flow reads them: read interval, read timeout, ..., the all-devices
        /// measure-range flag and the delay after VM.
        /// </summary>
        public void GetCriteria(out float all_criteria, out float each_criteria, out int read_interval, out int read_timeout,
            out string meter_io, out float meter_range, out float resolution, out bool is_measure_range_all_device, out int delay_after_vm)
        {
            all_criteria = ToleranceUpper_All;
            each_criteria = ToleranceUpper_Each;
            read_interval = ReadInterval;
            read_timeout = ReadTimeout;
            meter_io = MeterInterface;
            meter_range = MeterRange;
            resolution = MeterResolution;
            is_measure_range_all_device = MeasureRange != 0;
            delay_after_vm = DelayAfterVM;
        }

        public string TestDescString(float all_criteria, float each_criteria, int read_interval, int read_timeout,
            string meter_io, float meter_range, float resolution, bool is_measure_range_all_device, int delay_after_vm)
        {
            return $"All<={all_criteria}, Each<={each_criteria}, Range {(is_measure_range_all_device ? 1 : 0)}, Timeout {read_timeout}ms";
        }
    }
}
