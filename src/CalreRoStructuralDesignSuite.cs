/*
 * Runs one Windows dictation session at a time for a caller-supplied request, and gathers the
 * external files that a text-based 3D model refers to so they can be imported. SpeechDictation is
 * a small state machine driven from the UI thread. Start takes a named cross-process audio mutex,
 * picks an installed recognizer and begins continuous recognition. Recognizer events are
 * marshalled back to the UI thread and published as sequenced dictionary messages. Stop, a
 * timeout, recognizer completion and start failure all end in teardown that disposes the engine,
 * releases the mutex, advances a generation counter and publishes at most one terminal message.
 * ImportAssetFiles walks model references breadth-first, confines them to the model's folder and
 * returns each as a relative path with base64 content.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal sealed class SpeechDictation : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current Windows session. Any holder of the same
    /// name there makes Start fail with audio-busy.
    /// </summary>
    private const string AudioMutexName = @"Local\CalreRo.DRABETRO.AudioAcquisition";
    /// <summary>
    /// Character cap that Bound and Combine apply to both the interim phrase and the committed
    /// transcript.
    /// </summary>
    private const int MaximumTranscriptLength = 16384;
    /// <summary>
    /// How long Stop waits for the recognizer's completion event before StopTimedOut forces
    /// teardown.
    /// </summary>
    private const int StopTimeoutMilliseconds = 2000;

    private enum DictationState
    {
        Idle,
        Starting,
        Listening,
        Stopping,
        Disposed
    }

    private readonly Control owner;
    private readonly Action<Dictionary<string, object>> publish;
    private readonly Action<string> log;
    /// <summary>
    /// Captured at construction, so the instance must be created on the UI thread; RequireUIThread
    /// throws on any other thread.
    /// </summary>
    private readonly int uiThread;
    private readonly System.Windows.Forms.Timer stopTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Volatile because QueueUI reads it on recognizer threads before marshalling.
    /// </summary>
    private volatile DictationState state = DictationState.Idle;
    private System.Speech.Recognition.SpeechRecognitionEngine engine;
    private Mutex audioMutex;
    private bool ownsAudioMutex;
    /// <summary>
    /// The five identifiers of the active request are echoed in every message and compared by
    /// Matches. ClearRequest nulls them after each session.
    /// </summary>
    private string requestId;
    private string accountId;
    private string projectEpoch;
    private string documentEpoch;
    private string assistantSession;
    /// <summary>
    /// Final phrases joined with single spaces, also sent as text in terminal messages.
    /// </summary>
    private string committedText = "";
    private string locale = "";
    private string stopReason = "stopped";
    /// <summary>
    /// Reset to 0 by Start and pre-incremented per message, so "starting" is 1 and "listening" is
    /// 2.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Ensures at most one stopped or error message per session; only Start clears it.
    /// </summary>
    private bool terminalPublished;
    /// <summary>
    /// Advanced on every start and teardown. Queued recognizer callbacks carry the value from when
    /// they were raised and are dropped if it has changed since.
    /// </summary>
    private volatile int generation;

    public SpeechDictation(Control uiOwner, Action<Dictionary<string, object>> publisher, Action<string> logger)
    {
        owner = uiOwner;
        publish = publisher;
        log = logger;
        uiThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        stopTimer.Interval = StopTimeoutMilliseconds;
        stopTimer.Tick += StopTimedOut;
    }

    /// <summary>
    /// A repeated Start for the same request re-announces the current state instead of starting
    /// again. A different request is rejected while a session is active.
    /// </summary>
    public void Start(string id, string account, string project, string document, string session)
    {
        RequireUIThread();
        if (state == DictationState.Disposed) return;
        if (state != DictationState.Idle)
        {
            if (Matches(id, account, project, document, session))
            {
                // No message is sent when the matching session is already Stopping.
                if (state == DictationState.Starting) PublishState("starting");
                else if (state == DictationState.Listening) PublishState("listening");
            }
            else PublishRejected(id, account, project, document, session, "already-listening", "Dictation is already listening in another DRABETRO session.");
            return;
        }

        state = DictationState.Starting;
        requestId = id;
        accountId = account;
        projectEpoch = project;
        documentEpoch = document;
        assistantSession = session;
        committedText = "";
        locale = CultureInfo.CurrentCulture.Name;
        stopReason = "stopped";
        sequence = 0;
        terminalPublished = false;
        // Invalidates callbacks still queued from an earlier engine before a new one exists.
        generation++;
        PublishState("starting");
        try
        {
            // The lease is taken before creating the engine, so a busy microphone fails fast.
            // FailStart releases whatever was acquired.
            if (!AcquireAudioLease())
            {
                FailStart("audio-busy", "The microphone is busy with DRABETRO measurement or audition.");
                return;
            }
            var installed = FindLocaleRecognizer(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            if (installed == null)
            {
                FailStart("language-unavailable", "Dictation isn't available for your Windows language. Install a matching speech language in Windows Settings.");
                return;
            }
            // This can differ from the current culture when only a same-language fallback
            // recognizer was found, for example en-US for en-GB.
            locale = installed.Culture.Name;
            try
            {
                engine = new System.Speech.Recognition.SpeechRecognitionEngine(installed);
                engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
            }
            catch (Exception ex)
            {
                if (log != null) log("native dictation recognizer unavailable: " + ex.GetType().Name);
                FailStart("language-unavailable", "Dictation isn't available for your Windows language. Install a matching speech language in Windows Settings.");
                return;
            }
            engine.SpeechHypothesized += SpeechHypothesized;
            engine.SpeechRecognized += SpeechRecognized;
            engine.RecognizeCompleted += RecognitionCompleted;
            // If the default device can't be opened, the outer catch maps the exception through
            // MapStartError.
            engine.SetInputToDefaultAudioDevice();
            // Set before RecognizeAsync. A throw from RecognizeAsync still lands in FailStart,
            // which resets the state to Idle.
            state = DictationState.Listening;
            engine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
            PublishState("listening");
        }
        catch (Exception ex)
        {
            string code;
            string message;
            MapStartError(ex, out code, out message);
            if (log != null) log("native dictation start failed: " + ex.GetType().Name);
            FailStart(code, message);
        }
    }

    /// <summary>
    /// Used at a shell boundary: no owner check is made, and a null id stops whatever session is
    /// active.
    /// </summary>
    public void Stop(string id)
    {
        Stop(id, null, null, null, null, false, "shell-boundary");
    }

    public void Stop(string id, string account, string project, string document, string session)
    {
        Stop(id, account, project, document, session, true, "requested");
    }

    private void Stop(string id, string account, string project, string document, string session, bool requireOwner, string reason)
    {
        RequireUIThread();
        if (state == DictationState.Idle || state == DictationState.Disposed) return;
        // A non-null id must equal the active request id, so a late Stop for an older request does
        // nothing.
        if (id != null && !string.Equals(id, requestId, StringComparison.Ordinal)) return;
        if (requireOwner && !Matches(id, account, project, document, session)) return;
        // A second Stop during Stopping is ignored; teardown comes from the completion event or
        // the timer.
        if (state == DictationState.Stopping) return;
        state = DictationState.Stopping;
        stopReason = reason;
        try
        {
            if (engine != null)
            {
                // The timer starts before cancellation. If RecognizeCompleted never arrives,
                // StopTimedOut tears down after StopTimeoutMilliseconds.
                stopTimer.Start();
                engine.RecognizeAsyncCancel();
                return;
            }
        }
        catch (InvalidOperationException ex)
        {
            if (log != null) log("native dictation cancellation failed: " + ex.GetType().Name);
        }
        // Reached when there is no engine or cancellation threw. Teardown then runs at once with
        // the requested reason.
        CompleteRecognition(null, reason);
    }

    /// <summary>
    /// A late tick after CompleteRecognition has already run finds state Idle and does nothing.
    /// </summary>
    private void StopTimedOut(object sender, EventArgs e)
    {
        RequireUIThread();
        stopTimer.Stop();
        if (state == DictationState.Stopping)
        {
            if (log != null) log("native dictation cancellation timed out; disposing recognizer");
            CompleteRecognition(null, "cancel-timeout");
        }
    }

    /// <summary>
    /// Runs on a recognizer thread. The sender, generation and text are captured here and checked
    /// again on the UI thread.
    /// </summary>
    private void SpeechHypothesized(object sender, System.Speech.Recognition.SpeechHypothesizedEventArgs e)
    {
        var source = sender as System.Speech.Recognition.SpeechRecognitionEngine;
        var token = generation;
        var phrase = e.Result == null ? null : e.Result.Text;
        QueueUI(delegate
        {
            // Stale generations, a replaced engine and any non-listening state all drop the
            // hypothesis.
            if (token != generation || !ReferenceEquals(source, engine) || state != DictationState.Listening) return;
            // The interim phrase is sent next to the unchanged committed text and is not stored.
            PublishTranscript(committedText, Bound(phrase, MaximumTranscriptLength), false);
        });
    }

    private void SpeechRecognized(object sender, System.Speech.Recognition.SpeechRecognizedEventArgs e)
    {
        var source = sender as System.Speech.Recognition.SpeechRecognitionEngine;
        var token = generation;
        var phrase = e.Result == null ? null : e.Result.Text;
        QueueUI(delegate
        {
            if (token != generation || !ReferenceEquals(source, engine) || state != DictationState.Listening) return;
            // Example: committed "open the" plus phrase " door " gives "open the door".
            committedText = Combine(committedText, phrase);
            PublishTranscript(committedText, "", true);
        });
    }

    private void RecognitionCompleted(object sender, System.Speech.Recognition.RecognizeCompletedEventArgs e)
    {
        var source = sender as System.Speech.Recognition.SpeechRecognitionEngine;
        var token = generation;
        var error = e.Error;
        QueueUI(delegate
        {
            // Unlike the speech handlers, this also runs in Stopping, since that is how a
            // requested stop completes.
            if (token != generation || !ReferenceEquals(source, engine) || state == DictationState.Disposed) return;
            // Completion without a prior Stop means the recognizer ended on its own, reported as
            // recognizer-ended.
            CompleteRecognition(error, state == DictationState.Stopping ? stopReason : "recognizer-ended");
        });
    }

    /// <summary>
    /// Shared teardown for stops, timeouts and recognizer completion. An Idle or Disposed state
    /// means teardown already happened.
    /// </summary>
    private void CompleteRecognition(Exception error, string reason)
    {
        RequireUIThread();
        if (state == DictationState.Idle || state == DictationState.Disposed) return;
        // An error raised while a stop was in progress is reported as stopped, not as an error.
        var deliberate = state == DictationState.Stopping;
        stopTimer.Stop();
        DisposeEngine();
        ReleaseAudioLease();
        // Advanced before publishing, so callbacks queued by the disposed engine are discarded.
        generation++;
        state = DictationState.Idle;
        if (error != null && !deliberate)
        {
            string code;
            string message;
            MapRuntimeError(error, out code, out message);
            PublishTerminalError(code, message);
        }
        else PublishTerminalStopped(reason);
        // Runs after publishing, because the terminal message still needs the request identifiers
        // and committed text.
        ClearRequest();
    }

    /// <summary>
    /// Teardown for start failures. It always publishes an error, subject to the terminalPublished
    /// guard.
    /// </summary>
    private void FailStart(string code, string message)
    {
        RequireUIThread();
        stopTimer.Stop();
        DisposeEngine();
        ReleaseAudioLease();
        generation++;
        state = DictationState.Idle;
        PublishTerminalError(code, message);
        ClearRequest();
    }

    private void ClearRequest()
    {
        requestId = accountId = projectEpoch = documentEpoch = assistantSession = null;
        committedText = "";
        stopReason = "stopped";
    }

    /// <summary>
    /// All five values must match ordinally; two nulls compare equal.
    /// </summary>
    private bool Matches(string id, string account, string project, string document, string session)
    {
        return string.Equals(id, requestId, StringComparison.Ordinal) &&
            string.Equals(account, accountId, StringComparison.Ordinal) &&
            string.Equals(project, projectEpoch, StringComparison.Ordinal) &&
            string.Equals(document, documentEpoch, StringComparison.Ordinal) &&
            string.Equals(session, assistantSession, StringComparison.Ordinal);
    }

    /// <summary>
    /// WaitOne(0) polls without blocking the UI thread. A mutex that is not acquired is disposed at
    /// once, so audioMutex is non-null only while owned.
    /// </summary>
    private bool AcquireAudioLease()
    {
        RequireUIThread();
        audioMutex = new Mutex(false, AudioMutexName);
        try { ownsAudioMutex = audioMutex.WaitOne(0); }
        catch (AbandonedMutexException) { ownsAudioMutex = true; }
        if (!ownsAudioMutex)
        {
            audioMutex.Dispose();
            audioMutex = null;
        }
        return ownsAudioMutex;
    }

    private void ReleaseAudioLease()
    {
        RequireUIThread();
        // Safe to call repeatedly; teardown paths call it whether or not a lease was taken.
        if (audioMutex == null) return;
        if (ownsAudioMutex)
        {
            ownsAudioMutex = false;
            try { audioMutex.ReleaseMutex(); }
            catch (ApplicationException ex)
            {
                if (log != null) log("native dictation audio lease release failed: " + ex.GetType().Name);
            }
        }
        audioMutex.Dispose();
        audioMutex = null;
    }

    /// <summary>
    /// An exact culture match with either the current or the UI culture wins immediately. Otherwise
    /// the first recognizer sharing a two-letter language code is returned, or null.
    /// </summary>
    private static System.Speech.Recognition.RecognizerInfo FindLocaleRecognizer(CultureInfo current, CultureInfo ui)
    {
        System.Speech.Recognition.RecognizerInfo fallback = null;
        foreach (var recognizer in System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers())
        {
            if (recognizer.Culture.Equals(current) || recognizer.Culture.Equals(ui)) return recognizer;
            if (fallback == null && (string.Equals(recognizer.Culture.TwoLetterISOLanguageName, current.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase) || string.Equals(recognizer.Culture.TwoLetterISOLanguageName, ui.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))) fallback = recognizer;
        }
        return fallback;
    }

    /// <summary>
    /// Access-type exceptions and the matching COM HRESULT map to microphone-permission. Platform
    /// and type-initialization failures map to unavailable; everything else maps to
    /// microphone-unavailable.
    /// </summary>
    private static void MapStartError(Exception error, out string code, out string message)
    {
        int hresult = error is System.Runtime.InteropServices.COMException ? ((System.Runtime.InteropServices.COMException)error).ErrorCode : 0;
        if (error is UnauthorizedAccessException || error is System.Security.SecurityException || hresult == unchecked((int)0x80070005))
        {
            code = "microphone-permission";
            message = "Microphone access is off for DRABETRO. Turn it on in Windows Settings.";
            return;
        }
        if (error is PlatformNotSupportedException || error is TypeInitializationException)
        {
            code = "unavailable";
            message = "Dictation isn't available on this PC.";
            return;
        }
        code = "microphone-unavailable";
        message = "DRABETRO couldn't start the microphone.";
    }

    /// <summary>
    /// Runtime errors are either permission problems or a generic recognition-stopped.
    /// </summary>
    private static void MapRuntimeError(Exception error, out string code, out string message)
    {
        int hresult = error is System.Runtime.InteropServices.COMException ? ((System.Runtime.InteropServices.COMException)error).ErrorCode : 0;
        if (error is UnauthorizedAccessException || error is System.Security.SecurityException || hresult == unchecked((int)0x80070005))
        {
            code = "microphone-permission";
            message = "Microphone access is off for DRABETRO. Turn it on in Windows Settings.";
            return;
        }
        code = "recognition-stopped";
        message = "Dictation stopped before it could finish. Try the microphone again.";
    }

    /// <summary>
    /// Null becomes an empty string, and trimming happens before the length cut.
    /// </summary>
    private static string Bound(string value, int maximum)
    {
        value = (value ?? "").Trim();
        return value.Length > maximum ? value.Substring(0, maximum) : value;
    }

    private static string Combine(string prefix, string phrase)
    {
        prefix = Bound(prefix, MaximumTranscriptLength);
        phrase = Bound(phrase, MaximumTranscriptLength);
        // An empty side contributes no separator. Example: "" plus "hi" gives "hi", and "a" plus
        // "b" gives "a b". The join is cut again at the cap.
        var result = prefix.Length == 0 ? phrase : phrase.Length == 0 ? prefix : prefix + " " + phrase;
        return result.Length <= MaximumTranscriptLength ? result : result.Substring(0, MaximumTranscriptLength);
    }

    private void PublishTranscript(string text, string interim, bool final)
    {
        var message = BaseMessage(requestId, accountId, projectEpoch, documentEpoch, assistantSession, "transcript", ++sequence, false);
        message["text"] = text ?? "";
        message["interim"] = interim ?? "";
        message["isFinal"] = final;
        SafePublish(message);
    }

    private void PublishState(string value)
    {
        SafePublish(BaseMessage(requestId, accountId, projectEpoch, documentEpoch, assistantSession, value, ++sequence, false));
    }

    private void PublishTerminalStopped(string reason)
    {
        if (terminalPublished) return;
        terminalPublished = true;
        var message = BaseMessage(requestId, accountId, projectEpoch, documentEpoch, assistantSession, "stopped", ++sequence, true);
        message["reason"] = reason ?? "stopped";
        message["text"] = committedText ?? "";
        SafePublish(message);
    }

    private void PublishTerminalError(string code, string message)
    {
        if (terminalPublished) return;
        terminalPublished = true;
        var value = BaseMessage(requestId, accountId, projectEpoch, documentEpoch, assistantSession, "error", ++sequence, true);
        value["code"] = code;
        value["message"] = message;
        value["text"] = committedText ?? "";
        SafePublish(value);
    }

    private void PublishRejected(string id, string account, string project, string document, string session, string code, string message)
    {
        // Uses the caller's identifiers, not the active session's, with a fixed sequence of 1, and
        // does not touch sequence or terminalPublished.
        var value = BaseMessage(id, account, project, document, session, "error", 1, true);
        value["code"] = code;
        value["message"] = message;
        value["text"] = "";
        SafePublish(value);
    }

    /// <summary>
    /// The locale entry is a placeholder; SafePublish fills it in at send time so every message
    /// carries the recognizer's culture.
    /// </summary>
    private static Dictionary<string, object> BaseMessage(string id, string account, string project, string document, string session, string value, int eventSequence, bool terminal)
    {
        return new Dictionary<string, object>
        {
            { "type", "drabetro-speech-dictation" },
            { "version", 2 },
            { "source", "windows-system-speech" },
            { "requestId", id ?? "" },
            { "accountId", account ?? "" },
            { "projectEpoch", project ?? "" },
            { "documentEpoch", document ?? "" },
            { "assistantSession", session ?? "" },
            { "sequence", eventSequence },
            { "terminal", terminal },
            { "state", value },
            { "locale", "" }
        };
    }

    private void SafePublish(Dictionary<string, object> message)
    {
        message["locale"] = locale ?? "";
        // A throwing publisher is logged by exception type only, so teardown continues.
        try { publish(message); }
        catch (Exception ex)
        {
            if (log != null) log("native dictation receipt failed: " + ex.GetType().Name);
        }
    }

    private void QueueUI(Action action)
    {
        // With no window handle or a disposed owner there is no way to reach the UI thread, so the
        // event is dropped.
        if (state == DictationState.Disposed || owner.IsDisposed || !owner.IsHandleCreated) return;
        try
        {
            // The Disposed check runs again on the UI thread, because Dispose may run between
            // queuing and execution. A handle destroyed in that window makes BeginInvoke throw,
            // which is ignored.
            owner.BeginInvoke((Action)delegate
            {
                if (state != DictationState.Disposed) action();
            });
        }
        catch (InvalidOperationException) { }
    }

    private void DisposeEngine()
    {
        RequireUIThread();
        if (engine == null) return;
        // The field is cleared first, so callbacks comparing their sender with engine see a
        // mismatch. The handlers are detached before disposal.
        var current = engine;
        engine = null;
        current.SpeechHypothesized -= SpeechHypothesized;
        current.SpeechRecognized -= SpeechRecognized;
        current.RecognizeCompleted -= RecognitionCompleted;
        try { current.Dispose(); }
        catch (Exception ex)
        {
            if (log != null) log("native dictation recognizer disposal failed: " + ex.GetType().Name);
        }
    }

    private void RequireUIThread()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != uiThread)
            throw new InvalidOperationException("Speech dictation lifecycle must run on the DRABETRO UI thread.");
    }

    /// <summary>
    /// Callable in any state. Only an active session publishes a "disposed" stop, and the timer
    /// handler is detached so no later tick runs.
    /// </summary>
    public void Dispose()
    {
        RequireUIThread();
        if (state == DictationState.Disposed) return;
        var active = state != DictationState.Idle;
        // Advanced first so queued callbacks are ignored, even though the inner Disposed check in
        // QueueUI would also stop them.
        generation++;
        stopTimer.Stop();
        if (engine != null)
        {
            // Cancellation is best effort here; disposal follows regardless.
            try { engine.RecognizeAsyncCancel(); }
            catch (InvalidOperationException) { }
            DisposeEngine();
        }
        ReleaseAudioLease();
        if (active) PublishTerminalStopped("disposed");
        state = DictationState.Disposed;
        ClearRequest();
        stopTimer.Tick -= StopTimedOut;
        stopTimer.Dispose();
    }
}

/// <summary>
/// Resolves the external files referenced by .gltf, .obj, .usd and .usda models, recursing into
/// .mtl, .gltf, .usd and .usda children.
/// </summary>
internal static class ImportAssetFiles
{
    /// <summary>
    /// Returns an empty list for any other extension. Otherwise it returns each distinct dependency
    /// once, with its folder-relative path and base64 bytes, or throws on the first path, count or
    /// size rule it breaks.
    /// </summary>
    public static List<Dictionary<string, object>> Collect(string source, byte[] mainBytes)
    {
        var extension = Path.GetExtension(source).ToLowerInvariant();
        var result = new List<Dictionary<string, object>>();
        if (extension != ".gltf" && extension != ".obj" && extension != ".usd" && extension != ".usda") return result;
        // The trailing separator makes the prefix check reject siblings such as a folder named
        // models2 next to models.
        var root = Path.GetFullPath(Path.GetDirectoryName(source)) + Path.DirectorySeparatorChar;
        var pending = new Queue<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in References(extension, Encoding.UTF8.GetString(mainBytes))) pending.Enqueue(reference);
        // The main file counts toward the 48 MiB total budget.
        long total = mainBytes.LongLength;
        while (pending.Count > 0)
        {
            var raw = pending.Dequeue();
            // Inline data URIs carry no file.
            if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
            // A "." part names the current folder and is dropped, so "./a.png" reads as "a.png".
            var relative = string.Join("/", raw.Replace('\\', '/').Split('/').Where(part => part != "."));
            // A leading slash means a rooted path, and a colon means a drive or URI scheme. Both
            // are refused, as is an embedded NUL.
            if (relative.StartsWith("/") || relative.Contains(":") || relative.Contains("\0")) throw new InvalidOperationException("Model dependencies must be relative files inside the selected model folder.");
            // Empty parts from "a//b" or a trailing slash are refused along with parent steps.
            foreach (var part in relative.Split('/')) if (part == ".." || part.Length == 0) throw new InvalidOperationException("A model dependency has an unsafe relative path.");
            // Paths are compared ignoring case. The limit counts distinct paths, so the 257th one
            // throws.
            if (!seen.Add(relative)) continue;
            if (seen.Count > 256) throw new InvalidOperationException("This model has too many external dependencies. Export it as a self-contained GLB or USDZ.");
            var candidate = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A model dependency is outside its selected folder.");
            // Each component is checked on its own, so a linked folder partway down is caught and
            // not only a linked final file.
            string walk = root.TrimEnd(Path.DirectorySeparatorChar);
            foreach (var part in relative.Split('/'))
            {
                walk = Path.Combine(walk, part);
                if (!File.Exists(walk) && !Directory.Exists(walk)) throw new FileNotFoundException("A model dependency is missing: " + relative);
                if ((File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Import a local copy of the model; linked dependency paths are not followed.");
            }
            var info = new FileInfo(candidate);
            // Limits are 32 MiB for a single file and 48 MiB for all files together, including the
            // main model.
            if (info.Length > 32 * 1024 * 1024 || total + info.Length > 48L * 1024 * 1024) throw new InvalidOperationException("The model and its dependencies exceed the import transport budget. Export a compact self-contained model.");
            var bytes = File.ReadAllBytes(candidate);
            total += bytes.LongLength;
            result.Add(new Dictionary<string, object> { { "path", relative }, { "base64", Convert.ToBase64String(bytes) } });
            var childExtension = Path.GetExtension(candidate).ToLowerInvariant();
            if (childExtension == ".mtl" || childExtension == ".gltf" || childExtension == ".usd" || childExtension == ".usda")
            {
                // A child's references are relative to the child's own folder. For example,
                // wood.png inside tex/mat.mtl is queued as tex/wood.png and normalized when
                // dequeued.
                var directory = Path.GetDirectoryName(relative.Replace('/', Path.DirectorySeparatorChar));
                foreach (var child in References(childExtension, Encoding.UTF8.GetString(bytes))) pending.Enqueue(string.IsNullOrEmpty(directory) ? child : directory.Replace('\\', '/') + "/" + child);
            }
        }
        return result;
    }

    /// <summary>
    /// glTF gives the uri of each buffer and image, percent-decoded. OBJ gives mtllib names, and
    /// MTL gives texture file names. Any other extension, here .usd or .usda, gives the text
    /// between @ pairs on one line.
    /// </summary>
    private static IEnumerable<string> References(string extension, string text)
    {
        var result = new List<string>();
        if (extension == ".gltf")
        {
            // Limits match the per-file size cap and bound nesting depth. A top level that is not
            // a JSON object is rejected.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 };
            var document = serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (document == null) throw new InvalidOperationException("The selected glTF document is invalid.");
            foreach (var key in new[] { "buffers", "images" })
            {
                object values;
                if (!document.TryGetValue(key, out values)) continue;
                var enumerable = values as System.Collections.IEnumerable;
                if (enumerable == null) continue;
                foreach (var item in enumerable)
                {
                    var value = item as Dictionary<string, object>; object uri;
                    if (value != null && value.TryGetValue("uri", out uri) && uri is string) result.Add(Uri.UnescapeDataString((string)uri));
                }
            }
        }
        else if (extension == ".obj")
        {
            foreach (var line in text.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("mtllib ", StringComparison.Ordinal))
                {
                    // Library names are separated by spaces; a quoted name keeps its spaces and loses
                    // only the outer quotes.
                    foreach (System.Text.RegularExpressions.Match name in System.Text.RegularExpressions.Regex.Matches(trimmed.Substring(7), @"\""[^\""]*\""|\S+"))
                    {
                        var library = name.Value;
                        if (library.StartsWith("\"") && library.EndsWith("\"")) library = library.Substring(1, library.Length - 2);
                        result.Add(library);
                    }
                }
            }
        }
        else if (extension == ".mtl")
        {
            foreach (var line in text.Split('\n'))
            {
                var trimmed = line.Trim();
                // Only texture statements are read: map_ keywords plus bump, disp and decal.
                var match = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(map_[A-Za-z0-9]+|bump|disp|decal)\s+");
                if (!match.Success) continue;
                var tokens = System.Text.RegularExpressions.Regex.Matches(System.Text.RegularExpressions.Regex.Replace(trimmed, @"^\S+\s+", ""), @"\""[^\""]*\""|\S+");
                int index = 0;
                while (index < tokens.Count && tokens[index].Value.StartsWith("-"))
                {
                    var option = tokens[index++].Value;
                    // -o, -s and -t take up to three numbers and stop at the first token that is
                    // not one. -mm takes two, and any other option takes one.
                    int arguments = option == "-o" || option == "-s" || option == "-t" ? 3 : option == "-mm" ? 2 : 1;
                    while (arguments-- > 0 && index < tokens.Count)
                    {
                        double number;
                        if ((option == "-o" || option == "-s" || option == "-t") && !double.TryParse(tokens[index].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)) break;
                        index++;
                    }
                }
                // The remaining tokens form the file name. Example: "map_Kd -s 2 2 wood grain.png"
                // skips -s 2 2, stops at "wood", and yields "wood grain.png".
                if (index < tokens.Count) { var path = ""; while (index < tokens.Count) { if (path.Length > 0) path += " "; path += tokens[index++].Value; } result.Add(path.Trim('"')); }
            }
        }
        else foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, @"@([^@\r\n]+)@")) result.Add(match.Groups[1].Value);
        return result;
    }
}
