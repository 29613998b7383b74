/*
 * Writes installed apps to a CSV file, one row per app under a fixed header, escaping each field
 * as needed, and returns the number of apps written.
 */
using System.IO;
using System.Text;

namespace Sweep.Core;

public static class Export
{
    /// <summary>
    /// A field is quoted only when it holds a comma, a quote or a newline, and inner quotes are
    /// doubled, so He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Cell(string s)
        => s.Contains(',') || s.Contains('"') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;

    public static int Apps(IReadOnlyList<InstalledApp> apps, string file)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Name,Publisher,Version,Installed,Size (bytes),Size,Size measured from folder,Last used,Install location,Type,Scope,Label,Broken,Uninstall command");
        foreach (var a in apps)
        {
            // Cells must stay in header order; a negative Size leaves both size cells empty.
            sb.AppendLine(string.Join(',', new[]
            {
                a.Name, a.Publisher, a.Version,
                a.Installed?.ToString("yyyy-MM-dd") ?? "",
                a.Size >= 0 ? a.Size.ToString() : "",
                a.Size >= 0 ? Fmt.Size(a.Size) : "",
                a.SizeMeasured ? "yes" : "",
                a.LastUsed?.ToString("yyyy-MM-dd") ?? "",
                a.Location, a.Kind == AppKind.Store ? "Store app" : "Desktop program",
                a.Source,
                a.Self ? "Sweep itself" : a.Warning, a.Broken,
                a.Kind == AppKind.Store ? a.PackageFullName : a.UninstallString,
            }.Select(Cell)));
        }
        // The true flag writes a UTF-8 byte order mark.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
        return apps.Count;
    }
}
