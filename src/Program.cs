/*
 * Runs the program as a tray application. It configures logging and starts SignerService; if
 * listening fails, it logs the error, shows a message box and exits. It has no main window:
 * Application.Run drives a tray icon whose menu opens the log window, opens the config dialog
 * modally, or stops the service and ends the loop. EnsureDefaultDesktop is a separate helper that
 * moves the calling thread to the input desktop.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DravaTo.Forms;
using DravaTo.Logging;
using Serilog;

namespace DravaTo;

internal static class Program
{
    private const uint DesktopAccessAll = 0x10000000; // GENERIC_ALL

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(IntPtr desktop);

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        LoggingSetup.Configure();

        var service = new SignerService();
        try
        {
            service.Start();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Không mở được cổng {Url}", SignerService.ListenDisplay);
            MessageBox.Show("Không mở được cổng " + SignerService.ListenDisplay + ": " + ex.Message,
                "DravaTo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        LogForm logForm = null;
        // Keeps at most one live log window. If one is still open, it is restored from minimized
        // and brought forward; once the user has closed it, it is disposed and a new one is made.
        void ShowLog()
        {
            if (logForm == null || logForm.IsDisposed)
            {
                logForm = new LogForm();
                logForm.Show();
                return;
            }
            if (logForm.WindowState == FormWindowState.Minimized)
                logForm.WindowState = FormWindowState.Normal;
            logForm.Activate();
        }

        var menu = new ContextMenuStrip();
        var trayIcon = new NotifyIcon
        {
            Icon = new Icon(new MemoryStream(Resource1.logo)),
            Text = "DravaTo",
            ContextMenuStrip = menu,
            Visible = true
        };
        trayIcon.DoubleClick += (_, _) => ShowLog();
        menu.Items.Add("Nhật ký", null, (_, _) => ShowLog());
        menu.Items.Add("Cấu hình", null, (_, _) =>
        {
            using var configForm = new ConfigForm();
            configForm.ShowDialog();
        });
        menu.Items.Add("Thoát", null, (_, _) =>
        {
            service.Stop();
            trayIcon.Visible = false;
            Application.Exit();
        });

        // With no form given, the loop runs until the exit item calls Application.Exit. The icon
        // is then disposed so it leaves the notification area.
        Application.Run();
        trayIcon.Dispose();
    }

    /// <summary>
    /// Moves the calling thread to the input desktop, so that a token's PIN prompt shows there.
    /// Where user32 is absent (Mono on Linux) it does nothing; it never throws.
    /// </summary>
    public static void EnsureDefaultDesktop()
    {
        try
        {
            IntPtr desktop = OpenInputDesktop(0, false, DesktopAccessAll);
            // A zero handle means the input desktop could not be opened, and the thread stays on
            // its current desktop.
            if (desktop != IntPtr.Zero)
                SetThreadDesktop(desktop);
        }
        catch (Exception ex)
        {
            Log.Debug("Không chuyển được về desktop mặc định: {Message}", ex.Message);
        }
    }
}
