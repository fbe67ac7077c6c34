using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ListEditor.Tests {
    /// <summary>
    /// Runs MainForm on a Data folder of its own and answers the dialog on top: Answer picks the result
    /// (and may fill the dialog first; None leaves it open), Messages keeps each dialog's title and text.
    /// </summary>
    sealed class Harness : IDisposable {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "list-test-" + Guid.NewGuid().ToString("N"));
        public string Data { get { return Path.Combine(Root, "Data"); } }
        public readonly List<string> Messages = new List<string>();
        public Func<Form, DialogResult> Answer = dialog => DialogResult.OK;
        public MainForm Form;
        Form answered;
        int tries;
        readonly System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer { Interval = 40 };

        /// <summary>
        /// Like Program, an exception in an event handler is reported, not ended with Application.Exit.
        /// </summary>
        static Harness() { Application.ThreadException += (sender, e) => Errors.Add(e.Exception); }
        public static readonly List<Exception> Errors = new List<Exception>();

        public Harness() {
            Directory.CreateDirectory(Data);
            // A check made a minute ago keeps the start-up update check in its cache, off the network.
            System.IO.File.WriteAllText(Path.Combine(Data, "update-state.json"), "{\"attemptedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            watcher.Tick += delegate {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible && f.Modal);
                if (dialog != null && dialog.DialogResult == DialogResult.None) {
                    string text = dialog.Text + "\n" + string.Join("\n", Texts(dialog));
                    if (Messages.LastOrDefault() != text || dialog != answered) Messages.Add(text);
                    tries = dialog == answered ? tries + 1 : 0;
                    answered = dialog;
                    // A dialog still open after a hundred answers fails the test instead of hanging it.
                    if (tries > 100) { Errors.Add(new TimeoutException("Dialog left open: " + text)); dialog.DialogResult = DialogResult.Cancel; return; }
                    try { dialog.DialogResult = Answer(dialog); } catch (Exception e) { Errors.Add(e); dialog.DialogResult = DialogResult.Cancel; }
                }
            };
            watcher.Start();
        }
        static IEnumerable<string> Texts(Control parent) { foreach (Control c in parent.Controls) { if (c is PlainTextBox || c is Label) yield return c.Text; foreach (string text in Texts(c)) yield return text; } }
        public string File(string name, byte[] bytes) { string path = Path.Combine(Root, name); System.IO.File.WriteAllBytes(path, bytes); return path; }
        public MainForm Start(params string[] files) { Form = new MainForm(Data, files); Form.Show(); Pump(); return Form; }
        public MainForm Restart() { Close(); Messages.Clear(); return Start(); }
        /// <summary>
        /// Closes the window as a person would, declining to save what is unsaved.
        /// </summary>
        public void Close() { if (Form != null && !Form.IsDisposed) { Answer = dialog => DialogResult.No; Form.Close(); Pump(); Form.Dispose(); } Answer = dialog => DialogResult.OK; }
        /// <summary>
        /// Ends the window the way a killed process does: no prompt, and nothing more written to Data.
        /// </summary>
        public void Crash() {
            foreach (FieldInfo field in typeof(MainForm).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer))) ((System.Windows.Forms.Timer)field.GetValue(Form)).Stop();
            typeof(MainForm).GetField("closing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, true);
            Form.Dispose();
            Form = null;
        }
        public void Pump(int milliseconds = 300) { DateTime until = DateTime.Now.AddMilliseconds(milliseconds); while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(5); } }
        public ToolStripMenuItem Menu(params string[] path) {
            ToolStripItemCollection items = Form.MainMenuStrip.Items; ToolStripMenuItem item = null;
            foreach (string name in path) { item = items.OfType<ToolStripMenuItem>().First(i => i.Text == name); items = item.DropDownItems; }
            return item;
        }
        public void Click(params string[] path) { Menu(path).PerformClick(); Pump(100); }
        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control { foreach (Control c in parent.Controls) { T hit = c as T; if (hit != null && match(hit)) return hit; hit = Find(c, match); if (hit != null) return hit; } return null; }
        public PlainTextBox Editor { get { return Form.ActiveDocument.Editor; } }
        public void Dispose() { Close(); watcher.Dispose(); try { Directory.Delete(Root, true); } catch { } Exception[] errors = Errors.ToArray(); Errors.Clear(); if (errors.Length > 0) throw new AggregateException(errors); }
    }
}
