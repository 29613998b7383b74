using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Sweep.Core;

/// <summary>
/// Turns names and locations into the tokens everything gets matched against.
/// No names are hard-coded: generic vocabulary matters more than special cases.
/// </summary>
public static partial class Names
{
    static readonly string[] CompanyWords =
    {
        "inc", "inc.", "llc", "l.l.c.", "ltd", "ltd.", "limited", "corporation", "corp",
        "corp.", "co", "co.", "company", "gmbh", "ag", "s.a.", "sa", "sas", "s.r.l.", "srl",
        "b.v.", "bv", "pty", "plc", "s.r.o.", "oy", "ab", "a/s", "kg", "e.k.", "pvt", "pvt.", "(c)", "©",
    };

    /// <summary>
    /// Publishers and product names that are themselves generic words, so
    /// they don't identify anything even though they are legitimately a
    /// company's name.
    /// </summary>
    static readonly string[] LooseWords =
    {
        "software", "technologies", "technology", "systems", "team", "project", "foundation",
        "developers", "development", "labs", "studio", "studios", "group", "international",
        "the", "and", "contributors", "community",
    };

    /// <summary>
    /// Words too common to be evidence of anything.
    /// </summary>
    static readonly HashSet<string> Generic = new(new[]
    {
        "windows", "microsoft", "program", "programs", "programfiles", "app", "apps",
        "application", "applications", "bin", "common", "commonfiles", "data", "temp",
        "tmp", "cache", "config", "configuration", "settings", "setup", "install",
        "installer", "uninstall", "uninstaller", "update", "updater", "updates", "tools",
        "tool", "utilities", "utils", "lib", "libs", "plugins", "drivers", "driver",
        "service", "services", "system", "user", "users", "default", "client", "server",
        "launcher", "player", "viewer", "editor", "manager", "desktop", "games", "game",
        "office", "internet", "security", "network", "media", "audio", "video", "music",
        "pictures", "documents", "downloads", "current", "new", "old", "test", "x64",
        "x86", "win64", "win32", "software", "runtime", "core", "shared", "local", "roaming",

        // generic tool vocabulary
        "sdk", "logs", "log", "backup", "backups", "packages", "host", "helper",

        // more directory and bundle vocabulary, vendors, runtimes and built-in apps
        "web", "browser", "free", "pro", "portable", "main", "home", "start", "startup", "help",
        "support", "resources", "assets", "files", "components", "google", "adobe", "apple",
        "amazon", "mozilla", "oracle", "intel", "nvidia", "amd", "java", "python", "node",
        "nodejs", "git", "steam", "crashreporter", "crashpad", "electron", "chromium", "squirrel",
        "sentry", "telemetry", "license", "licenses", "docs", "sample", "samples", "extensions",
        "addons", "profiles", "sessions", "cli", "demo", "store", "pay", "tips", "todo", "photos",
        "people", "edge", "bing", "paint", "mail", "calendar", "camera", "clock", "maps",
        "calculator", "weather", "controlpanel", "notes", "chat", "sync", "drive", "cloud",
        "studio", "tray", "agent", "daemon", "engine", "framework", "plugin", "codecs", "fonts",
        "themes",
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lowercase, punctuation-free core of a proper name.
    ///
    /// This does <b>not</b> invent separators the name doesn't have:
    /// "WinRAR" stays "winrar".
    /// </summary>
    public static string Normalise(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Only these six separators go. Anything else, such as "+" or "&", stays, so
            // "Notepad++" becomes "notepad++".
            if (ch is not (' ' or '-' or '_' or '.' or ',' or '\''))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// One level only: brackets inside brackets are not balanced. Each match becomes a space so the
    /// words on either side stay apart.
    /// </summary>
    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]")]
    private static partial Regex Bracketed();

    /// <summary>Version marks, build codes and architectures, which is what trails a product once its own name has been found.</summary>
    [GeneratedRegex(@"^(v|ver|version|build|release|update|r)?\.?\d+([.\-_]\d+)*[a-z]?$|^(x64|x86|amd64|arm64|64-?bit|32-?bit|win64|win32|version|ver|build|edition|-|–|—)$", RegexOptions.IgnoreCase)]
    private static partial Regex Trailing();

    /// <summary>
    /// The product's own name from what it shows in Programs and Features: anything in brackets and the version are taken out, then trailing version marks and architectures are dropped.
    /// </summary>
    public static string Product(string displayName, string version)
    {
        // Brackets go first, then the version only when it has three or more characters, so a
        // short version such as "7" cannot cut digits out of the name itself. "Foo 23.01 (x64)"
        // with version "23.01" leaves just "Foo".
        var name = Bracketed().Replace(displayName, " ");
        if (version.Length >= 3)
        {
            name = name.Replace(version, " ", StringComparison.OrdinalIgnoreCase);
        }

        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        // At least one word always stays, even when it looks like a version mark.
        while (words.Count > 1 && Trailing().IsMatch(words[^1]))
        {
            words.RemoveAt(words.Count - 1);
        }

        return string.Join(' ', words).Trim(' ', '-', '–', '_', '.', ',');
    }

    /// <summary>Strips legal suffixes and tail words from a publisher.</summary>
    public static List<string> Publishers(string publisher)
    {
        // Only commas become spaces, so "Foo, Inc." splits into "Foo" and "Inc.", and the suffix
        // then matches once lowercased.
        var words = publisher
            .Replace(",", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        // Several legal suffixes can go in turn, so "Foo Co. Ltd." becomes "Foo". A publisher that
        // is nothing but a suffix keeps it.
        while (words.Count > 1 && CompanyWords.Contains(words[^1].ToLowerInvariant()))
        {
            words.RemoveAt(words.Count - 1);
        }

        var result = new List<string>();

        void Add(IEnumerable<string> w)
        {
            var n = Normalise(string.Join(' ', w));
            if (n.Length >= 3 && !result.Contains(n))
            {
                result.Add(n);
            }
        }

        Add(words);
        // The second form drops loose words from anywhere, not just the end: "Acme Software Group"
        // yields "acmesoftwaregroup" and "acme". When every word is loose the join is empty and is
        // skipped.
        Add(words.Where(w => !LooseWords.Contains(w.ToLowerInvariant())));

        return result;
    }

    /// <summary>
    /// Expects a normalised string. A name with no letter at all, such as "2019", counts as too
    /// common.
    /// </summary>
    public static bool TooCommon(string normalised) =>
        normalised.Length < 3 || !normalised.Any(char.IsLetter) || Generic.Contains(normalised);

    /// <summary>
    /// Only the first two groups are checked, with or without a leading brace.
    /// </summary>
    [GeneratedRegex(@"^\{?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-")]
    private static partial Regex LooksLikeGuid();

    /// <summary>Strong identifiers: the program's own name, its folder, its registry key.</summary>
    public static List<string> Strong(InstalledApp app)
    {
        var result = new List<string>();

        void Add(string raw)
        {
            var n = Normalise(raw);
            if (!TooCommon(n) && !result.Contains(n))
            {
                result.Add(n);
            }
        }

        // The product's name without its version.
        Add(Product(app.Name, app.Version));

        // The name of the folder the program lives in, unless that location was
        // worked out rather than declared by the program.
        if (app is { Kind: AppKind.Desktop, Location.Length: > 0, LocationDerived: false })
        {
            Add(Path.GetFileName(app.Location));
        }

        // The registry key's name, unless it is a GUID; Inno Setup's "_is1" suffix is dropped.
        if (app.Kind == AppKind.Desktop && !LooksLikeGuid().IsMatch(app.KeyName))
        {
            // Without the cut, Normalise would turn "Foo_is1" into "foois1".
            var name = app.KeyName.EndsWith("_is1", StringComparison.OrdinalIgnoreCase)
                ? app.KeyName[..^4] : app.KeyName;
            Add(name);
        }

        return result;
    }

    /// <summary>
    /// The names left once the publisher's name, up to its first three words,
    /// is taken off the front of the product's name.
    /// </summary>
    public static List<string> Inner(InstalledApp app, List<string> strong)
    {
        var result = new List<string>();

        var publishers = Publishers(app.Publisher);
        var words = Product(app.Name, app.Version).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        // A cut never takes the whole name and tries at most three leading words. With publisher
        // "Acme Inc." and product "Acme Photo Editor", cut 1 matches "acme" and yields
        // "photoeditor".
        for (var cut = 1; cut < words.Count && cut <= 3; cut++)
        {
            var stem = Normalise(string.Join(' ', words.Take(cut)));
            if (!publishers.Contains(stem))
            {
                continue;
            }

            var inner = Normalise(string.Join(' ', words.Skip(cut)));
            if (!TooCommon(inner) && !strong.Contains(inner) && !result.Contains(inner))
            {
                result.Add(inner);
            }
        }

        return result;
    }

    /// <summary>Weak identifiers: executable names from uninstaller commands.</summary>
    public static List<string> Weak(InstalledApp app, List<string> strong)
    {
        var result = new List<string>();
        foreach (var exe in app.ExeNames)
        {
            var stem = Path.GetFileNameWithoutExtension(exe);
            var n = Normalise(stem);
            // Four characters is the minimum here, one more than TooCommon asks.
            if (n.Length < 4 || TooCommon(n) || strong.Contains(n) || result.Contains(n))
            {
                continue;
            }

            // This is a substring match on the normalised name, so "unins000" is dropped, as is
            // any name that merely contains a fragment.
            if (HelperExes.Any(h => n.Contains(h)))
            {
                continue;
            }

            result.Add(n);
        }

        // The cap of twelve applies after filtering, in ExeNames order.
        return result.Take(12).ToList();
    }

    static readonly string[] HelperExes =
    {
        "unins", "uninst", "setup", "install", "update", "crash", "helper", "launcher",
        "elevat", "notif", "report", "service", "updater", "vc_redist", "vcredist", "dxsetup",
    };
}
