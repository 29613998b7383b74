using System;
using System.IO;

namespace Sweep.Core;

/// <summary>
/// Per-user data location under %LOCALAPPDATA%, so nothing here requires Administrator.
/// </summary>
public static class Paths
{
    /// <summary>Explicit data directory: --data on the command line, or SWEEP_DATA_DIR.  Lets the scripted
    /// cases run against a scratch database instead of the user's real one.</summary>
    public static string? Override
    {
        // The --data argument wins over SWEEP_DATA_DIR, and an empty variable counts as unset.
        get => _override ?? (Environment.GetEnvironmentVariable("SWEEP_DATA_DIR") is { Length: > 0 } e ? e : null);
    }
    private static string? _override;

    public static string DataDir =>
        Override ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sweep");

    public static void Init(string[] args)
    {
        int i = Array.IndexOf(args, "--data");
        // Only the first --data counts. It is ignored when nothing, or an empty string, follows
        // it.
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0) _override = args[i + 1];
    }
    public static string DbFile => Path.Combine(DataDir, "sweep.db");
    public static string LogFile => Path.Combine(DataDir, "sweep.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>Registry backups taken before anything in the registry is removed, so an entry that was taken
    /// by mistake can be put back.</summary>
    public static string BackupDir => Path.Combine(DataDir, "Backups");
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>Resolve and trim a path that is about to be deleted, so a trailing slash or an "X:\Path\..\"
    /// can neither dodge nor smuggle a containment test.  %ENVIRONMENT% variables are expanded first.</summary>
    public static string Norm(string path)
    {
        // If the path cannot be resolved, the trimmed text is returned as it stands, with its
        // variables unexpanded. Trimming the separator turns a drive root such as "C:\" into "C:".
        try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))).TrimEnd('\\'); }
        catch { return path.Trim().Trim('"').TrimEnd('\\'); }
    }

    /// <summary>True when <paramref name="path"/> is the folder itself or sits anywhere under it.
    /// Backslash-delimited, so a folder is not "inside" another merely for sharing the start of its name.</summary>
    public static bool Inside(string path, string tree)
        => tree.Length > 0
        && (path.Equals(tree, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(tree + "\\", StringComparison.OrdinalIgnoreCase));
}
