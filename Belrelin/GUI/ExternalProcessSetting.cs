using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    /// <summary>
    /// One external process step of the MP flow.
    /// </summary>
    public class ExternalProcessSetting : UnifiedExternalProcess
    {
        private bool _IsNeedSequential = false;

        public ExternalProcessSetting()
        {
            IsTest = false;
        }

        /// <summary>
        /// Devices run the command one after another instead of at the same time.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsNeedSequential { get => _IsNeedSequential; set => SetToFieldAndNotifyChanged(ref _IsNeedSequential, value); }
    }

    // One type per slot, so each slot of the setting page has its own texts.
    public class ExternalProcessSetting1 : ExternalProcessSetting { }
    public class ExternalProcessSetting2 : ExternalProcessSetting { }
    public class ExternalProcessSetting3 : ExternalProcessSetting { }
    public class ExternalProcessSetting4 : ExternalProcessSetting { }
    public class ExternalProcessSetting5 : ExternalProcessSetting { }
}
