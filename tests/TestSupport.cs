using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share the process environment, the Mono registry and the window system.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Fresh data folders for one test: LocalApplicationData and ApplicationData point into them (Mono
/// reads XDG_DATA_HOME and XDG_CONFIG_HOME on every call), and the sign-in registration is cleared.
/// </summary>
internal sealed class TempFolders : IDisposable
{
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "drabetro-test-" + Guid.NewGuid().ToString("N"));
    internal string Local { get { return Path.Combine(Root, "local"); } }
    internal string Roaming { get { return Path.Combine(Root, "roaming"); } }

    internal TempFolders()
    {
        Directory.CreateDirectory(Local);
        Directory.CreateDirectory(Roaming);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Roaming);
        foreach (var key in new[] { @"Software\Classes\drabetro-windows", @"Software\Classes\" + AccountProtocol.ProgId,
            @"Software\CalreRo", @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\drabetro-windows" })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    internal string File(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
