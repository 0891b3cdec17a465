using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Copies the app folders found under older storage roots into one pinned root, at most once per
/// successful run. Sources are handled newest first, and a file already present at the target is
/// never overwritten, so for a relative path held by two sources the newest source's copy is the
/// one that stays. The marker file is written only when every directory and file succeeded, so an
/// incomplete run is repeated on the next call and skips files it already placed.
/// </summary>
internal static class StorageRoot
{
    private const string Marker = ".storage-root-migrated";
    private const string Receipt = "storage-root-migration.log";
    private static readonly string[] AppFolders = { "IXTADOR Speaker Design", "CrossoverDesignSuite" };

    /// <summary>
    /// Returns null when the local application data folder cannot be resolved, and MigrateOnce then
    /// does nothing.
    /// </summary>
    public static string Pinned()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(local) ? null : Path.Combine(local, "CalreRo", "IXTADOR Speaker Design");
    }

    /// <summary>
    /// Each yielded root is later combined with both AppFolders names, so every root here is probed
    /// twice, once per folder name.
    /// </summary>
    private static IEnumerable<string> OldRoots()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        foreach (var root in new[] { local, roaming })
        {
            if (string.IsNullOrEmpty(root)) continue;
            yield return root;
            yield return Path.Combine(root, "DRABETRO");
            if (root == roaming)
                yield return Path.Combine(root, "CalreRo", "IXTADOR Speaker Design");
        }
    }

    /// <summary>
    /// The marker check comes after CreateDirectory, and the whole body sits in one try, so any
    /// unexpected failure is only logged and leaves the marker unwritten.
    /// </summary>
    public static void MigrateOnce(Action<string> log)
    {
        var pinned = Pinned();
        if (pinned == null) return;
        try
        {
            Directory.CreateDirectory(pinned);
            if (File.Exists(Path.Combine(pinned, Marker))) return;
            // Receipt lines are gathered in memory and appended in one write at the end, so a run
            // that stops partway adds nothing to the receipt.
            var messages = new List<string> { DateTime.UtcNow.ToString("o") + " storage-root migration into " + pinned };
            int copied = 0, identical = 0, kept = 0;
            // Set to false by any directory or file failure, and it alone decides whether the
            // marker is written.
            bool complete = true;
            var sources = new List<KeyValuePair<string, DateTime>>();
            foreach (var root in OldRoots())
            foreach (var folder in AppFolders)
            {
                var source = Path.Combine(root, folder);
                // A source that resolves to its own pinned target is skipped, otherwise files
                // would be hashed against themselves. The roaming CalreRo path is yielded only for
                // roaming, since the local one is the pinned root.
                if (SameDirectory(source, Path.Combine(pinned, folder))) continue;
                // IsReparse also answers true when attributes cannot be read, so a link or an
                // unreadable source is skipped without marking the run incomplete.
                if (Directory.Exists(source) && !IsReparse(source))
                    sources.Add(new KeyValuePair<string, DateTime>(source, Directory.GetLastWriteTimeUtc(source)));
            }
            // Sorts by folder write time, newest first: if one source was written later than
            // another, its files reach the pinned root first, and the same relative file from the
            // older source then counts as identical or kept.
            sources.Sort((x, y) => y.Value.CompareTo(x.Value));
            foreach (var item in sources)
            {
                // Each source is a root joined with one AppFolders name, so its last segment is
                // that name and the target keeps the same folder name under the pinned root.
                var folder = Path.GetFileName(item.Key);
                messages.Add("source " + item.Key);
                // An unlistable directory is logged and clears complete, but the walk goes on with
                // the remaining directories.
                foreach (var file in Files(item.Key, (dir, ex) => { complete = false; messages.Add("FAILED " + dir + ": " + ex.Message); }))
                {
                    // Source paths come from walking item.Key, so the prefix cut leaves the path
                    // relative to that folder, for example
                    // "...\\DRABETRO\\CrossoverDesignSuite\\a\\b.json" gives "a\\b.json".
                    var rel = file.Substring(item.Key.Length).TrimStart(Path.DirectorySeparatorChar);
                    var target = Path.Combine(pinned, folder, rel);
                    try
                    {
                        // An existing target is compared by content only; a differing one stays as
                        // it is and is just counted and logged.
                        if (File.Exists(target))
                        {
                            if (Hash(target) == Hash(file)) identical++;
                            else { kept++; messages.Add("kept pinned " + target + " (differs from " + file + ")"); }
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The copy is made under a temporary name and moved to the target only once
                        // verified, so an interrupted or failed copy never stands as pinned data.
                        var partial = target + ".migrating";
                        // Overwrite is allowed so a partial file left by an earlier interrupted
                        // run is replaced.
                        File.Copy(file, partial, true);
                        // The timestamp is copied before the check; the hash compares content
                        // only, so this does not affect verification.
                        File.SetLastWriteTimeUtc(partial, File.GetLastWriteTimeUtc(file));
                        // A mismatch throws into the catch below, marking the run incomplete; the
                        // partial file stays and is overwritten on the next attempt.
                        if (Hash(partial) != Hash(file)) throw new IOException("verification failed");
                        // File.Move throws if the target appeared since the existence check, which
                        // is caught as an ordinary failure.
                        File.Move(partial, target);
                        copied++;
                        messages.Add("copied " + file + " -> " + target);
                    }
                    catch (Exception ex) { complete = false; messages.Add("FAILED " + file + ": " + ex.Message); }
                }
            }
            messages.Add("done: " + copied + " copied, " + identical + " identical, " + kept
                + " kept (pinned wins), originals kept; " + (complete ? "complete" : "incomplete — retried next launch"));
            // Appended rather than overwritten, so each run adds its own block; it is written
            // before the marker, so a failed append also prevents the marker.
            File.AppendAllText(Path.Combine(pinned, Receipt),
                string.Join(Environment.NewLine, messages) + Environment.NewLine, Encoding.UTF8);
            // Without the marker, the next launch walks every source again and counts already
            // copied files as identical.
            if (complete) File.WriteAllText(Path.Combine(pinned, Marker), DateTime.UtcNow.ToString("o"));
            log("storage root: " + copied + " copied, " + identical + " identical, " + kept
                + " kept" + (complete ? "" : " (incomplete)"));
        }
        catch (Exception ex) { log("storage root migration: " + ex.Message); }
    }

    /// <summary>
    /// Iterative depth-first walk with an explicit stack. A directory that cannot be listed is
    /// reported to failed and skipped, so the caller can mark the run incomplete.
    /// </summary>
    private static IEnumerable<string> Files(string root, Action<string, Exception> failed)
    {
        // Within one directory its files are yielded first; subdirectories are popped last-in
        // first-out, so the walk is depth first.
        var dirs = new Stack<string>();
        dirs.Push(root);
        while (dirs.Count > 0)
        {
            var dir = dirs.Pop();
            string[] files; string[] subdirs;
            // Both listings share one try, so a failure of either skips that directory's files and
            // subdirectories together.
            try { files = Directory.GetFiles(dir); subdirs = Directory.GetDirectories(dir); }
            catch (Exception ex) { failed(dir, ex); continue; }
            foreach (var file in files)
            {
                // Reparse points are skipped for files and directories alike, so links are never
                // followed out of the walked tree.
                if (IsReparse(file)) continue;
                yield return file;
            }
            foreach (var sub in subdirs)
            {
                if (IsReparse(sub)) continue;
                dirs.Push(sub);
            }
        }
    }

    private static bool IsReparse(string path)
    {
        // A path whose attributes cannot be read is reported as a reparse point so callers skip
        // it.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception) { return true; }
    }

    private static bool SameDirectory(string a, string b)
    {
        // Compares full paths case-insensitively with trailing separators trimmed, so "C:\a\B\"
        // equals "c:\A\b"; links are not resolved.
        return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the SHA-256 digest as dash-separated hex; callers compare these strings, and an
    /// unreadable file throws into the caller's per-file catch.
    /// </summary>
    private static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream));
    }
}

/// <summary>
/// Keeps the last folder picked in a dialog in a small text file and offers it as the starting
/// folder next time.
/// </summary>
internal static class DialogFolders
{
    // Cancelling a dialog must not reset the user to Documents.  This
    // folder-only cache holds no secrets.
    private static string LastFolderFile()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(local) ? null
            : Path.Combine(local, "DRABETRO", "last-folder.txt");
    }

    /// <summary>
    /// The saved text is used only when it is non-empty, rooted and still an existing directory;
    /// any read error also falls back.
    /// </summary>
    public static string Last(string fallback)
    {
        try
        {
            var file = LastFolderFile();
            if (file != null && File.Exists(file))
            {
                var saved = File.ReadAllText(file).Trim();
                if (saved.Length > 0 && Path.IsPathRooted(saved)
                    && Directory.Exists(saved)) return saved;
            }
        }
        catch (Exception) { }
        return fallback;
    }

    /// <summary>
    /// Empty or missing folders are ignored; storing the full path keeps the rooted check in Last
    /// satisfied.
    /// </summary>
    public static void Remember(string folder)
    {
        try
        {
            var file = LastFolderFile();
            if (file == null || string.IsNullOrEmpty(folder)
                || !Directory.Exists(folder)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Path.GetFullPath(folder));
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Serves folder choice, export and reveal requests: each asks the engine over Call for state or
/// metadata, shows a Windows dialog or Explorer, then returns the engine's receipt or a cancelled
/// result.
/// </summary>
internal static class NativeRenderFiles
{
    // The React UI asks for a file operation with a small JSON request, the
    // authenticated engine keeps all account/artifact authorisation, and this
    // host owns only the Windows dialog/shell operation.
    public static async Task<Dictionary<string, object>> Handle(
        Form owner, Uri appURL, Dictionary<string, object> message)
    {
        var operation = Text(message, "operation");
        var variant = Text(message, "variant");
        if (operation == "choose-folder")
        {
            // Bind the host-owned folder setting to the exact render page
            // that requested the chooser.
            var requestedState = await Call(appURL,
                "render.storage.outputFolder", new Dictionary<string, object>());
            var requestedAccountBinding = Text(message, "accountBinding");
            // The request's binding must be 64 characters and equal the engine's current one,
            // otherwise the dialog never opens.
            if (requestedAccountBinding.Length != 64
                || requestedAccountBinding != Text(requestedState, "accountBinding"))
                throw new InvalidOperationException(
                    "The active account changed before the output-folder dialog opened.");
            // The owner form may have closed during the awaited call, so the dialog is not shown
            // on a disposed owner.
            if (owner.IsDisposed) return new Dictionary<string, object> { { "cancelled", true } };
            using (var dialog = new FolderBrowserDialog {
                    Description = "Choose the folder for final render images, HDR/AOV and recorded scenes",
                    ShowNewFolderButton = true,
                    SelectedPath = DialogFolders.Last(Environment.GetFolderPath(
                        Environment.SpecialFolder.Personal))
                })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return new Dictionary<string, object> { { "cancelled", true } };
                // Remembered before the engine call, so the folder is kept even if the engine then
                // rejects it.
                DialogFolders.Remember(dialog.SelectedPath);
                // The project ID sent is the one the engine reported before the dialog, pairing
                // the chosen path with that state.
                return await Call(appURL, "render.storage.setOutputFolderNative", new Dictionary<string, object> {
                    { "accountBinding", requestedAccountBinding },
                    { "projectID", Text(requestedState, "projectID") },
                    { "nativeConfirmed", true },
                    { "destinationPath", dialog.SelectedPath }
                });
            }
        }

        // A missing or non-string variant becomes "" through Text and so defaults to beauty.
        if (variant == "") variant = "beauty";
        var accountBinding = Text(message, "accountBinding");
        var assetID = Text(message, "assetId");
        var projectAsset = assetID.Length > 0;
        Guid recordID = Guid.Empty;
        Guid projectID = Guid.Empty;
        // Any failed rule gives the same message: operation must be export or reveal, recordId
        // must parse as a Guid unless assetId is given, projectID must parse, the binding must be
        // 64 characters and the variant one of five names.
        if ((operation != "export" && operation != "reveal") ||
            (!projectAsset && !Guid.TryParse(Text(message, "recordId"), out recordID)) ||
            !Guid.TryParse(Text(message, "projectID"), out projectID) ||
            accountBinding.Length != 64 ||
            (variant != "beauty" && variant != "transparent" && variant != "hdr" &&
             variant != "aov" && variant != "scene"))
            throw new InvalidOperationException(
                "Open an account-owned saved render before exporting or revealing it.");
        if (projectAsset)
        {
            // 71 characters with the 7-character "render-" prefix leaves exactly 64 characters
            // after it.
            if (assetID.Length != 71 || !assetID.StartsWith("render-", StringComparison.Ordinal))
                throw new InvalidOperationException("Select an original project render asset.");
        }
        if (projectAsset && variant != "beauty" && variant != "transparent")
            throw new InvalidOperationException(
                "Project image assets contain original PNG bytes only.");
        // preferOutputFolder is true only for reveal.
        var request = new Dictionary<string, object> {
            { "projectID", projectID.ToString() },
            { "accountBinding", accountBinding },
            { "variant", variant },
            { "preferOutputFolder", operation == "reveal" }
        };
        // The request carries either assetId or id, never both.
        if (projectAsset) request["assetId"] = assetID;
        else request["id"] = recordID.ToString();

        // Metadata is verified before a dialog opens.
        var resultMethod = projectAsset
            ? "render.storage.projectAssetNativeFile" : "render.storage.nativeFile";
        var exportMethod = projectAsset
            ? "render.storage.projectAssetExportNative" : "render.storage.exportNative";
        // Fetches metadata such as the suggested filename or the local path before any dialog
        // opens.
        var result = await Call(appURL, resultMethod, request);
        if (owner.IsDisposed) return new Dictionary<string, object> {
            { "cancelled", true }, { "saved", false }
        };

        if (operation == "export")
        {
            // Maps variant to extension, for example "aov" gives "f32le" and anything other than
            // hdr, aov or scene gives "png".
            var extension = variant == "hdr" ? "exr" : variant == "aov" ? "f32le"
                : variant == "scene" ? "json" : "png";
            var filter = variant == "hdr" ? "Original OpenEXR FLOAT film (*.exr)|*.exr"
                : variant == "aov" ? "Original AOV float32 little-endian planes (*.f32le)|*.f32le"
                : variant == "scene" ? "Original DRABETRO recorded render scene (*.sdsrender.json)|*.json"
                : "PNG image (*.png)|*.png";
            // Path.GetFileName strips any directory part from the engine's suggested filename.
            using (var dialog = new SaveFileDialog {
                    Title = "Save original render artifact",
                    Filter = filter,
                    DefaultExt = extension,
                    AddExtension = true,
                    OverwritePrompt = true,
                    RestoreDirectory = true,
                    FileName = Path.GetFileName(Text(result, "filename"))
                })
            {
                // FileName is metadata for the dialog only.  It cannot select
                // bytes: the user's path is the sole destination operand below.
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return new Dictionary<string, object> {
                        { "cancelled", true }, { "saved", false }
                    };
                // The same request, now with the user's path and the confirmation flag, goes to
                // the export method.
                request["destinationPath"] = dialog.FileName;
                request["nativeConfirmed"] = true;
                return await Call(appURL, exportMethod, request);
            }
        }

        // An empty or missing path fails File.Exists, so reveal throws instead of starting
        // Explorer.
        var path = Text(result, "path");
        if (!File.Exists(path))
            throw new InvalidOperationException(
                "The saved render artifact is no longer present on this computer.");
        var explorer = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "explorer.exe");
        // The path is quoted inside the /select argument so paths with spaces select the right
        // file.
        var startInfo = new ProcessStartInfo(
            explorer, "/select,\"" + path + "\"") { UseShellExecute = true };
        Process.Start(startInfo);
        // The engine's receipt is returned with this flag added.
        result["revealRequested"] = true;
        return result;
    }

    /// <summary>
    /// Missing, null or non-string values all give "", so callers can test Length and compare
    /// without null checks.
    /// </summary>
    private static string Text(Dictionary<string, object> value, string key)
    {
        object item;
        return value.TryGetValue(key, out item) ? item as string ?? "" : "";
    }

    internal static Task<Dictionary<string, object>> Call(
        Uri appURL, string method, Dictionary<string, object> parameters)
    {
        // The blocking HTTP call runs on a pool thread, keeping the UI thread free while awaited.
        return Task.Run(() =>
        {
            // 1048576 is 1024 × 1024, capping JSON length for both serialising and deserialising.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            // No proxy for the authenticated loopback JSON-RPC channel, and a
            // fixed deadline so a stopped service fails cleanly.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(appURL, "/rpc"));
            request.Method = "POST";
            request.ContentType = "application/json";
            // The token is the appURL fragment without the leading "#".
            request.Headers["X-DRABETRO-Token"] = appURL.Fragment.TrimStart('#');
            // 120000 ms is two minutes for both connecting and stream reads.
            request.Timeout = 120000;
            request.ReadWriteTimeout = 120000;
            request.Proxy = null;
            // Each call gets a fresh id built from a new Guid.
            var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> {
                { "jsonrpc", "2.0" }, { "id", "native-render-" + Guid.NewGuid().ToString("N") },
                { "method", method }, { "params", parameters }
            }));
            request.ContentLength = bytes.Length;
            using (var body = request.GetRequestStream()) body.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var reader = new StreamReader(input, Encoding.UTF8))
            {
                var rpc = serializer.DeserializeObject(reader.ReadToEnd())
                    as Dictionary<string, object>;
                if (rpc == null) throw new InvalidOperationException(
                    "The DRABETRO engine returned no native render receipt.");
                object error;
                // A non-null error always throws; a non-object error gets the generic text, and an
                // error object without a message gives an empty message.
                if (rpc.TryGetValue("error", out error) && error != null)
                {
                    var serviceError = error as Dictionary<string, object>;
                    throw new InvalidOperationException(serviceError == null
                        ? "The saved render operation failed."
                        : Text(serviceError, "message"));
                }
                object value;
                // A result that is absent or not a JSON object counts as a missing receipt.
                var result = rpc.TryGetValue("result", out value)
                    ? value as Dictionary<string, object> : null;
                if (result == null) throw new InvalidOperationException(
                    "The saved render operation returned no file receipt.");
                return result;
            }
        });
    }
}
