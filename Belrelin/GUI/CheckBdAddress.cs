/*
 * Settings object for a BD address check step that starts with IsTest false and refreshes property
 * visibility through Update.
 */
using Belrelin.Lib;
using System.ComponentModel.DataAnnotations;

namespace Belrelin.GUI
{
    public class CheckBdAddress : TestSettingVariable
    {
        public CheckBdAddress()
        {
            IsTest = false;
        }

        public void Update()
        {
            MPUtil.SetRrowsableExcept(typeof(CheckBdAddress), IsTest, nameof(IsTest));
        }
    }
}
