/*
 * Tests dictation end to end through MainWindow.Receive, checking the messages the window posts.
 * The speech recognizer reads its phrases from a temporary file named by DRABETRO_MICROPHONE_FILE.
 * Each test first sets that file and the thread culture, then starts a session and waits on the
 * posted messages before asserting their states, sequence numbers and codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class DictationTests
{
    private static string Dictation(string action, string requestId, string account)
    {
        return Ui.Json("type", "drabetro-speech-dictation", "action", action, "requestId", requestId, "accountId", account,
            "projectEpoch", "project-1", "documentEpoch", "document-1", "assistantSession", "assistant-1");
    }

    /// <summary>
    /// The UI thread's culture picks the recognizer; the test machine's own may be the invariant one.
    /// </summary>
    private static void Speak(string culture)
    {
        // Only en-US recognizers are installed under the speech stub, so a culture such as de-DE
        // has no recognizer.
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
    }

    private static string State(Dictionary<string, object> message) { return (string)message["state"]; }

    private static string Microphone(string phrases)
    {
        // A unique name keeps runs from sharing a file, but the environment variable is
        // process-wide, so the latest call decides which file the recognizer reads.
        var file = Path.Combine(Path.GetTempPath(), "drabetro-microphone-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, phrases);
        Environment.SetEnvironmentVariable("DRABETRO_MICROPHONE_FILE", file);
        return file;
    }

    [Fact]
    public void StartThenStopPostsTheSessionWithBothPhrases()
    {
        // Two lines give two final transcripts. Because phrases are hypothesized word by word, the
        // interim "turn the" appears along the way.
        Microphone("turn the woofer up\nsave the project\n");
        Ui.WithWindow(async (window, posted) =>
        {
            Speak("en-US");
            window.Receive(Dictation("start", "request-1", "account-1"));
            // The test waits for both finals before stopping, because stopping cancels recognition
            // and any phrases not yet read would be lost.
            await Ui.Until(() => posted.Count(m => State(m) == "transcript" && (bool)m["isFinal"]) == 2);
            window.Receive(Dictation("stop", "request-1", "account-1"));
            await Ui.Until(() => State(posted.Last()) == "stopped");

            Assert.Equal(new[] { "starting", "listening" }, posted.Take(2).Select(State));
            Assert.Contains(posted, m => State(m) == "transcript" && (string)m["interim"] == "turn the");
            Assert.All(posted, m => Assert.Equal("request-1", m["requestId"]));
            // Sequence numbers must run 1, 2, 3 and so on over every posted message of the
            // session, with no gaps.
            Assert.Equal(Enumerable.Range(1, posted.Count), posted.Select(m => (int)m["sequence"]));
            var stopped = posted.Last();
            Assert.True((bool)stopped["terminal"]);
            Assert.Equal("requested", stopped["reason"]);
            Assert.Equal("turn the woofer up save the project", stopped["text"]);
            Assert.Equal("en-US", stopped["locale"]);
        });
    }

    [Fact]
    public void StartFromAnotherOwnerWhileListeningIsRejected()
    {
        // An empty file yields no phrases, so the recognizer stays listening until it is
        // cancelled, keeping the first session active.
        Microphone("");
        Ui.WithWindow(async (window, posted) =>
        {
            Speak("en-US");
            window.Receive(Dictation("start", "request-1", "account-1"));
            await Ui.Until(() => posted.Any(m => State(m) == "listening"));
            window.Receive(Dictation("start", "request-2", "account-2"));
            var rejected = posted.Last();
            Assert.Equal("error", State(rejected));
            Assert.Equal("already-listening", rejected["code"]);
            Assert.Equal("request-2", rejected["requestId"]);
            // The rejection is numbered 1 because it belongs to request-2 and is that request's
            // first message.
            Assert.Equal(1, rejected["sequence"]);
            // The rejected start must not end the first owner's session.
            Assert.DoesNotContain(posted, m => (string)m["requestId"] == "request-1" && (bool)m["terminal"]);
        });
    }

    [Theory]
    [InlineData("de-DE", true, "language-unavailable")]
    [InlineData("en-US", false, "microphone-unavailable")]
    public void StartThatCannotListenEndsInItsErrorCode(string culture, bool microphone, string code)
    {
        // Clearing the variable leaves no input device, which the window reports as
        // microphone-unavailable.
        if (microphone) Microphone("hello");
        else Environment.SetEnvironmentVariable("DRABETRO_MICROPHONE_FILE", null);
        Ui.WithWindow(async (window, posted) =>
        {
            Speak(culture);
            window.Receive(Dictation("start", "request-1", "account-1"));
            await Ui.Until(() => posted.Any(m => (bool)m["terminal"]));
            Assert.Equal(new[] { "starting", "error" }, posted.Select(State));
            Assert.Equal(code, posted.Last()["code"]);
        });
    }
}
