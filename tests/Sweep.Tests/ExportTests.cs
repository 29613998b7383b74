/*
 * Checks that Export.Apps writes a header and one CSV row per app, returns the number of rows
 * written, and quotes only the fields that need it.
 */
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class ExportTests
{
    [Fact]
    public void WritesAHeaderAndARowEachQuotingWhatNeedsIt()
    {
        var apps = new List<InstalledApp>
        {
            new()
            {
                Name = "Lumen PDF Reader", Publisher = "Lumen Works, Inc.", Version = "11.4", Size = 3 * 1048576,
                Installed = new DateTime(2026, 6, 2), Location = "/opt/lumen", Hive = "HKLM",
                UninstallString = "\"/opt/lumen/uninstall.exe\" /x",
            },
            new()
            {
                Kind = AppKind.Store, Name = "Weather Tiles", Publisher = "Skyline Apps", Version = "4.53.0.0",
                PackageFullName = "Skyline.WeatherTiles_4.53.0.0_x64__abcdefghijklm",
            },
        };
        var file = Path.Combine(DataFolder.Dir, "export.csv");
        Directory.CreateDirectory(DataFolder.Dir);

        Assert.Equal(2, Export.Apps(apps, file));

        var lines = File.ReadAllLines(file);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Name,Publisher,Version,Installed,Size (bytes),Size,", lines[0]);
        // Worked row: the comma in the publisher forces quotes, and the inner quotes of the
        // uninstall string are doubled. The size of 3 × 1048576 gives 3145728 bytes, shown as
        // "3.00 MB". The date is written year-month-day, and the HKLM hive reads "All users".
        Assert.Equal("Lumen PDF Reader,\"Lumen Works, Inc.\",11.4,2026-06-02,3145728,3.00 MB,,,/opt/lumen,Desktop program,All users,,,\"\"\"/opt/lumen/uninstall.exe\"\" /x\"", lines[1]);
        // A Store app leaves the date, size and location fields empty, and its package full name
        // takes the last column, where a desktop program has its uninstall string.
        Assert.Equal("Weather Tiles,Skyline Apps,4.53.0.0,,,,,,,Store app,Microsoft Store app,,,Skyline.WeatherTiles_4.53.0.0_x64__abcdefghijklm", lines[2]);
    }
}
