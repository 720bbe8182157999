// Stands in for the Windows SAPI recognizer (System.Speech.Recognition) off Windows: hands each
// WAV file on to Debian's pocketsphinx_continuous, with the models of Debian's pocketsphinx-* packages.
using System.Globalization;

namespace System.Speech.Recognition;

public class RecognizerInfo(string model)
{
    // The model's folder, named for its language (en-us) and holding files named for it too.
    internal string Model { get; } = model;
    public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo(Path.GetFileName(model));
}

public class DictationGrammar;

public class RecognitionResult(string text)
{
    public string Text { get; } = text;
}

public class SpeechRecognitionEngine(RecognizerInfo recognizer) : IDisposable
{
    const string Models = "/usr/share/pocketsphinx/model";
    // The phrases of the current WAV file that Recognize has not handed out yet.
    Queue<string> phrases = new();

    public static List<RecognizerInfo> InstalledRecognizers() =>
        Directory.Exists(Models) ? Directory.GetDirectories(Models).Select(model => new RecognizerInfo(model)).ToList() : [];

    // pocketsphinx's language model already serves dictation, so there is nothing to load.
    public void LoadGrammar(DictationGrammar grammar) { }

    // pocketsphinx prints one phrase a line, one per stretch of speech, and none for silence.
    public void SetInputToWaveFile(string path)
    {
        var language = Path.GetFileName(recognizer.Model);
        var output = Command.Run("pocketsphinx_continuous", "-infile", path,
            "-hmm", Path.Combine(recognizer.Model, language),
            "-lm", Path.Combine(recognizer.Model, language + ".lm.bin"),
            "-dict", Path.Combine(recognizer.Model, "cmudict-" + language + ".dict"));
        phrases = new Queue<string>(output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    public RecognitionResult? Recognize() => phrases.TryDequeue(out var text) ? new RecognitionResult(text) : null;

    public void SetInputToNull() => phrases.Clear();

    public void Dispose() { }
}
