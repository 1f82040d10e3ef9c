/*
 * Drives MainForm as a user would and checks what it leaves behind: policy values in the registry,
 * the blocklist key, the PAC file and proxy settings, and state files in the data folder. Apply
 * presses 適用して保存 and demands a single success box, so every test that uses it also fails if saving
 * shows an error. Tests that set a PIN answer the PIN prompt through EnterPin; the others start
 * with no PIN, because CleanState clears it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KidFilter;
using Microsoft.Win32;
using Xunit;
using static StudyGuard.Tests.Ui;

namespace StudyGuard.Tests
{
    public class MainFormTests : CleanState
    {
        /// <summary>
        /// Labels match the check boxes' exact text; index 0 is the safe-search box, which the
        /// failure and tray tests rely on.
        /// </summary>
        private static readonly string[] BrowserBoxes = { "セーフサーチを有効(推奨)", "YouTube制限(推奨)", "EdgeのInPrivateを無効化", "Chromeのシークレットを無効化" };
        private static readonly string Pac = Path.Combine(StateStore.DataDir(), "rules.pac");
        private static readonly string WhitelistOn = Path.Combine(StateStore.DataDir(), "whitelist.on");

        /// <summary>
        /// Single throws if saving shows more or fewer than one message box, so an extra error or
        /// warning box also fails the calling test.
        /// </summary>
        private static void Apply(MainForm main)
        {
            var d = Dialogs.During(() => Click(main, "適用して保存"));
            Assert.StartsWith("設定を保存・適用しました。", d.Messages.Single());
        }

        private static void AddWhitelist(MainForm main, string domain)
        {
            Field<TextBox>(main, "txtWhitelistAdd").Text = domain;
            // Sets the allow-list input and then clicks the button through its field rather than
            // by its label.
            Field<Button>(main, "btnWhitelistAdd").PerformClick();
        }

        private static object AutoConfigUrl()
        {
            // CleanState creates this key, so it exists here; GetValue returns null when no PAC
            // URL is set.
            using (var key = Registry.CurrentUser.OpenSubKey(InternetSettings)) return key.GetValue("AutoConfigURL");
        }

        [Fact]
        public void BrowserProtectionIsWrittenAsPoliciesAndReadBack()
        {
            using (var main = Shown(new MainForm()))
            {
                foreach (var box in BrowserBoxes) Find<CheckBox>(main, box).Checked = true;
                Apply(main);
            }

            foreach (var browser in new[] { Chrome, Edge })
            {
                Assert.Equal(1, Policy(browser, "ForceGoogleSafeSearch"));
                Assert.Equal(1, Policy(browser, "ForceYouTubeRestrict"));
            }
            Assert.Equal(1, Policy(Chrome, "IncognitoModeAvailability"));
            Assert.Equal(1, Policy(Edge, "InPrivateModeAvailability"));
            // The second form is never shown, so the ticked boxes must come from state read back
            // when the form is constructed.
            using (var again = new MainForm())
                Assert.All(BrowserBoxes, box => Assert.True(Find<CheckBox>(again, box).Checked));
        }

        [Fact]
        public void BlockListWritesTickedServicesAndAddedDomainsWithTheirWwwForms()
        {
            using (var main = Shown(new MainForm()))
            {
                var url = Field<TextBox>(main, "txtUrl");
                url.Text = "not a domain";
                var d = Dialogs.During(() => Click(main, "追加"));
                Assert.Equal(new[] { "URL/ドメインを正しく入力してください。" }, d.Messages);
                // The scheme, path and upper case are stripped, so this entry becomes
                // games.example.com.
                url.Text = "https://Games.example.com/play";
                Click(main, "追加");
                var sites = Field<CheckedListBox>(main, "listSites");
                sites.SetItemChecked(sites.Items.IndexOf("YouTube"), true);
                Apply(main);
            }

            // Blocklist returns values sorted, so the order is alphabetical: YouTube's two domains
            // and the custom domain, each with its www form, give six entries.
            var expected = new[] { "games.example.com", "www.games.example.com", "www.youtu.be", "www.youtube.com", "youtu.be", "youtube.com" };
            Assert.Equal(expected, Blocklist(Chrome));
            Assert.Equal(expected, Blocklist(Edge));
            using (var again = Shown(new MainForm()))
            {
                var sites = Field<CheckedListBox>(again, "listSites");
                Assert.True(sites.GetItemChecked(sites.Items.IndexOf("YouTube")));
                // A domain added by hand appears in the list as [custom] followed by the domain;
                // unticking it removes both that domain and its www form on the next save.
                sites.SetItemChecked(sites.Items.IndexOf("[custom] games.example.com"), false);
                Apply(again);
            }
            Assert.Equal(new[] { "www.youtu.be", "www.youtube.com", "youtu.be", "youtube.com" }, Blocklist(Chrome));
        }

        [Fact]
        public void AFailedPolicyWriteIsReportedAndNotShownAsApplied()
        {
            // Mono keeps the current user's registry as folders under ~/.mono/registry; this is
            // the folder for the Chrome policy key.
            string chromeKey = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono/registry/CurrentUser/software/policies/google/chrome");
            Directory.CreateDirectory(Path.GetDirectoryName(chromeKey));
            File.WriteAllText(chromeKey, "");   // a file where the key's folder belongs: every write to the key fails
            try
            {
                using (var main = Shown(new MainForm()))
                {
                    Find<CheckBox>(main, BrowserBoxes[0]).Checked = true;
                    var d = Dialogs.During(() => Click(main, "適用して保存"));
                    Assert.StartsWith("適用エラー: ", d.Messages.First());
                    // After the error, no success box may follow, so the form must not report the
                    // save as applied.
                    Assert.DoesNotContain(d.Messages, m => m.StartsWith("設定を保存・適用しました。"));
                }
            }
            finally { File.Delete(chromeKey); }
        }

        [Fact]
        public void AllowListWritesThePacAndBlockListTurnsItOff()
        {
            using (var main = Shown(new MainForm()))
            {
                Find<RadioButton>(main, "ホワイトリスト（許可したサイトだけ見られます）").Checked = true;
                AddWhitelist(main, "kids.example.jp");
                AddWhitelist(main, "https://school.example.org/top");
                Apply(main);

                var pac = File.ReadAllLines(Pac);
                // Each allowed domain gives one rule that matches the host itself or any subdomain
                // of it and sends it DIRECT.
                Assert.Contains("  if (h == \"kids.example.jp\" || shExpMatch(h, \"*.kids.example.jp\")) return \"DIRECT\";", pac);
                Assert.Contains("  if (h == \"school.example.org\" || shExpMatch(h, \"*.school.example.org\")) return \"DIRECT\";", pac);
                // Pins the number of lines that contain return, so a rule added or lost for any
                // domain changes the count.
                Assert.Equal(4, pac.Count(l => l.Contains("return")));
                Assert.Equal("  return \"HTTPS 0.0.0.0:0; PROXY 0.0.0.0:0\";", pac[pac.Length - 2]);
                Assert.Equal("file:///" + Pac, AutoConfigUrl());
                Assert.Contains(Pac, (string)Policy(Chrome, "ProxySettings"));
                Assert.Equal(new[] { "kids.example.jp", "school.example.org" }, File.ReadAllLines(Path.Combine(StateStore.DataDir(), "whitelist.txt")));
                Assert.True(File.Exists(WhitelistOn));
                // In allow-list mode no blocklist key is written.
                Assert.Null(Blocklist(Chrome));

                // Switching back to blocklist mode and saving must remove the PAC URL, the Edge
                // proxy policy and the whitelist.on marker.
                Find<RadioButton>(main, "ブロックリスト").Checked = true;
                Apply(main);
            }

            Assert.Null(AutoConfigUrl());
            Assert.Null(Policy(Edge, "ProxySettings"));
            Assert.False(File.Exists(WhitelistOn));
        }

        [Fact]
        public void AllowListCsvImportTakesOnlyTheDomains()
        {
            string csv = Path.GetTempFileName();
            // The file has one usable URL and one line that is not a domain, so only one entry is
            // taken.
            File.WriteAllLines(csv, new[] { "https://library.example.net/books", "not a domain" });
            using (var main = Shown(new MainForm()))
            {
                Find<RadioButton>(main, "ホワイトリスト（許可したサイトだけ見られます）").Checked = true;
                // ChooseFile answers the file dialog, and the count appears afterwards as a
                // message box.
                var d = Dialogs.During(() => Field<Button>(main, "btnImportCsvWL").PerformClick(), f => ChooseFile(f, csv));
                Assert.Equal(new[] { "1 件取り込みました。" }, d.Messages);
                // Only the host is kept, without the scheme or path.
                Assert.Equal(new object[] { "library.example.net" }, Field<ListBox>(main, "lstWhitelist").Items.Cast<object>());
            }
            File.Delete(csv);
        }

        [Fact]
        public void FullResetAsksThePinThenRemovesEverything()
        {
            PinManager.SetPin("1357", "");
            using (var main = Shown(new MainForm()))
            {
                foreach (var box in BrowserBoxes) Find<CheckBox>(main, box).Checked = true;
                Find<RadioButton>(main, "ホワイトリスト（許可したサイトだけ見られます）").Checked = true;
                AddWhitelist(main, "kids.example.jp");
                Apply(main);

                // The PIN prompt is answered with the right PIN, and the success text is checked
                // on the last message box shown.
                var d = Dialogs.During(() => Click(main, "全解除"), f => EnterPin(f, "1357"));
                Assert.StartsWith("全解除しました。", d.Messages.Last());
                Assert.All(BrowserBoxes, box => Assert.False(Find<CheckBox>(main, box).Checked));
            }

            // After a full reset every flag and the proxy policy are gone from Edge, and the
            // incognito flag is gone from Chrome.
            Assert.All(new[] { "ForceGoogleSafeSearch", "ForceYouTubeRestrict", "InPrivateModeAvailability", "ProxySettings" }, name => Assert.Null(Policy(Edge, name)));
            Assert.Null(Policy(Chrome, "IncognitoModeAvailability"));
            Assert.Null(AutoConfigUrl());
            Assert.False(File.Exists(Path.Combine(StateStore.DataDir(), "state.json")));
        }

        [Fact]
        public void TrayResetWithAWrongPinRemovesNothing()
        {
            PinManager.SetPin("1357", "");
            using (var main = Shown(new MainForm()))
            {
                Find<CheckBox>(main, BrowserBoxes[0]).Checked = true;
                Apply(main);
                // The tray menu is reached through the private trayMenu field and its item is
                // found by text.
                var reset = Field<ContextMenuStrip>(main, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "全解除");
                string error = null;
                // A wrong PIN is cancelled by EnterPin, which returns the prompt's error; no
                // message box may appear, and the Chrome flag written before must still be set.
                var d = Dialogs.During(() => reset.PerformClick(), f => error = EnterPin(f, "0000"));
                Assert.Equal("PIN が違います。", error);
                Assert.Empty(d.Messages);
            }
            Assert.Equal(1, Policy(Chrome, "ForceGoogleSafeSearch"));
        }

        [Fact]
        public void ClosingHidesToTheTrayAndOpeningAsksThePin()
        {
            PinManager.SetPin("1357", "");
            using (var main = Shown(new MainForm()))
            {
                // Closing only hides the form: it stays alive in the tray.
                main.Close();
                Assert.False(main.Visible);
                Assert.False(main.IsDisposed);

                var open = Field<ContextMenuStrip>(main, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "開く");
                // The wrong PIN leaves the window hidden; only the right PIN shows it again.
                Dialogs.During(() => open.PerformClick(), f => EnterPin(f, "0000"));
                Assert.False(main.Visible);
                Dialogs.During(() => open.PerformClick(), f => EnterPin(f, "1357"));
                Assert.True(main.Visible);
            }
        }

        [Fact]
        public void BlueLightFilterCoversEachScreenWhileTicked()
        {
            using (var utilities = Shown(new UtilitiesForm()))
            {
                var box = Find<CheckBox>(utilities, "ブルーライトカットを有効化");
                box.Checked = true;
                Assert.True(BlueLightOverlay.Enabled);
                // Expects exactly one overlay window per screen, counted by type name among the
                // open forms.
                Assert.Equal(Screen.AllScreens.Length, Application.OpenForms.Cast<Form>().Count(f => f.GetType().Name == "OverlayWindow"));
                box.Checked = false;
                Assert.False(BlueLightOverlay.Enabled);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "OverlayWindow");
            }
        }
    }
}
