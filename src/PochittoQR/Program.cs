/*
 * Starts the scanner as a single instance. A named mutex decides whether this process is first; a
 * later launch posts message 0x8001 to the window titled "PochittoQR" and exits instead of opening
 * a second form.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PochittoQR
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool isFirstInstance;
            // The mutex stays owned until Application.Run returns and the using block ends, so the
            // check covers the whole run.
            using (new Mutex(true, "PochittoQR.SingleInstance", out isFirstInstance))
            {
                if (!isFirstInstance) { PostMessage(FindWindow(null, "PochittoQR"), 0x8001, IntPtr.Zero, IntPtr.Zero); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ScannerForm());
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    }
}
