/*
 * Shows a modal, always-on-top dialog that asks for the parent's numeric PIN and reports the
 * result through Verified and DialogResult. The constructor builds a painted header, a masked
 * digits-only box, OK and cancel buttons and a recovery link; Enter triggers OK and Esc triggers
 * cancel. OK hands the typed text to PinManager.VerifyPin and closes with OK on a match, otherwise
 * it shows an error and reselects the text. The recovery link opens RecoverPinForm, prefilled with
 * the license email when one is found, and a successful recovery closes this dialog as verified.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace StudyGuard
{
    public class PinPromptForm : Form
    {
        private TextBox txtPin;
        private Button btnOk;
        private Button btnCancel;
        private LinkLabel lnkForgot;
        private Label lblError;
        /// <summary>
        /// Becomes true only after a matching PIN or a completed recovery, and both paths also set
        /// DialogResult to OK, so callers can check either one after the dialog closes.
        /// </summary>
        public bool Verified { get; private set; } = false;

        public PinPromptForm()
        {
            this.Text = "StudyGuard — 保護者用PIN";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Keeps the prompt above other windows; the recovery dialog is made TopMost as well so
            // it does not open behind this one.
            this.TopMost = true;
            this.ClientSize = new Size(460, 240);
            this.BackColor = Color.White;

            // ヘッダー（グラデーション帯）
            var header = new Panel()
            {
                Dock = DockStyle.Top,
                Height = 72,
            };
            // The header has no child controls; its gradient, title and subtitle are all drawn in
            // Header_Paint.
            header.Paint += Header_Paint;
            this.Controls.Add(header);

            // ラベル
            var lblPin = new Label()
            {
                Text = "PIN（数字のみ）",
                AutoSize = true,
                Font = new Font("Yu Gothic UI", 10f),
                Location = new Point(40, 92),
                ForeColor = Color.FromArgb(60, 60, 80),
            };
            this.Controls.Add(lblPin);

            // PIN入力
            txtPin = new TextBox()
            {
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 18f, FontStyle.Regular),
                Width = 260,
                Location = new Point(40, 116),
            };
            // Characters other than digits and control keys are dropped in TxtPin_KeyPress before
            // they reach the box.
            txtPin.KeyPress += TxtPin_KeyPress;
            this.Controls.Add(txtPin);

            // エラー表示
            lblError = new Label()
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(200, 40, 40),
                Location = new Point(40, 152),
                Font = new Font("Yu Gothic UI", 9f),
                Text = ""
            };
            this.Controls.Add(lblError);

            // OK/キャンセル
            btnOk = new Button()
            {
                Text = "解除",
                Width = 100,
                Height = 34,
                Location = new Point(330, 112),
            };
            btnOk.Click += BtnOk_Click;
            this.Controls.Add(btnOk);

            btnCancel = new Button()
            {
                Text = "キャンセル",
                Width = 100,
                Height = 30,
                Location = new Point(330, 152),
            };
            // Setting DialogResult to Cancel before closing lets the caller tell a cancel from a
            // success, and Verified stays false.
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; Close(); };
            this.Controls.Add(btnCancel);

            // 「PINを忘れた場合」リンク
            lnkForgot = new LinkLabel()
            {
                Text = "PINを忘れた場合",
                AutoSize = true,
                Location = new Point(40, 176)
            };
            lnkForgot.LinkClicked += LnkForgot_LinkClicked;
            this.Controls.Add(lnkForgot);

            // With these set, Enter anywhere on the form runs BtnOk_Click and Esc runs the cancel
            // button's handler.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            // Focus is set on Shown because a control cannot take focus until the form is visible.
            this.Shown += (s, e) => { txtPin.Focus(); };
        }

        // ヘッダーをパステル＋グラデに
        private void Header_Paint(object sender, PaintEventArgs e)
        {
            // This handler is attached only to the header panel, so the sender is always that
            // panel.
            var pnl = (Panel)sender;
            using (var brush = new LinearGradientBrush(
                pnl.ClientRectangle,
                Color.FromArgb(245, 247, 255),   // ほぼ白淡青
                Color.FromArgb(225, 244, 254),   // ほんの少し青
                LinearGradientMode.Vertical))
            {
                // Fills the whole panel, blending from the paler colour at the top to the slightly
                // bluer one at the bottom.
                e.Graphics.FillRectangle(brush, pnl.ClientRectangle);
            }

            using (var fTitle = new Font("Yu Gothic UI", 13f, FontStyle.Bold))
            using (var fSub = new Font("Yu Gothic UI", 9f, FontStyle.Regular))
            using (var br1 = new SolidBrush(Color.FromArgb(40, 40, 70)))
            using (var br2 = new SolidBrush(Color.FromArgb(90, 90, 120)))
            {
                e.Graphics.DrawString("保護者用PINを入力", fTitle, br1, new PointF(18f, 14f));
                e.Graphics.DrawString("お子さまが設定を変更できないよう保護します", fSub, br2, new PointF(20f, 42f));
            }

            // 下線
            using (var pen = new Pen(Color.FromArgb(210, 220, 255)))
            {
                // The last visible pixel row is Height - 1, so for the 72-pixel header the line is
                // drawn at y = 71.
                e.Graphics.DrawLine(pen, 0, pnl.Height - 1, pnl.Width, pnl.Height - 1);
            }
        }

        private void TxtPin_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 数字以外は弾く（バックスペースやDel、Enterは許可）
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // Any exception from the check is swallowed, which leaves the dialog open without
                // a message.
                if (PinManager.VerifyPin(txtPin.Text))
                {
                    Verified = true;
                    this.DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // On a mismatch the dialog stays open, and selecting all the text lets the
                    // next keystrokes replace the wrong entry.
                    Verified = false;
                    lblError.Text = "PIN が違います。";
                    txtPin.SelectAll();
                    txtPin.Focus();
                }
            }
            catch { }
        }


        private void LnkForgot_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Stays empty when there is no license state, it has no email, or loading it
                // throws.
                string defEmail = "";
                try
                {
                    // Prefers the already loaded license and loads it only when Current is null;
                    // the inner try lets a license failure still open recovery, with an editable
                    // email.
                    var st = LicenseManager.Current ?? LicenseManager.Load();
                    if (st != null && !string.IsNullOrEmpty(st.Email)) defEmail = st.Email;
                }
                catch { }

                // A known license email is shown read-only in the recovery form; without one the
                // user types it in.
                bool lockEmail = !string.IsNullOrEmpty(defEmail);

                using (var dlg = new RecoverPinForm(defEmail, lockEmail))
                {
                    // ★親を渡すのは必須：TopMost/奥表示対策
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.TopMost = true;
                    dlg.Owner = this;

                    // ★ showDialog() は使わない（引数付きのみ）
                    var res = dlg.ShowDialog(this);
                    if (res == DialogResult.OK)
                    {
                        // Only an OK result counts, and RecoverPinForm returns OK only after a new
                        // PIN has been set.
                        SetVerifiedByRecovery();
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Ends in the same state as a correct PIN: Verified true, DialogResult OK, and the form
        /// closed.
        /// </summary>
        public void SetVerifiedByRecovery()
        {
            this.Verified = true;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

    }
}
