/*
 * Holds the settings for burning hardware OTP bits: the list of chosen bit numbers and three flags
 * for logging before burning, after burning and after reset. The list is edited in a modal
 * OpenPairsOTPEditor dialog and shown through IEmumerableConverter as a comma-joined string, or
 * "None" when empty. The flags report changes through SetToFieldAndNotifyChanged. Update
 * recomputes which properties are browsable from IsTest.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using NLog;
using Belrelin.Lib;
namespace Belrelin.GUI
{
    public class SettingBurnHwOtp : TestSettingVariable
    {
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Editor(typeof(OpenPairsOTPEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(IEmumerableConverter))]
        public List<int> HwOtp { get => _HwOtp; set => _HwOtp = value; }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool is_log_before_burn { get => _is_log_before_burn; set => SetToFieldAndNotifyChanged(ref _is_log_before_burn, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool is_log_after_burn { get => _is_log_after_burn; set => SetToFieldAndNotifyChanged(ref _is_log_after_burn, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool is_log_after_reset { get => _is_log_after_reset; set => SetToFieldAndNotifyChanged(ref _is_log_after_reset, value); }

        /// <summary>
        /// Starts as an empty list, which the converter shows as "None".
        /// </summary>
        private List<int> _HwOtp = new List<int>();

        private bool _is_log_before_burn = false;
        private bool _is_log_after_burn = false;
        private bool _is_log_after_reset = false;

        public SettingBurnHwOtp()
        {
            // New settings start with the test switched off.
            IsTest = false;
        }

        public void Update()
        {
            // Only the type is passed, not this instance, so any browsability change made here is
            // shared by every SettingBurnHwOtp. The IsTest property is named as the exception to
            // the change.
            MPUtil.SetRrowsableExcept(typeof(SettingBurnHwOtp), IsTest, "IsTest");
        }

    }
}
