/*
 * Two plain data holders: ExtProcOutput carries a single reply message, and ExtProcAttr groups
 * per-run values such as start times, port, sn, barcode, BD address, file path and board id.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Belrelin.Common;
namespace Belrelin.MPTool
{
    public class ExtProcOutput
    {
        public string reply_message;
    }

    
    /// <summary>
    /// String fields start empty and numeric fields start at zero, so unset values never read as
    /// null.
    /// </summary>
    public class ExtProcAttr
    {
        public string mp_test_start_time = string.Empty;
        public string current_task_start_time = string.Empty;
        public int comport = 0;
        public string sn = string.Empty;
        public string barcode_text = string.Empty;
        public string bd_address = string.Empty;
        public string atm_file_path = string.Empty;
        public int board_id = 0;
    }

}
