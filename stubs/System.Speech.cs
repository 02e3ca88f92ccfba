// Stand-in for System.Speech off Windows: the members src/Program.cs calls, dictating with pocketsphinx.
using System.IO;
using System.Runtime.InteropServices;
using System.Speech.AudioFormat;
using System.Threading;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Sixteen = 16 }
    public enum AudioChannel { Mono = 1 }

    public record SpeechAudioFormatInfo(int SamplesPerSecond, AudioBitsPerSample BitsPerSample, AudioChannel ChannelCount);
}

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Multiple }
    public class DictationGrammar { }
    public record RecognitionResult(string Text, float Confidence);
    public record RecognitionEventArgs(RecognitionResult Result, Exception Error = null);

    public class SpeechRecognitionEngine : IDisposable
    {
        const string Ps = "libpocketsphinx.so.3";
        [DllImport(Ps)] static extern nint ps_args();
        [DllImport(Ps)] static extern void ps_default_search_args(nint config);
        [DllImport(Ps)] static extern nint ps_init(nint config);
        [DllImport(Ps)] static extern int ps_start_utt(nint ps);
        [DllImport(Ps)] static extern int ps_process_raw(nint ps, byte[] data, nuint samples, int noSearch, int fullUtt);
        [DllImport(Ps)] static extern int ps_end_utt(nint ps);
        [DllImport(Ps)] static extern nint ps_get_hyp(nint ps, out int score);
        [DllImport(Ps)] static extern int ps_get_prob(nint ps);
        [DllImport("libsphinxbase.so.3")] static extern nint cmd_ln_parse_r(nint cmdln, nint defn, int argc, string[] argv, int strict);

        nint decoder;
        Stream input;

        public event EventHandler<RecognitionEventArgs> SpeechRecognized, SpeechHypothesized, RecognizeCompleted;

        /// <summary>
        /// The grammar argument is ignored and dictation always runs, whereas the real engine
        /// recognizes against the grammars it has loaded.
        /// </summary>
        public void LoadGrammar(DictationGrammar grammar) { }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            string[] argv = { "-samprate", audioFormat.SamplesPerSecond.ToString(), "-logfn", "/dev/null" };
            var config = cmd_ln_parse_r(0, ps_args(), argv.Length, argv, 1);
            ps_default_search_args(config);
            decoder = ps_init(config);
            if (decoder == 0) throw new InvalidOperationException("No recognizer is installed.");
            input = audioSource;
        }

        // The best text so far, or null; ps_get_prob gives the posterior as a log in base 1.0001.
        RecognitionResult Hypothesis()
        {
            var text = Marshal.PtrToStringUTF8(ps_get_hyp(decoder, out _));
            return string.IsNullOrEmpty(text) ? null : new(text, (float)Math.Pow(1.0001, ps_get_prob(decoder)));
        }

        /// <summary>
        /// The real engine in Multiple mode raises SpeechRecognized for each phrase, but this stub
        /// treats the whole stream as one utterance and raises it once, at the end.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode) => new Thread(() =>
        {
            var buffer = new byte[8000];
            RecognitionResult heard = null;
            ps_start_utt(decoder);
            try
            {
                for (int n; (n = input.ReadAtLeast(buffer, buffer.Length, false)) > 0;)
                {
                    ps_process_raw(decoder, buffer, (nuint)(n / 2), 0, 0);
                    var result = Hypothesis();
                    if (result is not null && result.Text != heard?.Text)
                        SpeechHypothesized?.Invoke(this, new(heard = result));
                }
            }
            catch (Exception error) { RecognizeCompleted?.Invoke(this, new(null, error)); return; }
            ps_end_utt(decoder);
            var final = Hypothesis();
            if (final is not null) SpeechRecognized?.Invoke(this, new(final));
            RecognizeCompleted?.Invoke(this, new(final));
        }).Start();

        /// <summary>
        /// Dispose does nothing here, whereas the real engine releases its resources.
        /// </summary>
        public void Dispose() { }
    }
}
