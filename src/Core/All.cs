/*
 * Keeps the installed-program list for the session, restores registry backups, stores settings and
 * removal history in SQLite, supplies invented demo data, and defines the messages sent to the
 * elevated helper. Catalog.Refresh reads the list, either from Inventory or from Demo, on a
 * background thread and raises Changed around the read. It then starts a cancellable size
 * measurement on that same list. A removal's history row is written in two steps: AddHistory
 * inserts the basic facts and returns the id, and UpdateHistory fills in freed bytes, backup
 * folder and leftovers. Restore.Run later reads such a row back and, on full success, stamps it
 * with MarkRestored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Sweep.Core;

/// <summary>Holds the installed-program list for the open session.</summary>
public static class Catalog
{
    /// <summary>
    /// Apps is swapped for a new list on each refresh, not edited in place, so a reader holding the
    /// old list keeps a consistent one; if the read throws, the previous list stays.
    /// </summary>
    public static List<InstalledApp> Apps { get; private set; } = new();
    /// <summary>
    /// Set after every read attempt, a failed one included, so it records when the last refresh ran
    /// rather than when it last succeeded.
    /// </summary>
    public static long ReadAt { get; private set; }
    /// <summary>
    /// True only between the two Changed events that Refresh raises.
    /// </summary>
    public static bool Loading { get; private set; }
    /// <summary>
    /// When set, Refresh takes the invented list from Demo.Apps and starts no size measurement.
    /// </summary>
    public static bool Demo { get; set; }

    /// <summary>
    /// Raised from thread-pool threads, by Refresh and by the measurement callback, so handlers do
    /// not run on the caller's thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Serialises refreshes: an overlapping Refresh waits for the read in progress. The measurement
    /// it starts runs outside this lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Token source of the measurement for the current list; the next Refresh cancels it.
    /// </summary>
    private static CancellationTokenSource? _measuring;

    /// <summary>
    /// Reads the list. Programs are sized afterwards, in the background, so the list appears at once and the sizes
    /// fill in as they are read. Each measurement snapshots the list it belongs to, and a new Refresh cancels the
    /// measurement still running for the old list.
    /// </summary>
    public static Task Refresh()
    {
        // The returned task completes once the list is read; the size measurement is still running
        // at that point.
        return Task.Run(() =>
        {
            lock (Gate)
            {
                // Cancelled first so the old list's measurement stops before a new list replaces
                // it.
                _measuring?.Cancel();
                Loading = true;
                // The first event lets listeners show the loading state before the read begins.
                Changed?.Invoke();
                try
                {
                    Apps = Demo ? Sweep.Core.Demo.Apps() : Inventory.Read(icons: true);
                }
                catch (Exception ex)
                {
                    // The failure is only logged: Apps keeps its old value and Loading is still
                    // cleared below.
                    Log.Write("Reading installed programs: " + ex);
                }
                ReadAt = Fmt.Now;
                Loading = false;
                Changed?.Invoke();

                // Stored so the next Refresh can cancel this measurement.
                var stop = _measuring = new CancellationTokenSource();
                // The measurement works on this local reference. A later refresh replaces Apps,
                // but this list stays the same, so sizes are always written into the list they
                // were started for.
                var apps = Apps;
                // Not awaited; the callback raises Changed so listeners can show sizes as they
                // arrive.
                if (!Demo) Task.Run(() => Inventory.MeasureMissing(apps, () => Changed?.Invoke(), stop.Token));
            }
        });
    }
}

/// <summary>Restores a removal's registry backup.</summary>
public static class Restore
{
    /// <summary>
    /// Restores the registry half of a removal in up to two parts. The per-user part is always
    /// attempted. The machine part is attempted only when the backup holds an HKLM key or any admin
    /// task; it runs in this process when elevated and through the helper otherwise. Ok is the AND
    /// of every attempted part.
    /// </summary>
    public static ActionResult Run(HistoryDatabase db, HistoryRow row)
    {
        // All three reporting nothing (no HKCU piece, no HKLM piece, count 0) means there is
        // nothing to put back, so the method fails early.
        var (local, machine, count) = Remover.Holds(row.Backup);
        if (!local && !machine && count == 0)
            return ActionResult.Fail("This uninstall has no registry backup: nothing was removed from the registry.");

        var msgs = new List<string>();
        var ok = true;

        // Each piece goes back to where it came from: a HKCU key to a session this app can write, a HKLM key and every
        // registered task to the machine. When one half is out, the other is still done.
        var a = Remover.RestoreLocal(row.Backup, false);
        // Empty messages are skipped so the joined text has no stray spaces.
        if (a.Message != "") msgs.Add(a.Message);
        ok &= a.Ok;

        // A task saved as admin needs the machine side even when no HKLM key was backed up.
        bool wantMachine = machine || Remover.SavedTasks(row.Backup).Any(t => t.Admin);
        if (Native.IsAdmin && wantMachine)
        {
            var b = Remover.RestoreLocal(row.Backup, true);
            if (b.Message != "") msgs.Add(b.Message);
            ok &= b.Ok;
        }
        else if (wantMachine)
        {
            // The helper is asked with Cmd "restore" and the backup folder, and the connection is
            // closed right after this single call.
            var r = Elevation.Call(new HelperRequest { Cmd = "restore", BackupDir = row.Backup });
            Elevation.Close();
            // On cancellation the method returns at once with cancelled set, keeping any per-user
            // messages in front. The row is not marked restored even if the per-user part worked.
            if (r.Cancelled) return ActionResult.Fail((msgs.Count > 0 ? string.Join(" ", msgs) + " " : "") + "The machine-wide part was not restored: " + r.Message, cancelled: true);
            if (r.Message != "") msgs.Add(r.Message);
            ok &= r.Ok;
        }

        // Only a fully successful restore sets restored_ts; after a partial one, restored_ts stays
        // 0.
        if (ok) db.MarkRestored(row.Id);
        Log.Write($"Restore of backup for {row.Name} [{row.Id}]: {(ok ? "ok" : "failed")}. {string.Join(" ", msgs)}");

        // Restoring the registry does not undo everything removal did: a service is still stopped until Windows
        // restarts, and a deleted file is not back (it is in the Recycle Bin).
        var note =
            (row.Items.Any(i => i.Kind == "service" && i.Removed) ? " A restored service starts working again after Windows restarts." : "")
            + (row.Items.Any(i => i.IsFile && i.Removed) ? " Files and folders are not part of this backup; they are in the Recycle Bin." : "");
        // The notes about services and Recycle Bin files are added only when everything succeeded.
        return new ActionResult(ok, string.Join(" ", msgs) + (ok ? note : ""));
    }
}

/// <summary>The user's database.</summary>
public sealed class HistoryDatabase : IDisposable
{
    /// <summary>
    /// One connection is shared by every method; each command runs inside a lock on _gate.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly object _gate = new();

    public HistoryDatabase()
    {
        // The data folder has to exist before SQLite can create the file in it.
        Paths.EnsureDataDir();
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _connection.Open();
        // WAL journaling with synchronous=NORMAL; busy_timeout makes a locked database wait up to
        // 5000 ms instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // Kind as of the moment of the removal.
        Exec(@"CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, name TEXT NOT NULL, publisher TEXT NOT NULL DEFAULT '',
    version TEXT NOT NULL DEFAULT '', kind TEXT NOT NULL DEFAULT '', forced INTEGER NOT NULL DEFAULT 0, result TEXT NOT NULL DEFAULT '',
    freed INTEGER NOT NULL DEFAULT 0, backup TEXT NOT NULL DEFAULT '', items TEXT NOT NULL DEFAULT '[]', restored_ts INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);");
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Binds named parameters, turning null into DBNull so SQLite stores NULL. Callers hold _gate
    /// and dispose the command.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Takes the lock and disposes the command, for statements that return nothing.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] args) { lock (_gate) { using var cmd = Cmd(sql, args); cmd.ExecuteNonQuery(); } }

    public Settings LoadSettings()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = 'settings'");
            // No settings row yields null here, so a first run gets default Settings.
            var raw = cmd.ExecuteScalar() as string;
            if (raw == null) return new Settings();
            // Unparsable JSON also gives defaults; the bad stored value stays until the next
            // SaveSettings overwrites it.
            try { return JsonSerializer.Deserialize<Settings>(raw) ?? new Settings(); }   // keys this version lacks keep their defaults; ones it removed are skipped
            catch { return new Settings(); }
        }
    }

    /// <summary>
    /// Upsert on the single 'settings' key, so each save replaces the whole object.
    /// </summary>
    public void SaveSettings(Settings s) =>
        Exec("INSERT INTO state (key, value) VALUES ('settings', @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@v", JsonSerializer.Serialize(s)));

    /// <summary>
    /// Inserts with freed, backup and items at their column defaults and reads last_insert_rowid in
    /// the same command under the lock, so the id is this insert's. Kind is stored as display text:
    /// AppKind.Store becomes "Store app", every other kind "Desktop program".
    /// </summary>
    public long AddHistory(InstalledApp app, bool forced, string result)
    {
        lock (_gate)
        {
            using var cmd = Cmd(@"INSERT INTO history (ts, name, publisher, version, kind, forced, result) VALUES (@t, @n, @p, @v, @k, @f, @r); SELECT last_insert_rowid();",
                ("@t", Fmt.Now), ("@n", app.Name), ("@p", app.Publisher), ("@v", app.Version),
                ("@k", app.Kind == AppKind.Store ? "Store app" : "Desktop program"), ("@f", forced ? 1 : 0), ("@r", result));
            // SQLite hands integers back as Int64, so the cast to long holds.
            return (long)cmd.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// Second step of a history row: fills in what AddHistory left at defaults, with leftovers
    /// stored as JSON.
    /// </summary>
    public void UpdateHistory(long id, long freed, string backup, List<Leftover> items) =>
        Exec("UPDATE history SET freed = @f, backup = @b, items = @i WHERE id = @id",
            ("@f", freed), ("@b", backup), ("@i", JsonSerializer.Serialize(items)), ("@id", id));

    /// <summary>
    /// restored_ts stays 0 until a restore succeeds; 0 means never restored.
    /// </summary>
    public void MarkRestored(long id) => Exec("UPDATE history SET restored_ts = @t WHERE id = @id", ("@t", Fmt.Now), ("@id", id));

    /// <summary>
    /// Returns rows newest first by id. A row never updated still has items '[]', which parses to
    /// an empty list.
    /// </summary>
    public List<HistoryRow> History()
    {
        var rows = new List<HistoryRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, ts, name, publisher, version, kind, forced, result, freed, backup, items, restored_ts FROM history ORDER BY id DESC");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var row = new HistoryRow
                {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), Name = r.GetString(2), Publisher = r.GetString(3), Version = r.GetString(4),
                    Kind = r.GetString(5), Forced = r.GetInt64(6) != 0, Result = r.GetString(7), Freed = r.GetInt64(8),
                    Backup = r.GetString(9), RestoredTs = r.GetInt64(11),
                };
                // Items JSON that fails to parse is ignored, leaving Items as the row was
                // initialised, so one bad row does not stop the whole list.
                try { row.Items = JsonSerializer.Deserialize<List<Leftover>>(r.GetString(10)) ?? new(); } catch { }
                rows.Add(row);
            }
        }
        return rows;
    }
}

/// <summary>
/// Invented programs and leftovers, so screenshots need nothing installed. Nothing here touches the machine:
/// the list and the review are invented.
/// </summary>
public static class Demo
{
    /// <summary>
    /// Builds one invented entry. Id is prefixed by kind and hive, e.g. a store app gives
    /// "Store\Weather Tiles" and a user install gives "HKCU\Brightline Notes". Size is mb ×
    /// 1048576, so 186 gives 195035136 bytes. A null usedDaysAgo leaves LastUsed null. Store
    /// entries get no location or uninstall string.
    /// </summary>
    private static InstalledApp App(string name, string publisher, string version, int daysAgo, double mb, int? usedDaysAgo,
                                    string folder, bool user = false, AppKind kind = AppKind.Desktop)
    {
        var a = new InstalledApp
        {
            Id = (kind == AppKind.Store ? @"Store\" : user ? @"HKCU\" : @"HKLM\") + name, Kind = kind, Name = name,
            Publisher = publisher, Version = version,
            Installed = DateTime.Today.AddDays(-daysAgo), Size = (long)(mb * 1048576),
            Hive = user ? "HKCU" : "HKLM", KeyName = name,
            Location = kind == AppKind.Store ? "" : (user ? @"C:\Users\You\AppData\Local\Programs\" : @"C:\Program Files\") + folder,
            UninstallString = kind == AppKind.Store ? "" : @"""C:\Program Files\" + folder + @"\uninstall.exe""",
            LastUsed = usedDaysAgo is int u ? DateTime.Now.AddDays(-u).AddHours(-3) : null,
        };
        // Classified like a real desktop entry; Apps then blanks Warning on the store entries
        // whatever this sets.
        Classify.Desktop(a);
        return a;
    }

    /// <summary>
    /// Builds a fresh list on every call, so Review's entries are separate objects from the
    /// session's list.
    /// </summary>
    public static List<InstalledApp> Apps()
    {
        var apps = new List<InstalledApp>
        {
            App("Brightline Notes",                      "Brightline Software", "4.2.1",  12,    186,   0,   "Brightline Notes", user: true),
            App("Cobalt Game Launcher",                  "Cobalt Interactive",  "2.18.0", 210,   742,   96,  @"Cobalt\Launcher"),
            App("Fathom Disk Tools",                     "Fathom Utilities Ltd","7.0.3",  480,   64.5,  301, "Fathom Disk Tools"),
            App("Harbor Sync",                           "Harbor Cloud Inc.",   "23.9.1", 33,    312,   1,   "Harbor Sync", user: true),
            App("Lumen PDF Reader",                      "Lumen Works",         "11.4",   5,     98.2,  2,   "Lumen PDF Reader"),
            App("Mosaic Screen Recorder",                "Mosaic Media",        "3.1.0",  95,    228,   140, "Mosaic Screen Recorder"),
            App("Northwind Photo Studio 2025",           "Northwind Labs",      "26.0.2", 61,    3890,  8,   @"Northwind\Photo Studio 2025"),
            App("Old Scanner Utility",                   "Meridian Imaging",    "1.6",    1320,  41,    null,"Meridian Scanner"),
            App("Orbit Media Player",                    "Orbit Project",       "5.6.2",  150,   171,   4,   "Orbit Media Player"),
            App("Pixel Forge 3D",                        "Forgeworks GmbH",     "2.9.4",  388,   5120,  222, "Pixel Forge 3D"),
            App("Quillpad Writer",                       "Quillpad",            "1.12.0", 18,    142,   0,   "Quillpad", user: true),
            App("Tidepool Backup",                       "Tidepool Systems",    "9.3.0",  700,   356,   12,  @"Tidepool Backup"),
            App("Meridian Graphics Driver",              "Meridian Devices",    "31.0.15", 44,   890,   null,"Meridian Graphics"),
            App("Microsoft Visual C++ 2015-2022 Redistributable (x64)", "Microsoft Corporation", "14.40.33810", 300, 20.6, null, ""),
            App("Sentinel Shield Antivirus",             "Sentinel Shield",     "24.1",   500,   610,   0,   "Sentinel Shield"),
            App("Weather Tiles",                         "Skyline Apps",        "4.53.0.0",260,  58,    30,  "", kind: AppKind.Store),
            App("Sketchboard",                           "Paperplane Studio",   "2.4.11.0",75,   133,   51,  "", kind: AppKind.Store),
        };

        // One entry exists only to show a flagged row, and the store apps carry none on a healthy system.
        var scanner = apps.First(a => a.Name == "Old Scanner Utility");
        // The only entry given a Broken text and a missing uninstaller.
        scanner.Broken = @"Its uninstaller is missing: C:\Program Files\Meridian Scanner\uninstall.exe";
        scanner.UninstallerMissing = true;
        foreach (var a in apps.Where(a => a.Kind == AppKind.Store)) a.Warning = "";
        // Only the Fathom entry is marked as measured.
        apps.First(a => a.Name.StartsWith("Fathom")).SizeMeasured = true;
        // Sorted by name with the default string comparer before returning.
        return apps.OrderBy(a => a.Name).ToList();
    }

    /// <summary>
    /// Ticked only at Conf.Certain, so a review starts with certain items selected. Size uses the
    /// same conversion as App: 0.002 MB gives (long)2097.152 = 2097 bytes.
    /// </summary>
    private static Leftover Item(string app, string kind, string group, string path, Conf conf, string reason,
                                 double mb = 0, bool admin = false, string value = "") => new()
    {
        App = app, Kind = kind, Group = group, Path = path, Confidence = conf, Reason = reason,
        Size = (long)(mb * 1048576), Admin = admin, Ticked = conf == Conf.Certain, ValueName = value,
    };

    /// <summary>What looking into two removals finds, scored by hand so each reason is one a person would give.</summary>
    private static List<Leftover> Found() =>
    [
        // Mosaic Screen Recorder: a complete job, the main screenshot.
        Item("Mosaic Screen Recorder", "folder", Groups.Install, @"C:\Program Files\Mosaic Screen Recorder", Conf.Certain,
            "The install folder recorded in the program's own uninstall entry.", 31.4, admin: true),
        Item("Mosaic Screen Recorder", "folder", Groups.AppData, @"C:\Users\You\AppData\Roaming\Mosaic Screen Recorder", Conf.Likely,
            "The folder is named after the program (\"Mosaic Screen Recorder\").", 212.8),
        Item("Mosaic Screen Recorder", "folder", Groups.AppData, @"C:\Users\You\AppData\Local\Mosaic Media", Conf.Possible,
            "The folder is named after the publisher (\"Mosaic Media\"). No other program from Mosaic Media is installed, but it does not name the program itself.", 4.1),
        Item("Fathom Disk Tools", "folder", Groups.ProgramData, @"C:\ProgramData\Fathom Disk Tools", Conf.Likely,
            "The folder is named after the program (\"Fathom Disk Tools\").", 9.6, admin: true),
        Item("Mosaic Screen Recorder", "file", Groups.Shortcuts, @"C:\Users\You\Desktop\Mosaic Screen Recorder.lnk", Conf.Certain,
            "The shortcut points into the removed install folder (C:\\Program Files\\Mosaic Screen Recorder\\Mosaic.exe).", 0.002),
        Item("Fathom Disk Tools", "folder", Groups.Shortcuts, @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Fathom Disk Tools", Conf.Certain,
            "A Start Menu folder that holds only this program's shortcuts.", 0.004, admin: true),
        Item("Mosaic Screen Recorder", "regkey", Groups.Registry, @"HKCU\Software\Mosaic Media\Mosaic Screen Recorder", Conf.Likely,
            "The registry key is named after the program (\"Mosaic Screen Recorder\"). It is inside the publisher's key \"Mosaic Media\"."),
        Item("Fathom Disk Tools", "regkey", Groups.Registry, @"HKLM\SOFTWARE\Fathom Disk Tools", Conf.Likely,
            "The registry key is named after the program (\"Fathom Disk Tools\").", admin: true),
        Item("Mosaic Screen Recorder", "regvalue", Groups.Startup, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", Conf.Certain,
            "Starts with Windows and runs from the removed install folder: \"C:\\Program Files\\Mosaic Screen Recorder\\MosaicTray.exe\" --hidden",
            value: "MosaicTray"),
        Item("Fathom Disk Tools", "task", Groups.Tasks, @"\Fathom\Weekly disk check", Conf.Certain,
            "Runs a program from the removed install folder: C:\\Program Files\\Fathom Disk Tools\\fdcheck.exe"),
        Item("Mosaic Screen Recorder", "regkey", Groups.Associations, @"HKCU\Software\Classes\Mosaic.Recording", Conf.Certain,
            "The file type \"Mosaic.Recording\": everything it opens with is in the removed install folder."),
        Item("Mosaic Screen Recorder", "regkey", Groups.ContextMenu, @"HKCU\Software\Classes\*\shell\Record with Mosaic", Conf.Certain,
            "A right-click menu entry that runs from the removed install folder: \"C:\\Program Files\\Mosaic Screen Recorder\\Mosaic.exe\" \"%1\""),
    ];

    /// <summary>The review it shows: both have been uninstalled silently, like the real run leaves it.</summary>
    public static Job Review(HistoryDatabase db)
    {
        // Each name must match an entry in Apps exactly, or First throws.
        var apps = Apps();
        var queue = new[] { "Mosaic Screen Recorder", "Fathom Disk Tools" }
            .Select(n => new QueueEntry { App = apps.First(a => a.Name == n), Status = "Uninstalled", Message = "Uninstalled silently by its own uninstaller." })
            .ToList();
        // The queue and the invented leftovers go to Job.Staged, which gets the real database.
        return Job.Staged(db, queue, Found());
    }

    /// <summary>Finished removals, for the history page.</summary>
    public static List<HistoryRow> History()
    {
        // Builds one finished history row. Ts is now minus daysAgo days and id × 2 hours, in Unix
        // seconds, so id 4 with daysAgo 1 lands 1 day 8 hours back. Result follows forced, and
        // Backup is "demo".
        HistoryRow Row(long id, int daysAgo, string name, string publisher, string version, double mb, bool forced, params Leftover[] items)
        {
            // Mutates the items passed in: each is marked removed, with an outcome chosen by
            // whether it is a file or a registry item.
            foreach (var i in items) { i.Removed = true; i.Outcome = i.IsFile ? "Moved to the Recycle Bin." : "Removed. A copy is in the registry backup."; }
            return new()
            {
                Id = id, Ts = DateTimeOffset.Now.AddDays(-daysAgo).AddHours(-id * 2).ToUnixTimeSeconds(), Name = name,
                Publisher = publisher, Version = version, Kind = "Desktop program", Forced = forced,
                Result = forced ? "Forced removal" : "Uninstalled", Freed = (long)(mb * 1048576), Items = items.ToList(), Backup = "demo",
            };
        }

        // Ids run 4 down to 1, the same newest-first order HistoryDatabase.History returns; the
        // last row has no leftovers.
        return
        [
            Row(4, 1, "Glasswing Video Editor", "Glasswing Studio", "8.1.0", 1840, false,
                Item("", "folder", Groups.Install, @"C:\Program Files\Glasswing Video Editor", Conf.Certain, "", 1210, admin: true),
                Item("", "folder", Groups.AppData, @"C:\Users\You\AppData\Local\Glasswing Video Editor", Conf.Likely, "", 630),
                Item("", "regkey", Groups.Registry, @"HKCU\Software\Glasswing Studio\Glasswing Video Editor", Conf.Likely, ""),
                Item("", "regkey", Groups.Associations, @"HKCU\Software\Classes\Glasswing.Project", Conf.Certain, "")),
            Row(3, 9, "Printwise Toolbox", "Meridian Imaging", "3.0", 56.3, true,
                Item("", "regkey", Groups.Registry, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Printwise Toolbox", Conf.Certain, "", 0, admin: true),
                Item("", "folder", Groups.ProgramData, @"C:\ProgramData\Printwise Toolbox", Conf.Likely, "", 56.3, admin: true)),
            Row(2, 23, "Juniper Chat", "Juniper Labs", "5.44.2", 412, false,
                Item("", "folder", Groups.AppData, @"C:\Users\You\AppData\Roaming\Juniper Chat", Conf.Likely, "", 412),
                Item("", "regvalue", Groups.Startup, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", Conf.Certain, "", value: "JuniperChat")),
            Row(1, 40, "Serif Font Pack", "Typeworks", "1.2", 0, false),
        ];
    }
}

/// <summary>A request to the elevated helper.</summary>
public sealed class HelperRequest
{
    /// <summary>
    /// Names the operation. Restore sends "restore" with only BackupDir set besides it.
    /// </summary>
    public string Cmd { get; set; } = "";
    public string Hive { get; set; } = "";
    public bool Wow { get; set; }
    public string KeyName { get; set; } = "";
    public string StopEvent { get; set; } = "";
    public List<Leftover> Items { get; set; } = new();
    public string BackupDir { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Silent { get; set; }
}

/// <summary>
/// Result from the elevated helper; Restore.Run checks Cancelled before Ok and Message, and adds
/// Message to its own text only when it is not empty.
/// </summary>
public sealed class HelperReply
{
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    public string Message { get; set; } = "";
    public List<Leftover> Items { get; set; } = new();
}
