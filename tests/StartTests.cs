/*
 * Exercises startup: Main run on the Ui thread, registration of the sign-in URL scheme under the
 * current-user registry, the Default apps prompt when another app's UserChoice owns that scheme,
 * and ImmutableFileLease. TempFolders clears the scheme's registry keys and redirects the data
 * folders for each test. Around the launch work, Console.Error is swapped for a synchronized
 * StringWriter, so the launch log lines can be asserted, and it is restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Exe is the executable expected beside the test assembly. Command is the exact command line
    /// the registration must write: the quoted exe followed by the quoted %1 placeholder for the
    /// URL.
    /// </summary>
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DRABETRO.exe");
    private static readonly string Command = "\"" + Exe + "\" \"%1\"";

    /// <summary>
    /// Gives null both when the key is missing and when the value is not a string.
    /// </summary>
    private static string Value(string key, string name)
    {
        using (var opened = Registry.CurrentUser.OpenSubKey(key)) return opened == null ? null : opened.GetValue(name) as string;
    }

    [Fact]
    public void MainDoesTheLaunchWorkAndOpensTheWindowWithTheBannerHidden()
    {
        using (var folders = new TempFolders())
        {
            // A single file in the old local root makes the migration report exactly "1 copied"
            // below.
            folders.File(@"local/DRABETRO/CrossoverDesignSuite/a.json", "{}");
            var log = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(TextWriter.Synchronized(log));
            // Main is private and static, so it is invoked through reflection. It is posted to the
            // Ui thread so its window shares that thread, and the returned task completes only
            // when Main returns.
            var main = Ui.Post(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            try
            {
                Form window = null;
                // Polls for up to 300 × 100 ms = 30 s until a MainWindow shows up in
                // Application.OpenForms.
                for (int i = 0; i < 300 && window == null; i++)
                {
                    Thread.Sleep(100);
                    window = Application.OpenForms.OfType<MainWindow>().FirstOrDefault();
                }
                Assert.NotNull(window);
                // The checks run on the window's thread, and Close there lets Main return, so
                // Ui.Wait(main) below can finish.
                window.Invoke((Action)delegate
                {
                    Assert.True(window.Visible);
                    Assert.Equal("DRABETRO", window.Text);
                    Assert.False(window.Controls["DRABETROUpdateBanner"].Visible);
                    window.Close();
                });
                Ui.Wait(main);
            }
            finally { Console.SetError(error); }
            Assert.Contains("storage root: 1 copied, 0 identical, 0 kept", log.ToString());
            Assert.Contains("sign-in return registration: routed to this app", log.ToString());
            // The migrated file must land under the pinned storage root.
            Assert.True(File.Exists(Path.Combine(StorageRoot.Pinned(), "CrossoverDesignSuite", "a.json")));
            Assert.Equal(Command, Value(@"Software\Classes\drabetro-windows\shell\open\command", ""));
        }
    }

    [Fact]
    public void RegisterInstalledRoutesSignInReturnsToTheExeAfterAReceiptOfThePriorValues()
    {
        using (var folders = new TempFolders())
        {
            // A prior command that points at another exe; registration must replace it and record
            // it in the receipt.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\drabetro-windows\shell\open\command"))
                key.SetValue("", "\"/opt/old/DRABETRO.exe\" \"%1\"");
            // True means the scheme now routes to this exe: both the scheme and the ProgId
            // commands, the icon, the capabilities URL association and the registered-application
            // entry are written.
            Assert.True(AccountProtocol.RegisterInstalled());
            Assert.Equal(Command, Value(@"Software\Classes\drabetro-windows\shell\open\command", ""));
            Assert.Equal("\"" + Exe + "\",0", Value(@"Software\Classes\drabetro-windows\DefaultIcon", ""));
            Assert.Equal(Command, Value(@"Software\Classes\CalreRo.DRABETRO.Url.Windows\shell\open\command", ""));
            Assert.Equal(AccountProtocol.ProgId, Value(AccountProtocol.CapabilitiesPath + @"\URLAssociations", "drabetro-windows"));
            Assert.Equal(AccountProtocol.CapabilitiesPath, Value(@"Software\RegisteredApplications", AccountProtocol.ApplicationName));
            var receipts = Path.Combine(folders.Local, "DRABETRO", "protocol-registration");
            // Assert.Single requires exactly one receipt file matching the scheme pattern.
            var receipt = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Assert.Single(Directory.GetFiles(receipts, "drabetro-windows-*.json"))));
            Assert.Equal("drabetro-windows", receipt["protocol"]);
            var prior = ((object[])receipt["values"]).Cast<Dictionary<string, object>>().ToList();
            // The receipt lists six prior values. The last one holds the old command set above,
            // and the first did not exist before.
            Assert.Equal(6, prior.Count);
            Assert.Equal("\"/opt/old/DRABETRO.exe\" \"%1\"", prior[5]["value"]);
            Assert.Equal(false, prior[0]["exists"]);

            // Already routed here: nothing is written again.
            Assert.True(AccountProtocol.RegisterInstalled());
            // Still one receipt, so the second call recorded nothing.
            Assert.Single(Directory.GetFiles(receipts));
        }
    }

    [Fact]
    public void RoutingTakenByAnotherAppsUserChoiceGivesFalseAndLaunchOpensDefaultApps()
    {
        using (new TempFolders())
        {
            // A UserChoice pointing at another ProgId, whose command runs a different exe, makes
            // the scheme route elsewhere. RegisterInstalled then returns false, yet it still
            // writes its own command, as asserted next.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\drabetro-windows\UserChoice"))
                key.SetValue("ProgId", "Other.Url");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Other.Url\shell\open\command"))
                key.SetValue("", "\"/opt/other/other.exe\" \"%1\"");
            Assert.False(AccountProtocol.RegisterInstalled());
            Assert.Equal(Command, Value(@"Software\Classes\drabetro-windows\shell\open\command", ""));

            // At launch the user is offered Default apps; Yes asks the shell for its settings page.
            var opened = Environment.GetEnvironmentVariable("DRABETRO_OPENER_LOG");
            // The log's length before launch lets the later search look only at text this launch
            // appended.
            var before = File.Exists(opened) ? File.ReadAllText(opened).Length : 0;
            var log = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(TextWriter.Synchronized(log));
            try
            {
                Ui.Wait(Ui.Post(() =>
                {
                    // Armed on the Ui thread before Launch, so the timer ticks while Launch's
                    // message box is open and clicks Yes.
                    Ui.WhenFormOpens(form => form.Text == "DRABETRO", box => box.Controls.OfType<Button>().Single(button => button.Text == "Yes").PerformClick());
                    Program.Launch();
                }));
            }
            finally { Console.SetError(error); }
            Assert.Contains("sign-in return registration: routed to another app", log.ToString());
            // Routing to another app is reported as a state, not as a failure.
            Assert.DoesNotContain("failed", log.ToString());
            Ui.Wait(Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened).Substring(before).Contains("ms-settings:defaultapps?registeredAppUser=DRABETRO%20%28Windows%29")));
        }
    }

    [Fact]
    public void LeasedFileCannotBeWrittenAndAFileBeingWrittenCannotBeLeased()
    {
        using (var folders = new TempFolders())
        {
            var path = folders.File("package.msix", "signed bytes");
            ImmutableFileLease lease;
            // While the lease is held, opening for write throws. The lease's Stream still reads
            // the bytes, and Dispose sets it to null.
            Assert.True(ImmutableFileLease.TryAcquire(path, out lease));
            Assert.Throws<IOException>(() => new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
            Assert.Equal("signed bytes", new StreamReader(lease.Stream).ReadToEnd());
            lease.Dispose();
            Assert.Null(lease.Stream);
            // A writer holding FileShare.None blocks a new lease. A missing file also gives false.
            using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                Assert.False(ImmutableFileLease.TryAcquire(path, out lease));
            Assert.False(ImmutableFileLease.TryAcquire(path + ".missing", out lease));
        }
    }
}
