namespace Belrelin.GUI
{
    /// <summary>
    /// Read the LNA/TIA calibration result from the DUT
    /// </summary>
    public class SettingReadLnaTiaCalResult : TestSettingVariable
    {
        /// <summary>
        /// Update the properties
        /// </summary>
        public void Update()
        {
            // Visibility of the other settings follows IsTest, with IsTest itself excluded by name
            // so it stays shown.
            Belrelin.Lib.MPUtil.SetRrowsableExcept(typeof(SettingReadLnaTiaCalResult), IsTest, nameof(IsTest));
        }
        /// <summary>
        /// Initialization
        /// </summary>
        public SettingReadLnaTiaCalResult()
        {
            // Off by default, so no readback happens unless the operator enables it.
            IsTest = false;
        }
    }
}
