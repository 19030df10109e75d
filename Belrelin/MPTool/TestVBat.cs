/*
 * Holds the settings for the battery voltage test: the DUT voltage, the divider ratio, an
 * auto-calibration flag and a hidden threshold. An out-of-range Volt or Ratio is replaced by a
 * fixed fallback instead of being clamped. The allowed ratio range depends on the Volt value at
 * the moment Ratio is set, so Volt must be set first. A later change to Volt does not recheck
 * Ratio.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using RennoDor;
using RennoDor.Source;
using MpApilibrary;
using System.Windows.Forms;
using System.Windows;

namespace Belrelin.MPTool
{
    public class TestVBat : TestSettingVariable
    {
        /// <summary>
        /// Measure the voltage of DUT. 
        /// </summary>
        float volt;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public float Volt
        {
            get
            {
                return volt;
            }
            set
            {
                // Any value outside 1.1–3.3 is replaced by 2.5, so 3.6 becomes 2.5 rather than
                // 3.3.
                if (value < 1.1f || value > 3.3f)
                {
                    value = 2.5f;
                }
                SetToFieldAndNotifyChanged(ref volt, value);
            }
        }

        /// <summary>
        /// The divider ratio between the DC input and the battery voltage. 
        /// </summary>
        float ratio;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public float Ratio
        {
            get => ratio;
            set
            {
                // Below 1.8 the ratio must be 1.5–3, with 1.5 as the fallback. From 1.8 up it must
                // be 3–6, with 3.2 as the fallback. With Volt at 2.5, a ratio of 2 becomes 3.2.
                if (Volt < 1.8f){
                    if (value < 1.5f || value > 3f)
                    {
                        value = 1.5f;
                    }
                }
                else
                {
                    if (value < 3f || value > 6f)
                    {
                        value = 3.2f;
                    }
                }
                SetToFieldAndNotifyChanged(ref ratio, value);
            }
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestVBat), IsTest, "IsTest");
        }

        bool _AutoCaliEn = false;
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool AutoCaliEn { get => _AutoCaliEn; set => SetToFieldAndNotifyChanged(ref _AutoCaliEn, value); }

        float _Threshold;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(false)]
        public float Threshold { get => _Threshold; set => SetToFieldAndNotifyChanged(ref _Threshold, value); }

        public TestVBat()
        {
            IsTest = false;
            // Volt is set before Ratio so that the ratio is checked against the default voltage
            // rather than against 0, which would select the low range.
            Volt = MPConst.DEFAULT_CALIBRATION_VOLT;
            Ratio = MPConst.DEFAULT_CALIBRATION_RATIO;
            AutoCaliEn = false;
            Threshold = 0.03f;
        }
    }
}
