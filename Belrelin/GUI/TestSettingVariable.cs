using Belrelin.Lib;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Belrelin.GUI
{
    /// <summary>
    /// Base of the per-item settings of the setting page: the IsTest switch and the change
    /// notification the setting page and MPFactory listen to.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TestSettingVariable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _IsTest;

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool IsTest
        {
            get { return _IsTest; }
            set { SetToFieldAndNotifyChanged(ref _IsTest, value, nameof(IsTest)); }
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs from the stored one.
        /// </summary>
        protected bool SetToFieldAndNotifyChanged<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        public override string ToString()
        {
            return MPUtil.GetResourceString(IsTest ? "TestOpened" : "TestClosed");
        }
    }
}
