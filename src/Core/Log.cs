using System;
using System.IO;

namespace Sweep.Core;

/// <summary>
/// The one trace file.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // Serializes writers within this process only.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var fi = new FileInfo(Paths.LogFile);
                // Past 2,000,000 bytes the file is deleted and started over, which bounds its size
                // but drops older entries.
                if (fi.Exists && fi.Length > 2_000_000)
                    File.Delete(fi.FullName);
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { } // a trace that cannot be written must not take the app down with it
    }
}
