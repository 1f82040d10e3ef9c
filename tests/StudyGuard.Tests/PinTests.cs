/*
 * Tests the PIN forms: first-run setup and its input rules, the parent email link on the setup
 * form, the PIN prompt, and recovery of a forgotten PIN with a code from the local mail server.
 * Each dialog is answered from inside Dialogs.During, so nested dialogs opened by links are told
 * apart by their form type.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static StudyGuard.Tests.Ui;

namespace StudyGuard.Tests
{
    public class PinTests : CleanState
    {
        [Fact]
        public void FirstRunSetupSavesThePin()
        {
            var setup = new PinSetupForm();
            Dialogs.During(() => setup.ShowDialog(), f => SetPins(f, "123456", "123456"));

            Assert.Equal(DialogResult.OK, setup.DialogResult);
            Assert.True(PinManager.VerifyPin("123456"));
            Assert.False(PinManager.VerifyPin("654321"));
        }

        [Fact]
        public void SetupRefusesAMismatchedOrTooShortPin()
        {
            var d = Dialogs.During(() => new PinSetupForm().ShowDialog(), f =>
            {
                // Both refusals keep the setup form open, so the second pair can be typed into the
                // same form before it is cancelled.
                SetPins(f, "1234", "1235");
                SetPins(f, "123", "123");
                Click(f, "キャンセル");
            });

            Assert.Equal(new[] { "確認用PINが一致しません。", "4〜12桁の数字で入力してください。" }, d.Messages);
            // Cancelling after two refusals must leave no PIN saved.
            Assert.False(PinManager.IsPinSet());
        }

        [Fact]
        public void ParentEmailIsSavedIntoTheLicenceAndAMalformedOneRefused()
        {
            bool refused = false;
            var d = Dialogs.During(() => new PinSetupForm().ShowDialog(), f =>
            {
                // The answer runs for every modal form: on the setup form it opens the email
                // dialog, whose own answer runs while the link's handler waits, and then it
                // cancels setup once that dialog has closed.
                if (f is PinSetupForm) { ClickLink(f, "保護者メールを登録/変更…"); Click(f, "キャンセル"); return; }
                var email = All(f).OfType<TextBox>().Single();
                email.Text = "parent@@example";
                Click(f, "登録する");
                // A refused email keeps the dialog open and shows the format error among its
                // controls.
                refused = f.Visible && All(f).Any(c => c.Text == "正しいメール形式を入力してください。");
                email.Text = "parent@example.com";
                Click(f, "登録する");
            });

            Assert.True(refused);
            Assert.Equal(new[] { "保護者メールを保存しました。" }, d.Messages);
            // Clearing Current forces Load to read the saved email back from disk.
            LicenseManager.Current = null;
            Assert.Equal("parent@example.com", LicenseManager.Load().Email);
        }

        [Fact]
        public void PromptLetsTheRightPinThroughAndRefusesAWrongOne()
        {
            PinManager.SetPin("2468", "");
            string wrong = null;
            var prompt = new PinPromptForm();
            Dialogs.During(() => prompt.ShowDialog(), f =>
            {
                All(f).OfType<TextBox>().Single().Text = "1111";
                Click(f, "解除");
                // The prompt stays open after a wrong PIN, so its error label can be read before
                // the right PIN is entered.
                wrong = Field<Label>(f, "lblError").Text;
                EnterPin(f, "2468");
            });

            Assert.Equal("PIN が違います。", wrong);
            Assert.True(prompt.Verified);
            Assert.Equal(DialogResult.OK, prompt.DialogResult);
        }

        [Fact]
        public void ForgottenPinIsRecoveredWithTheMailedCode()
        {
            PinManager.SetPin("1111", "");
            LicenseManager.Save(new LicenseState { Email = "parent@example.com" });
            string refusal = null;
            var prompt = new PinPromptForm();
            using (var server = new StubServer())
            {
                // Three dialogs are answered by type: the prompt opens recovery through its link,
                // the recovery form requests and checks codes, and the setup form that follows a
                // verified code takes the new PIN.
                Dialogs.During(() => prompt.ShowDialog(), f =>
                {
                    if (f is PinPromptForm) ClickLink(f, "PINを忘れた場合");
                    else if (f is PinSetupForm) SetPins(f, "9753", "9753");
                    else
                    {
                        var code = Field<TextBox>(f, "txtCode");
                        Click(f, "メールでコードを送る");
                        code.Text = "000000";
                        Click(f, "認証→新しいPINを設定");
                        refusal = Field<Label>(f, "lblMsg").Text;
                        // The real code is read from what the server printed, so only this second
                        // attempt can pass.
                        code.Text = server.LastMailedCode();
                        Click(f, "認証→新しいPINを設定");
                    }
                });
                // The server's output must show the mail going to the saved parent address.
                Assert.Contains(server.Lines(), l => l.StartsWith("MAIL to parent@example.com"));
            }

            Assert.StartsWith("認証に失敗しました", refusal);
            Assert.True(prompt.Verified);
            Assert.True(PinManager.VerifyPin("9753"));
        }
    }
}
