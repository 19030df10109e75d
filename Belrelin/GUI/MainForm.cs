/*
 * Runs the production-test window on top of MPFactory. The constructor builds the controls,
 * registers NLog targets that write into log_box, and passes on_property_changed to MPFactory.Init
 * as the change handler. Property-change events from worker threads are sorted by property name in
 * on_property_changed and passed through on_ui, which applies each one as a grid, status or menu
 * update on the UI thread. Scanning barcodes or pressing Start sends the split barcodes to
 * MPFactory.Start or DutReady. From then on, factory state changes decide which buttons are
 * enabled. Edits in the settings grids go to the property's ChangedFromUi handler, and then the
 * item list is refreshed.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.MPTool.Source.GUI;
using Belrelin.XML;
using NLog.Windows.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Belrelin.GUI
{
    /// <summary>
    /// The main window of GUI mode: barcode inputs and Start / Retry / Stop / Out / Refresh, the
    /// result grid (test items x devices), the settings page with the test / others / storage
    /// grids (locked until unlocked), config files with the recent-file list, and the log pane.
    /// It follows MPFactory and every MPItemCollection through their PropertyChanged events,
    /// which come on worker threads.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Passed to MPFactory.Init as cfgfilenum and also used as the size of the recent-file
        /// menu.
        /// </summary>
        private const int CFG_FILE_NUM = 8;
        /// <summary>
        /// Columns 0 and 1 hold the item name and its description, so device columns start at index
        /// 2. For example, an item with Colidx 3 is shown in column 5.
        /// </summary>
        private const int FIRST_DEVICE_COLUMN = 2;

        private MenuStrip menu = new MenuStrip();
        /// <summary>
        /// Created with the form so build_controls can put it in the File menu before
        /// recent_file_menu exists.
        /// </summary>
        private ToolStripMenuItem recent_menu = new ToolStripMenuItem("Recent files");
        /// <summary>
        /// Stays null until after MPFactory.Init, which is why the MyMruList case uses ?. on it.
        /// </summary>
        private MRUList.RecentFileMenu recent_file_menu;

        private TextBox bar1_box = new TextBox { Width = 300 };
        private TextBox bar2_box = new TextBox { Width = 300 };
        private Button start_button = new Button { AutoSize = true };
        private Button retry_button = new Button { AutoSize = true };
        private Button stop_button = new Button { AutoSize = true };
        private Button out_button = new Button { AutoSize = true };
        private Button refresh_button = new Button { Text = "Refresh", AutoSize = true };

        private TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private DataGridView result_grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            EnableHeadersVisualStyles = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
        };

        private PropertyGrid test_grid = new PropertyGrid { Dock = DockStyle.Fill };
        private PropertyGrid others_grid = new PropertyGrid { Dock = DockStyle.Fill };
        private PropertyGrid storage_grid = new PropertyGrid { Dock = DockStyle.Fill };
        private TextBox password_box = new TextBox { Width = 150, UseSystemPasswordChar = true };
        private Button unlock_button = new Button { AutoSize = true };
        private Button lock_button = new Button { AutoSize = true };

        /// <summary>
        /// RichTextBoxTarget finds this box by the form's Name and this control Name, so renaming
        /// either one stops the log output.
        /// </summary>
        private RichTextBox log_box = new RichTextBox { Name = "rtb_log", Dock = DockStyle.Fill, ReadOnly = true, Font = new Font(FontFamily.GenericMonospace, 8) };
        private Label status_label = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold) };

        /// <summary>
        /// Captured by a field initializer, so it is the thread that constructs the form; on_ui
        /// compares against it to decide whether to call directly or marshal.
        /// </summary>
        private readonly int ui_thread_id = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// HashSet.Add returns false for an id it already holds, so each DevId gets its file and UI
        /// loggers only once across repeated Devices events.
        /// </summary>
        private readonly HashSet<ushort> logged_devices = new HashSet<ushort>();

        public MainForm()
        {
            // Set before build_controls and before new_ui_target, which copies it into FormName.
            Name = "MainForm";
            Width = 1200;
            Height = 800;
            build_controls();

            // Registered before MPFactory.Init, so messages logged during init already have a
            // target.
            MPLoggerService.AddMainUiLogger(new_ui_target("main_ui"));
            // The clear callback goes through on_ui, so any thread can call it.
            MPLoggerService.reg_clean_richtextbox_func(() => on_ui(() => log_box.Clear()));

            // Done before MPFactory.Init because events that Init raises on this thread run at
            // once through on_ui, and handlers such as on_setting_loaded read GuiSetting.
            GuiSetting.Inst.init();
            // Subscribed before Init so no finish notification is missed; the handler runs on the
            // UI thread.
            MPFactory.Inst.OnTestingFinished += () => on_ui(on_testing_finished);
            MPFactory.Inst.Init(new MPFactory.InitParam
            {
                assembly = GetType().Assembly.FullName,
                cfgfilenum = CFG_FILE_NUM,
                resource = "Belrelin.MPTool.Properties.Resources",
                appProperChangeEventHandler = on_property_changed,
            });

            // Built after Init because it reads MyMruList from the factory; picking a file takes
            // the same LoadConfig path as Open config.
            recent_file_menu = new MRUList.RecentFileMenu(recent_menu, MPFactory.Inst.MyMruList.FileInfos, CFG_FILE_NUM);
            recent_file_menu.FileSelected += file => MPFactory.Inst.LoadConfig(file);

            set_texts();
            // The settings grids start disabled until a password unlocks them.
            set_settings_locked(true);
            FormClosing += (s, e) =>
            {
                // The factory is asked to close before the current test control is stopped.
                MPFactory.Inst.RequestClose();
                MPCurrentTestControl.Inst.Stop();
            };
            // Load runs once the window handle exists. Worker events raised before that were
            // dropped by on_ui, so the grid and status are rebuilt here from the factory's current
            // state.
            Load += (s, e) =>
            {
                rebuild_grid();
                show_state();
                bar1_box.Focus();
            };
        }

        private void build_controls()
        {
            var file_menu = new ToolStripMenuItem("File");
            file_menu.DropDownItems.Add("Open config...", null, (s, e) => open_config());
            file_menu.DropDownItems.Add("Save config", null, (s, e) => MPFactory.Inst.SaveConfig(MPSetting.Inst.ConfigFile));
            // Passes null instead of the current path, then refreshes the title because ConfigFile
            // may have changed.
            file_menu.DropDownItems.Add("Save config as...", null, (s, e) => { MPFactory.Inst.SaveConfig(null); update_title(); });
            file_menu.DropDownItems.Add(recent_menu);
            file_menu.DropDownItems.Add("Clear recent files", null, (s, e) => MPFactory.Inst.ClearRecentConfigFiles());
            file_menu.DropDownItems.Add(new ToolStripSeparator());
            file_menu.DropDownItems.Add("Change chip type...", null, (s, e) => change_chip_type());
            file_menu.DropDownItems.Add("Exit", null, (s, e) => Close());
            menu.Items.Add(file_menu);

            var bar_panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar_panel.Controls.AddRange(new Control[] {
                new Label { Text = "Barcode 1", AutoSize = true, Anchor = AnchorStyles.Left }, bar1_box,
                new Label { Text = "Barcode 2", AutoSize = true, Anchor = AnchorStyles.Left }, bar2_box,
                start_button, retry_button, stop_button, out_button, refresh_button });
            // SuppressKeyPress keeps Enter from reaching the text box. When the second input is a
            // tag, Enter moves focus to the second box; otherwise it starts the test.
            bar1_box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                if (MPSetting.Inst.others.gui.Secondinput.IsTag()) bar2_box.Focus();
                else start(false);
            };
            bar2_box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                start(false);
            };
            start_button.Click += (s, e) => start(false);
            // Start and Retry differ only in the is_retry flag passed to start.
            retry_button.Click += (s, e) => start(true);
            stop_button.Click += (s, e) =>
            {
                // Items are refreshed only when the factory reports that Stop took effect.
                if (MPFactory.Inst.Stop()) MPFactory.Inst.RefreshItems();
            };
            out_button.Click += (s, e) => MPFactory.Inst.DutOut();
            refresh_button.Click += (s, e) => MPFactory.Inst.DutRefresh();

            var test_page = new TabPage("Test");
            // The result grid goes on top and the shared log pane below it.
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 400 };
            split.Panel1.Controls.Add(result_grid);
            split.Panel2.Controls.Add(log_box);
            test_page.Controls.Add(split);

            var settings_page = new TabPage("Settings");
            var grids = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            // The three settings grids get equal shares of the page width.
            for (int i = 0; i < 3; i++) grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            grids.Controls.Add(test_grid, 0, 0);
            grids.Controls.Add(others_grid, 1, 0);
            grids.Controls.Add(storage_grid, 2, 0);
            foreach (var grid in new[] { test_grid, others_grid, storage_grid })
            {
                // All three grids share one handler, which finds the per-property changer through
                // an attribute.
                grid.PropertyValueChanged += on_setting_value_changed;
            }
            var lock_panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            lock_panel.Controls.AddRange(new Control[] {
                new Label { Text = "Password", AutoSize = true, Anchor = AnchorStyles.Left }, password_box, unlock_button, lock_button });
            unlock_button.Click += (s, e) => unlock_by_password();
            lock_button.Click += (s, e) => set_settings_locked(true);
            password_box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) unlock_by_password();
            };
            // The Fill control is added before the Top panel so that docking gives the panel its
            // strip first and the grids take the rest of the page.
            settings_page.Controls.Add(grids);
            settings_page.Controls.Add(lock_panel);

            tabs.TabPages.Add(test_page);
            tabs.TabPages.Add(settings_page);

            // Docked controls added later claim their edge first, so the menu ends up above the
            // barcode bar, the status label takes the bottom, and the tabs fill what is left.
            Controls.Add(tabs);
            Controls.Add(bar_panel);
            Controls.Add(status_label);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        private RichTextBoxTarget new_ui_target(string name)
        {
            // The main target and every device target are built here with the same form and
            // control names, so all of them write into the one log_box, capped at 2000 lines.
            // OnlyMissed retention holds on to messages logged while the box cannot be reached.
            return new RichTextBoxTarget
            {
                Name = name,
                FormName = Name,
                ControlName = log_box.Name,
                MaxLines = 2000,
                MessageRetention = RichTextBoxTargetMessageRetention.OnlyMissed,
                AutoScroll = true,
                UseDefaultRowColoringRules = true,
                Layout = "${date:format=HH\\:mm\\:ss.fff} ${logger} ${level:uppercase=true} ${message}",
            };
        }

        private static string res(string key)
        {
            // When the resource lookup returns null, the key itself is shown, so a missing
            // resource displays its key, for example "Retry".
            return MPUtil.GetResourceString(key) ?? key;
        }

        private void set_texts()
        {
            start_button.Text = res("Start");
            retry_button.Text = res("Retry");
            stop_button.Text = res("Stop");
            out_button.Text = res("Out");
            unlock_button.Text = res("Unlock").Trim();
            // The button text is a fixed "Lock", while the localized text appears as its tooltip.
            lock_button.Text = "Lock";
            new ToolTip().SetToolTip(lock_button, res("Lock"));
            update_title();
        }

        private void update_title()
        {
            // When no tool setting is selected, the layout part of the title is empty.
            var layout = GuiSetting.Inst.selected_tool_setting?.name ?? "";
            Text = $"MP Tool V{GuiSetting.Inst.exe_version} - {layout} - {MPSetting.Inst.ConfigFile}";
        }

        /// <summary>
        /// Runs the action on the UI thread. Events of worker threads that come before the window
        /// exists, or after it is gone, are dropped; the Load handler shows the state they told.
        /// </summary>
        private void on_ui(Action action)
        {
            // A call on the UI thread runs synchronously, so it happens before the caller
            // continues.
            if (Thread.CurrentThread.ManagedThreadId == ui_thread_id)
            {
                action();
                return;
            }
            // BeginInvoke throws when the form has no handle, so the call stops here in that case.
            // BeginInvoke also does not block the worker thread that raised the event.
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            BeginInvoke(action);
        }

        private void on_property_changed(object sender, PropertyChangedEventArgs e)
        {
            // The sender is null here when the event comes from the factory rather than a
            // collection, so the cases that need a collection check it first.
            var collection = sender as MPItemCollection;
            switch (e.PropertyName)
            {
                case "state":
                    on_ui(show_state);
                    break;
                case "Devices":
                    on_ui(on_devices_changed);
                    break;
                case "ItemsRebuilt":
                    on_ui(rebuild_grid);
                    break;
                case "StatusChangeItemOnly":
                    // The item is read now, on the worker thread, so a later change of
                    // StatusChangeItemOnly does not change which item gets drawn.
                    var item = collection?.StatusChangeItemOnly;
                    if (item != null) on_ui(() => show_item(item));
                    break;
                case "CollectionStatus":
                    if (collection != null) on_ui(() => show_collection_status(collection));
                    break;
                case "StatusChangedAll":
                    if (collection != null) on_ui(() => show_device_items(collection));
                    break;
                case "Setting":
                    on_ui(on_setting_loaded);
                    break;
                case "test":
                    on_ui(() => test_grid.Refresh());
                    break;
                case "others":
                    on_ui(() => others_grid.Refresh());
                    break;
                case "storage":
                    on_ui(() => storage_grid.Refresh());
                    break;
                case "MyMruList":
                    // Uses ?. because Init can raise this event before recent_file_menu is built.
                    on_ui(() => recent_file_menu?.Refresh());
                    break;
            }
        }

        private void show_state()
        {
            var state = MPFactory.Inst.state;
            string text;
            switch (state)
            {
                case MPFactory.ToolState.InitMpSoftware:
                case MPFactory.ToolState.SearchingMpBoard: text = res("MPFactory_state_SearchingPorts"); break;
                case MPFactory.ToolState.InitMpBoard: text = res("MPFactory_state_OpenDUT"); break;
                case MPFactory.ToolState.Wait4Start: text = res("MPFactory_state_WaitingStart"); break;
                case MPFactory.ToolState.WaitingDutIn: text = res("MPFactory_state_Initialized_OK"); break;
                case MPFactory.ToolState.DutTesting:
                case MPFactory.ToolState.DutRetryTesting: text = res("MPFactory_state_DutRunning"); break;
                case MPFactory.ToolState.DutTestedPass: text = res("MPFactory_state_Pass"); break;
                case MPFactory.ToolState.DutTestedFail: text = res("MPFactory_state_Fail"); break;
                case MPFactory.ToolState.BoardNotFound: text = res("MPFactory_state_NoPortFound"); break;
                case MPFactory.ToolState.Nothing2Run: text = res("MPFactory_state_Nothing2Run"); break;
                case MPFactory.ToolState.AptpAgResetFail:
                case MPFactory.ToolState.TestingPrepareFail:
                case MPFactory.ToolState.UpdateResultFail: text = res("MPFactory_state_Error"); break;
                // States with no resource key show their enum name. For example, WaitingDutOut
                // shows as "WaitingDutOut (WaitingDutOut)" after the suffix is added below.
                default: text = state.ToString(); break;
            }
            status_label.Text = text.Trim() + " (" + state + ")";
            status_label.BackColor = state == MPFactory.ToolState.DutTestedPass ? MPBelrelinColor.GreenDark
                : state == MPFactory.ToolState.DutTestedFail || state == MPFactory.ToolState.BoardNotFound ? MPBelrelinColor.Red
                : state == MPFactory.ToolState.DutTesting || state == MPFactory.ToolState.DutRetryTesting ? MPBelrelinColor.Yellow
                : SystemColors.Control;

            // Start and Retry are allowed only while waiting to start or waiting for a device. Out
            // is allowed only while waiting for the device to be removed, and Refresh is blocked
            // during testing and port search.
            bool can_start = state == MPFactory.ToolState.Wait4Start || state == MPFactory.ToolState.WaitingDutIn;
            start_button.Enabled = can_start;
            retry_button.Enabled = can_start;
            stop_button.Enabled = state == MPFactory.ToolState.WaitingDutIn || state == MPFactory.ToolState.WaitingDutOut;
            out_button.Enabled = state == MPFactory.ToolState.WaitingDutOut;
            refresh_button.Enabled = state != MPFactory.ToolState.DutTesting && state != MPFactory.ToolState.DutRetryTesting
                && state != MPFactory.ToolState.SearchingMpBoard;
        }

        private void on_devices_changed()
        {
            var devices = MPFactory.Inst.Devices;
            // With no device list, rebuild_grid leaves only the two item columns.
            if (devices == null)
            {
                rebuild_grid();
                return;
            }
            foreach (var dev in devices.Where(d => d != null))
            {
                // New devices get a file logger and a UI target that writes into the same log box.
                if (logged_devices.Add(dev.DevId))
                {
                    MPLoggerService.AddDeviceFileLogger(dev.DevId);
                    MPLoggerService.AddDeviceUiLogger(dev.DevId, new_ui_target("dev_ui_" + dev.DevId));
                }
            }
            rebuild_grid();
        }

        private string device_header(MPItemCollection dev)
        {
            // For example, this gives "DUT 3 (COM7)" for DevId 3 on COM7, or uses the key "DUT"
            // itself if that resource is missing.
            return $"{res("DUT").Trim()} {dev.DevId} (COM{dev.com_port})";
        }

        /// <summary>
        /// One row per test item (MPItem.Rowidx), one column per device (MPItem.Colidx).
        /// </summary>
        private void rebuild_grid()
        {
            // Rows are cleared before columns, and each rebuild starts from the two fixed columns.
            result_grid.Rows.Clear();
            result_grid.Columns.Clear();
            result_grid.Columns.Add("item", res("TestItem").Trim());
            result_grid.Columns.Add("desc", res("Descriptions").Trim());
            var devices = MPFactory.Inst.Devices?.Where(d => d != null).ToArray();
            if (devices == null || devices.Length == 0)
            {
                return;
            }
            foreach (var dev in devices)
            {
                // Device columns are added in array order, one per non-null device.
                result_grid.Columns.Add("dev" + dev.Index, device_header(dev));
            }
            // Devices can hold different numbers of items, so the row labels come from the longest
            // list. For example, with 12 and 10 items the grid gets 12 rows, and the shorter
            // device leaves its last two cells empty. First cannot fail here because the array was
            // checked to be non-empty.
            var longest = devices.OrderByDescending(d => d.Count).First();
            foreach (var item in longest)
            {
                result_grid.Rows.Add(item.TopicOnTestPage, item.DescCommon);
            }
            // Cell values and header colours are filled only after every row exists, since
            // show_item skips rows that are out of range.
            foreach (var dev in devices)
            {
                show_device_items(dev);
                show_collection_status(dev);
            }
        }

        private void show_item(MPItem item)
        {
            int col = FIRST_DEVICE_COLUMN + item.Colidx;
            // Items outside the grid are skipped. For example, with one device the grid has 3
            // columns, so an item with Colidx 1 maps to column 3 and is not drawn.
            if (item.Rowidx >= result_grid.Rows.Count || col >= result_grid.Columns.Count) return;
            var cell = result_grid.Rows[item.Rowidx].Cells[col];
            cell.Value = item.Status2String();
            cell.Style.ForeColor = item.StatusColor();
        }

        private void show_device_items(MPItemCollection dev)
        {
            // Works on an array copy of the collection and draws each item cell by cell.
            foreach (var item in dev.ToArray())
            {
                show_item(item);
            }
        }

        private void show_collection_status(MPItemCollection dev)
        {
            // Looks up the column at FIRST_DEVICE_COLUMN plus dev.Index, the same offset that
            // show_item applies to Colidx.
            int col = FIRST_DEVICE_COLUMN + dev.Index;
            if (col >= result_grid.Columns.Count) return;
            var column = result_grid.Columns[col];
            switch (dev.CollectionStatus)
            {
                case ItemCollectionStatus.AllSuccess:
                    column.HeaderText = device_header(dev) + " PASS";
                    column.HeaderCell.Style.BackColor = MPBelrelinColor.GreenDark;
                    break;
                case ItemCollectionStatus.SomeFailed:
                    // A failed device shows the name of its failing item in the header.
                    column.HeaderText = device_header(dev) + " " + dev.FailItemName;
                    column.HeaderCell.Style.BackColor = MPBelrelinColor.Red;
                    break;
                default:
                    column.HeaderText = device_header(dev);
                    column.HeaderCell.Style.BackColor = SystemColors.Control;
                    break;
            }
            // The header text length changes with the PASS or failure suffix, so the column is
            // resized, and then invalidated so the new header colour is painted.
            result_grid.AutoResizeColumn(col, DataGridViewAutoSizeColumnMode.AllCells);
            result_grid.InvalidateColumn(col);
        }

        private void start(bool is_retry)
        {
            var factory = MPFactory.Inst;
            // Without a device list nothing starts and the buttons stay as they are.
            if (factory.Devices == null) return;
            var bars = split_barcodes(bar1_box.Text);
            var bars2 = split_barcodes(bar2_box.Text);
            for (int i = 0; i < factory.Devices.Length; i++)
            {
                // Second-box barcodes go to devices by position, and devices past the end get an
                // empty string. For example, "A;B" with three devices gives "A", "B" and "".
                factory.Devices[i].Bar2Text = i < bars2.Length ? bars2[i] : "";
            }
            // Disabled before the call so a second Enter or click cannot start twice. They come
            // back through show_state on a state change or through on_testing_finished.
            start_button.Enabled = false;
            retry_button.Enabled = false;
            bool started;
            // While the factory is waiting for devices, the scan is handed to DutReady; in any
            // other state it goes to Start.
            if (factory.state == MPFactory.ToolState.WaitingDutIn)
            {
                started = factory.DutReady(bars, is_retry);
            }
            else
            {
                started = factory.Start(bars, is_retry);
            }
            // When nothing started, show_state turns the buttons back on according to the
            // unchanged state.
            if (!started) show_state();
        }

        /// <summary>
        /// A barcode box holds one barcode per device, in device order, separated by commas,
        /// semicolons or blanks.
        /// </summary>
        private static string[] split_barcodes(string text)
        {
            // For example, "A1, A2;;A3" gives three barcodes, because empty pieces are dropped; an
            // empty box gives an empty array.
            return text.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void on_testing_finished()
        {
            // Both boxes are cleared and focus goes to the first box, ready for the next scan.
            bar1_box.Clear();
            bar2_box.Clear();
            start_button.Enabled = true;
            retry_button.Enabled = true;
            bar1_box.Focus();
        }

        private void on_setting_loaded()
        {
            // The hiders run before the grids are given their objects, so the grids read the
            // properties after the hide rules are in place.
            apply_option_hiders();
            test_grid.SelectedObject = MPSetting.Inst.test;
            others_grid.SelectedObject = MPSetting.Inst.others;
            storage_grid.SelectedObject = MPSetting.Inst.storage;
            update_title();
        }

        /// <summary>
        /// Hides the options of the test items that the layout's flow leaves out (the external
        /// process hider always runs: it hides the slots past the flow's count), and the options
        /// the layout names in hidden_options ("storage.programming.EraseFullyFlash").
        /// </summary>
        private void apply_option_hiders()
        {
            // Each item name without registry info is skipped. A hider runs for ExternalProcess,
            // and for every item that is missing from the layout's test_flow.
            var registry = DIMgr.get<MpTaskRegistry>();
            foreach (GuiTestItemName name in Enum.GetValues(typeof(GuiTestItemName)))
            {
                var info = registry.get_info(name);
                if (info == null) continue;
                if (name == GuiTestItemName.ExternalProcess || !GuiSetting.Inst.test_flow.Any(t => t.name == name))
                {
                    info.dele_hide_gui_option?.Invoke();
                }
            }
            foreach (var option in GuiXmlSetting.Inst.hidden_options)
            {
                // Every part except the last is followed through properties, or fields when there
                // is no such property, starting from MPSetting. For
                // "storage.programming.EraseFullyFlash", the walk goes MPSetting, then the type of
                // storage, then the type of programming, and EraseFullyFlash is hidden on that
                // last type.
                var parts = option.Split('.');
                Type parent = typeof(MPSetting);
                for (int i = 0; i < parts.Length - 1 && parent != null; i++)
                {
                    parent = parent.GetProperty(parts[i])?.PropertyType ?? parent.GetField(parts[i])?.FieldType;
                }
                // If any part along the path does not resolve, parent becomes null, the option is
                // logged as an error and skipped.
                if (parent == null)
                {
                    MPLoggerService.Main.Error($"Hidden option \"{option}\" is not a setting");
                    continue;
                }
                MPUtil.add_always_hide_item(parent, parts.Last());
            }
        }

        private void on_setting_value_changed(object s, PropertyValueChangedEventArgs e)
        {
            // The Attributes indexer returns null when the property has no ChangedFromUi
            // attribute, and in that case only the refresh below runs.
            var attr = e.ChangedItem?.PropertyDescriptor?.Attributes[typeof(ChangedFromUiAttribute)] as ChangedFromUiAttribute;
            attr?.gui_value_changer.on_gui_value_changed(s, e);
            // Items are refreshed after every edit, whether or not a changer ran.
            MPFactory.Inst.RefreshItems();
        }

        public void unlock_setting_page()
        {
            set_settings_locked(false);
        }

        private void unlock_by_password()
        {
            var pw = password_box.Text;
            var setting_pw = MPSetting.Inst.others.gui.Password;
            // The startup password always works. The password stored in the settings is compared
            // only when it is not empty.
            if (pw == StartupSettings.Inst.gui_password || (!string.IsNullOrEmpty(setting_pw) && pw == setting_pw))
            {
                unlock_setting_page();
            }
            else
            {
                MessageBox.Show("Wrong password.");
            }
            // The box is cleared whether or not the password matched.
            password_box.Clear();
        }

        private void set_settings_locked(bool locked)
        {
            // Unlocking enables the three grids and the Lock button, and disables the password box
            // and the Unlock button; locking does the reverse.
            test_grid.Enabled = !locked;
            others_grid.Enabled = !locked;
            storage_grid.Enabled = !locked;
            lock_button.Enabled = !locked;
            unlock_button.Enabled = locked;
            password_box.Enabled = locked;
        }

        private void open_config()
        {
            using (var dlg = new OpenFileDialog { Filter = "xml files(*.xml)|*.xml", Title = "Please select the configuration file:" })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    MPFactory.Inst.LoadConfig(dlg.FileName);
                }
            }
        }

        private void change_chip_type()
        {
            // The GUI restarts with the last options, with gui and change_chip_type set on top of
            // them.
            var options = GuiOptionsMgr.Inst.get_last_options();
            options.gui = true;
            options.change_chip_type = true;
            GuiOptionsMgr.Inst.restart_gui(options);
        }
    }
}
