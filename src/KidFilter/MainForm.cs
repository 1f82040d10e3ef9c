/*
 * Builds the main settings window of a parental web filter: a header with license status, a
 * browser-protection card, a mode selector, and either a blocklist card or an allowlist card, plus
 * footer actions. On construction it loads saved settings through StateStore and live browser
 * policy through PolicyManager, then fills the lists from them. Most edits stay in the controls
 * until Save and Apply copies them into the shared AppState, saves it, and pushes browser policy
 * plus either a PAC allowlist or a URL blocklist. Custom block entries are the exception: adding
 * them singly, by bundle or by CSV writes state to disk at once. The allowlist lives outside
 * AppState as two files in the data directory, a domain list and a mode flag file. Closing or
 * minimizing hides the window to the notification area, reopening asks for the PIN, and only the
 * tray exit item ends the process.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Diagnostics;

using StudyGuard;

namespace KidFilter
{
    /// <summary>
    /// The form is both the settings UI and the owner of the tray icon, so it stays alive while
    /// hidden and every handler works on the same state object and controls.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Replaced by LoadState at construction and after a hard reset; custom block entries are
        /// written into it directly, while checkbox and mode values reach it only through
        /// UpdateStateFromUI.
        /// </summary>
        private AppState state;
		private bool _startSilent = false;
        
        // Controls
        private CheckBox chkForceSafe;
        private CheckBox chkYtRestrict;
        /// <summary>
        /// These two private-browsing checkboxes are not stored in AppState; LoadState reads them
        /// from live policy and SaveAndApplyAll writes them straight back to policy.
        /// </summary>
        private CheckBox chkEdgeNoInPrivate;
        private CheckBox chkChromeNoIncognito;

        private Panel cardBrowser;
        private Panel cardMode;
        /// <summary>
        /// cardBlock and cardWhitelist are placed at the same location; UpdateModeUi makes exactly
        /// one of them visible.
        /// </summary>
        private Panel cardBlock;
        private Panel cardWhitelist;
        
        private Label lblWhitelistHint;
        private Label lblSafeDesc;
        private Label lblYtDesc;
        private Label lblBlockHint;

        private Label lblBundle;
        /// <summary>
        /// Holds catalog keys, then optionally a separator row and rows prefixed with "[custom] ";
        /// UpdateStateFromUI parses these display strings back, so the row text format must stay in
        /// step with it.
        /// </summary>
        private CheckedListBox listSites;

        private TextBox txtUrl;
        private Button btnAdd;
        private Button btnUtilities;
        private Button btnHardReset;
        private Button btnSaveApply;
        private Button btnExit;
        private RadioButton rdoModeBlock;
        private RadioButton rdoModeWhitelist;
        /// <summary>
        /// The only in-memory copy of the allowlist; it reaches disk and the PAC only when Save and
        /// Apply runs.
        /// </summary>
        private ListBox lstWhitelist;
        private TextBox txtWhitelistAdd;
        private Button btnWhitelistAdd;
        private Button btnWhitelistRemove;
        private Button btnWhitelistAddGoogle;
        private Button btnWhitelistAddYahooKids;
        private Button btnWhitelistAddNhk;
        private Button btnImportCsvWL, btnExportCsvWL, btnImportCsvBL, btnExportCsvBL;
        private Button btnBundleOverseas, btnBundleSNS, btnBundleShopping, btnBundleDating;

        // Tray
        private NotifyIcon notifyIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Set only by ExitApp; while it is false, a user close and a minimize both hide the window
        /// instead of ending the process.
        /// </summary>
        private bool _exitRequested = false;

        /// <summary>
        /// Both allowlist files sit in the same data directory that StateStore uses for saved
        /// settings.
        /// </summary>
        private string GetWLDir()
        {
            return StateStore.DataDir();
        }
        private string GetWLPath()
        {
            return Path.Combine(GetWLDir(), "whitelist.txt");
        }
        /// <summary>
        /// Only the existence of this file matters: LoadWhitelistState picks allowlist mode when it
        /// exists, and SaveWhitelistState creates or deletes it.
        /// </summary>
        private string GetWLEnableFlag()
        {
            return Path.Combine(GetWLDir(), "whitelist.on");
        }
        
        /// <summary>
        /// Controls are created at fixed pixel positions first, and the loading calls come last
        /// because LoadState, LoadWhitelistState and RefreshLists write into controls that must
        /// already exist.
        /// </summary>
        public MainForm()
        {
            // Form Setup
            this.Text = "StudyGuard（日本語版）";
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox=false;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            ClientSize = new Size(920, 820);
            StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(249, 250, 255);
            this.DoubleBuffered = true;
            this.MinimumSize = new Size(900, 800);

            // --- Tray Handling ---
            trayMenu = new ContextMenuStrip();
            // The tray reset item runs the same PIN check as the footer reset button before
            // calling HardResetAll, so both paths are gated alike.
            trayMenu.Items.Add("開く", null, delegate { RestoreFromTray(); });
            trayMenu.Items.Add("全解除", null, delegate { if (!LicenseUI.RequirePinAlways(this)) return; HardResetAll(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("終了", null, delegate { ExitApp(); });
            
            notifyIcon = new NotifyIcon();
            notifyIcon.Text = "StudyGuard";
            // The icon path is relative, so it is resolved against the working directory; if
            // loading fails the system shield icon is used.
            try { notifyIcon.Icon = new Icon("StudyGuard.ico"); } catch { notifyIcon.Icon = SystemIcons.Shield; }
            notifyIcon.ContextMenuStrip = trayMenu;
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick += delegate { RestoreFromTray(); };
            
            // Minimizing to tray
            this.Resize += delegate
            {
                // Minimizing sends the window to the tray; the flag check keeps this out of the
                // way during ExitApp, and RestoreFromTray asks for the PIN again before the window
                // is shown.
                if (WindowState == FormWindowState.Minimized && !_exitRequested)
                {
                    Hide();
                    ShowInTaskbar = false;
                    try { LicenseUI.ResetSession(); } catch { }
                    notifyIcon.BalloonTipTitle = "StudyGuard"; notifyIcon.BalloonTipText = "通知領域に常駐しています。アイコンをダブルクリックで開きます。";
                    try { notifyIcon.ShowBalloonTip(1500); } catch { }
                }
            };

            // --- Logo & Header Layout ---
            Panel header = new Panel();
            header.Location = new Point(0,0);
            // Width is taken from the client size at this moment, and the left/right anchors then
            // stretch the header with the form.
            header.Size = new Size(ClientSize.Width, 78);
            header.BackColor = Color.Transparent;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // An angle of 0 makes the gradient run left to right across the header.
            header.Paint += delegate(object s, PaintEventArgs e) {
                // gradient bar
                using(LinearGradientBrush br = new LinearGradientBrush(header.ClientRectangle, Color.FromArgb(238,242,255), Color.FromArgb(224,242,254), 0f)) {
                    e.Graphics.FillRectangle(br, header.ClientRectangle);
                }
                using(Pen pen = new Pen(Color.FromArgb(210,220,255))) {
                    // Drawing at Height-1 keeps the bottom separator inside the panel, since a
                    // line at Height would be clipped.
                    e.Graphics.DrawLine(pen, 0, header.Height-1, header.Width, header.Height-1);
                }
            };
            this.Controls.Add(header);

            // Left title block
            Label title = new Label();
            title.Text = "StudyGuard — 保護者向けフィルタ";
            title.AutoSize = false;
            title.AutoEllipsis = true;
            title.Font = new Font("Yu Gothic UI", 14f, FontStyle.Bold);
            title.Location = new Point(16,12);
            title.Size = new Size(480, 26);
            Label subtitle = new Label();
            subtitle.Text = "指定サイトブロック／ホワイトリスト + ブラウザ保護（PAC + URLBlocklist｜hosts/DNS不使用）";
            subtitle.AutoSize = false;
            subtitle.AutoEllipsis = true;
            subtitle.Font = new Font("Yu Gothic UI", 9f);
            subtitle.ForeColor = Color.FromArgb(70,70,90);
            subtitle.Location = new Point(18, 40);
            subtitle.Size = new Size(680, 18);
            header.Controls.Add(title);
            header.Controls.Add(subtitle);

            // Right side: license status / buttons
            Label licStatus = new Label()
            {
                Name = "licStatus",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Yu Gothic UI", 9f)
            };
            licStatus.AutoEllipsis = true;
            licStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Button btnLic = StyleButtonSecondary(new Button());
            btnLic.Text = "ライセンス...";
            btnLic.Size = new Size(110, 26);
            btnLic.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Button btnBuy = StyleButtonPrimary(new Button());
            btnBuy.Text = "購入する";
            btnBuy.Size = new Size(100, 26);
            btnBuy.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            header.Controls.Add(licStatus);
            header.Controls.Add(btnLic);
            header.Controls.Add(btnBuy);

            // Layout right-side controls dynamically
            Action layoutHeader = () => {
                int right = header.ClientSize.Width - 16;
                btnBuy.Location = new Point(right - btnBuy.Width, 12);
                btnLic.Location = new Point(btnBuy.Left - 8 - btnLic.Width, 12);
                int availW = Math.Min(380, Math.Max(220, header.ClientSize.Width / 3));
                licStatus.Size = new Size(availW, 26);
                licStatus.Location = new Point(btnLic.Left - 12 - availW, 12);
            };
            header.Resize += (s,e)=>layoutHeader();
            // Called once now because Resize only fires when the header size later changes.
            layoutHeader();

            // Falls back to empty text if the license status cannot be read; it is read again
            // after the license dialog closes so changes made there show up.
            try { licStatus.Text = LicenseManager.StatusDetail(); } catch { licStatus.Text = ""; }
            btnLic.Click += (s, e) =>
            {
                using (LicenseForm lf = new LicenseForm(false) { StartPosition = FormStartPosition.CenterParent })
                {
                    lf.ShowDialog(this);
                }
                try { licStatus.Text = LicenseManager.StatusDetail(); } catch { }
            };
            btnBuy.Click += delegate(object sender, EventArgs ev) {
                // Opens the purchase page through the shell's default handler; a failure to launch
                // is ignored.
                try { Process.Start("https://vendor.example/studyguard/#pricing"); } catch {}
            };

            // Browser Section
            cardBrowser = CreateCard(new Point(24, 94), new Size(872, 120), "ブラウザ保護");
            this.Controls.Add(cardBrowser);
            chkForceSafe = new CheckBox(){
                Text="セーフサーチを有効(推奨)",
                Font=new Font("Yu Gothic UI",10f),
                AutoSize=true,
                Location=new Point(20,40)
            }; cardBrowser.Controls.Add(chkForceSafe);

            chkYtRestrict = new CheckBox(){
                Text="YouTube制限(推奨)",
                Font=new Font("Yu Gothic UI",10f),
                AutoSize=true,
                Location=new Point(220,40)
            }; cardBrowser.Controls.Add(chkYtRestrict);

            chkEdgeNoInPrivate = new CheckBox(){
                Text="EdgeのInPrivateを無効化",
                Font=new Font("Yu Gothic UI",10f),
                AutoSize=true,
                Location=new Point(400,40)
            }; cardBrowser.Controls.Add(chkEdgeNoInPrivate);

            chkChromeNoIncognito = new CheckBox(){
                Text="Chromeのシークレットを無効化",
                Font=new Font("Yu Gothic UI",10f),
                AutoSize=true,
                Location=new Point(620,40)
            }; cardBrowser.Controls.Add(chkChromeNoIncognito);

            lblSafeDesc = new Label(){
                Text="セーフサーチ：検索結果から成人向けや危険サイトを非表示にします。",
                AutoSize=true,
                Font=new Font("Yu Gothic UI",9f),
                ForeColor=Color.FromArgb(110,110,130),
                Location=new Point(20,64)
            }; cardBrowser.Controls.Add(lblSafeDesc);

            lblYtDesc = new Label(){
                Text="YouTube制限：ライブ配信などの閲覧を制限します。",
                AutoSize=true,
                Font=new Font("Yu Gothic UI",9f),
                ForeColor=Color.FromArgb(110,110,130),
                Location=new Point(20,82)
            }; cardBrowser.Controls.Add(lblYtDesc);

            // Mode Section (Blocklist vs Allowlist)
            cardMode = CreateCard(new Point(24, 230), new Size(872, 86), "閲覧モード（どちらか一方を選択）");
            this.Controls.Add(cardMode);
            // Both radios share cardMode, so WinForms keeps them mutually exclusive; a switch
            // fires CheckedChanged on both buttons, and UpdateModeUi gives the same result each
            // time, so the double call does no harm.
            rdoModeBlock = new RadioButton(){Text="ブロックリスト", AutoSize=true, Location=new Point(20,40)};
            rdoModeWhitelist = new RadioButton(){Text="ホワイトリスト（許可したサイトだけ見られます）", AutoSize=true, Location=new Point(160,40)};
            rdoModeBlock.CheckedChanged += delegate { UpdateModeUi(); };
            rdoModeWhitelist.CheckedChanged += delegate { UpdateModeUi(); };
            cardMode.Controls.Add(rdoModeBlock);
            cardMode.Controls.Add(rdoModeWhitelist);

            // Block Sites Section (swap visibility)
            cardBlock = CreateCard(new Point(24, 326), new Size(872, 320), "ブロックするサイト（✔=遮断）");
            this.Controls.Add(cardBlock);
            lblBlockHint = new Label()
            {
                AutoSize = true,
                Location = new Point(20,40),
                ForeColor = Color.FromArgb(110,110,130),
                Text = "よく使うサービスにチェックを入れるか、URL/ドメインを追加してください。CSVで一括登録・書き出しもできます。"
            };
            cardBlock.Controls.Add(lblBlockHint);
            // CheckOnClick makes a single click toggle the check instead of first selecting the
            // row.
            listSites = new CheckedListBox(){
                CheckOnClick=true,
                Font=new Font("Yu Gothic UI",10f),
                Location=new Point(20,66),
                Size=new Size(832,140),
                Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right
            };
            cardBlock.Controls.Add(listSites);
            Label lblUrl = new Label(){Text="URL/ドメインを追加:", AutoSize=true, Font=new Font("Yu Gothic UI",10f), Location=new Point(20,214)}; cardBlock.Controls.Add(lblUrl);
            txtUrl = new TextBox(){Font=new Font("Yu Gothic UI",10f), Location=new Point(150,210), Width=500}; cardBlock.Controls.Add(txtUrl);
            btnAdd = StyleButtonSecondary(new Button());
            btnAdd.Text="追加";
            btnAdd.Size = new Size(70,28);
            btnAdd.Location = new Point(660,208);
            // Custom entries added here are saved immediately by BtnAdd_Click rather than waiting
            // for Save and Apply.
            btnAdd.Click += new EventHandler(BtnAdd_Click);
            cardBlock.Controls.Add(btnAdd);

            // Block CSV
            btnImportCsvBL = StyleButtonSecondary(new Button());
            btnImportCsvBL.Text = "インポート（CSV）";
            btnImportCsvBL.Size = new Size(130, 28);
            btnImportCsvBL.Location = new Point(20, 248);
            btnImportCsvBL.Click += delegate { ImportBlockCsv(); };
            cardBlock.Controls.Add(btnImportCsvBL);
            btnExportCsvBL = StyleButtonSecondary(new Button());
            btnExportCsvBL.Text = "エクスポート（CSV）";
            btnExportCsvBL.Size = new Size(130, 28);
            btnExportCsvBL.Location = new Point(160, 248);
            btnExportCsvBL.Click += delegate { ExportBlockCsv(); };
            cardBlock.Controls.Add(btnExportCsvBL);

            // Block Bundles
            lblBundle = new Label(){AutoSize=true, ForeColor=Color.FromArgb(110,110,130), Location=new Point(310,252)}; cardBlock.Controls.Add(lblBundle);
            lblBundle.Text = "まとめから追加:";
            btnBundleOverseas = StyleButtonSecondary(new Button());
            btnBundleOverseas.Text = "海外動画"; btnBundleOverseas.Size = new Size(90,26); btnBundleOverseas.Location = new Point(410,250); cardBlock.Controls.Add(btnBundleOverseas);
            btnBundleSNS = StyleButtonSecondary(new Button());
            btnBundleSNS.Text = "SNS"; btnBundleSNS.Size = new Size(80,26); btnBundleSNS.Location = new Point(505,250); cardBlock.Controls.Add(btnBundleSNS);
            btnBundleShopping = StyleButtonSecondary(new Button());
            btnBundleShopping.Text = "ショッピング"; btnBundleShopping.Size = new Size(100,26); btnBundleShopping.Location = new Point(590,250); cardBlock.Controls.Add(btnBundleShopping);
            btnBundleDating = StyleButtonSecondary(new Button());
            btnBundleDating.Text = "出会い系"; btnBundleDating.Size = new Size(80,26); btnBundleDating.Location = new Point(695,250); cardBlock.Controls.Add(btnBundleDating);
            // Bundles always land in CustomBlockMap as enabled custom rows, never in the catalog
            // section.
            btnBundleOverseas.Click += delegate { AddBlockBulkCustom(OverseasVideoBundle()); };
            btnBundleSNS.Click += delegate { AddBlockBulkCustom(SNSBundle()); };
            btnBundleShopping.Click += delegate { AddBlockBulkCustom(ShoppingBundle()); };
            btnBundleDating.Click += delegate { AddBlockBulkCustom(DatingBundle()); };

            // Whitelist Card (shown when WL mode selected)
            cardWhitelist = CreateCard(new Point(24, 326), new Size(872, 300), "ホワイトリスト（許可したサイトだけ表示）");
            this.Controls.Add(cardWhitelist);

            lblWhitelistHint = new Label()
            {
                AutoSize = true,
                Location = new Point(20,40),
                ForeColor = Color.FromArgb(110,110,130),
                Text = "授業や課題で使うサイトだけを登録してください。登録されたドメインだけ閲覧できます。"
            };
            cardWhitelist.Controls.Add(lblWhitelistHint);

            lstWhitelist = new ListBox(){
                Location = new Point(20,70),
                Size = new Size(560,160),
                Font = new Font("Yu Gothic UI",10f)
            };
            cardWhitelist.Controls.Add(lstWhitelist);

            txtWhitelistAdd = new TextBox(){ Location = new Point(20,238), Width = 380, Font = new Font("Yu Gothic UI",10f) };
            btnWhitelistAdd = StyleButtonSecondary(new Button());
            btnWhitelistAdd.Text = "追加";
            btnWhitelistAdd.Size = new Size(80,28);
            btnWhitelistAdd.Location = new Point(406,236);
            btnWhitelistAdd.Click += delegate {
                // ExtractDomain reduces a pasted URL to its lowercase host; the text box is
                // cleared only when a valid domain was added, so a rejected entry stays for
                // correction.
                string d = ExtractDomain(txtWhitelistAdd.Text);
                if (string.IsNullOrEmpty(d)) { MessageBox.Show("正しいドメイン/URLを入力してください。"); return; }
                AddWhitelistDomain(d);
                txtWhitelistAdd.Text = "";
            };

            btnWhitelistRemove = StyleButtonSecondary(new Button());
            btnWhitelistRemove.Text = "削除";
            btnWhitelistRemove.Size = new Size(80,28);
            btnWhitelistRemove.Location = new Point(492,236);
            // Removes from the list control only; the file and the PAC keep the old list until
            // Save and Apply writes them.
            btnWhitelistRemove.Click += delegate {
                if (lstWhitelist.SelectedItem != null)
                {
                    lstWhitelist.Items.Remove(lstWhitelist.SelectedItem);
                }
            };

            cardWhitelist.Controls.Add(txtWhitelistAdd);
            cardWhitelist.Controls.Add(btnWhitelistAdd);
            cardWhitelist.Controls.Add(btnWhitelistRemove);

            btnWhitelistAddGoogle = StyleButtonSecondary(new Button());
            btnWhitelistAddGoogle.Text = "検索サイトを追加";
            btnWhitelistAddGoogle.Size = new Size(150,28);
            btnWhitelistAddGoogle.Location = new Point(600,70);
            // Bundle entries go straight to AddWhitelistDomain without passing through
            // ExtractDomain, so they are stored exactly as listed.
            btnWhitelistAddGoogle.Click += delegate { AddWhitelistBulk(GoogleBundle()); };
            cardWhitelist.Controls.Add(btnWhitelistAddGoogle);

            btnWhitelistAddYahooKids = StyleButtonSecondary(new Button());
            btnWhitelistAddYahooKids.Text = "推奨: Yahoo!きっず";
            btnWhitelistAddYahooKids.Size = new Size(170,28);
            btnWhitelistAddYahooKids.Location = new Point(600,106);
            btnWhitelistAddYahooKids.Click += delegate { AddWhitelistBulk(YahooKidsBundle()); };
            cardWhitelist.Controls.Add(btnWhitelistAddYahooKids);

            btnWhitelistAddNhk = StyleButtonSecondary(new Button());
            btnWhitelistAddNhk.Text = "推奨: NHK for School";
            btnWhitelistAddNhk.Size = new Size(170,28);
            btnWhitelistAddNhk.Location = new Point(600,142);
            btnWhitelistAddNhk.Click += delegate { AddWhitelistBulk(NhkSchoolBundle()); };
            cardWhitelist.Controls.Add(btnWhitelistAddNhk);

            // Whitelist CSV
            btnImportCsvWL = StyleButtonSecondary(new Button());
            btnImportCsvWL.Text = "インポート（CSV）";
            btnImportCsvWL.Size = new Size(170,28);
            btnImportCsvWL.Location = new Point(600,184);
            btnImportCsvWL.Click += delegate { ImportWhitelistCsv(); };
            cardWhitelist.Controls.Add(btnImportCsvWL);
            btnExportCsvWL = StyleButtonSecondary(new Button());
            btnExportCsvWL.Text = "エクスポート（CSV）";
            btnExportCsvWL.Size = new Size(170,28);
            btnExportCsvWL.Location = new Point(600,220);
            btnExportCsvWL.Click += delegate { ExportWhitelistCsv(); };
            cardWhitelist.Controls.Add(btnExportCsvWL);

            // Footer
            btnUtilities = StyleButtonSecondary(new Button());
            btnUtilities.Text = "ブルーライトカット";
            btnUtilities.Size = new Size(170, 36);
            btnUtilities.Location = new Point(24, 700);
            btnUtilities.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The utilities dialog is modal and disposed when it closes.
            btnUtilities.Click += delegate {
                using (UtilitiesForm f = new UtilitiesForm()) { f.StartPosition = FormStartPosition.CenterParent; f.ShowDialog(this); }
            };
            this.Controls.Add(btnUtilities);

            btnHardReset = StyleButtonSecondary(new Button());
            btnHardReset.Text = "全解除";
            btnHardReset.Size = new Size(120,36);
            btnHardReset.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnHardReset.Location = new Point(584, 698);
            // The PIN check must succeed before HardResetAll even shows its own confirmation.
            btnHardReset.Click += delegate { if (!LicenseUI.RequirePinAlways(this)) return; HardResetAll(); };
            this.Controls.Add(btnHardReset);

            btnSaveApply = StyleButtonPrimary(new Button());
            btnSaveApply.Text = "適用して保存";
            btnSaveApply.Size = new Size(160,36);
            btnSaveApply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSaveApply.Location = new Point(720, 698);
            btnSaveApply.Click += delegate { SaveAndApplyAll(); };
            this.Controls.Add(btnSaveApply);

            // Logic Init
            LoadState();
            LoadWhitelistState();
            RefreshLists();
            UpdateModeUi();
        }

        /// <summary>
        /// Paints a white rounded rectangle by joining four quarter-arcs of radius 14 clockwise
        /// from the top-left (start angles 180, 270, 0, 90); the rectangle is one pixel smaller
        /// than the panel so the right and bottom border strokes are not clipped. The title is
        /// painted rather than added as a Label, so children in this file start at y=40 to stay
        /// clear of it.
        /// </summary>
        private Panel CreateCard(Point loc, Size size, string title)
        {
            Panel p = new Panel();
            p.Location = loc;
            p.Size = size;
            p.BackColor = Color.White;
            p.Paint += delegate(object s, PaintEventArgs e) {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using(GraphicsPath path = new GraphicsPath()) {
                    using(SolidBrush br = new SolidBrush(Color.White)) {
                        using(Pen pen = new Pen(Color.FromArgb(220, 226, 238))) {
                            int r=14; int d=r*2;
                            Rectangle rect = new Rectangle(0,0,p.Width-1,p.Height-1);
                            Rectangle c = new Rectangle(rect.Location, new Size(d,d)); path.AddArc(c,180,90);
                            c.X = rect.Right-d; c.Y=rect.Top; path.AddArc(c,270,90);
                            c.X = rect.Right-d; c.Y=rect.Bottom-d; path.AddArc(c,0,90);
                            c.X = rect.Left; c.Y=rect.Bottom-d; path.AddArc(c,90,90);
                            path.CloseFigure();
                            e.Graphics.FillPath(br, path);
                            e.Graphics.DrawPath(pen, path);
                        }
                    }
                }
                using(SolidBrush t = new SolidBrush(Color.FromArgb(15,23,42)))
                using(Font f = new Font("Yu Gothic UI",10f,FontStyle.Bold)) {
                    e.Graphics.DrawString(title, f, t, new PointF(16,10));
                }
            };
            return p;
        }

        /// <summary>
        /// Both style helpers return the same button they were given, so creation and styling fit
        /// in one expression.
        /// </summary>
        private Button StyleButtonPrimary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Color.FromArgb(37, 99, 235);
            btn.ForeColor = Color.White;
            btn.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
            return btn;
        }

        private Button StyleButtonSecondary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btn.BackColor = Color.White;
            btn.ForeColor = Color.FromArgb(15, 23, 42);
            btn.Font = new Font("Yu Gothic UI", 10f, FontStyle.Regular);
            return btn;
        }

        /// <summary>
        /// Only the allowlist radio decides visibility: if it is not checked, the block card is
        /// shown.
        /// </summary>
        private void UpdateModeUi()
        {
            bool wl = rdoModeWhitelist.Checked;
            cardWhitelist.Visible = wl;
            cardBlock.Visible = !wl;
        }

        #region State Logic
        /// <summary>
        /// Replaces state with what is on disk and copies safe search and video restriction into
        /// the checkboxes; the two private-browsing boxes come from live policy and show unchecked
        /// if reading it throws.
        /// </summary>
        private void LoadState()
        {
            state = StateStore.Load();
            chkForceSafe.Checked = state.ForceSafeSearch;
            chkYtRestrict.Checked = state.YoutubeRestricted;

            // Read policy states so UI reflects actual enforcement
            try { chkEdgeNoInPrivate.Checked = PolicyManager.IsEdgeInPrivateDisabled(); } catch { chkEdgeNoInPrivate.Checked = false; }
            try { chkChromeNoIncognito.Checked = PolicyManager.IsChromeIncognitoDisabled(); } catch { chkChromeNoIncognito.Checked = false; }
        }
        private void SaveState() { StateStore.Save(state); }

        /// <summary>
        /// Rebuilds every row from state, so the checks shown afterwards are those held in state.
        /// </summary>
        private void RefreshLists()
        {
            listSites.Items.Clear();
            foreach (KeyValuePair<string, string[]> kv in SiteCatalog.Builtin)
            {
                string key = kv.Key;
                // Catalog keys missing from BlockMap show as unchecked.
                bool initVal = state.BlockMap.ContainsKey(key) && state.BlockMap[key];
                int idx = listSites.Items.Add(key);
                listSites.SetItemChecked(idx, initVal);
            }
            // The separator is added only when custom entries exist. UpdateStateFromUI stores it
            // in BlockMap like a catalog key, but CollectBlockDomainsFromState reads BlockMap only
            // for catalog keys, so it never adds a domain.
            if (state.CustomBlockMap.Count > 0)
            {
                listSites.Items.Add("---------------- 追加したブロック対象 ----------------");
                foreach (KeyValuePair<string, bool> kv in state.CustomBlockMap)
                {
                    // UpdateStateFromUI strips this prefix by its length, trailing space included,
                    // so both places must use the same text.
                    int idx = listSites.Items.Add("[custom] " + kv.Key);
                    listSites.SetItemChecked(idx, kv.Value);
                }
            }
        }

        private string ExtractDomain(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            string s = input.Trim();
            try
            {
                Uri u = new UriBuilder(s).Uri;
                s = u.Host;
            }
            catch { }
            if (!Regex.IsMatch(s, @"^[a-z0-9\-\.]+\.[a-z]{2,}$", RegexOptions.IgnoreCase)) return null;
            return s.ToLowerInvariant();
        }

        /// <summary>
        /// Copies control values into state. Catalog rows are collected into a fresh
        /// case-insensitive map, then the existing BlockMap is emptied and refilled so state keeps
        /// its own dictionary instance. Custom rows update CustomBlockMap in place: unchecking a
        /// row sets its flag to false but keeps the entry.
        /// </summary>
        private void UpdateStateFromUI()
        {
            state.ForceSafeSearch = chkForceSafe.Checked;
            state.YoutubeRestricted = chkYtRestrict.Checked;
            state.AllowlistMode = rdoModeWhitelist.Checked;

            Dictionary<string, bool> newMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < listSites.Items.Count; i++)
            {
                string key = Convert.ToString(listSites.Items[i]);
                if (string.IsNullOrWhiteSpace(key)) continue;
                // Substring drops the 9-character "[custom] " prefix, e.g. "[custom] example.com"
                // becomes "example.com".
                if (key.StartsWith("[custom]")) { state.CustomBlockMap[key.Substring("[custom] ".Length)] = listSites.GetItemChecked(i); continue; } // custom display rows -> CustomBlockMap
                bool isChecked = listSites.GetItemChecked(i);
                newMap[key] = isChecked;
            }
            // Keys are copied into a list first because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (string k in new List<string>(state.BlockMap.Keys)) state.BlockMap.Remove(k);
            foreach (KeyValuePair<string, bool> kv in newMap) state.BlockMap[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Order: controls into state, state to disk, then browser policy, then allowlist or
        /// blocklist. Each apply stage has its own try block, so a failure in the policy stage
        /// still lets the URL stage run; any failure shows its own error and suppresses the success
        /// message. The private-browsing setters catch their own errors and so never clear the
        /// applied flag.
        /// </summary>
        private void SaveAndApplyAll()
        {
            UpdateStateFromUI();
            SaveState();

            bool applied = true;
            try
            {
                PolicyManager.ApplySafeSearchPolicy(state.ForceSafeSearch);
                PolicyManager.ApplyYouTubeRestrictedPolicy(state.YoutubeRestricted);
                try { PolicyManager.SetEdgeInPrivateDisabled(chkEdgeNoInPrivate.Checked); } catch { }
                try { PolicyManager.SetChromeIncognitoDisabled(chkChromeNoIncognito.Checked); } catch { }
            }
            catch (Exception ex) { applied = false; MessageBox.Show("適用エラー: " + ex.Message, "StudyGuard"); }

            try
            {
                // The allowlist file and mode flag are saved in both modes. Allowlist mode clears
                // URL policies and hands the list to the PAC; block mode disables the PAC and
                // writes the blocklist as URL policy.
                bool wl = rdoModeWhitelist.Checked;
                var entries = CollectWhitelistList();
                SaveWhitelistState(wl);

                if (wl)
                {
                    PolicyManager.ClearUrlPolicies();
                    PacManager.ApplyWhitelist(entries);
                }
                else
                {
                    PacManager.Disable();
                    List<string> toBlock = CollectBlockDomainsFromState();
                    PolicyManager.ApplyUrlBlocklist(toBlock);
                }
            }
            catch (Exception ex) { applied = false; MessageBox.Show("適用エラー: " + ex.Message, "StudyGuard"); }

            // Browsers must be restarted before the new policy takes effect, hence the reminder.
            if (applied) MessageBox.Show("設定を保存・適用しました。\n\n※Chrome/Edge を一度閉じて開き直してください。", "StudyGuard");
        }

        private List<string> CollectBlockDomainsFromState()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string[]> kv in SiteCatalog.Builtin)
            {
                bool on = state.BlockMap.ContainsKey(kv.Key) && state.BlockMap[kv.Key];
                if (!on) continue;
                foreach (var dom in kv.Value) set.Add(dom);
            }
            foreach (var kv in state.CustomBlockMap) if (kv.Value) set.Add(kv.Key);
            var extra = new List<string>();
            foreach (var d in set) { if (!d.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) extra.Add("www." + d); }
            foreach (var z in extra) set.Add(z);
            return new List<string>(set);
        }
        #endregion

        #region Add/Remove Basic
        /// <summary>
        /// Saves at once, before Save and Apply; an existing entry is set back to enabled rather
        /// than added a second time, since the domain is the dictionary key.
        /// </summary>
        private void BtnAdd_Click(object s, EventArgs e)
        {
            string dom = ExtractDomain(txtUrl.Text);
            if (dom == null) { MessageBox.Show("URL/ドメインを正しく入力してください。", "StudyGuard"); return; }
            state.CustomBlockMap[dom] = true;
            txtUrl.Text = "";
            SaveState();
            RefreshLists();
        }

        /// <summary>
        /// Entries are trimmed and lowercased but not checked by ExtractDomain; null and blank
        /// entries are skipped. n counts only new keys, so adding the same bundle twice reports 0
        /// the second time while still re-enabling any unchecked entries.
        /// </summary>
        private void AddBlockBulkCustom(IEnumerable<string> ds)
        {
            int n = 0;
            foreach (string d0 in ds)
            {
                string d = (d0 ?? "").Trim().ToLowerInvariant();
                if (d.Length == 0) continue;
                bool exists = state.CustomBlockMap.ContainsKey(d);
                state.CustomBlockMap[d] = true;
                if (!exists) n++;
            }
            SaveState();
            RefreshLists();
            MessageBox.Show(n + " 件を追加しました。（[custom] セクションに入ります）", "まとめから追加");
        }
        #endregion

        #region Whitelist Path + State
        /// <summary>
        /// Mode comes from the flag file: if it exists the allowlist radio is checked, otherwise
        /// the block radio, and the check change fires UpdateModeUi. Lines are trimmed and blanks
        /// dropped, with no domain check or de-duplication; a read error is swallowed and leaves
        /// the list empty.
        /// </summary>
        private void LoadWhitelistState()
        {
            try { Directory.CreateDirectory(GetWLDir()); } catch { }
            lstWhitelist.Items.Clear();
            try
            {
                if (File.Exists(GetWLEnableFlag())) rdoModeWhitelist.Checked = true; else rdoModeBlock.Checked = true;
                if (File.Exists(GetWLPath()))
                {
                    string[] lines = File.ReadAllLines(GetWLPath());
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string d = (lines[i] ?? "").Trim();
                        if (d.Length > 0) lstWhitelist.Items.Add(d);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the loader, write errors here are not caught, so SaveAndApplyAll's handler
        /// reports them. The domain list is written whenever this runs; the flag file is written or
        /// deleted to record the mode.
        /// </summary>
        private void SaveWhitelistState(bool enabled)
        {
            try { Directory.CreateDirectory(GetWLDir()); } catch { }
            File.WriteAllText(GetWLPath(), string.Join(Environment.NewLine, CollectWhitelistList().ToArray()));
            if (enabled) File.WriteAllText(GetWLEnableFlag(), "on"); else if (File.Exists(GetWLEnableFlag())) File.Delete(GetWLEnableFlag());
        }

        /// <summary>
        /// Shared by saving, applying and the mode switch; drops blank rows and trims the rest.
        /// </summary>
        private List<string> CollectWhitelistList()
        {
            var list = new List<string>();
            foreach (object o in lstWhitelist.Items)
            {
                string v = Convert.ToString(o);
                if (!string.IsNullOrWhiteSpace(v)) list.Add(v.Trim());
            }
            return list;
        }
        #endregion

        #region Whitelist Bundles
        /// <summary>
        /// ListBox Contains compares items with Equals, which is case-sensitive for strings;
        /// ExtractDomain's lowercase output keeps domains entered through the UI from duplicating
        /// by case.
        /// </summary>
        private void AddWhitelistDomain(string d) { if (string.IsNullOrWhiteSpace(d)) return; if (!lstWhitelist.Items.Contains(d)) lstWhitelist.Items.Add(d); }
        private void AddWhitelistBulk(IEnumerable<string> ds) { foreach (string x in ds) AddWhitelistDomain(x); }
        /// <summary>
        /// Each bundle returns a fresh fixed array; allowlist bundles go through AddWhitelistDomain
        /// and block bundles through AddBlockBulkCustom.
        /// </summary>
        private IEnumerable<string> GoogleBundle() { return new[] { "google.co.jp", "google.com", "scholar.google.com" }; }
        private IEnumerable<string> YahooKidsBundle() { return new[] { "kids.yahoo.co.jp" }; }
        private IEnumerable<string> NhkSchoolBundle() { return new[] { "nhk.or.jp", "www.nhk.or.jp/school" }; }
        private IEnumerable<string> OverseasVideoBundle() { return new[] { "vimeo.com", "dailymotion.com", "twitch.tv" }; }
        private IEnumerable<string> SNSBundle() { return new[] { "twitter.com", "x.com", "instagram.com", "facebook.com", "tiktok.com", "discord.com" }; }
        private IEnumerable<string> ShoppingBundle() { return new[] { "amazon.co.jp", "rakuten.co.jp", "yahoo.co.jp" }; }
        private IEnumerable<string> DatingBundle() { return new[] { "pairs.lv", "with.is", "tapple.me" }; }
        #endregion

        #region CSV I/O
        /// <summary>
        /// Each line goes whole to ExtractDomain, so a line must hold a single URL or domain;
        /// rejected lines are skipped without notice. State is saved and the list rebuilt
        /// immediately, and the count covers only domains not already present.
        /// </summary>
        private void ImportBlockCsv()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*" })
                {
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    int added = 0; string[] lines = File.ReadAllLines(ofd.FileName);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string d = ExtractDomain(lines[i]);
                        if (string.IsNullOrEmpty(d)) continue;
                        bool exists = state.CustomBlockMap.ContainsKey(d);
                        state.CustomBlockMap[d] = true; if (!exists) added++;
                    }
                    SaveState(); RefreshLists(); MessageBox.Show(added + " 件取り込みました。", "ブロックCSVインポート");
                }
            }
            catch (Exception ex) { MessageBox.Show("読み込みエラー: " + ex.Message); }
        }

        private void ExportBlockCsv()
        {
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*", FileName = "blocklist.csv" })
                {
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    var outLines = CollectBlockDomainsFromState();
                    File.WriteAllLines(sfd.FileName, outLines.ToArray()); MessageBox.Show("書き出しました。", "ブロックCSVエクスポート");
                }
            }
            catch (Exception ex) { MessageBox.Show("書き出しエラー: " + ex.Message); }
        }

        /// <summary>
        /// Imported domains go only into the list control; they are saved when Save and Apply runs.
        /// </summary>
        private void ImportWhitelistCsv()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*" })
                {
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    int added = 0; string[] lines = File.ReadAllLines(ofd.FileName);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string d = ExtractDomain(lines[i]);
                        if (string.IsNullOrEmpty(d)) continue;
                        if (!lstWhitelist.Items.Contains(d)) { lstWhitelist.Items.Add(d); added++; }
                    }
                    MessageBox.Show(added + " 件取り込みました。", "ホワイトリストCSVインポート");
                }
            }
            catch (Exception ex) { MessageBox.Show("読み込みエラー: " + ex.Message); }
        }

        /// <summary>
        /// Uses the same trimming and blank filtering as CollectWhitelistList, so the export
        /// matches what Save and Apply would write.
        /// </summary>
        private void ExportWhitelistCsv()
        {
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*", FileName = "whitelist.csv" })
                {
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    List<string> outLines = new List<string>();
                    foreach (object o in lstWhitelist.Items) { string x = Convert.ToString(o); if (!string.IsNullOrWhiteSpace(x)) outLines.Add(x.Trim()); }
                    File.WriteAllLines(sfd.FileName, outLines.ToArray()); MessageBox.Show("書き出しました。", "ホワイトリストCSVエクスポート");
                }
            }
            catch (Exception ex) { MessageBox.Show("書き出しエラー: " + ex.Message); }
        }
        #endregion

        #region Tray/Exit
        /// <summary>
        /// Only user-initiated closes are turned into a hide; other close reasons, including the
        /// Application.Exit call in ExitApp, pass through to the base handler.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Tray standby instead of exit on X
            if (!_exitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; // suppress close
                Hide();
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                try { LicenseUI.ResetSession(); } catch { }
                notifyIcon.BalloonTipTitle = "StudyGuard"; notifyIcon.BalloonTipText = "通知領域に常駐しています。アイコンをダブルクリックで開きます。";
                try { notifyIcon.ShowBalloonTip(2000); } catch { }
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// If the PIN check fails the window stays hidden and nothing changes.
        /// </summary>
        private void RestoreFromTray()
        {
            bool ok = LicenseUI.RequirePinAlways(this);
            if (!ok) return;
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The flag is set first so OnFormClosing and the minimize handler let the close through.
        /// The tray icon is hidden and disposed so it does not linger in the notification area, and
        /// Environment.Exit ends the process after Application.Exit even if other threads are still
        /// running.
        /// </summary>
        private void ExitApp()
        {
            _exitRequested = true;
            try { notifyIcon.Visible = false; } catch { }
            try { notifyIcon.Dispose(); } catch { }
            Application.Exit();
            try { Environment.Exit(0); } catch { }
        }
        #endregion

        /// <summary>
        /// After confirmation, policy and PAC removal are each tried with errors ignored, then
        /// stored data is reset. The reload order matters: state and checkboxes first, then the
        /// rows that read state, then the allowlist files and mode radio, and finally card
        /// visibility.
        /// </summary>
        private void HardResetAll()
        {
            DialogResult dr = MessageBox.Show("全解除を実行します。\n・ブラウザのURLポリシーを削除\n・PACを無効化\n・保存データを削除\nよろしいですか？", "StudyGuard - 全解除", MessageBoxButtons.OKCancel);
            if (dr != DialogResult.OK) return;
            try { PolicyManager.ResetAllPolicies(); } catch { }
            try { PacManager.Disable(); } catch { }
            StateStore.Reset(); state = new AppState(); LoadState(); RefreshLists(); LoadWhitelistState(); UpdateModeUi();
            MessageBox.Show("全解除しました。\n\n※Chrome/Edge を再起動してください。", "StudyGuard");
        }

        /// <summary>
        /// Tries to open the browser policy page through the shell; if that fails the guidance
        /// message is shown anyway.
        /// </summary>
        private void Diag()
        {
            try { Process.Start("chrome://policy"); } catch { }
            MessageBox.Show("Chrome/Edge を再起動して、policy と接続確認をしてください。", "StudyGuard 診断");
        }
    }
}
