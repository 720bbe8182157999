// Stands in for the Windows OneCore voices (Windows.Media.SpeechSynthesis, Windows.Storage.Streams)
// off Windows: hands the voice list and the reading aloud on to Debian's espeak-ng.
namespace Windows.Media.SpeechSynthesis
{
    public class VoiceInformation(string id, string displayName, string language)
    {
        public string Id { get; } = id;
        public string DisplayName { get; } = displayName;
        public string Language { get; } = language;
    }

    public class SpeechSynthesizer : IDisposable
    {
        static List<VoiceInformation>? voices;

        // After its header line espeak-ng prints a voice a line: priority, language, age/gender,
        // name, file (what -v takes), other languages.
        public static IReadOnlyList<VoiceInformation> AllVoices => voices ??= Command.Run("espeak-ng", "--voices")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(columns => new VoiceInformation(columns[4], columns[3], columns[1])).ToList();

        public VoiceInformation? Voice { get; set; }

        // Written to a file with -w, since --stdout leaves the WAV header's sizes unset; "--" keeps
        // text that starts with "-" from being taken for an option.
        public async Task<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            var file = Path.GetTempFileName();
            try
            {
                Command.Run("espeak-ng", "-v", (Voice ?? AllVoices[0]).Id, "-w", file, "--", text);
                return new SpeechSynthesisStream(await File.ReadAllBytesAsync(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void Dispose() { }
    }

    public class SpeechSynthesisStream(byte[] wav) : IDisposable
    {
        public ulong Size => (ulong)wav.Length;

        public Stream GetInputStreamAt(ulong position) => new MemoryStream(wav, (int)position, wav.Length - (int)position);

        public void Dispose() { }
    }
}

namespace Windows.Storage.Streams
{
    public class DataReader(Stream input) : IDisposable
    {
        // Bytes loaded from the input that ReadBytes has not taken yet.
        byte[] loaded = [];

        public async Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            var read = await input.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false);
            loaded = [.. loaded, .. buffer[..read]];
            return (uint)read;
        }

        public void ReadBytes(byte[] value)
        {
            loaded[..value.Length].CopyTo(value, 0);
            loaded = loaded[value.Length..];
        }

        public void Dispose() => input.Dispose();
    }
}
