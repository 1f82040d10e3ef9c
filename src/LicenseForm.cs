/*
 * Shows a fixed-size, always-on-top license dialog where the user either starts a trial with an
 * e-mail address or activates with a code, and reports each outcome in a message box, setting
 * DialogResult.OK on success. The constructor builds the footer, content and header, fills in a
 * saved e-mail as read-only, captures LicenseManager's status text once, and marks the license
 * expired when a non-perpetual expiry has passed, which recolors the painted header. After
 * normalization, a code starting with 16 hex digits is posted to the server's activate.php and the
 * JSON reply becomes a saved LicenseState. Any other code goes to LicenseManager's offline
 * registration, and button state follows the two text boxes and the status captured at load.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace StudyGuard
{
    public class LicenseForm : Form
    {
        /// <summary>
        /// Read again on every access: the registry value is used when it is a string, otherwise
        /// the built-in default. "activate.php" is appended directly, so a registry value must end
        /// with a slash.
        /// </summary>
        private static string BASE => Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\StudyGuard", "LicBase", null) as string ?? "https://license-server.example/studyguard/lic/";
        private TextBox txtEmail, txtCode;
        private Label lblStatus, lblMsg;
        private Button btnTrial, btnOffline, btnClose;

        /// <summary>
        /// Set only by the constructor; when true, the trial button is hidden for a status that
        /// counts as activated (see UpdateButtons).
        /// </summary>
        private readonly bool _manageMode;
        /// <summary>
        /// Status text captured once in the constructor; UpdateButtons judges activation from this
        /// snapshot, so the buttons do not change after a successful registration while the dialog
        /// stays open.
        /// </summary>
        private readonly string _statusAtLoad;

        /// <summary>
        /// Called just before the activation request. Any failure is swallowed and leaves
        /// ServicePointManager as it was.
        /// </summary>
        private static void EnsureTls12()
        {
            try
            {
                // Starts from SystemDefault and ORs in TLS 1.2, 1.1 and 1.0. Each OR has its own
                // guard, so a failing one does not stop the others.
                var p = System.Net.SecurityProtocolType.SystemDefault;
                try { p |= System.Net.SecurityProtocolType.Tls12; } catch { }
                try { p |= System.Net.SecurityProtocolType.Tls11; } catch { }
                try { p |= System.Net.SecurityProtocolType.Tls; } catch { }
                System.Net.ServicePointManager.SecurityProtocol = p;
                // Stops WebClient from sending an Expect: 100-continue header and waiting for the
                // server's interim reply before it sends the POST body.
                System.Net.ServicePointManager.Expect100Continue = false;
            }
            catch { }
        }
        /// <summary>
        /// Decodes base64url text to a UTF-8 string. '-' and '_' map back to '+' and '/', and the
        /// padding that base64url drops is restored.
        /// </summary>
        private static string B64UrlToString(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // The padding comes from the length mod 4. A 6-character segment gets "==" to reach 8,
            // and a 7-character one gets "=". A length that is 1 mod 4 gets nothing and fails in
            // FromBase64String.
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            byte[] data = Convert.FromBase64String(t);
            return System.Text.Encoding.UTF8.GetString(data);
        }

        // カスタム WebClient（タイムアウト指定）
        private class WebClientEx : System.Net.WebClient
        {
            /// <summary>
            /// Milliseconds applied to every request this client creates; 15000 is 15 seconds.
            /// </summary>
            public int Timeout = 15000;
            /// <summary>
            /// WebClient has no timeout setting of its own, so each WebRequest it builds is
            /// intercepted and given Timeout here.
            /// </summary>
            protected override System.Net.WebRequest GetWebRequest(Uri address)
            {
                var r = base.GetWebRequest(address);
                try { r.Timeout = this.Timeout; } catch { }
                return r;
            }
        }

        /// <summary>
        /// manageMode only affects whether the trial button is offered (see UpdateButtons).
        /// </summary>
        public LicenseForm(bool manageMode = false)
        {
            _manageMode = manageMode;

            Text = "StudyGuard - ライセンス";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; TopMost = true;
            ClientSize = new Size(720, 420);
            Font = new Font("Yu Gothic UI", 9f);
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            Padding = new Padding(0);

            // Footer and content must exist before the e-mail prefill and UpdateButtons below,
            // which touch txtEmail, txtCode, lblStatus and btnTrial. The add order of the three
            // docked panels also feeds WinForms' docking layout.
            BuildFooter();
            BuildContent();
            BuildHeader();

            // Uses the cached license if there is one, otherwise loads it. Any exception leaves
            // the e-mail box editable.
            try {
                var st = LicenseManager.Current ?? LicenseManager.Load();
                if (st != null && !string.IsNullOrWhiteSpace(st.Email)) {
                    txtEmail.Text = st.Email;
                    txtEmail.ReadOnly = true;
                    txtEmail.BackColor = System.Drawing.Color.WhiteSmoke;
                }
            } catch {}

            // SafeStatus turns a throwing StatusDetail into a fixed fallback text, so the snapshot
            // is never null.
            _statusAtLoad = SafeStatus();
            lblStatus.Text = _statusAtLoad;
            UpdateButtons();

            // 期限切れ判定
            try {
                // Expired only when the plan is not exactly "perp" (compared lowercase), an expiry
                // is set (not DateTime.MinValue), and the current UTC time is past it. An
                // exception resets the flag to false.
                var lic = LicenseManager.Current ?? LicenseManager.Load();
                if (lic != null)
                {
                    var plan = (lic.Plan ?? "").ToLowerInvariant();
                    if (plan != "perp" && lic.ExpiresAtUtc != DateTime.MinValue && DateTime.UtcNow > lic.ExpiresAtUtc)
                        _expired = true;
                }
            } catch { _expired = false; }
            // Forces a repaint so the header picks up _expired; the header's Paint handler reads
            // the flag each time it draws.
            Invalidate();
        }
/// <summary>
/// Read by the header's Paint handler to switch between the red "expired" palette and texts and the
/// normal blue ones.
/// </summary>
private bool _expired = false;

// ===== 画面構成 =====
private void BuildHeader()
{
    var header = new Panel { Dock = DockStyle.Top, Height = 96 };
    // Redraws the whole header on each paint: a vertical gradient, a title, a subtitle and a
    // bottom border line. Fonts, brushes and pen are created and disposed per paint.
    header.Paint += (s, e) =>
    {
        var g = e.Graphics;
        var r = header.ClientRectangle;
        // Each color and text below is picked by _expired, so an expired license shows reddish
        // tones and the renewal message.
        var c1 = _expired ? Color.FromArgb(255, 244, 244) : Color.FromArgb(248, 250, 255);
        var c2 = _expired ? Color.FromArgb(255, 228, 228) : Color.FromArgb(220, 238, 254);
        using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(r, c1, c2, 90f)) g.FillRectangle(br, r);
        using (var f1 = new Font("Yu Gothic UI", 16f, FontStyle.Bold))
        using (var f2 = new Font("Yu Gothic UI", 9f))
        using (var brt = new SolidBrush(_expired ? Color.FromArgb(160, 22, 22) : Color.FromArgb(30, 35, 60)))
        using (var brs = new SolidBrush(_expired ? Color.FromArgb(200, 40, 40) : Color.FromArgb(92, 103, 132)))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var title = _expired ? "有効期限が切れました" : "ライセンス";
            var sub = _expired ? "ライセンスキーの入力または購入で継続できます。"
                                 : "メールで体験版を開始／オフラインコードで有効化できます。";
            g.DrawString(title, f1, brt, new PointF(22, 14));
            g.DrawString(sub, f2, brs, new PointF(24, 52));
        }
        using (var pen = new Pen(_expired ? Color.FromArgb(255, 180, 180) : Color.FromArgb(210, 220, 255)))
            g.DrawLine(pen, 0, r.Bottom - 1, r.Right, r.Bottom - 1);
    };
    Controls.Add(header);
}

private void BuildContent()
{
    // Nine rows with two columns. The label column is a fixed 200 pixels and the input column
    // takes the rest.
    var tbl = new TableLayoutPanel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(22, 12, 22, 8),
        ColumnCount = 2,
        RowCount = 9
    };
    tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
    tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    // Rows 0 and 8 share the leftover height 50/50, which centers rows 1–7 vertically. Row 8 also
    // holds lblMsg.
    tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); // 上スペース
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); // 下スペース
    Controls.Add(tbl);

    var spacerTop = new Panel { Dock = DockStyle.Fill };
    tbl.Controls.Add(spacerTop, 0, 0); tbl.SetColumnSpan(spacerTop, 2);

    // 現在の状態
    var lbl = new Label { Text = "現在の状態", AutoSize = true, ForeColor = Color.FromArgb(92, 103, 132), Margin = new Padding(0, 3, 12, 6) };
    // Row 1 pairs the caption with lblStatus. Row 2 has no controls.
    tbl.Controls.Add(lbl, 0, 1);
    lblStatus = new Label { AutoSize = true, ForeColor = Color.FromArgb(40, 45, 70), Margin = new Padding(0, 3, 0, 6) };
    tbl.Controls.Add(lblStatus, 1, 1);

    // メール
    var lbl2 = new Label { Text = "メールアドレス（必須）", AutoSize = true, Margin = new Padding(0, 12, 12, 6) };
    // The caption sits in row 3, column 0 and its text box in row 4, column 1, so the box appears
    // one row lower and to the right. The code fields in rows 6 and 7 follow the same layout.
    tbl.Controls.Add(lbl2, 0, 3);
    txtEmail = new TextBox
    {
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 12f),
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 2, 0, 4)
    };
    txtEmail.TextChanged += (s, e) => UpdateButtons();
    tbl.Controls.Add(txtEmail, 1, 4);

    var lblNote = new Label
    {
        Text = "※ PIN をお忘れの際のメール認証に使用します。受信できるアドレスを登録してください。",
        AutoSize = true,
        ForeColor = Color.FromArgb(120, 128, 150),
        Margin = new Padding(0, 0, 0, 10)
    };
    tbl.Controls.Add(lblNote, 0, 5); tbl.SetColumnSpan(lblNote, 2);

    // コード
    var lbl3 = new Label { Text = "ライセンスコード", AutoSize = true, Margin = new Padding(0, 8, 12, 6) };
    tbl.Controls.Add(lbl3, 0, 6);
    txtCode = new TextBox
    {
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Consolas", 11f),
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 2, 0, 10)
    };
    txtCode.TextChanged += (s, e) => UpdateButtons();
    tbl.Controls.Add(txtCode, 1, 7);

    // メッセージ
    lblMsg = new Label { AutoSize = true, ForeColor = Color.FromArgb(200, 40, 40), Margin = new Padding(0) };
    // Spans both columns so longer error messages from ShowError are not squeezed into the
    // 200-pixel label column.
    tbl.Controls.Add(lblMsg, 0, 8); tbl.SetColumnSpan(lblMsg, 2);
}

private void BuildFooter()
{
    var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(22, 8, 22, 16) };
    // Docked right with RightToLeft flow, so the first button added ends up at the far right.
    var flow = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true };
    footer.Controls.Add(flow);
    Controls.Add(footer);

    // モダンボタンの生成
    btnClose   = CreateSecondaryButton("閉じる");
    btnClose.Click += (s, e) => Close();

    btnOffline = CreatePrimaryOutlineButton("コードで有効化");
    btnOffline.Click += (s, e) => DoOffline();

    btnTrial   = CreatePrimaryButton("体験版としてスタート");
    btnTrial.Click += (s, e) => DoTrial();

    // Resulting order from right to left: Close, code activation, trial.
    flow.Controls.Add(btnClose); // RightToLeft
    flow.Controls.Add(btnOffline);
    flow.Controls.Add(btnTrial);
}

/// <summary>
/// The three button factories share size, padding and margin and differ only in colors and border.
/// The nested FlatAppearance initializer sets properties on the button's existing appearance
/// object.
/// </summary>
private Button CreatePrimaryButton(string text)
{
    return new Button {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(16, 8, 16, 8),
        Margin = new Padding(8, 4, 0, 4),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(0, 122, 255),
        ForeColor = Color.White,
        FlatAppearance = { BorderSize = 0 }
    };
}

private Button CreatePrimaryOutlineButton(string text)
{
    return new Button {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(16, 8, 16, 8),
        Margin = new Padding(8, 4, 0, 4),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        ForeColor = Color.FromArgb(0, 122, 255),
        FlatAppearance = { BorderColor = Color.FromArgb(0, 122, 255), BorderSize = 1 }
    };
}

private Button CreateSecondaryButton(string text)
{
    return new Button {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(16, 8, 16, 8),
        Margin = new Padding(8, 4, 0, 4),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        ForeColor = Color.FromArgb(60, 70, 90),
        FlatAppearance = { BorderColor = Color.FromArgb(210, 214, 222), BorderSize = 1 }
    };
}

        /// <summary>
        /// The e-mail check is always applied here, even when the box is read-only. On failure the
        /// message is shown and the dialog stays open for another try.
        /// </summary>
        private void DoTrial()
        {
            var email = (txtEmail.Text ?? "").Trim();
            if (!IsValidEmail(email)) { ShowError("メールアドレスを確認してください。"); return; }
            string msg;
            // LicenseManager decides the outcome and supplies the message for both cases. Only
            // success closes the dialog with OK.
            if (LicenseManager.TryActivateTrialOnce(email, out msg))
            {
                MessageBox.Show(this, msg, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            }
            else
            {
                MessageBox.Show(this, msg, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Validates input, then picks online activation or offline registration by the shape of
        /// the normalized code.
        /// </summary>
        private void DoOffline()
        {
            string email = (txtEmail.Text ?? "").Trim();
            string code  = (txtCode.Text ?? "").Trim();

            // A read-only e-mail came from the saved license, so its format is not rechecked.
            if (!IsValidEmail(email) && !txtEmail.ReadOnly)
            { ShowError("メールアドレスを確認してください。"); return; }
            if (string.IsNullOrEmpty(code))
            { ShowError("ライセンスコードを入力してください。"); return; }

            // ---- 入力コードの正規化（オンライン用・オフライン用の共通）----
            // 指定の区切り文字をすべて除去/統一 → 小文字化せず、末尾にスペース等が残る事故を防止
            string norm = code ?? "";
            // Normalization removes ASCII hyphens and spaces, then any run of whitespace,
            // ideographic or no-break spaces and Unicode dash variants, and uppercases the result.
            // Example: "ab12-cd34 ef56‐7890" becomes "AB12CD34EF567890".
            norm = norm.Replace("-", "").Replace(" ", "");
            // 各種ハイフン／半角・全角スペースを除去（.NET4.0互換の固定文字クラス）
            norm = System.Text.RegularExpressions.Regex.Replace(norm, @"[\u3000\u00A0\s\-‐‑‒–—―]+", "");
            // The pattern that follows is anchored only at the start, so any normalized code whose
            // first 16 characters are hex goes online. The offline branch further down receives
            // the original code, not norm.
            norm = norm.ToUpperInvariant();

            // 16 桁の HEX ならオンライン、それ以外はオフラインコードとみなす
            if (System.Text.RegularExpressions.Regex.IsMatch(norm, @"^[0-9A-F]{16}"))
            {
                // ▼▼ オンライン有効化（推奨）▼▼
                var oldCursor = this.Cursor;
                // DoEvents lets the wait cursor paint before the synchronous upload blocks the UI
                // thread. The finally block restores both cursor settings.
                this.UseWaitCursor = true;
                this.Cursor = Cursors.WaitCursor;
                Application.DoEvents();
                try
                {
                    EnsureTls12();
                    // Disposed at the end of the block. The Timeout here repeats the class
                    // default.
                    using (var wc = new WebClientEx { Timeout = 15000 })
                    {
                        wc.Encoding = System.Text.Encoding.UTF8;
                        wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "StudyGuard/1.0";

                        var form = new System.Collections.Specialized.NameValueCollection();
                        // Sent as form-encoded POST fields: key, email and device_id.
                        form["key"] = norm;        // ★ 正規化した 16 桁 HEX を送信
                        form["email"] = email;
                        // Falls back to the Windows machine name when GetMachineId throws.
                        try { form["device_id"] = LicenseManager.GetMachineId(); }
                        catch { form["device_id"] = Environment.MachineName; }

                        string ENDPOINT = BASE + "activate.php";

                        string body;
                        try
                        {
                            // UploadValues blocks until the reply arrives or the 15-second timeout
                            // raises a WebException.
                            var data = wc.UploadValues(ENDPOINT, "POST", form);
                            body = System.Text.Encoding.UTF8.GetString(data);
                        }
                        catch (System.Net.WebException wex)
                        {
                            string errMsg = "サーバーに接続できませんでした";
                            try
                            {
                                // Appends the server's error body when there is one. When no
                                // response exists, reading it throws and the inner catch keeps the
                                // plain message.
                                using (var sr = new System.IO.StreamReader(wex.Response.GetResponseStream()))
                                {
                                    var txt = sr.ReadToEnd();
                                    if (!string.IsNullOrEmpty(txt)) errMsg += "\n" + txt;
                                }
                            }
                            catch { }
                            MessageBox.Show(this, errMsg, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // JSON を辞書に
                        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                        // The reply is expected to be a JSON object. A parse failure or a
                        // non-object reaches the outer catch and shows as "エラー: …".
                        var obj = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);

                        // Success requires an "ok" key whose value converts to true. A missing key
                        // counts as failure.
                        bool ok = obj.ContainsKey("ok") && Convert.ToBoolean(obj["ok"]);
                        if (!ok)
                        {
                            // The reason prefers "message", then "error", then a default text.
                            string reason = obj.ContainsKey("message") ? Convert.ToString(obj["message"])
                                          : obj.ContainsKey("error")   ? Convert.ToString(obj["error"])
                                          : "認証に失敗しました";
                            MessageBox.Show(this, reason, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // ---- 応答（両レイアウト対応）----
                        string lic = Convert.ToString(obj["license"]);
                        // A missing "license" key throws KeyNotFoundException into the outer
                        // catch. Convert.ToString of a null value yields an empty string, which
                        // splits into one part and is rejected.
                        var parts = (lic != null) ? lic.Split('.') : new string[0];
                        if (parts.Length != 2) { MessageBox.Show(this, "不正なライセンス応答", "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                        // Only the first dot-separated part is decoded here. It holds the JSON
                        // payload with plan and expiry.
                        var payloadJson = B64UrlToString(parts[0]);
                        var payload = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(payloadJson);

                        // An absent plan defaults to "1y".
                        string planRaw = payload.ContainsKey("plan") ? Convert.ToString(payload["plan"]) : null;
                        if (planRaw == null) planRaw = "1y";
                        string planRaw2 = planRaw;

                        string tokenExpires = payload.ContainsKey("expires") ? Convert.ToString(payload["expires"]) : null;
                        string topExpires   = (obj.ContainsKey("expires") && obj["expires"] != null) ? Convert.ToString(obj["expires"]) : null;

                        var st = LicenseManager.Load() ?? new LicenseState();
                        // "trial" in any letter case is stored as "TRIAL"; other plans keep the
                        // server's spelling.
                        st.Plan = string.Equals(planRaw2, "trial", StringComparison.OrdinalIgnoreCase) ? "TRIAL" : planRaw2;
                        st.Email = email;
                        st.Mode  = "online";
                        st.ActivatedAtUtc = DateTime.UtcNow;
                        // Expiry prefers the payload's "expires", then the top-level one, then an
                        // estimate from the plan (see DecideExpiryUtc).
                        st.ExpiresAtUtc   = DecideExpiryUtc(st.Plan, tokenExpires, topExpires);
                        st.Raw = lic;

                        // 表示ラベル（必要なら端末数も）
                        string lbl = FormatPlanLabel(planRaw2);
                        // Missing seat fields default to 1 each. A missing remaining count is
                        // total minus used, e.g. 3 total and 1 used gives 2.
                        int  seatsTotal2 = obj.ContainsKey("seats_total") ? Convert.ToInt32(obj["seats_total"]) : 1;
                        int  seatsUsed2  = obj.ContainsKey("seats_used")  ? Convert.ToInt32(obj["seats_used"])  : 1;
                        int  seatsRest2  = obj.ContainsKey("seats_remaining") ? Convert.ToInt32(obj["seats_remaining"]) : (seatsTotal2 - seatsUsed2);

                        // Any plan containing "perp" shows "no limit" instead of a date; otherwise
                        // the expiry is shown as a local date.
                        string exp2 = (st.Plan ?? "").ToLowerInvariant().Contains("perp")
                                       ? "制限なし"
                                       : st.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd");

// 登録済み端末チェック
bool already = obj.ContainsKey("already_activated") && Convert.ToBoolean(obj["already_activated"]);
// An "already_activated" reply ends the flow here, before Save: the license state is not written
// and the dialog stays open.
if (already)
{
    // この端末は既に登録済み
    MessageBox.Show(
        this,
        "この端末はすでに登録済みです。",
        "StudyGuard",
        MessageBoxButtons.OK,
        MessageBoxIcon.Warning
    );
    return;
}

// まだ登録していない端末 
                        
                        LicenseManager.Save(st);

                        // The success text combines the plan label, expiry and seat usage before
                        // the dialog closes with OK.
                        var sb = new System.Text.StringBuilder();
                        sb.Append("ライセンスを登録しました")
                        .Append("（").Append(lbl).Append("）。")
                        .AppendLine();
                        sb.Append("有効期限: ").Append(exp2).AppendLine();
                        sb.Append("使用中: ").Append(seatsUsed2).Append("/").Append(seatsTotal2)
                        .Append("  残り有効台数: ").Append(seatsRest2);

                        MessageBox.Show(this, sb.ToString(), "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        DialogResult = DialogResult.OK; 
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything not handled above, such as JSON parse errors or missing
                    // keys, and keeps the dialog open.
                    MessageBox.Show(this, "エラー: " + ex.Message, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns, so the wait
                    // cursor never stays on.
                    this.UseWaitCursor = false;
                    this.Cursor = oldCursor;
                }
                // ▲▲ ここまで ▲▲
                return;
            }

            // ---- ここから下：従来どおりのオフライン（シリアルコード）入力 ----
            string message;
            // Codes that did not match the hex pattern are passed unnormalized, with the trimmed
            // e-mail, to LicenseManager, which supplies the message for either outcome.
            if (LicenseManager.TryRegisterOffline(code, email, out message))
            {
                MessageBox.Show(this, message, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            }
            else
            {
                MessageBox.Show(this, message, "StudyGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ===== ユーティリティ =====
        private static string FormatPlanLabel(string planRaw)
        {
            // Null or empty plans read as a one-year license.
            if (string.IsNullOrEmpty(planRaw)) return "1年ライセンス";
            try
            {
                string p = planRaw.ToLowerInvariant();
                // Plans take the form "school<number>_<N>y" or "school<number>_perp". Example:
                // "school30_1y" gives "教室 30台 / 1年".
                if (p.StartsWith("school"))
                {
                    var m = Regex.Match(p, @"^school(\d+)_(\d+y|perp)$");
                    if (m.Success)
                    {
                        int tier=0; int.TryParse(m.Groups[1].Value, out tier);
                        string term=m.Groups[2].Value;
                        // A tier of 160 is shown as 60 seats; any other tier is shown as its own
                        // number.
                        int seats=(tier==160)?60:tier;
                        string termText=(term=="perp")?"永続":term.Replace("y","年");
                        return (term=="perp") ? string.Format("教室 {0}台 / 永続", seats) : string.Format("教室 {0}台 / {1}", seats, termText);
                    }
                }
                if (p=="perp") return "永続ライセンス";
                // Lowercased before matching, so "2Y" and "2y" both give "2年ライセンス".
                if (p.EndsWith("y")) return p.Replace("y","年")+"ライセンス";
            }
            catch {}
            // A plan that fits none of the shapes, such as "trial", is returned unchanged in its
            // original case.
            return planRaw; // 想定外はそのまま
        }

        /// <summary>
        /// Returns a UTC expiry. An explicit date wins when it parses; otherwise the date is
        /// estimated from the plan.
        /// </summary>
        private static DateTime DecideExpiryUtc(string plan, string tokenExpires, string topLevelExpires)
        {
            // 優先：ペイロード → 応答トップレベル
            string s = !string.IsNullOrEmpty(tokenExpires) ? tokenExpires : topLevelExpires;
            DateTime dt;
            // TryParse uses the current culture. A parsed value of unspecified kind is treated as
            // local time by ToUniversalTime.
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, out dt))
                return dt.ToUniversalTime();

            // フォールバック：プランから推定（1年 or 永年）
            if (!string.IsNullOrEmpty(plan) && plan.IndexOf("perp", StringComparison.OrdinalIgnoreCase) >= 0)
                return DateTime.UtcNow.AddYears(200);
            // With no parsable date, a plan containing "perp" gets 200 years from now and any
            // other plan gets one year.
            return DateTime.UtcNow.AddYears(1);
        }

        // ===== バリデーション（メールは保護）=====
        private void UpdateButtons() {
            // A read-only (prefilled) e-mail always counts as valid.
            bool validEmail = IsValidEmail(txtEmail.Text) || txtEmail.ReadOnly;
            bool hasCode    = !string.IsNullOrWhiteSpace(txtCode.Text);

            bool activated  = IsActivatedOrTrial(_statusAtLoad);
            bool unactivated= IsUnactivated(_statusAtLoad);

            // Trial is offered when the load-time status reads as unactivated, or outside manage
            // mode when it does not read as activated. The fallback status from SafeStatus matches
            // neither, so it shows the button only outside manage mode.
            btnTrial.Visible = unactivated || (!_manageMode && !activated);
            if (btnTrial.Visible) btnTrial.Enabled = validEmail;

            // Code activation needs both a usable e-mail and a non-blank code.
            btnOffline.Enabled = validEmail && hasCode;

            if (!validEmail) lblMsg.Text = "";
        }
        /// <summary>
        /// Case-insensitive substring test against the status text. "inactive" also contains
        /// "active", so such a status counts here as well.
        /// </summary>
        private static bool IsActivatedOrTrial(string status)
        {
            if (string.IsNullOrEmpty(status)) return false;
            status = status.ToLowerInvariant();
            return status.Contains("体験版") || status.Contains("アクティブ") || status.Contains("active");
        }
        /// <summary>
        /// Empty or null status counts as unactivated.
        /// </summary>
        private static bool IsUnactivated(string status)
        {
            if (string.IsNullOrEmpty(status)) return true;
            status = status.ToLowerInvariant();
            return status.Contains("未アクティブ") || status.Contains("inactive") || status.Contains("not active") || status.Contains("not activated");
        }
        /// <summary>
        /// Guarded because ShowError can be reached only after BuildContent creates lblMsg. Resets
        /// the color to red each time.
        /// </summary>
        private void ShowError(string msg) { if (lblMsg != null) { lblMsg.ForeColor = Color.FromArgb(200,40,40); lblMsg.Text = msg; } }

        /// <summary>
        /// Any exception from StatusDetail becomes the fixed text "不明".
        /// </summary>
        private string SafeStatus() {
            try { return LicenseManager.StatusDetail(); }
            catch { return "不明"; }
        }
        /// <summary>
        /// Null or empty input returns false before the regex runs, and the text is trimmed before
        /// matching.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return false;
            try { return System.Text.RegularExpressions.Regex.IsMatch(email.Trim(), @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}"); }
            catch { return false; }
        }
    }
}
