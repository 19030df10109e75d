/*
 * Records the arguments of the latest report_func call, so a test can pass it as a progress
 * callback and inspect what was reported; each call overwrites the previous values.
 */
using Belrelin.GUI;

namespace Belrelin.UnitTest
{
    public class MockMPItemCollectionReport
    {
        public MPItem item;
        public int progress;
        public ItemStatus sts;
        public string desc;
        public void report_func(ref MPItem item, int progress, ItemStatus sts, string desc)
        {
            this.item = item;
            this.progress = progress;
            this.sts = sts;
            this.desc = desc;
        }
    }
}
