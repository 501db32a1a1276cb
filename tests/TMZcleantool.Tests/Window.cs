using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanTool.Tests
{
    // The main window as a user meets it: created as Program.Main creates it, its buttons clicked,
    // its dialogs answered, its log read. Everything runs inside the throw-away folder that the
    // test project gives the test host (HOME, TMPDIR, MONO_REGISTRY_PATH), which is the drive C: too.
    sealed class Window : IDisposable
    {
        /// <summary>
        /// HOME's parent is the sandbox, and TMPDIR must lie inside it.
        /// </summary>
        public static readonly string Sandbox = Directory.GetParent(Environment.GetEnvironmentVariable("HOME")).FullName;

        public readonly MainForm Form;

        public Window()
        {
            // Tests plant and delete files under the temp path, so they refuse to run anywhere
            // else.
            if (!Path.GetTempPath().StartsWith(Sandbox + "/"))
                throw new InvalidOperationException("the test host has no throw-away TMPDIR: run it through the test project");
            Directory.CreateDirectory(Path.GetTempPath());
            // Relative paths used by the program resolve inside the sandbox.
            Directory.SetCurrentDirectory(Sandbox);
            Form = new MainForm();
            Form.Show();
            // Pending messages are processed so the shown form finishes its start-up work before
            // tests read it.
            Application.DoEvents();
        }

        public string BackupRoot { get { return (string)Field("backupRoot"); } }

        public string Log { get { return ((RichTextBox)Field("rtbLog")).Text; } }

        // Clicks a button of the main window and waits for its job to end; each dialog that shows
        // in the meantime gets the next answer: the text of the radio button or button to choose.
        public void Click(string button, params string[] answers)
        {
            var left = new Queue<string>(answers);
            // A WinForms timer ticks on this UI thread, so it still fires while a modal dialog
            // from the clicked job is open.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                    if (dialog != Form && dialog.Visible && left.Count > 0)
                    {
                        string answer = left.Dequeue();
                        // BeginInvoke queues the answer for the dialog's own message loop rather
                        // than answering inside this tick.
                        dialog.BeginInvoke((Action)(() => Answer(dialog, answer)));
                    }
            };
            timer.Start();
            try
            {
                FindControls(Form).OfType<Button>().Single(b => b.Text == button).PerformClick();
                var watch = Stopwatch.StartNew();
                // A job that closes the form, as an update does, also ends the wait while isBusy
                // is still true.
                while ((bool)Field("isBusy") && !Form.IsDisposed)
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), button + " did not end");
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Application.DoEvents();
            }
            finally { timer.Dispose(); }
            // Every answer must be used up; one left over means an expected dialog never showed.
            Assert.Empty(left);
        }

        // Lets the program run until done() holds, five seconds at most.
        public static void WaitFor(Func<bool> done)
        {
            // 100 tries × 50 ms = 5 s. On timeout it returns silently, and the caller's assertion
            // reports the failure.
            for (int i = 0; i < 100 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
        }

        // Puts a recording stand-in for a Windows tool first on PATH, in place of the one in stubs/:
        // it writes the arguments of each call, one a line, to the file whose path this returns.
        public static string Record(string tool)
        {
            string dir = Path.Combine(Sandbox, "recorded"), script = Path.Combine(dir, tool);
            Directory.CreateDirectory(dir);
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"$0.calls\"\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepends only once per process, however often Record is called.
            if (!path.StartsWith(dir + ":")) Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            // The old record is removed so that each test reads only its own calls.
            File.Delete(script + ".calls");
            return script + ".calls";
        }

        static void Answer(Form dialog, string answer)
        {
            // Mnemonic & markers are dropped before comparing.
            Control chosen = FindControls(dialog).First(c => c.Text.Replace("&", "") == answer);
            if (chosen is RadioButton)
            {
                ((RadioButton)chosen).Checked = true;
                // A radio-button answer is confirmed with the dialog's 确定 button.
                chosen = FindControls(dialog).First(c => c.Text == "确定");
            }
            ((Button)chosen).PerformClick();
        }

        static IEnumerable<Control> FindControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                // Depth-first, with each parent returned before its children.
                foreach (Control inner in FindControls(c)) yield return inner;
            }
        }

        object Field(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
