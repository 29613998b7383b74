/*
 * Exercises HistoryDatabase: writing and reading back an uninstall pass with its leftovers,
 * newest-first ordering, settings defaults and their round trip, and a restore that must fail
 * without a backup. Every test opens the same database in the run's data folder, so rows are
 * looked up by the id AddHistory returns rather than by position.
 */
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class HistoryTests
{
    [Fact]
    public void APassReadsBackWithWhatItRemovedAndIsStampedWhenRestored()
    {
        using var db = new HistoryDatabase();
        var app = new InstalledApp { Name = "Harbor Sync", Publisher = "Harbor Cloud Inc.", Version = "23.9.1" };
        long id = db.AddHistory(app, forced: true, "Forced removal");
        var items = new List<Leftover>
        {
            new() { Kind = "folder", Group = Groups.AppData, Path = "/data/Harbor Sync", Size = 2048, Removed = true, Outcome = "Moved to the Recycle Bin." },
            new() { Kind = "regkey", Group = Groups.Registry, Path = @"HKCU\Software\Harbor Sync", Outcome = "needs-admin" },
        };
        // UpdateHistory fills in the freed bytes, the backup path and the leftover items after the
        // row is created.
        db.UpdateHistory(id, 2048, "/data/Backups/harbor", items);

        var row = db.History().Single(h => h.Id == id);
        Assert.Equal(("Harbor Sync", "Harbor Cloud Inc.", "23.9.1", "Desktop program"), (row.Name, row.Publisher, row.Version, row.Kind));
        Assert.True(row.Forced);
        Assert.Equal("Forced removal", row.Result);
        Assert.Equal(2048, row.Freed);
        Assert.Equal("/data/Backups/harbor", row.Backup);
        // Items read back in the order they were stored, each keeping its outcome text.
        Assert.Equal(["Moved to the Recycle Bin.", "needs-admin"], row.Items.Select(i => i.Outcome));
        Assert.True(row.Items[0].Removed);
        // Zero means not yet restored.
        Assert.Equal(0, row.RestoredTs);

        db.MarkRestored(id);
        // MarkRestored stamps the current time, so the stamp must fall within 60 of Fmt.Now.
        Assert.InRange(db.History().Single(h => h.Id == id).RestoredTs, Fmt.Now - 60, Fmt.Now);
    }

    [Fact]
    public void NewestPassComesFirst()
    {
        using var db = new HistoryDatabase();
        long first = db.AddHistory(new InstalledApp { Name = "Older" }, false, "Uninstalled");
        long second = db.AddHistory(new InstalledApp { Name = "Newer", Kind = AppKind.Store }, false, "Uninstalled");
        var rows = db.History();
        Assert.True(rows.FindIndex(r => r.Id == second) < rows.FindIndex(r => r.Id == first));
        // The Kind text comes from the app's kind: Store apps read "Store app", and the default
        // reads "Desktop program".
        Assert.Equal("Store app", rows.Single(r => r.Id == second).Kind);
    }

    [Fact]
    public void SettingsKeepTheirDefaultsUntilSaved()
    {
        using var db = new HistoryDatabase();
        var defaults = db.LoadSettings();
        Assert.Equal(("system", true, 500, 90, 30, false),
            (defaults.Theme, defaults.Silent, defaults.LargeMb, defaults.RareDays, defaults.RecentDays, defaults.RestorePoint));
        try
        {
            db.SaveSettings(new Settings { Theme = "dark", Silent = false, LargeMb = 2000, RestorePoint = true });
            var saved = db.LoadSettings();
            // RareDays was not set, so it keeps the Settings default of 90 after the save.
            Assert.Equal(("dark", false, 2000, 90, true), (saved.Theme, saved.Silent, saved.LargeMb, saved.RareDays, saved.RestorePoint));
        }
        finally
        {
            // Settings live in the shared database, so the defaults are written back for the other
            // tests.
            db.SaveSettings(new Settings());
        }
    }

    [Fact]
    public void RestoringAPassWithNoBackupFailsAndLeavesItUnmarked()
    {
        using var db = new HistoryDatabase();
        long id = db.AddHistory(new InstalledApp { Name = "Serif Font Pack" }, false, "Uninstalled");
        var row = db.History().Single(h => h.Id == id);

        var result = Restore.Run(db, row);

        Assert.False(result.Ok);
        Assert.Equal("This uninstall has no registry backup: nothing was removed from the registry.", result.Message);
        // A failed restore must not stamp the row.
        Assert.Equal(0, db.History().Single(h => h.Id == id).RestoredTs);
    }
}
