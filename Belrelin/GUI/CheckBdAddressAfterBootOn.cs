/*
 * Settings for a BD address check done after boot, adding one editable time_for_boot value to the
 * IsTest flag, with Update refreshing property visibility.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    public class CheckBdAddressAfterBootOn : TestSettingVariable
    {
        /// <summary>
        /// Defaults to 100; as a ushort it accepts only 0 to 65535.
        /// </summary>
        private ushort _time_for_boot = 100;
        public CheckBdAddressAfterBootOn()
        {
            IsTest = false;
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(CheckBdAddressAfterBootOn), IsTest, nameof(IsTest));
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public ushort time_for_boot
        {
            get => _time_for_boot;
            set => this.SetToFieldAndNotifyChanged(ref _time_for_boot, value);
        }
    }
}
