/*
 * Shows a small dialog whose check box turns a full-screen tinting overlay on and off and whose
 * slider sets its strength. The static BlueLightOverlay holds the overlay state. Enable creates
 * one borderless, topmost, click-through window per screen. UpdateIntensity pushes a new alpha to
 * every open window, and Disable closes them and empties the list. Intensity is clamped to 0..100
 * before a window maps it to a layered-window alpha. Closing the dialog does not itself call
 * Disable.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace KidFilter
{
    /// <summary>
    /// 「便利機能」フォーム。
    /// ブルーライトカットの有効化チェックと強度スライダーを置いています。
    /// </summary>
    public class UtilitiesForm : Form
    {
        private CheckBox chkBlue;
        private TrackBar trbBlue;
        private Label lblIntensity;

        public UtilitiesForm()
        {
            Text = "便利機能";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 160);
            StartPosition = FormStartPosition.CenterParent;

            chkBlue = new CheckBox { Text = "ブルーライトカットを有効化", Location = new Point(16, 20), AutoSize = true };
            // The handler reads trbBlue, which is assigned a few lines later; this is fine because
            // the handler only runs on user interaction, after the constructor has finished.
            chkBlue.CheckedChanged += (s, e) =>
            {
                if (chkBlue.Checked) BlueLightOverlay.Enable(trbBlue.Value);
                else BlueLightOverlay.Disable();
            };

            lblIntensity = new Label { Text = "強度:", Location = new Point(16, 60), AutoSize = true };
            // The starting value 25 gives alpha 10 + (int)22.5 = 32 when the overlay is enabled
            // without moving the slider.
            trbBlue = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Value = 25, Width = 360, Location = new Point(60, 50) };
            // While the overlay is off, moving the slider changes nothing; the new value is only
            // picked up when the check box is next ticked.
            trbBlue.Scroll += (s, e) =>
            {
                if (BlueLightOverlay.Enabled) BlueLightOverlay.UpdateIntensity(trbBlue.Value);
            };

            Controls.Add(chkBlue);
            Controls.Add(lblIntensity);
            Controls.Add(trbBlue);
        }
    }

    /// <summary>
    /// ブルーライトカット用の軽量オーバーレイ実装。
    /// - 各ディスプレイごとに透明化＋クリック透過の WinForm を作成
    /// - レイアードウィンドウのαでオーバーレイ強度を操作（0..100%）
    /// - マルチモニタ対応: Screen.AllScreens を列挙して作成
    /// 
    /// 実行中に Enable/Disable を呼んでください。
    /// </summary>
    public static class BlueLightOverlay
    {
        /// <summary>
        /// Holds one window per screen while Enabled is true; it is empty otherwise.
        /// </summary>
        private static readonly System.Collections.Generic.List<OverlayWindow> _windows = new System.Collections.Generic.List<OverlayWindow>();
        private static int _intensity = 0; // 0..100

        public static bool Enabled { get; private set; } = false;

        /// <summary>
        /// 有効化: 指定強度（0..100）でオーバーレイを生成
        /// 既に有効なら強度だけ更新
        /// </summary>
        public static void Enable(int intensity)
        {
            // Clamps the value, so for example -5 becomes 0 and 150 becomes 100.
            _intensity = Math.Max(0, Math.Min(100, intensity));
            if (Enabled)
            {
                UpdateIntensity(_intensity);
                return;
            }
            // create overlays for each monitor
            foreach (var screen in Screen.AllScreens)
            {
                // Bounds are in virtual-desktop coordinates, so each window covers exactly its own
                // monitor.
                var bounds = screen.Bounds;
                var w = new OverlayWindow(bounds, _intensity);
                _windows.Add(w);
                w.Show();
            }
            Enabled = true;
        }

        /// <summary>
        /// 無効化: 全オーバーレイを閉じる
        /// </summary>
        public static void Disable()
        {
            // The early return keeps a second Disable from touching an already cleared list.
            if (!Enabled) return;
            foreach (var w in _windows)
            {
                // Exceptions are swallowed so that a failure on one window still lets the rest
                // close and the list be cleared.
                try { w.Close(); } catch { }
            }
            _windows.Clear();
            Enabled = false;
        }

        /// <summary>
        /// 強度を動的に更新する（0..100）
        /// </summary>
        public static void UpdateIntensity(int intensity)
        {
            // With no windows open, this only stores the clamped value.
            _intensity = Math.Max(0, Math.Min(100, intensity));
            foreach (var w in _windows)
            {
                try { w.SetIntensity(_intensity); } catch { }
            }
        }

        // OverlayWindow: transparent click-through layered window
        private class OverlayWindow : Form
        {
            // WinAPI constants
            private const int WS_EX_LAYERED = 0x00080000;
            private const int WS_EX_TRANSPARENT = 0x20;
            private const int WS_EX_TOOLWINDOW = 0x80;
            private const int LWA_ALPHA = 0x2;
            private const int GWL_EXSTYLE = -20;

            /// <summary>
            /// Holds the last value passed to SetIntensity.
            /// </summary>
            private int _intensity;

            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
            private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
            private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
            private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
            private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
            private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

            public OverlayWindow(Rectangle bounds, int intensity)
            {
                // Reading Handle below forces the native window to be created inside the
                // constructor, before Show is called.
                _intensity = intensity;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
                TopMost = true;
                // This solid colour is what the alpha blends over the screen; the click-through
                // style lets input pass to the windows beneath.
                BackColor = Color.FromArgb(255, 180, 90);
                DoubleBuffered = true;

                // Make layered + transparent + tool window style so it is click-through and always on top
                int exStyle = (int)GetWindowLongPtr(Handle, GWL_EXSTYLE);
                // These are the same bits that CreateParams already adds, applied again to the
                // live handle.
                exStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW;
                SetWindowLongPtr(Handle, GWL_EXSTYLE, (IntPtr)exStyle);

                // The alpha must be set after WS_EX_LAYERED is present, because
                // SetLayeredWindowAttributes applies only to layered windows.
                SetIntensity(_intensity);
            }

            // Ensure CreateParams contains layered style before handle creation
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= (WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
                    return cp;
                }
            }

            // set alpha: map intensity 0..100 to alpha 10..100 (avoid completely opaque)
            public void SetIntensity(int v)
            {
                _intensity = v;
                // Alpha is on the 0..255 scale, so 0 maps to 10, 50 to 55 and 100 to 100, which
                // keeps the tint at about 39% opacity at most.
                byte alpha = (byte)Math.Max(0, Math.Min(100, (10 + (int)(v * 0.9))));
                SetLayeredWindowAttributes(Handle, 0, alpha, LWA_ALPHA);
            }

            private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
            {
                // GetWindowLongPtr is a real export only in 64-bit user32, so a 32-bit process
                // must call GetWindowLong instead.
                if (IntPtr.Size == 8)
                    return GetWindowLongPtr64(hWnd, nIndex);
                else
                    return (IntPtr)GetWindowLong32(hWnd, nIndex);
            }
            private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
            {
                // On 32-bit builds the value is narrowed to int, which holds every extended-style
                // bit used here.
                if (IntPtr.Size == 8)
                    return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
                else
                    return (IntPtr)SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32());
            }
        }
    }
}
