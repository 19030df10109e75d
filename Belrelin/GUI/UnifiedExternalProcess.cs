/*
 * Settings for a step that runs an external process: a command string and an ExtProcNeedUart flag,
 * empty and false by default; PretestHook extends it with a timeout.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    public class UnifiedExternalProcess : TestSettingVariable
    {
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public string ProcessCommand
        {
            get => _ProcessCommand;
            set => this.SetToFieldAndNotifyChanged(ref _ProcessCommand, value);
        }

        /// <summary>
        /// TaskPretestHook uses this as the start of its command line and appends the quoted input
        /// and output JSON paths.
        /// </summary>
        string _ProcessCommand = "";

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public bool ExtProcNeedUart
        {
            get => _ExtProcNeedUart;
            set => this.SetToFieldAndNotifyChanged(ref _ExtProcNeedUart, value);
        }
        bool _ExtProcNeedUart = false;

        public UnifiedExternalProcess()
        {
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(UnifiedExternalProcess), IsTest, nameof(IsTest));
        }
    }
}
