/*
 * Holds tool settings edited in a property grid: a flash tag collection, a command run to update
 * the test result, a hardware reset mode and an SWD wakeup flag. Attributes set each entry's
 * order, visibility, description and custom editor, and the constructor seeds defaults before
 * calling MPUtil.PropertyNameFilled on this type.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;

namespace Belrelin.MPTool
{
    public sealed class MPSettingCustomize
    {
        private NVDSTags _flashNvdsTags;

        public enum HWResetCtrl
        {
            [Description("Reset Pin")]
            Reset_Pin,
            [Description("VM")]
            VM
        };
        private string _UpdateFinalResultCommand = "";
        /// <summary>
        /// These public fields back HWResetSetting and SWDWakeupSetting, which read and write them
        /// with no extra logic.
        /// </summary>
        public HWResetCtrl _hw_reset_setting = HWResetCtrl.Reset_Pin;
        public bool _swd_wakeup_setting = false;
        //create setting storage
        public MPSettingCustomize()
        {
            // This assignment must come first, because the FlashNvdsTags getter calls Update on
            // the backing field and a null field would throw.
            FlashNvdsTags = new NVDSTags();
            HWResetSetting = HWResetCtrl.Reset_Pin;
            MPUtil.PropertyNameFilled(GetType());
        }

        [DisplayName]
        [Display(Order = 2)]
        [Browsable(true)]
        [Editor(typeof(TagCustomizationEditor), typeof(UITypeEditor))]
        public NVDSTags FlashNvdsTags
        {
            get
            {
                // Each read calls Update on the stored tags before returning that same instance.
                _flashNvdsTags.Update();
                return _flashNvdsTags;
            }

            set => _flashNvdsTags = value;
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Description("Command for update test result process.")]
        [Editor(typeof(OpenProcessEditor), typeof(UITypeEditor))]
        public string UpdateFinalResultCommand
        {
            get => _UpdateFinalResultCommand;
            set => _UpdateFinalResultCommand = value;
        }

        [Browsable(false)]
        public bool hasUpdateFinalResultCommand
        {
            // Only the empty string counts as no command, so the default "" gives false.
            get => UpdateFinalResultCommand != "";
        }
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Description("HW reset setting")]
        public HWResetCtrl HWResetSetting
        {
            get => _hw_reset_setting;
            set => _hw_reset_setting = value;
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        [Description("SWD wakeup setting")]
        public bool SWDWakeupSetting
        {
            get => _swd_wakeup_setting;
            set => _swd_wakeup_setting = value;
        }
    }
}
