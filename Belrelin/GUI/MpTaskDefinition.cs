using System.Xml.Serialization;
using Belrelin.XML;
using Belrelin.Common;
using static Belrelin.DI.SysFunc;


namespace Belrelin.GUI
{
    /// <summary>
    /// Task Definition of Mass Production
    /// </summary>
    public class MpTaskDefinition
    {
        /// <summary>
        /// Delegation to check whether enable
        /// </summary>
        public DeleCheckEnable dele_check_enable = null;
        
        /// <summary>
        /// The topic of csv report
        /// </summary>
        public ItemTopic topic = ItemTopic.ReportStart;

        /// <summary>
        /// The log topics name of csv report
        /// </summary>
        public string[] log_topics = null;

        /// <summary>
        /// Builder to create a runnable task object
        /// </summary>
        public TaskObjectBuilder task_builder = null;

        /// <summary>
        /// Task requires hide the gui option or not
        /// </summary>
        public DeleGuiOptionHider dele_hide_gui_option = null;

    }
}// End: Belrelin.GUI
