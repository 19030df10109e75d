/*
 * Holds the state of one test item shown on the GUI: its topic, display text, device id, grid
 * position, task function with its parameters, log topics and results, and a stopwatch that times
 * the item. Other code changes Status and runs the stopwatch. Status2String and StatusColor then
 * turn that state into the text and colour shown for the item.
 */
using Belrelin.Common;
using System;
using System.Diagnostics;
using System.Drawing;

namespace Belrelin.GUI
{
    /// <summary>
    ///  MP系列的物件
    /// </summary>
    public class MPItem
    {
        /// <summary>
        /// 寫在測試旁邊的文字
        /// </summary>
        public string DescCommon = "";

        // TopicOnTestPage == RunPageWordsFromSetting not empty ? RunPageWordsFromSetting : Topic.ToString()
        public string TopicOnTestPage { get { return RunPageWordsFromSetting != "" ? RunPageWordsFromSetting : Topic.GetDescription(); } }

        // 如果不為0,會用在TestPrepare空板子時載入,TstPeripheral時用來設定
        public ushort DevId
        {
            get
            {
                return _devid;
            }

            set
            {
                _devid = value;
            }
        }

        // 主要的任務函式
        public TaskRunningFunction func = null;

        public int Colidx;

        public int Rowidx;

        // 這是為了讓子執行緒修改他,可能會用到
        public int Progress;

        // execute state
        public ExecuteSituation execute_state = ExecuteSituation.OnlyPass;

        // 執行函式是否需要參數
        public object[] Param;

        // Run頁上除了Topic之外另外增加的文字
        public string RunPageWordsFromSetting = "";

        public int retry_counts = 2; // 避免有重複的站號,此處設定為2 (第1次失敗就結束了)
        private ushort _devid = 0;

        // 記錄該測試項目用的時間
        public Stopwatch sw;

        private ItemStatus _status;

        // 此項目項什麼名字?
        public ItemTopic Topic;

        public string[] LogTopic = null;
        public string[] LogResult = null;

        public object[] ReturnValue;

        public ItemStatus Status
        {
            get => _status; set
            {

                _status = value;
            }
        }

        /// <summary>
        /// The paord argument becomes the column index, and Rowidx stays 0. The stopwatch is
        /// created but not started, so the elapsed time only counts once the caller starts it.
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
            string rlt;
            // Several statuses share one label: terminate shows as pass, retry shows as fail, and
            // ready shows as empty text. For example, retry after 350 ms gives "fail (350)".
            switch (Status)
            {
                case ItemStatus.pass:
                case ItemStatus.terminate:
                    rlt = ItemStatus.pass.ToString();
                    break;
                case ItemStatus.fail:
                case ItemStatus.retry:
                    rlt = ItemStatus.fail.ToString();
                    break;
                case ItemStatus.ready:
                    rlt = "";
                    break;
                default:
                    rlt = Status.ToString();
                    break;
            }
            // Elapsed milliseconds are added for every status except ready and running. A finished
            // pass after 1200 ms reads "pass (1200)".
            if (Status != ItemStatus.ready && Status != ItemStatus.running)
                rlt += string.Format($" ({sw.ElapsedMilliseconds})");
            return rlt;
        }

        public Color StatusColor()
        {
            // Terminate gets the same dark green as pass. Retry and every status not listed here
            // show in black.
            if (Status == ItemStatus.pass || Status == ItemStatus.terminate)
                return MPBelrelinColor.GreenDark;
            else if (Status == ItemStatus.fail)
                return Color.Red;
            else
                return Color.Black;
        }

    };
}
