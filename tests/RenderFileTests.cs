/*
 * Exercises the window's render-file messages: each test builds a JSON request, hands it to
 * MainWindow.Receive and waits for the reply the window posts back. WithEngine writes one record
 * PNG and one asset PNG under a temp renders folder, starts EngineStandIn over that folder with
 * the same binding and project the requests carry, and sets the app URL variable for the window's
 * lifetime. Tests change one request field at a time, so each reply shows which single value the
 * host or engine accepted or refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class RenderFileTests
{
    /// <summary>
    /// Binding and Project go both to the engine and into every request. Record and Asset name the
    /// two seeded render folders, so a request only finds a file when it carries these exact
    /// values.
    /// </summary>
    private static readonly string Binding = new string('b', 64);
    private static readonly string Project = Guid.NewGuid().ToString();
    private static readonly string Record = Guid.NewGuid().ToString();
    private static readonly string Asset = "render-" + new string('c', 64);

    /// <summary>
    /// Fields are name/value pairs laid over the defaults. A name already present has its value
    /// replaced in place, and a new name is appended. For example, ("variant", "transparent") turns
    /// "beauty" into "transparent", while ("assetId", Asset) adds a pair. An odd-length fields
    /// array makes fields[i + 1] throw.
    /// </summary>
    private static string Request(string operation, params object[] fields)
    {
        var pairs = new List<object> { "type", "drabetro-native-render-file", "requestId", "render-1", "operation", operation,
            "accountBinding", Binding, "projectID", Project, "recordId", Record, "variant", "beauty" };
        for (int i = 0; i < fields.Length; i += 2)
        {
            // IndexOf searches keys and values alike; this only finds the key because no default
            // value equals a field name.
            int index = pairs.IndexOf(fields[i]);
            if (index < 0) pairs.AddRange(new[] { fields[i], fields[i + 1] });
            else pairs[index + 1] = fields[i + 1];
        }
        return Ui.Json(pairs.ToArray());
    }

    /// <summary>
    /// Runs body against a window whose DRABETRO_APP_URL is the engine stand-in, with one saved
    /// render (the record's beauty PNG) and one project asset.
    /// </summary>
    private static void WithEngine(Func<MainWindow, List<Dictionary<string, object>>, TempFolders, System.Threading.Tasks.Task> body)
    {
        using (var folders = new TempFolders())
        {
            // Both files exist before the engine starts, so it can find them under the renders
            // folder it is given.
            folders.File("renders/" + Record + "/beauty.png", "record png bytes");
            folders.File("renders/" + Asset + "/transparent.png", "asset png bytes");
            using (var engine = new EngineStandIn(Path.Combine(folders.Root, "renders"), Binding, Project, 0))
            {
                // Set before the window is created inside WithWindow, so the window reads this
                // URL.
                Environment.SetEnvironmentVariable("DRABETRO_APP_URL", engine.AppURL.AbsoluteUri);
                // The finally clears the variable even when body fails, so a later test never sees
                // the URL of an engine that is already disposed.
                try { Ui.WithWindow((window, posted) => body(window, posted, folders)); }
                finally { Environment.SetEnvironmentVariable("DRABETRO_APP_URL", null); }
            }
        }
    }

    /// <summary>
    /// Counts messages first, so the wait ends on a new reply and not on one from an earlier
    /// request. Until keeps the UI thread pumping while it waits.
    /// </summary>
    private static async System.Threading.Tasks.Task<Dictionary<string, object>> Reply(MainWindow window, List<Dictionary<string, object>> posted, string request)
    {
        int before = posted.Count;
        window.Receive(request);
        await Ui.Until(() => posted.Count > before);
        Assert.Equal("render-1", posted.Last()["requestId"]);
        return posted.Last();
    }

    [Fact]
    public void RevealOfASavedRenderAsksTheShellToSelectIt()
    {
        // Names the file where the shell-open command lines are written; the test reads it but
        // does not set it.
        var opened = Environment.GetEnvironmentVariable("DRABETRO_OPENER_LOG");
        WithEngine(async (window, posted, folders) =>
        {
            var reply = await Reply(window, posted, Request("reveal"));
            var result = (Dictionary<string, object>)reply["result"];
            Assert.Equal(true, result["revealRequested"]);
            var path = Path.Combine(folders.Root, "renders", Record, "beauty.png");
            Assert.Equal(path, result["path"]);
            // Polled, because the reply can arrive before the select command reaches the log file.
            await Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened).Contains("explorer.exe /select," + path));
        });
    }

    [Fact]
    public void ExportWritesTheArtifactBytesToTheFileChosenInTheSaveDialog()
    {
        WithEngine(async (window, posted, folders) =>
        {
            var chosen = Path.Combine(folders.Root, "chosen.png");
            // The dialog answer is armed before the request, so it fires on the save dialog that
            // this export opens; the transparent variant of Asset is copied to chosen.
            Ui.AnswerFileDialog(chosen);
            var result = (Dictionary<string, object>)(await Reply(window, posted, Request("export", "assetId", Asset, "variant", "transparent")))["result"];
            Assert.Equal(true, result["saved"]);
            Assert.Equal("asset png bytes", File.ReadAllText(chosen));

            // A null answer presses Cancel, so the reply reports cancelled instead of saved.
            Ui.AnswerFileDialog(null);
            result = (Dictionary<string, object>)(await Reply(window, posted, Request("export")))["result"];
            Assert.Equal(true, result["cancelled"]);
        });
    }

    /// <summary>
    /// Each row changes one field. The reply carries error and no result. "{record}" is filled with
    /// the per-run Record GUID, because InlineData allows only constants: "hdr" expects "No saved
    /// render &lt;Record&gt; has a hdr artifact."
    /// </summary>
    [Theory]
    [InlineData("choose-folder", "accountBinding", "stale", "The active account changed before the output-folder dialog opened.")]
    [InlineData("export", "recordId", "not-a-guid", "Open an account-owned saved render before exporting or revealing it.")]
    [InlineData("export", "variant", "thumbnail", "Open an account-owned saved render before exporting or revealing it.")]
    [InlineData("reveal", "assetId", "render-short", "Select an original project render asset.")]
    [InlineData("reveal", "variant", "hdr", "No saved render " + "{record}" + " has a hdr artifact.")]
    public void RequestsTheHostOrEngineRefusesReplyWithTheError(string operation, string field, string value, string error)
    {
        WithEngine(async (window, posted, folders) =>
        {
            var reply = await Reply(window, posted, Request(operation, field, value));
            Assert.False(reply.ContainsKey("result"));
            Assert.Equal(error.Replace("{record}", Record), reply["error"]);
        });
    }
}
