/*
 * Shows a modal dialog that asks for a parent PIN twice, normalizes both entries to ASCII digits,
 * checks their length and that they match, and stores the result through PinManager.SetPin with
 * the email held in the current license state. A link opens EmailRegisterInlineForm, a second
 * dialog that normalizes full-width input, applies a simple address check and hands the address
 * back through RegisteredEmail. The link handler then writes that address into the license state
 * and saves it. Each dialog sets DialogResult OK only after its check succeeds, sets Cancel from
 * its cancel button, and draws the same gradient header in a Paint handler.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StudyGuard
{
    public class PinSetupForm : Form
    {
        private TextBox txtPin, txtPinConfirm;
        private Button btnOk, btnCancel;
        private Label lblTitle, lblPin, lblPinConfirm;
        /// <summary>
        /// License state read once at construction. It supplies the email passed to SetPin and
        /// receives a newly registered email from the link, so a save after registering uses the
        /// new address. It stays null if loading throws.
        /// </summary>
        private LicenseState _lic;

        public PinSetupForm()
        {
            this.Text = "保護者用PINの設定";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false; this.MinimizeBox = false; this.TopMost = true;
            this.ClientSize = new Size(560, 320);
            this.BackColor = Color.White;
            this.Font = new Font("Yu Gothic UI", 9f);

            // ヘッダー
            var header = new Panel { Dock = DockStyle.Top, Height = 88, Padding = new Padding(0,0,0,8) };
            // Runs on every repaint; the fonts, brushes and pen are created and disposed inside
            // the handler each time. The 90 degree angle runs the gradient from top to bottom.
            header.Paint += (s, e) =>
            {
                var r = header.ClientRectangle;
                using (var br = new LinearGradientBrush(r, Color.FromArgb(248,250,255), Color.FromArgb(222,239,254), 90f))
                    e.Graphics.FillRectangle(br, r);
                using (var f1 = new Font("Yu Gothic UI", 14f, FontStyle.Bold))
                using (var f2 = new Font("Yu Gothic UI", 9f))
                using (var t1 = new SolidBrush(Color.FromArgb(34,34,60)))
                using (var t2 = new SolidBrush(Color.FromArgb(90,100,130)))
                {
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    e.Graphics.DrawString("保護者用PINを設定", f1, t1, new PointF(20, 16));
                    e.Graphics.DrawString("解除や設定変更に使用します。お忘れの際は登録メールで解除できます。", f2, t2, new PointF(22, 48));
                }
                // A one-pixel rule on the last row of the header separates it from the content
                // below.
                using (var pen = new Pen(Color.FromArgb(210,220,255))) e.Graphics.DrawLine(pen, 0, r.Bottom-1, r.Right, r.Bottom-1);
            };
            this.Controls.Add(header);

            // 参照用LicenseState
            try { _lic = LicenseManager.Current ?? LicenseManager.Load(); if (_lic == null) _lic = new LicenseState(); } catch { }

            lblTitle = new Label
            {
                Text = "PIN（数字のみ）を設定してください",
                AutoSize = true,
                Location = new Point(28, 104),
                Font = new Font("Yu Gothic UI", 11f),
                ForeColor = Color.FromArgb(55,55,85)
            };
            this.Controls.Add(lblTitle);

            lblPin = new Label { Text = "PIN", AutoSize = true, Location = new Point(28, 142), ForeColor = Color.FromArgb(70,70,90) };
            txtPin = CreateModernTextBox();
            txtPin.Location = new Point(120, 136);
            txtPin.Width = 260;
            // Masks the digits. OnlyDigitKeyPress blocks non-digit keystrokes, but text pasted
            // through the context menu raises no KeyPress, and the Save handler normalizes such
            // input afterwards.
            txtPin.UseSystemPasswordChar = true;
            txtPin.KeyPress += OnlyDigitKeyPress;

            lblPinConfirm = new Label { Text = "PIN（確認）", AutoSize = true, Location = new Point(28, 186), ForeColor = Color.FromArgb(70,70,90) };
            txtPinConfirm = CreateModernTextBox();
            txtPinConfirm.Location = new Point(120, 180);
            txtPinConfirm.Width = 260;
            txtPinConfirm.UseSystemPasswordChar = true;
            txtPinConfirm.KeyPress += OnlyDigitKeyPress;

            btnOk = CreatePrimaryButton("保存");
            btnOk.Location = new Point(420, 172);
            btnOk.Click += (s, e) =>
            {
                // Both fields are normalized before any check, so the length and match tests see
                // only ASCII digits; for example, full-width １２３４ and 1234 compare equal.
                string p1 = NormalizePin(txtPin.Text), p2 = NormalizePin(txtPinConfirm.Text);
                // Length is counted after normalization, so an entry such as 12-3 becomes 123 and
                // is rejected as too short.
                if (p1.Length < 4 || p1.Length > 12)
                {
                    MessageBox.Show(this, "4〜12桁の数字で入力してください。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtPin.Focus(); txtPin.SelectAll(); return;
                }
                // Compared only after the length check, so a too-short first entry reports the
                // length rule rather than a mismatch.
                if (p1 != p2)
                {
                    MessageBox.Show(this, "確認用PINが一致しません。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtPinConfirm.Focus(); txtPinConfirm.SelectAll(); return;
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(p1, @"^[0-9]{4,12}$"))
                {
                    MessageBox.Show(this, "数字のみを入力してください。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtPin.Focus(); txtPin.SelectAll(); return;
                }
                // An empty email is passed when there is no license state or it has no email;
                // SetPin stores it as an empty string.
                string email = (_lic != null && !string.IsNullOrEmpty(_lic.Email)) ? _lic.Email : "";
                // If saving fails, the dialog stays open with the entered values so the user can
                // retry without retyping.
                if (PinManager.SetPin(p1, email))
                {
                    this.DialogResult = DialogResult.OK; this.Close();
                }
                else
                {
                    MessageBox.Show(this, "PINの保存に失敗しました。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            btnCancel = CreateSecondaryButton("キャンセル");
            btnCancel.Location = new Point(420, 212);
            // Cancel never calls PinManager, so any previously stored PIN remains as it was.
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            this.Controls.AddRange(new Control[] { lblPin, txtPin, lblPinConfirm, txtPinConfirm, btnOk, btnCancel });

            // おまけ：メールリンク（ここでもメール登録できるようにしておく）
            var link = new LinkLabel
            {
                Text = "保護者メールを登録/変更…",
                AutoSize = true,
                Location = new Point(28, 232)
            };
            // Errors anywhere in the email flow, including the save, are swallowed and no message
            // is shown.
            link.LinkClicked += (s, e) =>
            {
                try
                {
                    // Prefills the email dialog with the current license email, or with an empty
                    // string when none is known.
                    string cur = (_lic != null) ? (_lic.Email ?? "") : "";
                    using (var dlg = new EmailRegisterInlineForm(cur))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            var email = dlg.RegisteredEmail ?? "";
                            // A blank result is ignored and the license is left unchanged; the
                            // email dialog sets OK only for an address that passed its check.
                            if (!string.IsNullOrWhiteSpace(email))
                            {
                                // Creates a license state when loading failed earlier, so the
                                // registered email still reaches LicenseManager.Save and a later
                                // PIN save from this dialog.
                                if (_lic == null) { _lic = new LicenseState(); }
                                _lic.Email = email;
                                LicenseManager.Save(_lic);
                                MessageBox.Show(this, "保護者メールを保存しました。", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                }
                catch { }
            };
            this.Controls.Add(link);
        }

        // UIヘルパー
        private static TextBox CreateModernTextBox()
        {
            return new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 16f),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35,35,45)
            };
        }
        private static Button CreatePrimaryButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 120, Height = 36,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Color.FromArgb(19,110,255),
                ForeColor = Color.White,
                Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }
        private static Button CreateSecondaryButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 120, Height = 34,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(210,215,230) },
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40,45,70),
                Font = new Font("Yu Gothic UI", 9f),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Lets control characters such as Backspace and clipboard shortcuts through and swallows
        /// every other non-digit key. char.IsDigit also accepts full-width and other script digits,
        /// which NormalizePin later converts or drops.
        /// </summary>
        private static void OnlyDigitKeyPress(object sender, KeyPressEventArgs e)
        {
            if (char.IsControl(e.KeyChar)) return;
            if (char.IsDigit(e.KeyChar)) return;
            e.Handled = true;
        }

        /// <summary>
        /// Keeps ASCII digits, maps full-width digits U+FF10 to U+FF19 onto ASCII by their offset,
        /// and drops every other character, including digits from other scripts. Example: c =
        /// U+FF13 gives '0' + 3 = '3'. Null or empty input returns an empty string.
        /// </summary>
        private static string NormalizePin(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= '\uFF10' && c <= '\uFF19') sb.Append((char)('0' + (c - '\uFF10'))); // 全角→半角
                else if (c >= '0' && c <= '9') sb.Append(c);
                else if (Char.IsDigit(c)) { /* 他言語数字も除外 */ }
                // それ以外は無視
            }
            return sb.ToString();
        }
    }

    // メール登録（かんたん版・簡易検証）
    internal class EmailRegisterInlineForm : Form
    {
        private TextBox txtEmail;
        private Button btnOk, btnCancel;
        private Label lblMsg;
        /// <summary>
        /// Null until OK succeeds; it then holds the normalized address, which may differ from what
        /// was typed.
        /// </summary>
        public string RegisteredEmail { get; private set; }

        public EmailRegisterInlineForm(string defaultEmail)
        {
            this.Text = "保護者メールの登録/変更";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false; this.MinimizeBox = false; this.TopMost = true;
            this.ClientSize = new Size(560, 240);
            this.BackColor = Color.White;
            this.Font = new Font("Yu Gothic UI", 9f);

            var header = new Panel { Dock = DockStyle.Top, Height = 88, Padding = new Padding(0,0,0,8) };
            header.Paint += (s, e) =>
            {
                var r = header.ClientRectangle;
                using (var br = new LinearGradientBrush(r, Color.FromArgb(248,250,255), Color.FromArgb(222,239,254), 90f))
                    e.Graphics.FillRectangle(br, r);
                using (var f1 = new Font("Yu Gothic UI", 14f, FontStyle.Bold))
                using (var f2 = new Font("Yu Gothic UI", 9f))
                using (var t1 = new SolidBrush(Color.FromArgb(34,34,60)))
                using (var t2 = new SolidBrush(Color.FromArgb(90,100,130)))
                {
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    e.Graphics.DrawString("保護者メールの登録", f1, t1, new PointF(20, 16));
                    e.Graphics.DrawString("PINをお忘れの際に必要です。後から変更もできます。", f2, t2, new PointF(22, 48));
                }
                using (var pen = new Pen(Color.FromArgb(210,220,255))) e.Graphics.DrawLine(pen, 0, r.Bottom-1, r.Right, r.Bottom-1);
            };
            this.Controls.Add(header);

            var lbl = new Label { Text = "メールアドレス（必須）", AutoSize = true, Location = new Point(28, 112), ForeColor = Color.FromArgb(70,70,90) };
            this.Controls.Add(lbl);

            txtEmail = new TextBox { Width = 340, Location = new Point(180, 108), Text = defaultEmail ?? "", BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12f) };
            this.Controls.Add(txtEmail);

            var hint = new Label { AutoSize = true, ForeColor = Color.FromArgb(110,110,130), Location = new Point(180, 138), Text = "例）parent@example.com  ※このメール宛にPIN解除コードを送信します。" };
            this.Controls.Add(hint);

            // Red error text, blank until a failed check sets it.
            lblMsg = new Label { AutoSize = true, ForeColor = Color.FromArgb(200,40,40), Location = new Point(28, 168) };
            this.Controls.Add(lblMsg);

            // ボタンは固定位置ではなく、フッターに配置してDPIに強くする
            btnOk = CreatePrimaryButton("登録する");
            btnOk.Location = new Point(420, 108);
            // Normalizes before checking and, on failure, writes the normalized text back into the
            // box so the user edits exactly what was checked.
            btnOk.Click += (s, e) =>
            {
                var em = NormalizeEmail(txtEmail.Text);
                if (!IsValidEmailStrict(em))
                {
                    lblMsg.Text = "正しいメール形式を入力してください。";
                    txtEmail.Text = em;
                    txtEmail.Focus(); txtEmail.SelectAll();
                    return;
                }
                RegisteredEmail = em;
                this.DialogResult = DialogResult.OK; this.Close();
            };
            btnCancel = CreateSecondaryButton("キャンセル");
            btnCancel.Location = new Point(420, 148);
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            // フッター
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(16,10,16,10) };
            // Docked right and auto-sized, so the buttons sit against the footer's right padding
            // in flow order, cancel first and then OK.
            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            // A right margin of 8 with no other margins on cancel sets the gap between it and OK
            // in the left-to-right flow.
            btnCancel.Margin = new Padding(0, 0, 8, 0);
            btnPanel.Controls.Add(btnCancel);
            btnPanel.Controls.Add(btnOk);
            footer.Controls.Add(btnPanel);
            this.Controls.Add(footer);

            // Enter clicks OK and so runs its validation, and Escape clicks cancel, both through
            // the Click handlers above.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private static Button CreatePrimaryButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 120, Height = 36,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Color.FromArgb(19,110,255),
                ForeColor = Color.White,
                Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }
        private static Button CreateSecondaryButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 120, Height = 34,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(210,215,230) },
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40,45,70),
                Font = new Font("Yu Gothic UI", 9f),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Trims the input, turns the ideographic space U+3000 into an ASCII space, shifts
        /// full-width U+FF01 to U+FF5E down by 0xFEE0 onto ASCII, trims again and collapses runs of
        /// spaces. Example: '＠' is U+FF20, and minus 0xFEE0 gives 0x40, '@'. Inner spaces remain
        /// and later fail the address check.
        /// </summary>
        private static string NormalizeEmail(string s)
        {
            if (s == null) return "";
            s = s.Trim();
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\u3000') { sb.Append(' '); continue; }
                if (c >= '\uFF01' && c <= '\uFF5E')
                {
                    sb.Append((char)(c - 0xFEE0)); // 全角→半角
                    continue;
                }
                sb.Append(c);
            }
            // Trimmed a second time because ideographic spaces at either end become ASCII spaces
            // only inside the loop above.
            s = sb.ToString().Trim();
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            return s;
        }

        // かんたん・厳格寄りの簡易検証（RFCフル対応はしない）
        private static bool IsValidEmailStrict(string em)
        {
            // The 254 limit covers the whole address; the local part gets its own limit of 64
            // below.
            if (string.IsNullOrEmpty(em)) return false;
            if (em.Length > 254) return false;

            // Splits at the first '@'; any further '@' lands in the domain, whose pattern does not
            // allow '@', so the address fails there.
            int at = em.IndexOf('@');
            if (at <= 0 || at == em.Length - 1) return false; // @が前後にない
            string local = em.Substring(0, at);
            string domain = em.Substring(at + 1);

            // local-part チェック
            if (local.Length == 0 || local.Length > 64) return false;
            // The local part may use only ASCII letters, digits and the characters . _ % + -.
            if (!System.Text.RegularExpressions.Regex.IsMatch(local, @"^[A-Za-z0-9._%+\-]+$")) return false;

            // domain チェック（最低1つはドット、TLDは2文字以上）
            if (!System.Text.RegularExpressions.Regex.IsMatch(domain, @"^[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$")) return false;

            // local-partの先頭末尾ドットの軽い制約
            if (local.StartsWith(".") || local.EndsWith(".")) return false;
            // domain の先頭末尾ハイフンの軽い制約
            if (domain.StartsWith("-") || domain.EndsWith("-")) return false;
            // 連続ドット禁止
            if (em.IndexOf("..", StringComparison.Ordinal) >= 0) return false;

            return true;
        }
    }
}
