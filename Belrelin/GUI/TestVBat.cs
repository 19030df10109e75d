/*
 * Holds battery-voltage calibration settings for the property grid, with change notification
 * through SetToFieldAndNotifyChanged. Volt and Ratio replace out-of-range input with a fixed
 * fallback rather than clamping it. Ratio's accepted range depends on the Volt already stored, so
 * Volt has to be set first, as the constructor does. Update shows every other property only while
 * IsTest is on.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    public class TestVBat
        : TestSettingVariable
    {
        #region properties
        private float volt;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public float Volt
        {
            get { return volt; }
            set {
                // Out-of-range input is replaced, not clamped: 3.5 and 0.9 both become 2.5.
                if (value < 1.1f || value > 3.3f) {
                    value = 2.5f;
                }
                this.SetToFieldAndNotifyChanged<float>(ref volt, value, nameof(Volt));
            }
        }

        private float ratio;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public float Ratio
        {
            get { return ratio; }
            set
            {
                // Checked against the Volt stored at this moment. Changing Volt later does not
                // recheck Ratio, so a ratio can stay outside the new range.
                if (Volt < 1.8f) {
                    // When Volt is below 1.8, Ratio must be 1.5..3 or it becomes 1.5; otherwise it
                    // must be 3..6 or it becomes 3.2. For example, 2.0 is kept at Volt 1.5 but
                    // becomes 3.2 at Volt 2.5.
                    if (value < 1.5f || value > 3f) {
                        value = 1.5f;
                    }
                }
                else {
                    if (value < 3f || value > 6f) {
                        value = 3.2f;
                    }
                }
                this.SetToFieldAndNotifyChanged<float>(ref ratio, value, nameof(Ratio));
            }
        }

        private bool _AutoCaliEn;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool AutoCaliEn
        {
            get { return _AutoCaliEn; }
            set { this.SetToFieldAndNotifyChanged<bool>(ref _AutoCaliEn, value, nameof(AutoCaliEn)); }
        }

        private float _Threshold;
        /// <summary>
        /// Marked not browsable, so it is never shown in the grid.
        /// </summary>
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public float Threshold
        {
            get { return _Threshold; }
            set { this.SetToFieldAndNotifyChanged<float>(ref _Threshold, value, nameof(Threshold)); }
        }
        #endregion

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestVBat), IsTest, "IsTest");
        }

        public TestVBat() : base()
        {
            IsTest = false;
            // Volt is set before Ratio so that Ratio is checked against the default voltage and
            // not against zero.
            Volt = MPConst.DEFAULT_CALIBRATION_VOLT;
            Ratio = MPConst.DEFAULT_CALIBRATION_RATIO;
            AutoCaliEn = false;
            Threshold = 0.03f;
        }
    }
}
