using System;

namespace Sweep.Core;

/// <summary>
/// Display conventions: every date and size reads the same way everywhere.
/// </summary>
public static class Fmt
{
    /// <summary>B through TB — the scale every familiar size display uses.</summary>
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes) || bytes < 0) return "–";
        string[] unit = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Stops at TB, so anything larger still reads in TB instead of running past the end of the
        // table.
        while (bytes >= 1024 && i < unit.Length - 1) { bytes /= 1024; i++; }
        // Fewer decimals as the number grows keeps about three digits: 1536 bytes is "1.50 KB",
        // 15360 is "15.0 KB".
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00") + " " + unit[i];
    }

    /// <summary>"2 Jun 2026", or "–" when the source gave nothing.</summary>
    public static string Date(DateTime? when) => when is DateTime d ? d.ToString("d MMM yyyy") : "–";

    /// <summary>Coarse age in the user's wall clock ("today", "3 months ago").</summary>
    public static string Ago(DateTime? when)
    {
        if (when is not DateTime d) return "–";
        double days = (DateTime.Now - d).TotalDays;
        if (days < 1) return "today";
        if (days < 2) return "yesterday";
        if (days < 60) return $"{(int)days} days ago";
        // 30.44 days is an average month, and truncation makes 90 days read "2 months ago".
        if (days < 730) return $"{(int)(days / 30.44)} months ago";
        return $"{(int)(days / 365.25)} years ago";
    }

    /// <summary>A stored run time, shown the same way everywhere: "2 Jun 2026, 14:32".</summary>
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    /// <summary>
    /// Zero or negative means no run was stored.
    /// </summary>
    public static string When(long unix) => unix > 0 ? Local(unix).ToString("d MMM yyyy, HH:mm") : "–";
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>"1 run" / "12 runs".</summary>
    public static string Count(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n:N0} {many}";
}
