/*
 * Lets a user who forgot the PIN prove ownership by email: it asks a licensing server to send a
 * six-digit code, checks that code with the server, then opens PinSetupForm to set a new PIN. Both
 * buttons post form fields (the email, a machine fingerprint, and either a lock flag or the code)
 * to endpoints under BASE and read back a small JSON object with ok and message. The dialog closes
 * with OK only when the server accepts the code and PinSetupForm also returns OK; every other
 * outcome leaves it open with a status message. The fingerprint is a SHA-1 hex digest of WMI
 * hardware values plus the machine and user names.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.Web.Script.Serialization;

namespace StudyGuard
{
    public class RecoverPinForm : Form
    {
        /// <summary>
        /// Read from the registry on every access, falling back to the built-in default when the
        /// value is missing or not a string; endpoint names are appended directly, so the value
        /// needs a trailing slash.
        /// </summary>
        private static string BASE => Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\StudyGuard", "LicBase", null) as string ?? "https://licensing.example/studyguard/lic/";
        private TextBox txtEmail, txtCode;
        private Button btnSend, btnVerify;
        private Label lblMsg;
        /// <summary>
        /// Sent to the server as the lock flag when a code is requested.
        /// </summary>
        private bool _lockEmail;

        public RecoverPinForm(string defaultEmail, bool lockEmail)
        {
            // Runs before any request is made; the protocol setting applies to the whole process.
            EnsureTls12(); // 先に保険
            _lockEmail = lockEmail;

            this.Text = "PIN をお忘れの場合 — メール認証";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.ClientSize = new Size(540, 240);
            this.BackColor = Color.White;

            // Running vertical position for each row; the hint row adds 20 pixels only when the
            // email is editable, which moves every later row down.
            int y = 18;
            this.Controls.Add(new Label() { Text = "登録メールアドレス", AutoSize = true, Location = new Point(20, y) });
            // A null default becomes an empty box, and the box is read-only when the email came
            // from the license.
            txtEmail = new TextBox() { Width = 360, Location = new Point(160, y - 4), Text = defaultEmail ?? "", ReadOnly = lockEmail };
            this.Controls.Add(txtEmail);
            y += 36;
            if (!lockEmail)
            {
                var hint = new Label() { AutoSize = true, ForeColor = Color.FromArgb(180, 60, 0), Location = new Point(160, y - 8), Text = "※ 登録メールが分からない場合のみ入力可（本人確認用）" };
                this.Controls.Add(hint);
                y += 20;
            }
            btnSend = new Button() { Text = "メールでコードを送る", Width = 180, Location = new Point(340, y - 6) };
            btnSend.Click += BtnSend_Click;
            this.Controls.Add(btnSend);
            y += 40;

            this.Controls.Add(new Label() { Text = "届いた6桁コード", AutoSize = true, Location = new Point(20, y) });
            // MaxLength and the key filter limit the code to at most six digits, but a shorter
            // code is still sent as typed.
            txtCode = new TextBox() { Width = 120, Location = new Point(160, y - 4), MaxLength = 6 };
            txtCode.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            this.Controls.Add(txtCode);
            btnVerify = new Button() { Text = "認証→新しいPINを設定", Width = 220, Location = new Point(320, y - 6) };
            btnVerify.Click += BtnVerify_Click;
            this.Controls.Add(btnVerify);
            y += 44;

            lblMsg = new Label() { AutoSize = true, ForeColor = Color.FromArgb(60, 60, 80), Location = new Point(20, y), MaximumSize = new Size(500, 0) };
            this.Controls.Add(lblMsg);
        }
        // ---- 共通ユーティリティ ----
        private static void EnsureTls12()
        {
            try
            {
                // Each flag starts at 0 so that a member that cannot be read adds nothing to the
                // OR below.
                SecurityProtocolType tls12 = 0, tls11 = 0, tls = 0;
                try { tls12 = SecurityProtocolType.Tls12; } catch { }
                try { tls11 = SecurityProtocolType.Tls11; } catch { }
                tls = SecurityProtocolType.Tls;
                // Process-wide, it affects every later WebClient connection. Turning off
                // Expect100Continue sends the POST body without first waiting for a 100 Continue
                // reply.
                ServicePointManager.SecurityProtocol = tls12 | tls11 | tls;
                ServicePointManager.Expect100Continue = false;
            }
            catch { }
        }

        private void BtnSend_Click(object sender, EventArgs e)
        {
            // Resets the colour, since an earlier failure may have left the label dark red.
            lblMsg.ForeColor = Color.FromArgb(60, 60, 80);
            // The request runs synchronously on the UI thread, so the form does not respond until
            // Post returns.
            lblMsg.Text = "送信中...";
            try
            {
                var url = BASE + "pin_start.php";
                var nv = new NameValueCollection();
                nv["email"] = (txtEmail.Text ?? "").Trim();
                nv["machine"] = GetMachineId();
                // "1" tells the server that the email came from the license rather than being
                // typed by the user.
                nv["lock"] = _lockEmail ? "1" : "0";

                string resp = Post(url, nv);
                // Deserialize turns unparseable JSON into ok = false with the message "invalid
                // json" instead of throwing.
                var j = Deserialize(resp);
                if (j.ok)
                {
                    lblMsg.Text = "送信しました。メールをご確認ください（有効期限10分）。";
                }
                else
                {
                    lblMsg.ForeColor = Color.DarkRed;
                    lblMsg.Text = "送信に失敗しました: " + j.message;
                }
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.DarkRed;
                lblMsg.Text = "送信エラー: " + ex.Message;
            }
        }


        private void BtnVerify_Click(object sender, EventArgs e)
        {
            lblMsg.ForeColor = Color.FromArgb(60, 60, 80);
            lblMsg.Text = "認証中...";
            try
            {
                var url = BASE + "pin_verify.php";
                var nv = new NameValueCollection();
                nv["email"] = (txtEmail.Text ?? "").Trim();
                // Computed the same way as in BtnSend_Click, so both requests carry the same
                // machine id.
                nv["machine"] = GetMachineId();
                nv["code"] = (txtCode.Text ?? "").Trim();

                string resp = Post(url, nv);
                var j = Deserialize(resp);
                if (j.ok)
                {
                    using (var f = new PinSetupForm())
                    {
                        if (f.ShowDialog(this) == DialogResult.OK)
                        {
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                    }
                    // Reached when the code was accepted but the new PIN was not saved; the dialog
                    // stays open so the user can retry.
                    lblMsg.Text = "新しいPINの設定をキャンセルしました。";
                }
                else
                {
                    lblMsg.ForeColor = Color.DarkRed;
                    lblMsg.Text = "認証に失敗しました: " + j.message;
                }
            }
            catch (Exception ex)
            {
                lblMsg.ForeColor = Color.DarkRed;
                lblMsg.Text = "認証エラー: " + ex.Message;
            }
        }



        private static string Post(string url, NameValueCollection nv)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                // Sends the fields as a form-encoded POST; an HTTP error status throws
                // WebException, which the calling handler shows in lblMsg.
                byte[] res = wc.UploadValues(url, "POST", nv);
                return Encoding.UTF8.GetString(res);
            }
        }

        /// <summary>
        /// Field names match the JSON keys; a key missing from the reply leaves its default, false
        /// or null.
        /// </summary>
        private class ApiRes { public bool ok; public string message; }


        private static ApiRes Deserialize(string json)
        {
            var js = new JavaScriptSerializer();
            try { return js.Deserialize<ApiRes>(json); }
            catch { return new ApiRes() { ok = false, message = "invalid json" }; }
        }

        // 既存の machineid 取得と同じ計算（WMI + SHA1）
        private static string GetMachineId()
        {
            try
            {
                string uuid = WmiSingle("Win32_ComputerSystemProduct", "UUID");
                string board = WmiSingle("Win32_BaseBoard", "SerialNumber");
                string pc = Environment.MachineName;
                string user = Environment.UserName;
                // Four parts joined with '|', e.g. "uuid|board|pc|user"; any null part becomes
                // empty, and the hash is always 40 lowercase hex characters.
                string material = (uuid ?? "") + "|" + (board ?? "") + "|" + (pc ?? "") + "|" + (user ?? "");
                return SimpleSha1(material);
            }
            catch
            {
                // If hashing throws, the raw machine name is sent instead of a hash.
                return Environment.MachineName; // フォールバック
            }
        }

        private static string WmiSingle(string cls, string prop)
        {
            try
            {
                // The WQL query is built directly from the class and property names passed in.
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        // Returns the first instance's value and ignores the rest;
                        // Convert.ToString turns a null property into an empty string.
                        try { return Convert.ToString(mo[prop]); }
                        catch { }
                    }
                }
            }
            catch { }
            // Reached when the query fails or finds no instances.
            return null;
        }

        private static string SimpleSha1(string s)
        {
            using (var sha1 = new SHA1Managed())
            {
                byte[] data = Encoding.UTF8.GetBytes(s ?? "");
                byte[] hash = sha1.ComputeHash(data);
                // BitConverter gives "AB-CD-..." and removing the dashes and lowercasing turns the
                // 20-byte hash into 40 hex characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
