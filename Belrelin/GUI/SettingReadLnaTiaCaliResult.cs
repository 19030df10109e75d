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
            // Shows or hides this setting's properties according to IsTest, leaving IsTest itself
            // visible.
            MPUtil.SetRrowsableExcept(typeof(SettingReadLnaTiaCaliResult), IsTest, nameof(IsTest));
        }
    }
}
