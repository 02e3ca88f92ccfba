/*
 * Reads 16 kHz mono 16-bit PCM audio from standard input, runs continuous dictation over it, and
 * writes each result to standard output as one JSON line. Hypotheses and confident recognized
 * phrases go out as non-final results, and the latest text is kept in a shared field. When
 * recognition completes, that text is sent again once as the final result and the process exits.
 * Diagnostics go to standard error, so standard output carries only JSON.
 */
using System;
using System.Speech.Recognition;
using System.Speech.AudioFormat;
using System.Text.Json;
using System.Threading;

class Program
{
    static readonly object WriteLock = new();
    static string lastPartialText = "";
    static bool finalReceived = false;

    static void WriteJson(object obj)
    {
        // The event handlers can write at the same moment, and the lock keeps each JSON object
        // whole on its own line.
        lock (WriteLock)
        {
            Console.WriteLine(JsonSerializer.Serialize(obj));
            Console.Out.Flush();
        }
    }

    static void WriteResult(string text, bool isFinal)
        => WriteJson(new { text, isFinal });

    static void WriteError(string message)
        => WriteJson(new { error = message });

    static void Debug(string message)
    {
        Console.Error.WriteLine($"[windows-stt] {message}");
        Console.Error.Flush();
    }

    static int Main()
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            WriteError(((Exception)e.ExceptionObject).Message);
            Environment.Exit(1);
        };
        using var engine = new SpeechRecognitionEngine();
        engine.LoadGrammar(new DictationGrammar());

        // Feed 16kHz mono PCM audio via stdin
        var fmt = new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
        var stdin = Console.OpenStandardInput();
        engine.SetInputToAudioStream(stdin, fmt);

        engine.SpeechRecognized += (sender, e) =>
        {
            if (e.Result is null) return;
            // Recognized phrases at or below 0.3 confidence are dropped. Accepted ones still
            // update the stored text.
            if (e.Result.Confidence > 0.3)
            {
                WriteResult(lastPartialText = e.Result.Text, isFinal: false);
            }
        };

        engine.SpeechHypothesized += (sender, e) =>
        {
            if (e.Result is null) return;
            lastPartialText = e.Result.Text;
            WriteResult(e.Result.Text, isFinal: false);
        };

        engine.RecognizeCompleted += (sender, e) =>
        {
            Debug("Recognition completed");
            if (e.Error is not null) throw e.Error;
            if (!finalReceived)
            {
                finalReceived = true;
                // The stored text is preferred. For example, after a hypothesis "hello wor", the
                // final result is "hello wor" even if the completion result is empty.
                var text = !string.IsNullOrEmpty(lastPartialText)
                    ? lastPartialText
                    : (e.Result?.Text ?? "");
                WriteResult(text, isFinal: true);
            }
            // Exiting here is what ends the main thread's infinite sleep.
            Environment.Exit(0);
        };

        Debug("Starting recognition...");
        engine.RecognizeAsync(RecognizeMode.Multiple);

        // Block main thread; event handlers fire on background threads
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
