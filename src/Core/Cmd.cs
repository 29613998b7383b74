using System.IO;

namespace Sweep.Core;

/// <summary>
/// Reading a command line without starting it. Where the program is not quoted its path
/// may hold spaces: the first cut ending in a program's extension that is really there is
/// the program, else the first cut that ends in such an extension, else everything up to
/// the first blank.
/// </summary>
public static class Cmd
{
    private static readonly string[] Extensions = { ".exe", ".bat", ".cmd", ".com", ".msi" };

    /// <summary>Program and arguments of a command line.</summary>
    public static (string Program, string Arguments) Split(string command)
    {
        // Variables are expanded first, so blanks inside their values count as cuts.
        var s = Environment.ExpandEnvironmentVariables(command.Trim());
        if (s.StartsWith('"'))
        {
            var close = s.IndexOf('"', 1);
            // With no closing quote, the whole line without its quotes is the program.
            return close > 0
                ? (s[1..close], s[(close + 1)..].Trim())
                : (s.Trim('"'), "");
        }

        string? first = null;
        // i runs to s.Length so the whole line is a cut too; every other cut ends just before a
        // blank. For "C:\Program Files\a.exe -q", the cut "C:\Program Files\a.exe" leaves the
        // arguments "-q".
        for (var i = 1; i <= s.Length; i++)
        {
            if (i < s.Length && s[i] != ' ') continue;
            var piece = s[..i];
            if (!Extensions.Any(e => piece.EndsWith(e, StringComparison.OrdinalIgnoreCase))) continue;
            // Only the earliest cut with an extension is kept as the fallback, while later cuts
            // are still tried.
            first ??= piece;
            if (Resolve(piece) is not null)
                return (piece, s[i..].Trim());
        }
        // No cut names a program that is there: the first that looks like one is taken.
        if (first is not null)
            return (first, s[first.Length..].Trim());
        var sp = s.IndexOf(' ');
        return sp < 0 ? (s, "") : (s[..sp], s[(sp + 1)..].Trim());
    }

    /// <summary>The full path of a program, absolute or found on the PATH; null where it is not there.</summary>
    public static string? Resolve(string exe)
    {
        try
        {
            if (exe == "") return null;
            return Path.IsPathRooted(exe)
                ? (File.Exists(exe) ? exe : null)
                : Native.SearchPath(exe);
        }
        catch { return null; }
    }

    /// <summary>The program a command line runs, resolved where it can be.</summary>
    public static string Program(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return "";
        var (program, _) = Split(command);
        return Resolve(program) ?? program;
    }
}
