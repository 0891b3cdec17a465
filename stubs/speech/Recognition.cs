// Speech recognizer stand-in for running DRABETRO under Mono, which has no System.Speech; not the
// product's code. It has only what SpeechDictation calls: one installed recognizer (en-US) whose
// default microphone is the text file named by DRABETRO_MICROPHONE_FILE, one spoken phrase a line.
// Without that file there is no input device. Recognition runs on its own thread: each phrase is
// hypothesized word by word, then recognized; cancelling ends it with RecognizeCompleted.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode
    {
        Single,
        Multiple
    }

    public class Grammar
    {
    }

    public class DictationGrammar : Grammar
    {
    }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; private set; }
    }

    public class RecognizedPhrase
    {
        internal RecognizedPhrase(string text) { Text = text; }
        public string Text { get; private set; }
    }

    public sealed class RecognitionResult : RecognizedPhrase
    {
        internal RecognitionResult(string text) : base(text) { }
    }

    public abstract class RecognitionEventArgs : EventArgs
    {
        internal RecognitionEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; private set; }
    }

    public class SpeechHypothesizedEventArgs : RecognitionEventArgs
    {
        internal SpeechHypothesizedEventArgs(RecognitionResult result) : base(result) { }
    }

    public class SpeechRecognizedEventArgs : RecognitionEventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) : base(result) { }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) { }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private readonly ManualResetEvent cancelled = new ManualResetEvent(false);
        private string microphone;
        private Thread recognition;

        /// <summary>
        /// The recognizer info is only checked for null, while the real constructor builds the
        /// engine for that particular recognizer.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo)
        {
            if (recognizerInfo == null) throw new ArgumentNullException("recognizerInfo");
        }

        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(new CultureInfo("en-US")) });
        }

        /// <summary>
        /// The grammar is only null-checked and then dropped, whereas the real engine loads it and
        /// recognizes only what its loaded grammars allow.
        /// </summary>
        public void LoadGrammar(Grammar grammar)
        {
            if (grammar == null) throw new ArgumentNullException("grammar");
        }

        public void SetInputToDefaultAudioDevice()
        {
            string file = Environment.GetEnvironmentVariable("DRABETRO_MICROPHONE_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException("No audio input device is available.");
            microphone = file;
        }

        /// <summary>
        /// The mode is ignored: every phrase in the file is recognized and the session stays open
        /// until it is cancelled. The real engine stops after one recognition in Single mode.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            if (microphone == null) throw new InvalidOperationException("The recognizer has no input.");
            if (recognition != null) throw new InvalidOperationException("Recognition is already running.");
            string[] phrases = File.ReadAllLines(microphone);
            recognition = new Thread(() => Listen(phrases)) { IsBackground = true };
            recognition.Start();
        }

        public void RecognizeAsyncCancel()
        {
            cancelled.Set();
        }

        private void Listen(string[] phrases)
        {
            foreach (string phrase in phrases)
            {
                string[] words = phrase.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int count = 1; count <= words.Length; count++)
                {
                    if (cancelled.WaitOne(10)) break;
                    Raise(SpeechHypothesized, new SpeechHypothesizedEventArgs(new RecognitionResult(string.Join(" ", words, 0, count))));
                }
                if (cancelled.WaitOne(0)) break;
                if (words.Length > 0) Raise(SpeechRecognized, new SpeechRecognizedEventArgs(new RecognitionResult(string.Join(" ", words))));
            }
            // After the last phrase the microphone is silent until recognition is cancelled.
            cancelled.WaitOne();
            Raise(RecognizeCompleted, new RecognizeCompletedEventArgs(null, true));
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null) handler(this, args);
        }

        public void Dispose()
        {
            cancelled.Set();
        }
    }
}
