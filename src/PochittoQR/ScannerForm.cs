/*
 * Runs a borderless, always-on-top, partly see-through window whose frame the user places over a
 * QR code anywhere on screen, then grabs that screen area and decodes it. A 520 ms timer captures
 * the inner frame and decodes it off the UI thread. On success it hands the text to ShowResult,
 * which stops the timers and swaps the bottom status card for a result card until the user
 * resumes. A 28 ms timer moves and repaints the scan line. When hidden, the app stays in the tray,
 * and a global Ctrl+Shift+Q hotkey or the tray menu shows it again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;

namespace PochittoQR
{
    /// <summary>
    /// The painted frame, the capture area and the bottom card are all computed from ClientSize and
    /// the visible card's height. Any change to card heights in LayoutControls must match
    /// GetScanRectangle.
    /// </summary>
    internal sealed class ScannerForm : Form
    {
        /// <summary>
        /// Used as both BackColor and TransparencyKey, so pixels left in this colour are
        /// see-through and click-through. No painted element should use it.
        /// </summary>
        private static readonly Color KeyColor = Color.FromArgb(255, 0, 255);
        private static readonly Color Ink = Color.FromArgb(245, 246, 239);
        private static readonly Color Muted = Color.FromArgb(162, 163, 157);
        private static readonly Color Surface = Color.FromArgb(18, 19, 19);
        private static readonly Color SurfaceRaised = Color.FromArgb(29, 30, 29);
        private static readonly Color Lime = Color.FromArgb(217, 255, 67);
        private static readonly Color Coral = Color.FromArgb(255, 107, 74);

        /// <summary>
        /// Identifier passed to RegisterHotKey and matched against WParam of WM_HOTKEY. It only
        /// needs to be unique among this window's hotkeys.
        /// </summary>
        private const int HotkeyId = 0x514C;
        private const int WmHotkey = 0x0312;
        private const int WmNcHitTest = 0x0084;
        private const int WmNcLeftButtonDown = 0x00A1;
        /// <summary>
        /// Hit-test codes returned for WM_NCHITTEST, so the borderless window can be resized from
        /// its edges and dragged like a caption.
        /// </summary>
        private const int HtClient = 0x0001;
        private const int HtCaption = 0x0002;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;
        /// <summary>
        /// Modifier flags for RegisterHotKey. ModNoRepeat stops a held key combination from firing
        /// repeated toggles.
        /// </summary>
        private const uint ModControl = 0x0002;
        private const uint ModShift = 0x0004;
        private const uint ModNoRepeat = 0x4000;
        /// <summary>
        /// Display affinity that keeps this window out of screen captures, so CopyFromScreen sees
        /// the content under the frame rather than the window's own drawing.
        /// </summary>
        private const uint WdaExcludeFromCapture = 0x00000011;

        private readonly Timer scanTimer;
        private readonly Timer animationTimer;
        private readonly BarcodeReader reader;
        private readonly RoundedPanel headerPanel;
        private readonly RoundedPanel statusPanel;
        private readonly RoundedPanel resultPanel;
        private readonly Label statusTitle;
        private readonly Label statusDetail;
        private readonly Label resultType;
        private readonly Label resultValue;
        private readonly Button openButton;
        private readonly Button copyButton;
        private readonly Button againButton;
        private readonly Button closeButton;
        private readonly NotifyIcon trayIcon;
        private readonly ToolStripMenuItem trayScanToggle;
        private readonly ToolStripMenuItem trayStartup;
        /// <summary>
        /// True while looking for a code. False when paused or while a result is showing.
        /// </summary>
        private bool isScanning = true;
        /// <summary>
        /// Set for one capture-and-decode, so a tick arriving while a slow decode is still awaited
        /// is skipped instead of starting a second one.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Distinguishes a real exit from the user closing the window, which only hides it.
        /// </summary>
        private bool isExiting;
        /// <summary>
        /// Lets the tray balloon appear on the first hide only.
        /// </summary>
        private bool firstHide = true;
        /// <summary>
        /// Offset of the animated line below the top of the scan rectangle, wrapped by the
        /// animation timer.
        /// </summary>
        private int scanLine;
        /// <summary>
        /// Decoded text and its web address, if it has one. Both are cleared by ResumeScanning.
        /// </summary>
        private string currentValue = string.Empty;
        private Uri currentUrl;

        public ScannerForm()
        {
            Text = "PochittoQR";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(500, 650);
            MinimumSize = new Size(350, 500);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = KeyColor;
            TransparencyKey = KeyColor;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = LoadApplicationIcon();
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            // QR only, with TryHarder and AutoRotate, trading decode time for tolerance of small
            // or rotated captures. DecodeQr runs on a worker thread.
            reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new[] { BarcodeFormat.QR_CODE }
                }
            };

            headerPanel = BuildHeader();
            statusPanel = BuildStatusPanel(out statusTitle, out statusDetail);
            resultPanel = BuildResultPanel(out resultType, out resultValue, out openButton, out copyButton, out againButton);
            // The close button is found by its Name after the header is built, so BuildHeader must
            // keep naming it CloseButton or construction throws.
            closeButton = FindCloseButton(headerPanel);
            Controls.Add(headerPanel);
            Controls.Add(statusPanel);
            Controls.Add(resultPanel);

            scanTimer = new Timer { Interval = 520 };
            // This async lambda is an event handler, so ScanOnceAsync catches its own failures
            // rather than letting them escape onto the UI thread.
            scanTimer.Tick += async (sender, e) => await ScanOnceAsync();
            animationTimer = new Timer { Interval = 28 };
            animationTimer.Tick += (sender, e) =>
            {
                var rectangle = GetScanRectangle();
                // Advances 3 px per tick and wraps at the rectangle height minus 16. With the
                // default 500×650 client the rectangle is 456 tall, so the line cycles through
                // offsets 0 to 439. Math.Max keeps the divisor at least 1.
                scanLine = (scanLine + 3) % Math.Max(1, rectangle.Height - 16);
                // Only the scan area is repainted, which keeps the fast animation cheap.
                Invalidate(rectangle);
            };

            // ShowResult, ResumeScanning and ToggleScanning rewrite this item's text to match the
            // current state.
            trayScanToggle = new ToolStripMenuItem("読み取りを一時停止");
            trayScanToggle.Click += (sender, e) => ToggleScanning();
            // CheckOnClick flips Checked before Click runs, so the handler receives the newly
            // wanted state. SetStartupEnabled reverts it if writing fails.
            trayStartup = new ToolStripMenuItem("Windows起動時に常駐") { CheckOnClick = true, Checked = IsStartupEnabled() };
            trayStartup.Click += (sender, e) => SetStartupEnabled(trayStartup.Checked);
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("スキャナーを表示（Ctrl + Shift + Q）", null, (sender, e) => ShowScanner());
            trayMenu.Items.Add(trayScanToggle);
            trayMenu.Items.Add(trayStartup);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("終了", null, (sender, e) => ExitApplication());
            trayIcon = new NotifyIcon { Text = "PochittoQR — 画面のQRを読み取る", Icon = Icon, Visible = true, ContextMenuStrip = trayMenu };
            trayIcon.DoubleClick += (sender, e) => ShowScanner();

            headerPanel.MouseDown += BeginWindowDrag;
            // Non-button header children also start a window drag, while buttons are skipped so
            // the close button still gets clicks.
            foreach (Control child in headerPanel.Controls)
            {
                if (!(child is Button)) child.MouseDown += BeginWindowDrag;
            }
            openButton.Click += (sender, e) => OpenCurrentResult();
            copyButton.Click += (sender, e) => CopyCurrentResult();
            againButton.Click += (sender, e) => ResumeScanning();
            closeButton.Click += (sender, e) => HideScanner();
            Resize += (sender, e) => { LayoutControls(); Invalidate(); };
            // Timers start on the first show, after the display affinity has been set on the
            // created handle.
            Shown += (sender, e) =>
            {
                LayoutControls();
                SetWindowDisplayAffinity(Handle, WdaExcludeFromCapture);
                scanTimer.Start();
                animationTimer.Start();
            };
            KeyDown += OnScannerKeyDown;
            FormClosing += OnScannerClosing;
            // Gives controls bounds before the first show. Resize and Shown redo this.
            LayoutControls();
        }

        /// <summary>
        /// Registers the global hotkey each time a native handle is created, since a new handle
        /// does not inherit the earlier registration.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RegisterHotKey(Handle, HotkeyId, ModControl | ModShift | ModNoRepeat, (uint)Keys.Q);
        }

        /// <summary>
        /// Unregisters while Handle is still valid, before the base class tears it down.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            UnregisterHotKey(Handle, HotkeyId);
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Handles the hotkey and message 0x8001 before default processing. It then turns
        /// client-area hit tests near the edges into resize codes.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmHotkey && message.WParam.ToInt32() == HotkeyId)
            {
                ToggleWindow();
                return;
            }
            if (message.Msg == 0x8001)
            {
                ShowScanner();
                return;
            }
            base.WndProc(ref message);
            // Only HTCLIENT answers are rewritten, so non-client results from the default handling
            // stay intact. Corners are tested before single edges: in a 500×650 client, point (3,
            // 645) is both left and bottom and becomes HtBottomLeft.
            if (message.Msg == WmNcHitTest && message.Result.ToInt32() == HtClient)
            {
                var point = PointToClient(Cursor.Position);
                // Each edge band is 9 client pixels wide.
                bool left = point.X <= 9, right = point.X >= ClientSize.Width - 9, top = point.Y <= 9, bottom = point.Y >= ClientSize.Height - 9;
                if (left && top) message.Result = (IntPtr)HtTopLeft; else if (right && top) message.Result = (IntPtr)HtTopRight;
                else if (left && bottom) message.Result = (IntPtr)HtBottomLeft; else if (right && bottom) message.Result = (IntPtr)HtBottomRight;
                else if (left) message.Result = (IntPtr)HtLeft; else if (right) message.Result = (IntPtr)HtRight;
                else if (top) message.Result = (IntPtr)HtTop; else if (bottom) message.Result = (IntPtr)HtBottom;
            }
        }

        /// <summary>
        /// Draws the frame on the transparent background: a thin grey outline, four 34 px lime
        /// corner brackets and, while scanning, the moving line.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var rectangle = GetScanRectangle();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var border = new Pen(Color.FromArgb(118, 124, 126), 1))
                e.Graphics.DrawRectangle(border, rectangle);
            using (var accent = new Pen(Lime, 5))
            {
                accent.StartCap = accent.EndCap = LineCap.Square;
                DrawCorner(e.Graphics, accent, rectangle.Left, rectangle.Top, 34, 1, 1);
                DrawCorner(e.Graphics, accent, rectangle.Right, rectangle.Top, 34, -1, 1);
                DrawCorner(e.Graphics, accent, rectangle.Left, rectangle.Bottom, 34, 1, -1);
                DrawCorner(e.Graphics, accent, rectangle.Right, rectangle.Bottom, 34, -1, -1);
            }
            // The line is hidden when paused or showing a result. ShowResult and ToggleScanning
            // call Invalidate so it disappears at once.
            if (isScanning)
            {
                // Starts 8 px below the frame top. Since scanLine stays below height minus 16, the
                // line also ends at least 8 px above the bottom.
                int y = rectangle.Top + 8 + scanLine;
                using (var line = new Pen(Lime, 2)) e.Graphics.DrawLine(line, rectangle.Left + 12, y, rectangle.Right - 12, y);
            }
        }

        /// <summary>
        /// Draws two arms from the corner point, with the direction signs pointing them inward. For
        /// example, (-1, 1) at the top-right corner draws left and down.
        /// </summary>
        private static void DrawCorner(Graphics graphics, Pen pen, int x, int y, int length, int horizontalDirection, int verticalDirection)
        {
            graphics.DrawLine(pen, x, y, x + length * horizontalDirection, y);
            graphics.DrawLine(pen, x, y, x, y + length * verticalDirection);
        }

        /// <summary>
        /// Builds the draggable header. The close button is placed at the right edge by
        /// LayoutControls.
        /// </summary>
        private RoundedPanel BuildHeader()
        {
            var panel = new RoundedPanel { BackColor = Surface, Radius = 18 };
            var badge = new Label { Text = "⌗", ForeColor = Color.FromArgb(10, 10, 10), BackColor = Lime, Font = new Font("Segoe UI Symbol", 17, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(9, 9), Size = new Size(38, 38) };
            var title = new Label { Text = "PochittoQR", ForeColor = Ink, Font = new Font("Segoe UI", 11, FontStyle.Bold), AutoSize = true, Location = new Point(58, 11) };
            var subtitle = new Label { Text = "ドラッグしてQRに重ねる", ForeColor = Muted, Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular), AutoSize = true, Location = new Point(58, 31) };
            var close = CreateButton("×", SurfaceRaised, Ink, 36, 36);
            close.Name = "CloseButton";
            close.Font = new Font("Segoe UI", 13, FontStyle.Regular);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.Add(badge);
            panel.Controls.Add(title);
            panel.Controls.Add(subtitle);
            panel.Controls.Add(close);
            panel.Tag = close;
            return panel;
        }

        /// <summary>
        /// Builds the idle card. The pause button is stored in Tag so LayoutControls can
        /// right-align it, and it shares ToggleScanning with the tray menu.
        /// </summary>
        private RoundedPanel BuildStatusPanel(out Label title, out Label detail)
        {
            var panel = new RoundedPanel { BackColor = Surface, Radius = 20 };
            var icon = new Label { Text = "●", ForeColor = Lime, Font = new Font("Segoe UI", 9, FontStyle.Regular), AutoSize = true, Location = new Point(18, 20) };
            title = new Label { Text = "QRコードを探しています", ForeColor = Ink, Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold), AutoSize = true, Location = new Point(42, 14) };
            detail = new Label { Text = "フレーム内を自動読取  ·  Ctrl + Shift + Q", ForeColor = Muted, Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular), AutoSize = true, Location = new Point(42, 40) };
            var pause = CreateButton("一時停止", SurfaceRaised, Ink, 86, 38);
            pause.Name = "PauseButton";
            pause.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pause.Click += (sender, e) => ToggleScanning();
            panel.Controls.Add(icon);
            panel.Controls.Add(title);
            panel.Controls.Add(detail);
            panel.Controls.Add(pause);
            panel.Tag = pause;
            return panel;
        }

        /// <summary>
        /// Builds the result card hidden; ShowResult reveals it. Labels have a fixed height with
        /// ellipsis, so long text is cut off on screen but copied and opened in full.
        /// </summary>
        private RoundedPanel BuildResultPanel(out Label type, out Label value, out Button open, out Button copy, out Button again)
        {
            var panel = new RoundedPanel { BackColor = Surface, Radius = 20, Visible = false };
            type = new Label { Text = "QRを読み取りました", ForeColor = Lime, Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Bold), AutoSize = false, AutoEllipsis = true, Location = new Point(18, 13), Height = 20 };
            value = new Label { Text = string.Empty, ForeColor = Ink, Font = new Font("Yu Gothic UI", 10, FontStyle.Bold), AutoSize = false, AutoEllipsis = true, Location = new Point(18, 36), Height = 25 };
            open = CreateButton("開く ↗", Lime, Color.FromArgb(8, 9, 8), 90, 42);
            copy = CreateButton("コピー", SurfaceRaised, Ink, 88, 42);
            again = CreateButton("もう一度", SurfaceRaised, Ink, 92, 42);
            panel.Controls.Add(type);
            panel.Controls.Add(value);
            panel.Controls.Add(open);
            panel.Controls.Add(copy);
            panel.Controls.Add(again);
            return panel;
        }

        /// <summary>
        /// Flat, borderless button. UseVisualStyleBackColor false lets the given background show.
        /// </summary>
        private static Button CreateButton(string text, Color background, Color foreground, int width, int height)
        {
            var button = new Button
            {
                Text = text,
                BackColor = background,
                ForeColor = foreground,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Yu Gothic UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Size = new Size(width, height),
                TabStop = true,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Searches only the panel's direct children and throws when none is named CloseButton.
        /// </summary>
        private static Button FindCloseButton(Control panel)
        {
            foreach (Control child in panel.Controls)
                if (child.Name == "CloseButton") return (Button)child;
            throw new InvalidOperationException("Close button is missing.");
        }

        /// <summary>
        /// Recomputes positions from ClientSize. Status and result cards share one bottom
        /// rectangle, 86 px high normally and 140 px while a result shows. Result buttons sit at x
        /// 18, 116 and 212, which are the widths 90 and 88 plus 8 px gaps.
        /// </summary>
        private void LayoutControls()
        {
            headerPanel.Bounds = new Rectangle(12, 12, ClientSize.Width - 24, 56);
            closeButton.Location = new Point(headerPanel.Width - closeButton.Width - 10, 10);
            // Must stay in step with the same heights in GetScanRectangle.
            int panelHeight = resultPanel.Visible ? 140 : 86;
            var card = new Rectangle(12, ClientSize.Height - panelHeight - 12, ClientSize.Width - 24, panelHeight);
            statusPanel.Bounds = card;
            resultPanel.Bounds = card;
            var pause = statusPanel.Tag as Button;
            if (pause != null) pause.Location = new Point(statusPanel.Width - pause.Width - 15, 23);
            resultType.Width = resultPanel.Width - 36;
            resultValue.Width = resultPanel.Width - 36;
            openButton.Location = new Point(18, resultPanel.Height - 56);
            copyButton.Location = new Point(116, resultPanel.Height - 56);
            againButton.Location = new Point(212, resultPanel.Height - 56);
        }

        /// <summary>
        /// Frame in client coordinates. It runs from y 82, below the header, to 26 px above the
        /// card, with 26 px side margins, and is never smaller than 140×180. The default 500×650
        /// client with the status card gives (26, 82, 448, 456).
        /// </summary>
        private Rectangle GetScanRectangle()
        {
            int panelHeight = resultPanel.Visible ? 140 : 86;
            int top = 82;
            int bottom = ClientSize.Height - panelHeight - 26;
            return new Rectangle(26, top, Math.Max(140, ClientSize.Width - 52), Math.Max(180, bottom - top));
        }

        /// <summary>
        /// Shrinks the frame by 10 px per side, keeping the outline and brackets outside the
        /// grabbed area, then converts it to screen coordinates for CopyFromScreen. The default
        /// size gives 428×436 at client point (36, 92).
        /// </summary>
        private Rectangle GetCaptureRectangle()
        {
            var rectangle = GetScanRectangle();
            rectangle.Inflate(-10, -10);
            return new Rectangle(PointToScreen(rectangle.Location), rectangle.Size);
        }

        /// <summary>
        /// One scan pass, skipped unless scanning, idle, visible and not minimized. Non-blank
        /// decoded text is trimmed and passed to ShowResult. Any capture or decode failure replaces
        /// the status text with an error message until that text is reset.
        /// </summary>
        private async Task ScanOnceAsync()
        {
            if (!isScanning || isBusy || !Visible || WindowState == FormWindowState.Minimized) return;
            isBusy = true;
            Bitmap bitmap = null;
            try
            {
                var rectangle = GetCaptureRectangle();
                // Tiny captures are skipped. This return still runs finally, so isBusy is cleared.
                if (rectangle.Width < 40 || rectangle.Height < 40) return;
                bitmap = new Bitmap(rectangle.Width, rectangle.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(rectangle.Location, Point.Empty, rectangle.Size, CopyPixelOperation.SourceCopy);
                // The bitmap is disposed only after this await finishes, so the worker never reads
                // a disposed image.
                var result = await Task.Run(() => DecodeQr(bitmap));
                // A failed decode yields null and simply waits for the next tick, with no status
                // change.
                if (result != null && !string.IsNullOrWhiteSpace(result.Text)) ShowResult(result.Text.Trim());
            }
            catch
            {
                statusTitle.Text = "この画面を読み取れません";
                statusDetail.Text = "別の場所にフレームを移動して試してね";
            }
            finally
            {
                // isBusy is reset last on every path, letting the next tick scan.
                if (bitmap != null) bitmap.Dispose();
                isBusy = false;
            }
        }

        /// <summary>
        /// Decodes the capture as is. If nothing is found and the larger side is under 1500 px, it
        /// tries again at twice the size, so a 428×436 capture becomes 856×872. Nearest-neighbour
        /// scaling keeps module edges hard instead of blurring them. This runs on a worker thread.
        /// </summary>
        private Result DecodeQr(Bitmap bitmap)
        {
            var result = reader.Decode(bitmap);
            if (result != null || Math.Max(bitmap.Width, bitmap.Height) >= 1500) return result;
            using (var scaled = new Bitmap(bitmap.Width * 2, bitmap.Height * 2))
            using (var graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                graphics.DrawImage(bitmap, new Rectangle(0, 0, scaled.Width, scaled.Height));
                return reader.Decode(scaled);
            }
        }

        /// <summary>
        /// Switches to the result state: stops both timers, records the text and any web address,
        /// shows the result card and plays the asterisk sound. The taller card shrinks the frame,
        /// so LayoutControls and Invalidate follow.
        /// </summary>
        private void ShowResult(string value)
        {
            currentValue = value;
            currentUrl = NormalizeWebUrl(value);
            isScanning = false;
            scanTimer.Stop();
            animationTimer.Stop();
            // A recognised address shows its host. Other text is labelled as text, and the Open
            // button is hidden.
            resultType.Text = currentUrl == null ? "QRを読み取りました · テキスト" : "QRを読み取りました · " + currentUrl.Host;
            resultValue.Text = value;
            openButton.Visible = currentUrl != null;
            resultPanel.Visible = true;
            statusPanel.Visible = false;
            trayScanToggle.Text = "読み取りを再開";
            LayoutControls();
            Invalidate();
            System.Media.SystemSounds.Asterisk.Play();
        }

        /// <summary>
        /// Returns from a result to searching. Clears the stored value and address, restores the
        /// status card and its default text, and restarts both timers.
        /// </summary>
        private void ResumeScanning()
        {
            currentValue = string.Empty;
            currentUrl = null;
            resultPanel.Visible = false;
            statusPanel.Visible = true;
            statusTitle.Text = "QRコードを探しています";
            statusDetail.Text = "フレーム内を自動読取  ·  Ctrl + Shift + Q";
            isScanning = true;
            scanTimer.Start(); animationTimer.Start();
            trayScanToggle.Text = "読み取りを一時停止";
            LayoutControls();
            Invalidate();
        }

        private void ToggleScanning()
        {
            // While a result is showing, the pause button and tray toggle mean resume.
            if (resultPanel.Visible) { ResumeScanning(); return; }
            isScanning = !isScanning;
            if (isScanning)
            {
                statusTitle.Text = "QRコードを探しています";
                statusDetail.Text = "フレーム内を自動読取  ·  Ctrl + Shift + Q";
                scanTimer.Start(); animationTimer.Start();
                trayScanToggle.Text = "読み取りを一時停止";
            }
            else
            {
                statusTitle.Text = "読み取りを一時停止中";
                statusDetail.Text = "下のボタンかトレイから再開できます";
                scanTimer.Stop(); animationTimer.Stop();
                trayScanToggle.Text = "読み取りを再開";
            }
            Invalidate();
        }

        /// <summary>
        /// Opens the stored address with the shell's default handler. A launch failure shows a
        /// message suggesting copy and paste instead.
        /// </summary>
        private void OpenCurrentResult()
        {
            if (currentUrl == null) return;
            try { Process.Start(new ProcessStartInfo(currentUrl.AbsoluteUri) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "リンクを開けなかったよ。コピーしてブラウザに貼り付けてね。", "PochittoQR", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Copies the full decoded text, not the shortened label. On success the type label becomes
        /// a copied notice; a clipboard error shows a message.
        /// </summary>
        private void CopyCurrentResult()
        {
            if (string.IsNullOrEmpty(currentValue)) return;
            try { Clipboard.SetText(currentValue); resultType.Text = "コピーしました"; }
            catch { MessageBox.Show(this, "クリップボードへコピーできませんでした。", "PochittoQR", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        private static Uri NormalizeWebUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string candidate = Regex.Replace(value.Trim(), "^URLTO:", string.Empty, RegexOptions.IgnoreCase);
            if (Regex.IsMatch(candidate, @"\s")) return null;
            Uri uri;
            if (Uri.TryCreate(candidate, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) return uri;
            if (Regex.IsMatch(candidate, @"^(?:www\.)?[a-z0-9-]+(?:\.[a-z0-9-]+)+(?:[/:?#].*)?$", RegexOptions.IgnoreCase) && Uri.TryCreate("https://" + candidate, UriKind.Absolute, out uri)) return uri;
            return null;
        }

        /// <summary>
        /// Hides when shown and not minimized, otherwise shows. The hotkey uses this.
        /// </summary>
        private void ToggleWindow() { if (Visible && WindowState != FormWindowState.Minimized) HideScanner(); else ShowScanner(); }

        /// <summary>
        /// Restores from minimized, shows the window, reasserts TopMost and focus, and restarts the
        /// timers only if isScanning is set. A paused or result state therefore survives hiding.
        /// </summary>
        private void ShowScanner()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            TopMost = true;
            Activate();
            BringToFront();
            if (isScanning) { scanTimer.Start(); animationTimer.Start(); }
        }

        /// <summary>
        /// Hides and stops both timers so nothing is captured while hidden. isScanning is left
        /// unchanged for ShowScanner. The balloon explaining the hotkey appears on the first hide.
        /// </summary>
        private void HideScanner()
        {
            Hide();
            scanTimer.Stop();
            animationTimer.Stop();
            if (firstHide)
            {
                firstHide = false;
                trayIcon.ShowBalloonTip(2400, "PochittoQR は常駐中", "Ctrl + Shift + Q でいつでも呼び出せるよ。", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Marks a real exit before Close, so OnScannerClosing lets the close through instead of
        /// hiding.
        /// </summary>
        private void ExitApplication()
        {
            isExiting = true;
            trayIcon.Visible = false;
            Close();
        }

        /// <summary>
        /// A user close without isExiting is cancelled and turned into a hide, keeping the app in
        /// the tray. Any other close removes the tray icon and disposes the timers.
        /// </summary>
        private void OnScannerClosing(object sender, FormClosingEventArgs e)
        {
            if (!isExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideScanner();
                return;
            }
            trayIcon.Visible = false;
            trayIcon.Dispose();
            scanTimer.Dispose();
            animationTimer.Dispose();
        }

        /// <summary>
        /// KeyPreview is on, so these keys reach the form even when a button has focus. Enter opens
        /// only a decoded address.
        /// </summary>
        private void OnScannerKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { HideScanner(); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter && currentUrl != null) { OpenCurrentResult(); e.Handled = true; }
        }

        /// <summary>
        /// Releases mouse capture and sends a non-client left-button-down on the caption, letting
        /// Windows run its normal move loop for this borderless window.
        /// </summary>
        private void BeginWindowDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, WmNcLeftButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }

        /// <summary>
        /// Reads the current user's Run key. A missing key, a missing value or any read error
        /// counts as off.
        /// </summary>
        private bool IsStartupEnabled()
        {
            try { using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) return key != null && key.GetValue("PochittoQR") != null; }
            catch { return false; }
        }

        /// <summary>
        /// Adds or removes this executable's Run value, quoting the path so spaces work. Deleting
        /// with false makes a missing value harmless. On any failure the menu check is reverted and
        /// a message is shown.
        /// </summary>
        private void SetStartupEnabled(bool enabled)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key == null) throw new InvalidOperationException();
                    if (enabled) key.SetValue("PochittoQR", "\"" + Application.ExecutablePath + "\"");
                    else key.DeleteValue("PochittoQR", false);
                }
            }
            catch
            {
                trayStartup.Checked = !enabled;
                MessageBox.Show(this, "自動起動の設定を変更できませんでした。", "PochittoQR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Uses the icon associated with this executable, falling back to the generic application
        /// icon if extraction throws.
        /// </summary>
        private Icon LoadApplicationIcon()
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return SystemIcons.Application; }
        }

        /// <summary>
        /// Win32 imports for the global hotkey, window dragging and capture exclusion.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr window, int id);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    }
}
