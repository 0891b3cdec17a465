/*
 * Hosts the engine's web page in a WebView2 below an update banner and carries JSON messages
 * between the page and native handlers. The constructor wires the banner, the update checker and
 * dictation. Showing the window starts the web page and the update check. Messages from the page
 * enter at Receive, are routed by their type field, and are answered through Post, which sends
 * JSON to the page when it is ready and always raises MessagePosted. A banner download keeps the
 * verified package and its offer in fields until the window is disposed. Any exception in a
 * handler is returned to the page as an error reply carrying the same type and requestId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DRABETRO.Runtime;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The DRABETRO window: the update banner on top and the engine's web UI below it, joined to the
/// host by a JSON message bridge.
/// </summary>
internal sealed class MainWindow : Form
{
    private readonly UpdateBanner banner = new UpdateBanner();
    private readonly UpdateCheckController updates;
    private readonly SpeechDictation dictation;
    /// <summary>
    /// The default JavaScriptSerializer limit is 2,097,152 characters. Import replies embed whole
    /// model files as base64, and a 3 MB model becomes about 4 MB of base64, so the limit is
    /// lifted.
    /// </summary>
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Stays null when DRABETRO_APP_URL is unset or not an absolute URI, and then no page is
    /// loaded.
    /// </summary>
    private readonly Uri appURL;
    /// <summary>
    /// Null until StartWebUI has its runtime environment. Post checks both this and its
    /// CoreWebView2, so messages posted before the page is ready are not sent to it.
    /// </summary>
    private WebView2 web;
    /// <summary>
    /// Set only after a successful download and released in Dispose, together with
    /// installingPackage.
    /// </summary>
    private UpdateOffer installingOffer;
    private VerifiedUpdatePackage installingPackage;

    /// <summary>
    /// Raised with the JSON of every message the host posts to the web UI.
    /// </summary>
    internal event Action<string> MessagePosted;

    internal MainWindow()
    {
        Text = "DRABETRO";
        Name = "DRABETROMainWindow";
        ClientSize = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(banner);
        banner.DownloadRequested += DownloadRequested;
        updates = new UpdateCheckController(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRABETRO"), Program.Log);
        // Dictation is given Post as its output, so its progress messages reach the page and
        // MessagePosted the same way replies do.
        dictation = new SpeechDictation(this, Post, Program.Log);
        // TryCreate gives null for a missing variable or a relative value such as "localhost/app",
        // so appURL is either absolute or null.
        Uri.TryCreate(Environment.GetEnvironmentVariable("DRABETRO_APP_URL"), UriKind.Absolute, out appURL);
    }

    /// <summary>
    /// StartWebUI is async void and is not awaited, so the page setup and the update check run side
    /// by side rather than one after the other.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        StartWebUI();
        banner.ShowOffer(await updates.CheckAsync());
    }

    private async void DownloadRequested(object sender, UpdateOfferEventArgs e)
    {
        UpdateOffer offer = e.Offer;
        // The download cannot be cancelled, so the window may close while it runs, which is why
        // IsDisposed is checked next.
        VerifiedUpdatePackage package = await offer.DownloadVerifiedPackageAsync(CancellationToken.None);
        // The fields are not yet set at this point, so Dispose would miss this package and offer;
        // they are released here instead.
        if (IsDisposed)
        {
            if (package != null) package.Dispose();
            offer.Dispose();
            return;
        }
        // A null package means the download or its verification failed, and the offer may carry a
        // message explaining why.
        if (package == null)
        {
            MessageBox.Show(this, offer.FailureMessage ?? "DRABETRO could not download and verify the update. Try again later.",
                "DRABETRO update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // A fresh offer goes back to the banner, so Download & Install can resume the download.
            if (offer.IsFresh(DateTimeOffset.UtcNow)) banner.ShowOffer(offer);
            else offer.Dispose();
            return;
        }
        // The verified package stays leased, so it cannot change while the installer opens it.
        installingOffer = offer;
        installingPackage = package;
        // UseShellExecute lets the shell open the package by its file association. If it cannot,
        // the failure is only logged and the package stays held.
        try { Process.Start(new ProcessStartInfo(package.Path) { UseShellExecute = true }); }
        catch (Win32Exception ex) { Program.Log("update installer could not be opened: " + ex.Message); }
    }

    private async void StartWebUI()
    {
        // Without a page there is no bridge from the web side; Post still raises MessagePosted.
        if (appURL == null)
        {
            Program.Log("web UI: DRABETRO_APP_URL is not set, so no engine page is shown");
            return;
        }
        try
        {
            // The control is created only once its runtime has loaded.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync();
            // The control is created only after the environment exists, so a failed CreateAsync
            // leaves web null.
            web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(web);
            // BringToFront puts the control first in z-order, which WinForms docks last, so Fill
            // takes only the space the other docked controls leave.
            web.BringToFront();
            await web.EnsureCoreWebView2Async(environment);
            // WebMessageAsJson is the JSON text the page posted, which Receive parses and routes.
            web.CoreWebView2.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs args) { Receive(args.WebMessageAsJson); };
            // Leaving or reloading the page stops any dictation, with no request id, so a session
            // does not outlive the page that started it.
            web.CoreWebView2.NavigationStarting += delegate { dictation.Stop(null); };
            web.CoreWebView2.Navigate(appURL.AbsoluteUri);
        }
        catch (Exception ex)
        {
            // Any setup failure, for example a missing WebView2 runtime, is logged and the window
            // stays without a page.
            Program.Log("web UI unavailable: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Receives one message from the web UI: a JSON object with type and requestId. A reply carries
    /// both with result, or with error when the request failed.
    /// </summary>
    internal async void Receive(string json)
    {
        // Both start as "" so that an error reply for unparsable JSON still has values to carry.
        string type = "", requestId = "";
        try
        {
            // Only JSON objects deserialize to a dictionary. An array or a bare string gives null
            // and is rejected, and malformed JSON throws; both cases end in the error reply below.
            var message = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (message == null) throw new InvalidOperationException("A DRABETRO host message must be a JSON object.");
            type = Field(message, "type");
            requestId = Field(message, "requestId");
            switch (type)
            {
                case "drabetro-speech-dictation":
                    // No Reply is sent here; SpeechDictation posts its own messages through Post.
                    Dictate(message);
                    return;
                case "drabetro-native-render-file":
                    // Receive is async void, so other messages can be handled while this
                    // render-file request is awaited; each reply is matched by its requestId.
                    Reply(type, requestId, await NativeRenderFiles.Handle(this, appURL, message));
                    return;
                case "drabetro-import-model":
                    Reply(type, requestId, ImportModel());
                    return;
                default:
                    throw new InvalidOperationException("The Windows host does not handle \"" + type + "\" messages.");
            }
        }
        catch (Exception ex)
        {
            // Example: {"type":"x","requestId":"r"} produces an error reply with type "x",
            // requestId "r" and the message that the host does not handle "x".
            Post(new Dictionary<string, object> { { "type", type }, { "requestId", requestId }, { "error", ex.Message } });
        }
    }

    /// <summary>
    /// Dictation replies are what SpeechDictation publishes, posted as they are.
    /// </summary>
    private void Dictate(Dictionary<string, object> message)
    {
        // Missing or non-string fields become "", so an absent action falls through to the
        // unknown-action error.
        string action = Field(message, "action");
        string id = Field(message, "requestId"), account = Field(message, "accountId"), project = Field(message, "projectEpoch"),
            document = Field(message, "documentEpoch"), session = Field(message, "assistantSession");
        if (action == "start") dictation.Start(id, account, project, document, session);
        else if (action == "stop") dictation.Stop(id, account, project, document, session);
        else throw new InvalidOperationException("Unknown dictation action \"" + action + "\".");
    }

    private Dictionary<string, object> ImportModel()
    {
        using (var dialog = new OpenFileDialog
            {
                Title = "Import a 3D model",
                Filter = "3D models (*.glb;*.gltf;*.obj;*.usd;*.usda;*.usdz)|*.glb;*.gltf;*.obj;*.usd;*.usda;*.usdz"
            })
        {
            // Closing the dialog is a normal result with cancelled set to true, not an error.
            if (dialog.ShowDialog(this) != DialogResult.OK) return new Dictionary<string, object> { { "cancelled", true } };
            // The whole model is read into memory, and its base64 form is about a third larger
            // again.
            byte[] bytes = File.ReadAllBytes(dialog.FileName);
            // An exception from ImportAssetFiles.Collect escapes to Receive and becomes an error
            // reply, so no partial result is sent.
            return new Dictionary<string, object>
            {
                { "name", Path.GetFileName(dialog.FileName) },
                { "base64", Convert.ToBase64String(bytes) },
                { "dependencies", ImportAssetFiles.Collect(dialog.FileName, bytes) }
            };
        }
    }

    private void Reply(string type, string requestId, Dictionary<string, object> result)
    {
        Post(new Dictionary<string, object> { { "type", type }, { "requestId", requestId }, { "result", result } });
    }

    internal void Post(Dictionary<string, object> message)
    {
        string json = serializer.Serialize(message);
        // The message goes to the page only when the WebView2 core exists; MessagePosted is raised
        // either way, and the tests rely on it.
        if (web != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json);
        // Copying the delegate first means a handler removed between the null check and the call
        // cannot cause a null invocation.
        Action<string> posted = MessagePosted;
        if (posted != null) posted(json);
    }

    private static string Field(Dictionary<string, object> message, string key)
    {
        object value;
        // A value that is not a string, such as the number 7, gives "" just as a missing key does.
        return message.TryGetValue(key, out value) ? value as string ?? "" : "";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            updates.Dispose();
            dictation.Dispose();
            // Releasing the package here is what finally lets the downloaded file be changed or
            // deleted.
            if (installingPackage != null) installingPackage.Dispose();
            if (installingOffer != null) installingOffer.Dispose();
        }
        base.Dispose(disposing);
    }
}
