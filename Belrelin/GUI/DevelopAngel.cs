using System;

namespace Belrelin.GUI
{
    /// <summary>
    /// Developer switches of GUI mode. With is_auto_test (--auto_test) the factory starts a new
    /// run by itself every auto_test_interval ms while waiting for DUTs.
    /// </summary>
    public class DevelopAngel
    {
        static readonly Lazy<DevelopAngel> lazy = new Lazy<DevelopAngel>(() => new DevelopAngel());
        public static DevelopAngel Inst => lazy.Value;

        private DevelopAngel() { }

        public bool is_auto_test = false;
        public int auto_test_interval = 5000;
    }
}
