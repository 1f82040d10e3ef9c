/*
 * Shared test support: CleanState wipes saved PIN, state, licence files, browser policies and the
 * PAC URL before and after each test; Dialogs answers the modal dialogs a step opens; Ui finds
 * controls by text or by private field; StubServer runs the local licence server process and
 * points the program at it. The assembly attribute turns off parallel tests because all tests
 * share the same registry, files and static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using StudyGuard;
using KidFilter;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace StudyGuard.Tests
{
    // Every test starts from, and leaves, a machine without StudyGuard's saved state.
    public abstract class CleanState : IDisposable
    {
        public static readonly string LicenceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StudyGuard");
        public const string Chrome = @"Software\Policies\Google\Chrome", Edge = @"Software\Policies\Microsoft\Edge";
        public const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        protected CleanState() { Clean(); }
        public void Dispose() { Clean(); }

        /// <summary>
        /// DeleteSubKeyTree with false and DeleteValue with false do not throw when nothing is
        /// there, so cleaning an already clean machine works; CreateSubKey leaves the Internet
        /// Settings key in place for the tests that read it.
        /// </summary>
        private static void Clean()
        {
            PinManager.ClearPin();
            StateStore.Reset();
            foreach (var file in new[] { Path.Combine(LicenceDir, "license.json"), Path.Combine(LicenceDir, "trial.used"),
                Path.Combine(StateStore.DataDir(), "whitelist.txt"), Path.Combine(StateStore.DataDir(), "whitelist.on"), Path.Combine(StateStore.DataDir(), "rules.pac") })
                if (File.Exists(file)) File.Delete(file);
            // Cleared after the files are deleted, so no licence held in memory outlives the
            // files.
            LicenseManager.Current = null;
            Registry.CurrentUser.DeleteSubKeyTree(Chrome, false);
            Registry.CurrentUser.DeleteSubKeyTree(Edge, false);
            using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings)) key.DeleteValue("AutoConfigURL", false);
        }

        public static object Policy(string browser, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(browser)) return key == null ? null : key.GetValue(name);
        }

        public static string[] Blocklist(string browser)
        {
            // Blocklist entries are stored as values of a URLBlocklist subkey; the values are
            // sorted so tests do not depend on value names or order, and a missing subkey gives
            // null.
            using (var key = Registry.CurrentUser.OpenSubKey(browser + @"\URLBlocklist"))
                return key == null ? null : key.GetValueNames().Select(n => (string)key.GetValue(n)).OrderBy(v => v).ToArray();
        }
    }

    // Runs a step of the program and answers the modal dialogs it opens, as a user would:
    // message boxes are read into Messages and confirmed with OK, any other dialog goes to answer.
    public sealed class Dialogs
    {
        public readonly List<string> Messages = new List<string>();
        private Exception _error;

        /// <summary>
        /// The timer ticks on the UI thread, including inside the modal loop of any ShowDialog that
        /// step runs; each newly seen visible modal form is answered once through BeginInvoke, so
        /// the answer runs inside that form's own loop. A form still open 60 seconds after During
        /// began is closed and reported as a timeout, which is thrown, wrapped, once step returns.
        /// </summary>
        public static Dialogs During(Action step, Action<Form> answer = null)
        {
            var dialogs = new Dialogs();
            var seen = new HashSet<Form>();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // The open forms are copied first, because answering can open or close forms
                    // while the loop runs.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToArray())
                    {
                        // The deadline is measured from the start of During, not from when the
                        // form appeared.
                        if (seen.Add(form)) form.BeginInvoke((Action)(() => dialogs.Answer(form, answer)));
                        else if (DateTime.UtcNow > deadline) { dialogs._error = new TimeoutException("left open: " + form.Text); form.Close(); }
                    }
                };
                timer.Start();
                step();
            }
            if (dialogs._error != null) throw new Exception("while answering a dialog", dialogs._error);
            return dialogs;
        }

        private void Answer(Form form, Action<Form> answer)
        {
            try
            {
                // Message boxes are recognised by a private msgbox_text field; their text is
                // recorded and setting DialogResult closes them.
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // Any other dialog goes to answer; without one it is an error, and the first error
                // is kept and the form closed so step can finish.
                if (text != null) { Messages.Add((string)text.GetValue(form)); form.DialogResult = DialogResult.OK; }
                else if (answer != null) answer(form);
                else throw new InvalidOperationException("unexpected dialog: " + form.Text);
            }
            catch (Exception e) { _error = _error ?? e; form.Close(); }
        }
    }

    public static class Ui
    {
        /// <summary>
        /// Depth-first, with each control yielded before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
        }

        /// <summary>
        /// First throws when no control of that type has exactly that text.
        /// </summary>
        public static T Find<T>(Control root, string text) where T : Control { return All(root).OfType<T>().First(c => c.Text == text); }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Click(Control root, string text) { Find<Button>(root, text).PerformClick(); }

        public static void ClickLink(Control root, string text)
        {
            var link = Find<LinkLabel>(root, text);
            // LinkLabel offers no public way to click, so the protected OnLinkClicked is invoked
            // with the first link to raise LinkClicked.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        // PinSetupForm: type the PIN twice and press 保存.
        public static void SetPins(Form setup, string pin, string again)
        {
            // The first two text boxes in control order are taken as the PIN and its confirmation.
            var boxes = All(setup).OfType<TextBox>().ToArray();
            boxes[0].Text = pin;
            boxes[1].Text = again;
            Click(setup, "保存");
        }

        // PinPromptForm: type the PIN and press 解除; a refused PIN is cancelled and its error returned.
        public static string EnterPin(Form prompt, string pin)
        {
            All(prompt).OfType<TextBox>().Single().Text = pin;
            Click(prompt, "解除");
            // A prompt that closed accepted the PIN, so there is no error to return.
            if (!prompt.Visible) return null;
            string error = Field<Label>(prompt, "lblError").Text;
            Click(prompt, "キャンセル");
            return error;
        }

        // A file dialog: type the path and press Open (or Save).
        public static void ChooseFile(Form dialog, string path)
        {
            // The path box is taken as the first editable drop-down combo, and the button is found
            // by its English text.
            All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(dialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        }

        /// <summary>
        /// DoEvents lets the pending messages from Show run before the test touches the form.
        /// </summary>
        public static T Shown<T>(T form) where T : Form { form.Show(); Application.DoEvents(); return form; }
    }

    // The licence and PIN-recovery server stand-in (stubs/LicenseServerStub), run as the README runs it,
    // with the machine setting HKLM\SOFTWARE\StudyGuard LicBase pointing the forms at it.
    public sealed class StubServer : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _output = new List<string>();
        private const string Setting = @"SOFTWARE\StudyGuard";

        public StubServer()
        {
            // Binding port 0 lets the system pick a free port, which is then released for the
            // server process to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _process = Process.Start(new ProcessStartInfo("mono", "LicenseServerStub.exe " + port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Output arrives on another thread, so lines are added and copied under the same lock.
            _process.OutputDataReceived += (s, e) => { lock (_output) if (e.Data != null) _output.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Waits up to 100 × 100 ms for the first output line, the server's start-up banner, as
            // the sign it is listening.
            for (int i = 0; i < 100 && Lines().Length == 0; i++) Thread.Sleep(100);
            // The server answers by the last segment of the request path, so this prefix still
            // reaches activate.php and the pin pages.
            using (var key = Registry.LocalMachine.CreateSubKey(Setting)) key.SetValue("LicBase", "http://127.0.0.1:" + port + "/studyguard/lic/");
        }

        public string[] Lines() { lock (_output) return _output.ToArray(); }

        public string LastMailedCode()
        {
            for (int i = 0; i < 50 && !Lines().Any(l => l.StartsWith("MAIL")); i++) Thread.Sleep(100);
            // The code is the last word of the last MAIL line: a line ending "PIN code 042317"
            // gives 042317.
            return Lines().Last(l => l.StartsWith("MAIL")).Split(' ').Last();
        }

        public void Dispose()
        {
            // The setting is removed before the process is killed, so the next test starts without
            // it.
            Registry.LocalMachine.DeleteSubKeyTree(Setting, false);
            _process.Kill();
        }
    }
}
