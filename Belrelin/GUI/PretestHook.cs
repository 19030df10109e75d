/*
 * Settings for the pre-test hook: the inherited command and UART flag plus TaskThreadTimeoutMs,
 * default 1000, which TaskPretestHook passes as its run timeout; IsTest starts false.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    public class PretestHook : UnifiedExternalProcess
    {
        private int _TaskThreadTimeoutMs = 1000;

        public PretestHook()
        {
            IsTest = false;
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public int TaskThreadTimeoutMs
        {
            get => _TaskThreadTimeoutMs;
            set => this.SetToFieldAndNotifyChanged(ref _TaskThreadTimeoutMs, value);
        }
    }
}
