using RennoDor;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.MPTool
{
    public class CheckBdAddress : TestSettingVariable
    {
        public CheckBdAddress()
        {
            // Disabled by default; this check has no settings beyond IsTest.
            IsTest = false;
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(CheckBdAddress), IsTest, nameof(IsTest));
        }
    }
}
