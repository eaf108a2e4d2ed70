/*
 * Drives a live ScannerForm through reflection. Each test builds and shows a fresh form, reads its
 * private fields, calls its private ShowResult and WndProc, and afterwards disposes the tray icon
 * and the form. Parallel runs are turned off because the tests share the clipboard, the HKCU Run
 * key, the screen and the message loop. Pump runs Application.DoEvents on the test thread until a
 * condition holds, so timer-driven scanning can make progress. Controls are found by their exact
 * Japanese text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZXing;
using ZXing.Common;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PochittoQR.Tests
{
    public sealed class ScannerFormTests : IDisposable
    {
        /// <summary>
        /// Per-user Run key under HKCU, where the startup test writes and removes the PochittoQR
        /// value.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private readonly ScannerForm form;

        public ScannerFormTests()
        {
            form = new ScannerForm();
            form.Show();
            // Waits up to the default three seconds for the form to become visible before the test
            // body runs.
            Pump(() => form.Visible);
        }

        public void Dispose()
        {
            // The icon is disposed explicitly so it is removed from the notification area after
            // each test.
            Field<NotifyIcon>("trayIcon").Dispose();
            form.Dispose();
        }

        [Fact]
        public void Start_ShowsHeaderStatusCardAndTrayIcon_AndScans()
        {
            Assert.True(form.TopMost);
            Assert.Contains(All(form), control => control.Text == "PochittoQR" && control.Visible);
            Assert.True(Field<RoundedPanel>("statusPanel").Visible);
            Assert.Equal("QRコードを探しています", Field<Label>("statusTitle").Text);
            Assert.True(Field<NotifyIcon>("trayIcon").Visible);
            // Pump lets this check pass if the timer starts only once pending messages are
            // processed.
            Assert.True(Pump(() => Field<Timer>("scanTimer").Enabled));
            // Radius is left at 0, which gives a 1-pixel arc, so even the top-left pixel should
            // carry the panel's white rather than the form's colour.
            using (var square = new RoundedPanel { Parent = form, BackColor = Color.White, Size = new Size(40, 20) })
            using (var bitmap = new Bitmap(40, 20))
            {
                square.DrawToBitmap(bitmap, square.ClientRectangle);
                Assert.Equal(square.BackColor.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void Scan_ReadsQrLaidOverTheFrame()
        {
            var writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 240, Height = 240, Margin = 2 } };
            using (var overlay = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, TopMost = true })
            {
                overlay.BackgroundImage = writer.Write("https://example.com/pochitto");
                // Centres the 240x240 overlay on the form so the QR lies inside the form's bounds.
                overlay.Bounds = new Rectangle(form.Left + (form.Width - 240) / 2, form.Top + (form.Height - 240) / 2, 240, 240);
                overlay.Show();
                // Allows ten seconds for the scan timer to capture and decode the overlay.
                Assert.True(Pump(() => Field<RoundedPanel>("resultPanel").Visible, 10));
            }
            Assert.Equal("https://example.com/pochitto", Field<Label>("resultValue").Text);
            Assert.Equal("QRを読み取りました · example.com", Field<Label>("resultType").Text);
            Assert.False(Field<Timer>("scanTimer").Enabled);
        }

        /// <summary>
        /// A URLTO: prefix is stripped and the URL normalised with a trailing slash, a bare www
        /// host gains https, and ftp or text with a space yields no URL and the text label.
        /// </summary>
        [Theory]
        [InlineData("https://example.com/a?b=1", "https://example.com/a?b=1", "QRを読み取りました · example.com")]
        [InlineData("URLTO:http://example.org", "http://example.org/", "QRを読み取りました · example.org")]
        [InlineData("www.example.net/path", "https://www.example.net/path", "QRを読み取りました · www.example.net")]
        [InlineData("ftp://example.com/file", null, "QRを読み取りました · テキスト")]
        [InlineData("see example.com", null, "QRを読み取りました · テキスト")]
        public void Open_IsOfferedOnlyForWebLinks(string scanned, string expectedUrl, string expectedType)
        {
            ShowResult(scanned);
            var uri = Field<Uri>("currentUrl");
            Assert.Equal(expectedUrl, uri == null ? null : uri.AbsoluteUri);
            Assert.Equal(expectedType, Field<Label>("resultType").Text);
            Assert.Equal(expectedUrl != null, Button("開く ↗").Visible);
            // For non-web values, Enter (WM_KEYDOWN 0x0100) must leave the result shown with its
            // label unchanged.
            if (expectedUrl != null) return;
            Send(0x0100, (IntPtr)Keys.Enter);
            Assert.True(Field<RoundedPanel>("resultPanel").Visible);
            Assert.Equal(expectedType, Field<Label>("resultType").Text);
        }

        [Fact]
        public void Copy_PutsTheValueOnTheClipboard()
        {
            ShowResult("ぽちっとQR 123");
            Button("コピー").PerformClick();
            Assert.Equal("ぽちっとQR 123", Clipboard.GetText());
            Assert.Equal("コピーしました", Field<Label>("resultType").Text);
        }

        [Fact]
        public void Again_AndTheTrayToggle_HideTheResultAndScanAgain()
        {
            // Runs the same checks for both resume paths, each after showing a fresh result.
            foreach (Action resume in new Action[] { () => Button("もう一度").PerformClick(), () => TrayItem("読み取りを再開").PerformClick() })
            {
                ShowResult("hello");
                resume();
                Assert.False(Field<RoundedPanel>("resultPanel").Visible);
                Assert.True(Field<RoundedPanel>("statusPanel").Visible);
                Assert.Equal("QRコードを探しています", Field<Label>("statusTitle").Text);
                Assert.Equal("読み取りを一時停止", Field<ToolStripMenuItem>("trayScanToggle").Text);
                Assert.True(Field<Timer>("scanTimer").Enabled);
            }
        }

        [Fact]
        public void Pause_FromTheButtonAndTheTray_StopsAndResumesScanning()
        {
            Button("一時停止").PerformClick();
            Assert.Equal("読み取りを一時停止中", Field<Label>("statusTitle").Text);
            Assert.Equal("読み取りを再開", Field<ToolStripMenuItem>("trayScanToggle").Text);
            Assert.False(Field<Timer>("scanTimer").Enabled);
            TrayItem("読み取りを再開").PerformClick();
            Assert.Equal("QRコードを探しています", Field<Label>("statusTitle").Text);
            Assert.Equal("読み取りを一時停止", Field<ToolStripMenuItem>("trayScanToggle").Text);
            Assert.True(Field<Timer>("scanTimer").Enabled);
        }

        [Fact]
        public void HideAndShow_ThroughCloseEscHotkeySecondLaunchAndTray()
        {
            // The close button hides the form and stops scanning rather than exiting.
            Button("×").PerformClick();
            Assert.False(form.Visible);
            Assert.False(Field<Timer>("scanTimer").Enabled);
            // Each WM_HOTKEY (0x0312) with id 0x514C toggles the form. Message 0x8001, the one a
            // second launch posts, shows it again.
            Send(0x0312, (IntPtr)0x514C);
            Assert.True(form.Visible);
            Assert.True(Field<Timer>("scanTimer").Enabled);
            Send(0x0312, (IntPtr)0x514C);
            Assert.False(form.Visible);
            Send(0x8001, IntPtr.Zero);
            Assert.True(form.Visible);
            Send(0x0100, (IntPtr)Keys.Escape);
            Assert.False(form.Visible);
            TrayItem("スキャナーを表示（Ctrl + Shift + Q）").PerformClick();
            Assert.True(form.Visible);
        }

        [Fact]
        public void Startup_TrayItemWritesAndRemovesTheRunValue()
        {
            // Records whether the Run key existed and what value it held, so finally can put the
            // user's registry back.
            bool created = Registry.CurrentUser.OpenSubKey(RunKey) == null;
            var before = Registry.CurrentUser.CreateSubKey(RunKey).GetValue("PochittoQR");
            var startup = Field<ToolStripMenuItem>("trayStartup");
            try
            {
                // Forcing Checked false makes the first click the one that enables startup,
                // whatever the current setting was.
                startup.Checked = false;
                startup.PerformClick();
                Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.CurrentUser.OpenSubKey(RunKey).GetValue("PochittoQR"));
                startup.PerformClick();
                Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey).GetValue("PochittoQR"));
            }
            finally
            {
                // A key created by this test is deleted whole; otherwise any prior value is
                // restored. A key that existed without the value is already left without it by the
                // two clicks.
                if (created) Registry.CurrentUser.DeleteSubKeyTree(RunKey);
                else if (before != null) Registry.CurrentUser.CreateSubKey(RunKey).SetValue("PochittoQR", before);
            }
        }

        [Fact]
        public void Exit_ClosesTheFormAndHidesTheTrayIcon()
        {
            var trayIcon = Field<NotifyIcon>("trayIcon");
            TrayItem("終了").PerformClick();
            // Exit disposes the form rather than just hiding it.
            Assert.True(form.IsDisposed);
            Assert.False(trayIcon.Visible);
        }

        /// <summary>
        /// A misspelt name makes GetField return null, so the call fails with
        /// NullReferenceException.
        /// </summary>
        private T Field<T>(string name) { return (T)typeof(ScannerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

        /// <summary>
        /// Calls the private ShowResult directly, bypassing scanning.
        /// </summary>
        private void ShowResult(string value) { typeof(ScannerForm).GetMethod("ShowResult", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { value }); }

        private void Send(int message, IntPtr wParam)
        {
            // Builds a message for the form's own handle and calls the protected WndProc
            // synchronously, so its effects can be asserted at once without pumping.
            var arguments = new object[] { Message.Create(form.Handle, message, wParam, IntPtr.Zero) };
            typeof(ScannerForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
        }

        /// <summary>
        /// Single throws unless exactly one button anywhere in the tree has this text.
        /// </summary>
        private Button Button(string text) { return All(form).OfType<Button>().Single(button => button.Text == text); }

        /// <summary>
        /// Searches only the top-level items of the tray icon's context menu.
        /// </summary>
        private ToolStripItem TrayItem(string text) { return Field<NotifyIcon>("trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text); }

        /// <summary>
        /// Flattens the control tree depth-first: each child is followed by all of its descendants.
        /// </summary>
        private static Control[] All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))).ToArray(); }

        /// <summary>
        /// Polls every 20 ms and pumps messages until the condition holds or the seconds pass. The
        /// final call re-evaluates it, so the result reflects the state on return.
        /// </summary>
        private static bool Pump(Func<bool> condition, int seconds = 3)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
            return condition();
        }
    }
}
