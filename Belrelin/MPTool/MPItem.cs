/*
 * Holds the state of one test item on one device: its topic, a thread entry point with its
 * parameters, logs, return values, progress, timer and status. The constructor starts the item as
 * ready with zero progress and a new stopwatch. Status2String and StatusColor turn the status into
 * display text and colour, counting terminate as pass and retry as fail in the text.
 */
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace Belrelin.MPTool
{
    public class MPItem
    {
        public int Colidx;
        public string DescCommon = "";
        public ParameterizedThreadStart func;
        public string[] LogResult = null;
        public string[] LogTopic = null;
        public object[] Param;
        public int Progress;
        public object[] ReturnValue;
        public string RunPageWordsFromSetting = "";
        public int Rowidx;

        public Stopwatch sw;
        public ItemTopic Topic;

        public string TopicOnTestPage
        {
            get
            {
                // A non-empty RunPageWordsFromSetting takes the place of the description derived
                // from Topic.
                var words = RunPageWordsFromSetting != "" ? RunPageWordsFromSetting : MPUtil.GetDescription(Topic);
                return words;
            }
        }

        public ExecuteSituation execute_state = ExecuteSituation.OnlyPass;
        private ushort _devid = 0;
        public ushort DevId
        {
            get { return _devid; }
            set { _devid = value; }
        }

        private ItemStatus _status;
        public int retry_counts = 2;

        public ItemStatus Status
        {
            get => _status;
            set
            {
                _status = value;
            }
        }

        /// <summary>
        /// paord becomes the column index. The stopwatch is created here but not started.
        /// </summary>
        public MPItem(ushort devid, int paord, ExecuteSituation execute_state)
        {
            Status = ItemStatus.ready;
            Progress = 0;
            Colidx = paord;
            DevId = devid;
            sw = new Stopwatch();
            this.execute_state = execute_state;
        }

        public string Status2String()
        {
            string s;
            switch (Status)
            {
                case ItemStatus.pass:
                case ItemStatus.terminate:
                    s = ItemStatus.pass.ToString();
                    break;
                case ItemStatus.fail:
                case ItemStatus.retry:
                    s = ItemStatus.fail.ToString();
                    break;
                case ItemStatus.ready:
                    s = "";
                    break;
                default:
                    s = Status.ToString();
                    break;
            }
            // Ready and running items get no timing suffix. For example, a pass after 1520 ms
            // reads "pass (1520)".
            if (Status != ItemStatus.ready && Status != ItemStatus.running)
            {
                s += string.Format(string.Format(" ({0})", sw.ElapsedMilliseconds));
            }
            return s;
        }

        public Color StatusColor()
        {
            // Retry falls through to black here, even though Status2String shows it as fail.
            if (Status == ItemStatus.pass || Status == ItemStatus.terminate) return MPBelrelinColor.GreenDark;
            else if (Status == ItemStatus.fail) return Color.Red;
            return Color.Black;
        }
    }
}
