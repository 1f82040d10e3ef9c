using System;
using System.Windows.Forms;

namespace StudyGuard
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Always start with PIN prompt; create initial PIN via first-run setup if needed.
            try { PinManager.Initialize(); } catch {}

            bool pinSet = false;
            // If this check throws, pinSet stays false and the setup path runs.
            try { pinSet = PinManager.IsPinSet(); } catch {}

            if (pinSet)
            {
                bool ok = false;
                try
                {
                    using (var prompt = new PinPromptForm())
                    {
                        prompt.StartPosition = FormStartPosition.CenterScreen;
                        var dr = prompt.ShowDialog();
                        ok = (dr == DialogResult.OK && prompt.Verified);
                    }
                }
                catch { ok = false; }
                if (!ok)
                {
                    try { MessageBox.Show("PIN の確認ができませんでした。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch {}
                    return;
                }
            }
            else
            {
                bool created = false;
                try
                {
                    using (var setup = new PinSetupForm())
                    {
                        setup.StartPosition = FormStartPosition.CenterScreen;
                        setup.ShowDialog();
                    }
                    // Setup counts as done only if a PIN now exists, whatever the dialog returned.
                    try { created = PinManager.IsPinSet(); } catch {}
                }
                catch { created = false; }

                if (!created)
                {
                    try { MessageBox.Show("初回セットアップ未完了です。保護者用PINの登録が必要です。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch {}
                    return;
                }
            }

            // License gate: show license form as the first thing after PIN
            try
            {
                var license = LicenseManager.Current ?? LicenseManager.Load();
                // Starts true, so a missing license or one with a blank email goes straight to
                // activation.
                bool needActivation = true;
                if (license != null && !string.IsNullOrWhiteSpace(license.Email))
                {
                    needActivation = !LicenseManager.IsValidNow();
                }
                if (needActivation)
                {
                    using (var form = new LicenseForm(manageMode: false))
                    {
                        form.StartPosition = FormStartPosition.CenterScreen;
                        var dr = form.ShowDialog();
                        if (dr != DialogResult.OK) return;
                    }
                }
            }
            catch
            {
                // Any error in the license check still shows the activation form, not centered; a
                // failure here ends startup.
                try
                {
                    using (var form = new LicenseForm(manageMode: false))
                    {
                        if (form.ShowDialog() != DialogResult.OK) return;
                    }
                }
                catch { return; }
            }

            // Create main form and attach license UI
            var main = new KidFilter.MainForm();
            // An error while attaching hooks is ignored, so the main form still runs.
            try { LicenseUI.AttachTo(main); } catch { }
            Application.Run(main);
        }
    }
}
