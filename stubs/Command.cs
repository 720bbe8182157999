// Part of the stand-ins for the Windows speech engines: starts the Debian program that a
// stand-in hands its work on to, directly and not through a shell, so arguments reach it as they are.
using System.Diagnostics;

internal static class Command
{
    // Returns what the program printed; a non-zero exit throws with its last error line.
    public static string Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Both pipes are read at once, so neither fills up while the other is waited on.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(errors.Result.Split('\n').LastOrDefault(line => line.Trim().Length > 0) ?? program + " failed.");
        return output;
    }
}
