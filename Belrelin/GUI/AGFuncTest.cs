using Belrelin.Lib;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    /// <summary>
    /// Function test of the test firmware through the golden device: advertising and connection.
    /// </summary>
    public class AGFuncTest : TestSettingVariable
    {
        private bool _isAdvTest = true;
        private bool _isConnTest = true;
        private int _RSSIth = -70;
        private ushort _Timeout = 5;

        public AGFuncTest()
        {
            IsTest = false;
        }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool isAdvTest { get => _isAdvTest; set => SetToFieldAndNotifyChanged(ref _isAdvTest, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public bool isConnTest { get => _isConnTest; set => SetToFieldAndNotifyChanged(ref _isConnTest, value); }

        [DisplayName, Display(Order = 0), Browsable(true)]
        public int RSSIth { get => _RSSIth; set => SetToFieldAndNotifyChanged(ref _RSSIth, value); }

        /// <summary>
        /// Timeout in seconds applied to the golden device before each test.
        /// </summary>
        [DisplayName, Display(Order = 0), Browsable(true)]
        public ushort Timeout { get => _Timeout; set => SetToFieldAndNotifyChanged(ref _Timeout, value); }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(AGFuncTest), IsTest, nameof(IsTest));
        }
    }
}
