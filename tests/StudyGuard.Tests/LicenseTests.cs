/*
 * Drives licence activation through LicenseForm and LicenseManager: starting a trial, the
 * one-trial-per-machine rule, online keys that the local server started by StubServer refuses,
 * offline codes, plan-based expiry, the main window's status label and the buy button. Each test
 * begins with no license.json or trial.used, because CleanState removes both before and after
 * every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using KidFilter;
using Xunit;
using static StudyGuard.Tests.Ui;

namespace StudyGuard.Tests
{
    public class LicenseTests : CleanState
    {
        /// <summary>
        /// Fills the email and code boxes and presses the given button; if the form is still
        /// visible after that, as it is after a refusal, it presses 閉じる so ShowDialog can return.
        /// Message boxes shown along the way end up in the returned Messages.
        /// </summary>
        private static Dialogs Activate(LicenseForm form, string email, string code, string button)
        {
            return Dialogs.During(() => form.ShowDialog(), f =>
            {
                Field<TextBox>(f, "txtEmail").Text = email;
                Field<TextBox>(f, "txtCode").Text = code;
                Click(f, button);
                if (f.Visible) Click(f, "閉じる");
            });
        }

        [Fact]
        public void TrialStartsForFourteenDays()
        {
            var form = new LicenseForm(manageMode: false);
            var d = Activate(form, "parent@example.com", "", "体験版としてスタート");

            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(new[] { "体験版を開始しました。14日間ご利用いただけます。" }, d.Messages);
            var lic = LicenseManager.Load();
            Assert.Equal("TRIAL", lic.Plan);
            // The expiry is 14 days from activation, so the time left is just under 14; for
            // example, checking two seconds later gives about 13.99998, inside the range.
            Assert.InRange((lic.ExpiresAtUtc - DateTime.UtcNow).TotalDays, 13.9, 14.0);
            Assert.True(LicenseManager.IsValidNow());
            Assert.StartsWith("体験版", LicenseManager.StatusDetail());
        }

        [Fact]
        public void TrialIsRefusedASecondTimeAndWithoutAnEmail()
        {
            string message;
            Assert.False(LicenseManager.TryActivateTrialOnce(" ", out message));
            Assert.Equal("メールアドレスを入力してください", message);
            Assert.True(LicenseManager.TryActivateTrialOnce("parent@example.com", out message));
            Assert.False(LicenseManager.TryActivateTrialOnce("parent@example.com", out message));
            Assert.Equal("体験版はご利用済みです", message);

            // the trial.used marker refuses it even when license.json is gone
            File.Delete(Path.Combine(LicenceDir, "license.json"));
            // Dropping the licence held in Current means the refusal can only come from what is
            // left on disk, which is the trial.used marker.
            LicenseManager.Current = null;
            Assert.False(LicenseManager.TryActivateTrialOnce("other@example.com", out message));
        }

        [Fact]
        public void HexKeyGoesToTheLicenceServerWhichRefusesIt()
        {
            using (new StubServer())
            {
                // The server's activate.php refuses every request, so the expected message is its
                // refusal text passed through to a message box.
                var d = Activate(new LicenseForm(false), "parent@example.com", "0123-4567-89ab-CDEF", "コードで有効化");
                Assert.Equal(new[] { "このライセンスサーバーは代替品のため、ライセンスを有効化できません。" }, d.Messages);
            }
            // A refused activation saves nothing.
            Assert.Null(LicenseManager.Load());
        }

        [Fact]
        public void OfflineCodeIsCheckedAndExpiryFollowsThePlan()
        {
            var d = Activate(new LicenseForm(false), "parent@example.com", "HELLO-WORLD", "コードで有効化");
            Assert.Equal(new[] { "入力されたコードが正しくありません。" }, d.Messages);
            Assert.Null(LicenseManager.Load());

            string message;
            Assert.False(LicenseManager.TryRegisterOffline("", "parent@example.com", out message));
            Assert.Equal("コードが空です", message);

            LicenseManager.Save(new LicenseState { Plan = "1y", Email = "p@example.com", ExpiresAtUtc = DateTime.UtcNow.AddDays(-1) });
            Assert.False(LicenseManager.IsValidNow());
            // The same past expiry date makes a 1y plan invalid but a perp plan valid, so
            // IsValidNow must ignore the expiry date for perp.
            LicenseManager.Save(new LicenseState { Plan = "perp", Email = "p@example.com", ExpiresAtUtc = DateTime.UtcNow.AddDays(-1) });
            Assert.True(LicenseManager.IsValidNow());
        }

        [Fact]
        public void MainWindowShowsTheLicenceStatusAfterTheLicenceButton()
        {
            using (var main = Shown(new MainForm()))
            {
                // The label is found by its initial text while no licence exists; the reference is
                // kept so its text can be checked after activation.
                var status = Find<Label>(main, "未アクティブ");
                Dialogs.During(() => Click(main, "ライセンス..."), f =>
                {
                    Field<TextBox>(f, "txtEmail").Text = "parent@example.com";
                    Click(f, "体験版としてスタート");
                });
                Assert.StartsWith("体験版", status.Text);
                Assert.Equal(LicenseManager.StatusDetail(), status.Text);
            }
        }

        [Fact]
        public void BuyOpensThePricingPage()
        {
            // Mono 6.8 never reaches xdg-open from Process.Start(url) on Linux (w32process-unix.c keeps ret FALSE
            // after finding it). What it does first is look the address itself up in PATH, so an opener placed
            // at that name in a PATH folder receives the call that 購入する makes.
            string dir = Path.Combine(Path.GetTempPath(), "studyguard-opener");
            string opener = Path.Combine(dir, "https:", "vendor.example", "studyguard", "#pricing");
            string opened = Path.Combine(dir, "opened");
            Directory.CreateDirectory(Path.GetDirectoryName(opener));
            // The script writes its own invoked path ($0) to the opened file, which is why the
            // assertion checks only the end of that path.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$0\" > '" + opened + "'\n");
            Process.Start("chmod", "+x '" + opener + "'").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                using (var main = Shown(new MainForm())) Click(main, "購入する");
                // Polls for up to 50 × 100 ms, about five seconds, for the script to run.
                for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(100);
                Assert.EndsWith("https://vendor.example/studyguard/#pricing", File.ReadAllText(opened).Trim());
            }
            finally
            {
                // PATH is restored and the folder removed even when the assertion fails, so later
                // tests keep the normal PATH.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }
    }
}
