/*
 * Holds the settings for the PV test: a test count and a lower and an upper tolerance, all ushort.
 * The setters keep ToleranceUpper no greater than TestTimes. Rejected values raise a MessageBox
 * and leave the field unchanged. GetCriteria hands out all three values together, and
 * TestDescString formats them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Belrelin.Lib;
using System.Windows.Forms;

namespace Belrelin.GUI
{ 
    public class TestPV : TestSettingVariable
    {
        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public ushort TestTimes
        {
            get => pvtesttimes;
            set
            {
                // Counts below 500 are rejected with a message and the old value is kept.
                if (value < 500 || value > 65535)
                {
                    MessageBox.Show("The test times must be set between 500~65535");
                    return;
                }
                SetToFieldAndNotifyChanged(ref pvtesttimes, value);
                // Keeps the upper tolerance within the new count. For example, lowering TestTimes
                // to 600 while ToleranceUpper is 1000 pulls ToleranceUpper down to 600.
                if(ToleranceUpper > value)
                {
                    ToleranceUpper = value;
                }
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public ushort ToleranceLower { 
            get => tolerancelower;
            set
            {
                // No range check is made here, so the lower bound is not compared with the upper
                // bound or with the count.
                SetToFieldAndNotifyChanged(ref tolerancelower, value);
            }
        }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public ushort ToleranceUpper { 
            get => toleranceupper;
            set
            {
                // The check reads the current TestTimes, so the count has to be set before the
                // upper tolerance.
                if(value > TestTimes)
                {
                    MessageBox.Show($"The upper tolerance limit must be less than the test times");
                    return;
                }
                SetToFieldAndNotifyChanged(ref toleranceupper, value);
            }
        }

        ushort pvtesttimes = 0;
        ushort tolerancelower = 0;
        ushort toleranceupper = 0;
        public TestPV(): base()
        {
            IsTest = false;
            // TestTimes is set before ToleranceUpper because pvtesttimes starts at 0. In the other
            // order, ToleranceUpper's check would compare the default against 0, reject it and
            // show a message box.
            TestTimes = MPConst.DEFAULT_PV_TEST_TIMES;
            ToleranceLower = 1;
            ToleranceUpper = MPConst.DEFAULT_PV_TEST_TIMES;
        }

        /// <summary>
        /// Reads all three current values at once, in the same order that TestDescString takes
        /// them.
        /// </summary>
        public void GetCriteria(out ushort tolerence_lower, out ushort tolerence_upper, out ushort test_times)
        {
            tolerence_lower = ToleranceLower;
            tolerence_upper = ToleranceUpper;
            test_times = TestTimes;
        }

        public bool isValid()
        {
            // Validity depends only on whether the test is switched on. The tolerance values are
            // not checked here.
            return IsTest;
        }

        public string TestDescString(ushort tolerence_lower, ushort tolerence_upper, ushort test_times)
        {
            return string.Format("Tolerence_Lower:{0}, Tolerence_Upper:{1}, Test_Times:{2}", tolerence_lower, tolerence_upper,test_times);
        }

        public override string ToString()
        {

            string status = IsTest ? "TestOpened" : "TestClosed";

            return MPUtil.GetResourceString(status);
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TestPV), IsTest, "IsTest");
        }
    }
}
