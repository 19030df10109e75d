/*
 * Plain data holders: ExtProcOutput carries one reply string, and ExtProcAttr groups per-run
 * values whose empty-string and zero defaults keep unset fields from being null.
 */
using Belrelin.Common;

namespace Belrelin.GUI
{
    public class ExtProcOutput
    {
        public string reply_message;
    }
    public class ExtProcAttr
    {
        public string mp_test_start_time = "";
        public string current_task_start_time = "";
        public int comport = 0;
        public string sn = "";
        public string barcode_text = "";
        public string bd_address = "";
        public string atm_file_path = "";
        public int board_id = 0;
    }
}
