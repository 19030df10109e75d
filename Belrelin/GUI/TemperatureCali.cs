/*
 * Holds the temperature calibration settings: a base temperature with an upper and a lower offset
 * limit, all as short values that report changes through SetToFieldAndNotifyChanged. ToString
 * gives a localized open or closed status, TestDescString gives a one-line summary, and Update
 * recomputes browsability from IsTest.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using Belrelin.Lib;

namespace Belrelin.GUI
{
    public class TemperatureCali : TestSettingVariable
    {

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public short BaseTemperature { get => BaseTemperature_; set => SetToFieldAndNotifyChanged(ref BaseTemperature_, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public short OffsetUpperLimit { get => OffsetUpperLimit_; set => SetToFieldAndNotifyChanged(ref OffsetUpperLimit_, value); }

        [DisplayName]
        [Display(Order = 0)]
        [Browsable(true)]
        public short OffsetLowerLimit { get => OffsetLowerLimit_; set => SetToFieldAndNotifyChanged(ref OffsetLowerLimit_, value); }

        /// <summary>
        /// The defaults are a base of 25 with both offset limits at 15.
        /// </summary>
        short BaseTemperature_ = 25;
        short OffsetUpperLimit_ = 15;
        short OffsetLowerLimit_ = 15;

        public TemperatureCali() : base()
        {            
        }

        public string TestDescString()
        {
            // Only the base temperature goes into the text, so with the defaults this gives "Base
            // temperature: 25".
            return string.Format($"Base temperature: {BaseTemperature}");
        }

        public override string ToString()
        {
            // The resource key is picked from IsTest, so the grid shows the test's on or off
            // status rather than its values.
            return MPUtil.GetResourceString(IsTest ? "TestOpened" : "TestClosed"); ;
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(TemperatureCali), IsTest, "IsTest");
        }
    }
}
