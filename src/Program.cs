/*
 * Runs as a console helper that speaks line-delimited JSON over stdin and stdout: each request is
 * one JSON line, and each reply is one serialized object per line, starting with a "ready"
 * message. By default it transcribes WAV files with the System.Speech dictation recognizer for the
 * culture named by the first argument. With --tts it reads text aloud through Windows.Media voices
 * and returns the audio as base64. Failures inside one request become an "error" reply and the
 * loop moves on; failures during setup end the process.
 */
using System.Speech.Recognition;
using System.Text;
using System.Text.Json;

internal class Program
{
    private static async Task Main(string[] args)
    {
        if (args.Contains("--tts"))
        {
            await Tts.Run();
            return;
        }

        // As with --tts, requests arrive in UTF-8 whatever the console's code page, so paths keep
        // their non-ASCII characters.
        Console.InputEncoding = new UTF8Encoding(false);
        try
        {
            // With no arguments this defaults to en-US; an unknown culture name throws, which the
            // outer catch reports before exiting with code 1.
            var spokenLanguage = args.FirstOrDefault() ?? "en-US";
            var culture = System.Globalization.CultureInfo.GetCultureInfo(spokenLanguage);
            var installed = SpeechRecognitionEngine.InstalledRecognizers();
            // An exact culture match wins, then any recognizer sharing the two-letter language, so
            // a request for en-GB with only en-US installed still gets en-US.
            var recognizer = installed.FirstOrDefault(r => r.Culture.Name.Equals(culture.Name, StringComparison.OrdinalIgnoreCase))
                ?? installed.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
                ?? throw new InvalidOperationException("Install the spoken language's Speech language pack in Windows Settings > Time & language > Language & region, or choose another recognizer.");

            using var engine = new SpeechRecognitionEngine(recognizer);
            engine.LoadGrammar(new DictationGrammar());

            // "ready" is sent only once a recognizer and grammar are loaded, so a caller can wait
            // for it before sending paths.
            Send(new { type = "ready", engine = "Windows SAPI", culture = recognizer.Culture.Name });
            while (Console.ReadLine() is { } line)
            {
                try
                {
                    // A malformed line or a missing "path" throws here, and the inner catch turns
                    // it into an error reply without stopping the loop.
                    using var request = JsonDocument.Parse(line);
                    var path = request.RootElement.GetProperty("path").GetString()!;
                    engine.SetInputToWaveFile(path);
                    var words = new List<string>();
                    // Phrases are collected until Recognize returns null, then joined with single
                    // spaces; recognition replies carry no id, so callers must match them by
                    // order.
                    while (engine.Recognize() is { } result)
                    {
                        words.Add(result.Text);
                    }
                    // Detaches the wave file before the next request sets a new input.
                    engine.SetInputToNull();
                    Send(new { type = "result", text = string.Join(" ", words) });
                }
                catch (Exception error)
                {
                    Send(new { type = "error", message = error.Message });
                }
            }
        }
        catch (Exception error)
        {
            Send(new { type = "error", message = error.Message });
            Environment.ExitCode = 1;
        }
    }

    internal static void Send(object value) => Console.WriteLine(JsonSerializer.Serialize(value));
}

internal static class Tts
{
    static void Send(object value) => Console.WriteLine(JsonSerializer.Serialize(value));

    static List<Windows.Media.SpeechSynthesis.VoiceInformation> VoicesFor(string language)
    {
        // Language tags are normalized before comparing, e.g. "pt_BR" becomes "pt-br" with primary
        // "pt".
        var wanted = language.Replace('_', '-').ToLowerInvariant();
        var primary = wanted.Split('-')[0];
        var voices = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices;
        // An empty language lists every installed voice.
        if (language.Length == 0) return voices.ToList();
        var matching = voices.Where(v => v.Language.ToLowerInvariant() == wanted).ToList();
        // If no voice matches the full tag, any voice sharing the primary language is used; the
        // result can still be empty.
        return matching.Count > 0 ? matching : voices.Where(v => v.Language.ToLowerInvariant().Split('-')[0] == primary).ToList();
    }

    static object Describe(Windows.Media.SpeechSynthesis.VoiceInformation voice) =>
        new { id = voice.Id, name = voice.DisplayName, lang = voice.Language, quality = "default" };

    public static async Task Run()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        using var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
        Send(new { type = "ready", engine = "Windows OneCore" });
        while (Console.ReadLine() is { } line)
        {
            // Declared outside the try so error replies can echo it; it stays 0 when the request
            // has no id or fails to parse.
            int id = 0;
            try
            {
                using var request = JsonDocument.Parse(line);
                var root = request.RootElement;
                if (root.TryGetProperty("id", out var idValue)) id = idValue.GetInt32();
                var language = root.TryGetProperty("language", out var langValue) ? langValue.GetString() ?? "" : "";
                // A "voices": true request lists the candidate voices instead of speaking.
                if (root.TryGetProperty("voices", out var voices) && voices.ValueKind == JsonValueKind.True)
                {
                    var voiceList = VoicesFor(language);
                    Send(new { type = "voices", id, voices = voiceList.Select(Describe) });
                    continue;
                }
                var text = (root.TryGetProperty("text", out var textValue) ? textValue.GetString() ?? "" : "").Trim();
                if (text.Length == 0) throw new InvalidOperationException("Nothing to read aloud.");
                var candidates = VoicesFor(language);
                var requested = root.TryGetProperty("voice", out var voiceValue) ? voiceValue.GetString() ?? "" : "";
                // A requested voice id counts only if it is among the language's candidates;
                // otherwise the first candidate is used.
                var voice = candidates.FirstOrDefault(c => c.Id == requested);
                voice ??= candidates.FirstOrDefault() ?? throw new InvalidOperationException("No Windows voice is installed for " + language + ". Add one in Settings > Time & language > Speech > Manage voices.");
                synth.Voice = voice;
                using var stream = await synth.SynthesizeTextToStreamAsync(text);
                // The whole synthesized stream is read into memory and sent as one base64 string.
                using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
                await reader.LoadAsync((uint)stream.Size);
                var bytes = new byte[stream.Size];
                reader.ReadBytes(bytes);
                Send(new { type = "result", id, wav = Convert.ToBase64String(bytes), voice = voice.DisplayName, quality = "default" });
            }
            catch (Exception error)
            {
                Send(new { type = "error", id, message = error.Message });
            }
        }
    }
}
