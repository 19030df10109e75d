/*
 * Holds the setting-page options that are neither test items nor storage as two property-grid
 * objects: MPStOthers carries battery, reset, SWD wakeup and the post-result command, and nests an
 * MPStOthers_Gui for how the operator starts a test. Every property setter stores the value and
 * then raises PropertyChanged with the property's name, even when the value is unchanged, so
 * listeners see each assignment. The constructors of both settings classes pass their own type to
 * MPUtil.PropertyNameFilled. The barcode choices are bools_array subclasses whose bit order is
 * fixed by their E enums, so the names table and GetTagTag depend on those enum values.
 */
using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    /// <summary>
    /// Settings of the setting page that are neither test items nor storage: battery, reset,
    /// the command run after a result and the GUI options.
    /// </summary>
    public class MPStOthers : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by notify from each property setter of this class; with no handler attached the
        /// invoke is skipped and the setter still stores the value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts at BatterySetting.NOT_SELECT until the battery_setting setter assigns another
        /// value.
        /// </summary>
        private BatterySetting _battery_setting = BatterySetting.NOT_SELECT;
        /// <summary>
        /// Created here so gui is never null on a new object; the gui setter raises a change only
        /// when the whole object is replaced, while edits inside it raise events on the nested
        /// object instead.
        /// </summary>
        private MPStOthers_Gui _gui = new MPStOthers_Gui();
        /// <summary>
        /// Starts empty, which hasUpdateFinalResultCommand reads as no command; a string of spaces
        /// would count as a command.
        /// </summary>
        private string _UpdateFinalResultCommand = "";
        /// <summary>
        /// Public field behind HWResetSetting; assigning the field directly skips the
        /// PropertyChanged that the property setter raises.
        /// </summary>
        public HWResetCtrl _hw_reset_setting = HWResetCtrl.Reset_Pin;
        /// <summary>
        /// Public field behind SWDWakeupSetting, with the same rule: direct writes raise no change
        /// event.
        /// </summary>
        public bool _swd_wakeup_setting = false;

        public MPStOthers()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        /// <summary>
        /// Shared by every setter; callers pass nameof(...) so the event name stays in step with
        /// the property name if it is renamed.
        /// </summary>
        private void notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(EnumEditor), typeof(UITypeEditor)), TypeConverter(typeof(EnumConverter))]
        public BatterySetting battery_setting
        {
            get => _battery_setting;
            set { _battery_setting = value; notify(nameof(battery_setting)); }
        }

        [DisplayName, Display(Order = 1), Browsable(true)]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public MPStOthers_Gui gui
        {
            get => _gui;
            set { _gui = value; notify(nameof(gui)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Description("Command for update test result process.")]
        public string UpdateFinalResultCommand
        {
            get => _UpdateFinalResultCommand;
            set { _UpdateFinalResultCommand = value; notify(nameof(UpdateFinalResultCommand)); }
        }

        /// <summary>
        /// Derived from UpdateFinalResultCommand: only the empty string counts as no command.
        /// </summary>
        [DisplayName, Browsable(false), XmlIgnore]
        public bool hasUpdateFinalResultCommand => !string.IsNullOrEmpty(UpdateFinalResultCommand);

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Description("HW reset setting")]
        public HWResetCtrl HWResetSetting
        {
            get => _hw_reset_setting;
            set { _hw_reset_setting = value; notify(nameof(HWResetSetting)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Description("SWD wakeup setting")]
        public bool SWDWakeupSetting
        {
            get => _swd_wakeup_setting;
            set { _swd_wakeup_setting = value; notify(nameof(SWDWakeupSetting)); }
        }
    }

    /// <summary>
    /// How the operator starts a test: barcode handling and GUI limits.
    /// </summary>
    public class MPStOthers_Gui : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A barcode input that is one of its named choices; two of them are the value of NVDS
        /// tag 01 (BD address) and 02 (device name). Its text is the chosen name.
        /// </summary>
        public class BarcodeChoice : bools_array
        {
            /// <summary>
            /// Bit index of the tag 01 choice, given by the subclass from its own enum: 2 for
            /// StartOption and 1 for SecondInput.
            /// </summary>
            private readonly int tag01_index;
            private readonly int tag02_index;

            /// <summary>
            /// num is the number of choices; each subclass then fills names for every index and
            /// passes its enum's Tag01 and Tag02 values as the two indexes.
            /// </summary>
            public BarcodeChoice(int num, int tag01_index, int tag02_index) : base(num, true)
            {
                this.tag01_index = tag01_index;
                this.tag02_index = tag02_index;
            }

            /// <summary>
            /// True when either tag bit is set; for example SecondInput with Tag02 set reads get(1)
            /// false and get(2) true, so the result is true.
            /// </summary>
            public bool IsTag()
            {
                return get(tag01_index) || get(tag02_index);
            }

            /// <summary>
            /// The NVDS tag the barcode carries; 0 when it carries none.
            /// </summary>
            public int GetTagTag()
            {
                // Tag 01 is tested first, so if both bits were set the result is 0x01; with
                // StartOption and Tag02 set, get(2) is false and get(3) true, giving 0x02.
                return get(tag01_index) ? 0x01 : get(tag02_index) ? 0x02 : 0;
            }

            /// <summary>
            /// Returns the name of the lowest set index, so a new StartOption shows Click start;
            /// with no bit set the result is an empty string.
            /// </summary>
            public override string ToString()
            {
                for (int i = 0; i < cnt(); i++)
                {
                    if (get(i)) return names[i];
                }
                return "";
            }
        }

        /// <summary>
        /// What the first barcode input is: nothing (click start), a serial number, or the value
        /// of NVDS tag 01 (BD address) or 02 (device name). Only one can be chosen.
        /// </summary>
        public class StartOption : BarcodeChoice
        {
            /// <summary>
            /// The member order is the bit index used by get, set and names, so reordering or
            /// inserting members changes which bit each name and GetTagTag refer to.
            /// </summary>
            public enum E { ClickStart, SN, Tag01, Tag02 };

            /// <summary>
            /// Four choices with Tag01 at index 2 and Tag02 at index 3; each index is named, then
            /// ClickStart is set as the starting choice.
            /// </summary>
            public StartOption() : base(4, (int)E.Tag01, (int)E.Tag02)
            {
                names[(int)E.ClickStart] = "Click start";
                names[(int)E.SN] = "Barcode as SN";
                names[(int)E.Tag01] = "Barcode as tag 01 (BD address)";
                names[(int)E.Tag02] = "Barcode as tag 02 (device name)";
                set((int)E.ClickStart, true);
            }

            /// <summary>
            /// True only when the SN bit at index 1 is set; IsTag and GetTagTag do not look at it.
            /// </summary>
            public bool IsSn()
            {
                return get((int)E.SN);
            }
        }

        /// <summary>
        /// What the second barcode input is: nothing, or the value of NVDS tag 01 or 02.
        /// </summary>
        public class SecondInput : BarcodeChoice
        {
            /// <summary>
            /// Same index rule as StartOption.E: None is 0, Tag01 is 1 and Tag02 is 2.
            /// </summary>
            public enum E { None, Tag01, Tag02 };

            /// <summary>
            /// Sets None at start, so a new object shows None and GetTagTag returns 0.
            /// </summary>
            public SecondInput() : base(3, (int)E.Tag01, (int)E.Tag02)
            {
                names[(int)E.None] = "None";
                names[(int)E.Tag01] = "Tag 01 (BD address)";
                names[(int)E.Tag02] = "Tag 02 (device name)";
                set((int)E.None, true);
            }
        }

        private BarcodeCompleteMethod _BarcodeCompleteMethod = BarcodeCompleteMethod.ByEnter;
        private int _BarcodeLength = 0;
        private bool _IsBarcodeClickStart = false;
        private bool _IsCheckBarcodeDuplicate = false;
        private string _Password = "";
        /// <summary>
        /// Created here so Startopt and Secondinput are never null on a new object and start at
        /// Click start and None.
        /// </summary>
        private StartOption _Startopt = new StartOption();
        private SecondInput _Secondinput = new SecondInput();
        private int _UiTableItemMaxLength = 0;
        private int _WaitAfterTestingStart = 0;

        public MPStOthers_Gui()
        {
            MPUtil.PropertyNameFilled(GetType());
        }

        private void notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public BarcodeCompleteMethod BarcodeCompleteMethod
        {
            get => _BarcodeCompleteMethod;
            set { _BarcodeCompleteMethod = value; notify(nameof(BarcodeCompleteMethod)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int BarcodeLength
        {
            get => _BarcodeLength;
            set { _BarcodeLength = value; notify(nameof(BarcodeLength)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsBarcodeClickStart
        {
            get => _IsBarcodeClickStart;
            set { _IsBarcodeClickStart = value; notify(nameof(IsBarcodeClickStart)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool IsCheckBarcodeDuplicate
        {
            get => _IsCheckBarcodeDuplicate;
            set { _IsCheckBarcodeDuplicate = value; notify(nameof(IsCheckBarcodeDuplicate)); }
        }

        /// <summary>
        /// PasswordPropertyText makes the property grid mask the text it shows; the value itself is
        /// held as an ordinary string in _Password.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        [PasswordPropertyText(true)]
        public string Password
        {
            get => _Password;
            set { _Password = value; notify(nameof(Password)); }
        }

        /// <summary>
        /// The setter raises Startopt only when a whole StartOption object is assigned; changing a
        /// bit inside the existing object does not pass through it.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public StartOption Startopt
        {
            get => _Startopt;
            set { _Startopt = value; notify(nameof(Startopt)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        [Editor(typeof(BoolsEditor), typeof(UITypeEditor))]
        public SecondInput Secondinput
        {
            get => _Secondinput;
            set { _Secondinput = value; notify(nameof(Secondinput)); }
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int UiTableItemMaxLength
        {
            get => _UiTableItemMaxLength;
            set { _UiTableItemMaxLength = value; notify(nameof(UiTableItemMaxLength)); }
        }

        /// <summary>
        /// Milliseconds to wait after the start of a test before the devices run.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public int WaitAfterTestingStart
        {
            get => _WaitAfterTestingStart;
            set { _WaitAfterTestingStart = value; notify(nameof(WaitAfterTestingStart)); }
        }
    }
}
