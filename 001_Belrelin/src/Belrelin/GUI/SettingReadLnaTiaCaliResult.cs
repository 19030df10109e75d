using Belrelin.Lib;

namespace Belrelin.GUI
{
    public class SettingReadLnaTiaCaliResult : TestSettingVariable
    {
        public SettingReadLnaTiaCaliResult()
        {
            IsTest = false;
        }

        public void Update()
        {
            // Shows or hides the TestVBat properties according to IsTest, leaving IsTest itself
            // visible.
            MPUtil.SetRrowsableExcept(typeof(TestVBat), IsTest, nameof(IsTest));
        }
    }
}
