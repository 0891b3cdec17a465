using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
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

/// <summary>
/// The one UI thread that every window of the tests lives on, one after another: Mono's WinForms
/// posts async continuations to the first thread that made a control, whatever thread awaits.
/// </summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static Task Post(Action action)
    {
        var done = new TaskCompletionSource<bool>();
        work.Add(() =>
        {
            try { action(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    internal static void Wait(Task task)
    {
        Assert.True(task.Wait(60000), "The UI thread timed out.");
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Opens a MainWindow, runs body on the UI thread once it is shown, with the messages the window
    /// posts, then closes it.
    /// </summary>
    internal static void WithWindow(Func<MainWindow, List<Dictionary<string, object>>, Task> body)
    {
        ExceptionDispatchInfo failure = null;
        Wait(Post(() =>
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            var window = new MainWindow();
            var posted = new List<Dictionary<string, object>>();
            window.MessagePosted += json => posted.Add((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json));
            window.Shown += async delegate
            {
                try { await body(window, posted); }
                catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                window.Close();
            };
            Application.Run(window);
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
        }));
        if (failure != null) failure.Throw();
    }

    /// <summary>
    /// Answers the next file dialog the window opens, on Mono's managed dialog: types the path into
    /// its file name box and confirms, or cancels when the path is null.
    /// </summary>
    internal static void AnswerFileDialog(string path)
    {
        WhenFormOpens(form => form.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm", dialog =>
        {
            if (path != null) dialog.Controls.OfType<ComboBox>().ElementAt(1).Text = path;
            dialog.Controls.OfType<Button>().First(button => path == null ? button.Text == "Cancel" : button.Text == "Save" || button.Text == "Open").PerformClick();
        });
    }

    internal static void WhenFormOpens(Func<Form, bool> match, Action<Form> action)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
            if (form == null) return;
            timer.Dispose();
            action(form);
        };
        timer.Start();
    }

    internal static string Json(params object[] pairs)
    {
        var message = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) message[(string)pairs[i]] = pairs[i + 1];
        return new JavaScriptSerializer().Serialize(message);
    }

    /// <summary>
    /// Waits on the UI thread, which keeps handling messages, until the condition holds.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), "Timed out waiting for the window.");
    }
}
