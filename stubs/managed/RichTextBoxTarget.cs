// Stand-in for NLog.Windows.Forms.RichTextBoxTarget (the NLog.Windows.Forms package is not
// served): an NLog target that appends each rendered log line to a RichTextBox, found by
// FormName / ControlName among the open forms. Only the members the project uses.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NLog;
using NLog.Targets;

namespace NLog.Windows.Forms
{
    public enum RichTextBoxTargetMessageRetention
    {
        None,
        OnlyMissed,
    }

    [Target("RichTextBox")]
    public class RichTextBoxTarget : TargetWithLayout
    {
        public string FormName { get; set; }
        public string ControlName { get; set; }
        public int MaxLines { get; set; }
        public RichTextBoxTargetMessageRetention MessageRetention { get; set; }
        public bool AutoScroll { get; set; }
        public bool UseDefaultRowColoringRules { get; set; }

        private RichTextBox text_box;
        private readonly Queue<LogEventInfo> missed = new Queue<LogEventInfo>();

        protected override void Write(LogEventInfo logEvent)
        {
            var box = find_text_box();
            if (box == null)
            {
                if (MessageRetention == RichTextBoxTargetMessageRetention.OnlyMissed)
                {
                    lock (missed)
                    {
                        missed.Enqueue(logEvent);
                        while (MaxLines > 0 && missed.Count > MaxLines) missed.Dequeue();
                    }
                }
                return;
            }
            var events = new List<LogEventInfo>();
            lock (missed)
            {
                events.AddRange(missed);
                missed.Clear();
            }
            events.Add(logEvent);
            var lines = events.Select(e => (text: Layout.Render(e), color: row_color(e.Level))).ToList();
            box.BeginInvoke((MethodInvoker)(() => append(box, lines)));
        }

        private RichTextBox find_text_box()
        {
            if (text_box != null && !text_box.IsDisposed && text_box.IsHandleCreated) return text_box;
            text_box = null;
            Form form;
            try
            {
                form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == FormName);
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
            var found = form?.Controls.Find(ControlName, true).OfType<RichTextBox>().FirstOrDefault();
            if (found != null && found.IsHandleCreated) text_box = found;
            return text_box;
        }

        private Color row_color(LogLevel level)
        {
            if (!UseDefaultRowColoringRules) return Color.Empty;
            if (level >= LogLevel.Error) return Color.Red;
            if (level == LogLevel.Warn) return Color.Orange;
            if (level <= LogLevel.Debug) return Color.Gray;
            return Color.Empty;
        }

        private void append(RichTextBox box, List<(string text, Color color)> lines)
        {
            if (box.IsDisposed) return;
            foreach (var line in lines)
            {
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
                box.SelectionColor = line.color.IsEmpty ? box.ForeColor : line.color;
                box.AppendText(line.text + "\n");
            }
            if (MaxLines > 0 && box.Lines.Length > MaxLines)
            {
                int cut = box.GetFirstCharIndexFromLine(box.Lines.Length - MaxLines);
                box.Select(0, cut);
                box.ReadOnly = false;
                box.SelectedText = "";
                box.ReadOnly = true;
            }
            if (AutoScroll)
            {
                box.SelectionStart = box.TextLength;
                box.ScrollToCaret();
            }
        }
    }
}
