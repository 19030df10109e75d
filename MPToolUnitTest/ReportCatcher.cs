/*
 * Keeps the arguments of the latest report_func call so a test can check them afterwards; each
 * call overwrites all four fields.
 */
using Belrelin.MPTool;

namespace MPToolUnitTest
{
    public class ReportCatcher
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
