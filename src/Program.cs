/*
 * Starts the Windows Forms application, runs launch housekeeping (the storage migration, then
 * sign-in return registration) before creating the main window, and supplies the timestamped
 * standard-error logger that the other classes are handed.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Windows Forms and its common dialogs need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Launch();
        Application.Run(new MainWindow());
    }

    /// <summary>
    /// Launch-time housekeeping before the window opens: the storage-root migration, then the
    /// sign-in return registration, which offers Default apps when another app gets the returns.
    /// </summary>
    internal static void Launch()
    {
        StorageRoot.MigrateOnce(Log);
        // A registration failure is shown as an error, but launch continues and the window still
        // opens.
        try
        {
            bool routed = AccountProtocol.RegisterInstalled();
            Log("sign-in return registration: " + (routed ? "routed to this app" : "routed to another app"));
            if (!routed && MessageBox.Show(AccountProtocol.RoutingError + Environment.NewLine + Environment.NewLine
                    + "Open Default apps now?", "DRABETRO", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                AccountProtocol.OpenSettingsInstalled();
        }
        catch (Exception ex)
        {
            Log("sign-in return registration failed: " + ex.GetType().Name + ": " + ex.Message);
            MessageBox.Show(AccountProtocol.RegistrationError, "DRABETRO", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static void Log(string line)
    {
        // The "o" format with UtcNow gives a sortable ISO 8601 timestamp ending in Z.
        Console.Error.WriteLine(DateTime.UtcNow.ToString("o") + " " + line);
    }
}
