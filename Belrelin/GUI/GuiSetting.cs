/*
 * Holds the process-wide settings. On first access it splits the executable's product version into
 * a version and a git hash. init turns each test item read by GuiXmlSetting into a
 * GuiTestItemSetting in test_flow, numbering external-process items in the order they appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Belrelin.XML;

namespace Belrelin.GUI {
    /// <summary>
    /// Source Of Belrelin MP GUI
    /// </summary>
    public class GuiSetting {

        // reference https://csharpindepth.com/Articles/Singleton

        public List<GuiTestItemSetting> test_flow = new List<GuiTestItemSetting>();

        /// <summary>
        /// Reset to zero at the start of each load and incremented per external item, so it ends as
        /// the number of external processes found.
        /// </summary>
        public int external_test_count { get; private set; } = 0;

        private GuiSetting() {
            // A product version such as "1.2.0+0123abcd" yields exe_version "1.2.0", git_hash
            // "0123abcd" and short_git_hash "0123ab"; without a '+' the hash stays empty.
            var exe_version_str = Assembly.GetExecutingAssembly().Location;
            var exe_version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe_version_str);
            var product_version = exe_version.ProductVersion;
            var product_version_items = product_version.Split('+');
            this.exe_version = product_version_items.Length >= 1 ? product_version_items[0] : "";
            this.git_hash = product_version_items.Length >= 2 ? product_version_items[1] : "";
            this.short_git_hash = this.git_hash.Length >= 6 ? this.git_hash.Substring(0, 6) : this.git_hash;
        }

        static GuiSetting g_instance;          // The single instance of the main 

        public static GuiSetting Inst {
            get {
                if (g_instance == null) {
                    g_instance = new GuiSetting();
                }
                return g_instance;
            }
        }

        public void init() {
            get_test_flow_from_setting_file();
        }

        private void get_test_flow_from_setting_file() {
            this.external_test_count = 0;
            foreach (var v in GuiXmlSetting.Inst.gui_test_items.items) {

                // Names are matched case-sensitively against GuiTestItemName; an unknown one is
                // shown to the user and then thrown, which stops the rest of the list from
                // loading.
                if (!Enum.IsDefined(typeof(GuiTestItemName), v.name)) {
                    var error_msg = "Test item \"" + v.name + "\" is not  defined, please check the setting file \"" + GuiXmlSetting.loaded_setting_path + "\"";
                    MessageBox.Show(error_msg);
                    throw new Exception(error_msg);
                }

                var item_name = (GuiTestItemName)Enum.Parse(typeof(GuiTestItemName), v.name);

                // Stays null when the item has no comma-separated log_topics, which
                // GuiTestItemSetting treats as using the default titles.
                var log_topics = (List<string>)null;
                if (!string.IsNullOrEmpty(v.log_topics)) {
                    log_topics = v.log_topics.Split(',').ToList();
                }

                var setting = new GuiTestItemSetting() {
                    name = item_name,
                    topic = v.topic,
                    retry_counts = v.retry_counts,
                    log_topics = log_topics,
                };
                if (item_name == GuiTestItemName.ExternalProcess) {
                    // Five matches the five external-process slots CsvLog reserves; a sixth item
                    // is reported and thrown.
                    if (this.external_test_count == 5) { // is full
                        var error_msg = "External process just support 5 times , if you need more tasks, please notify the developer.";
                        MessageBox.Show(error_msg);
                        throw new Exception(error_msg);
                    }

                    // Indices run 0 to 4 in file order, the same order CsvLog uses when it assigns
                    // external items to its title slots.
                    setting.external_task_index = this.external_test_count;
                    this.external_test_count++;
                }
                test_flow.Add(setting);
            }
        }
        // property

        /// <summary>
        /// Version of Belrelin MP executable
        /// </summary>
        public string exe_version { get; private set; }

        /// <summary>
        /// Git commit hash of Belrelin MP executable
        /// </summary>
        public string git_hash { get; private set; }

        /// <summary>
        /// The first 6 characters of git hash
        /// </summary>
        public string short_git_hash { get; private set; }

        public XmlFileSelector selected_tool_setting { get; set; } = null;

    }

    public class GuiTestItemSetting {
        public GuiTestItemName name;
        public string topic;
        public int retry_counts;
        /// <summary>
        /// Stays -1 for items that are not external processes.
        /// </summary>
        public int external_task_index = -1;
        public List<string> log_topics = null; // null mean use default, else mean the titles to log
        public override string ToString() {
            return name.ToString();
        }
    }
}
