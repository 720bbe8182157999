using System.Diagnostics;
using System.Text.Json;
using Xunit;

// Starts the built program as its users do, writes JSON lines to its input and reads its replies.
public class ProgramTests
{
    const string Cards = "/usr/share/pocketsphinx/test/data/cards/";

    static Process Start(params string[] args)
    {
        // The console's code page is not UTF-8, as on Windows, while requests are written in UTF-8.
        var start = new ProcessStartInfo("dotnet", ["Program.dll", .. args]) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory, Environment = { ["LC_ALL"] = "C.ISO-8859-1" } };
        return Process.Start(start)!;
    }

    static JsonElement Reply(Process program) => JsonDocument.Parse(program.StandardOutput.ReadLine()!).RootElement;

    static JsonElement Ask(Process program, object request)
    {
        program.StandardInput.WriteLine(JsonSerializer.Serialize(request));
        return Reply(program);
    }

    static string Get(JsonElement reply, string name) => reply.GetProperty(name).ToString();

    [Fact]
    public void RecognizesEveryPhraseOfAWav()
    {
        // "five five", a second of silence, then "four queen of clubs", behind a 44-byte header whose sizes are set anew.
        var wav = File.ReadAllBytes(Cards + "004.wav").Concat(new byte[32000]).Concat(File.ReadAllBytes(Cards + "002.wav").Skip(44)).ToArray();
        BitConverter.GetBytes(wav.Length - 8).CopyTo(wav, 4);
        BitConverter.GetBytes(wav.Length - 44).CopyTo(wav, 40);
        var path = Path.GetTempPath() + "café.wav";
        File.WriteAllBytes(path, wav);
        using var program = Start();
        Assert.Equal("en-US", Get(Reply(program), "culture"));
        // Written as is, since the serializer would escape the é.
        program.StandardInput.WriteLine($$"""{"path":"{{path}}"}""");
        Assert.Equal("five five for queen of clubs", Get(Reply(program), "text"));
        File.Delete(path);
    }

    [Fact]
    public void AnswersABadRequestWithAnErrorAndGoesOn()
    {
        using var program = Start();
        Reply(program);
        Assert.Equal("error", Get(Ask(program, new { path = Cards + "missing.wav" }), "type"));
        Assert.Equal("error", Get(Ask(program, new { file = Cards + "002.wav" }), "type"));
        Assert.Contains("queen of clubs", Get(Ask(program, new { path = Cards + "002.wav" }), "text"));
    }

    [Fact]
    public void ChoosesTheRecognizerByLanguage()
    {
        using var british = Start("en-GB");
        Assert.Equal("en-US", Get(Reply(british), "culture"));
        using var french = Start("fr-FR");
        Assert.Equal("error", Get(Reply(french), "type"));
        french.WaitForExit();
        Assert.Equal(1, french.ExitCode);
    }

    [Fact]
    public void ListsVoicesByLanguage()
    {
        using var program = Start("--tts");
        Assert.Equal("Windows OneCore", Get(Reply(program), "engine"));
        string[] Languages(JsonElement reply) => reply.GetProperty("voices").EnumerateArray().Select(voice => Get(voice, "lang")).ToArray();
        var every = Languages(Ask(program, new { voices = true }));
        var brazilian = Ask(program, new { voices = true, language = "pt_BR", id = 2 });
        Assert.Equal("2", Get(brazilian, "id"));
        Assert.Equal(["pt-br"], Languages(brazilian));
        // No voice is exactly "en-zz", so every English voice is listed.
        var english = Ask(program, new { voices = true, language = "en-ZZ", id = 3 });
        Assert.Equal("3", Get(english, "id"));
        Assert.Equal(every.Where(language => language.Split('-')[0] == "en"), Languages(english));
        Assert.Contains("en-us", Languages(english));
    }

    [Fact]
    public void ReadsTextAloudAsAWav()
    {
        using var program = Start("--tts");
        Reply(program);
        var reply = Ask(program, new { text = "Hello world", language = "en-US", id = 5 });
        Assert.Equal(("result", "5"), (Get(reply, "type"), Get(reply, "id")));
        var wav = Convert.FromBase64String(Get(reply, "wav"));
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The header's size counts the whole file, which holds a second of speech or so.
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.True(wav.Length > 20000);
        // With no language, a voice of the unfiltered list is taken by its id.
        Assert.Equal("Portuguese_(Brazil)", Get(Ask(program, new { text = "Hello", voice = "roa/pt-BR" }), "voice"));
    }

    [Fact]
    public void AnswersErrorsWithTheRequestsId()
    {
        using var program = Start("--tts");
        Reply(program);
        var blank = Ask(program, new { text = "  ", language = "en-US", id = 6 });
        Assert.Equal(("Nothing to read aloud.", "6"), (Get(blank, "message"), Get(blank, "id")));
        var unknown = Ask(program, new { text = "Hello", language = "xx", id = 7 });
        Assert.Equal(("error", "7"), (Get(unknown, "type"), Get(unknown, "id")));
    }
}
