using System.Text.Json;
using Sweep.Core;
using Sweep.Ui;

namespace Sweep;

/// <summary>
/// How the app is started.
///
/// With no switches it is the GUI. Each switch below answers one question
/// and exits, so that everything underneath it can be run without a window
/// opening.
/// </summary>
public static class Program
{
    /// <summary>What follows a switch, or null if it is absent or last.</summary>
    private static string Arg(string[] args, string name, int offset = 1)
    {
        // Only the first occurrence counts, matched exactly and case-sensitively. The token
        // returned is not checked, so it may be another switch. With ["--preview", "X",
        // "out.json"], offset 2 gives "out.json"; with ["--preview", "X"] it gives null.
        int index = Array.IndexOf(args, name);
        return index < 0 || index + offset >= args.Length ? null : args[index + offset];
    }

    /// <summary>
    /// The window opened at the end needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // HistoryDatabase takes its file from Paths, so this runs before any switch can open one.
        Paths.Init(args);
        string activate = Arg(args, "--activate");
        if (activate != null)
        {
            // Activate, then stop - no window opens, so the result can be
            // read straight off the exit.
            var r = Licensing.Client.ActivateAsync(activate).GetAwaiter().GetResult();
            return Report($"Activate: {(r.Success ? "ok" : r.Error)} - {r.Message}", r.Success);
        }
        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(s)} | full features: {s.CanRun} | {s.Message}");
            return s.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            bool ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            return Report($"Deactivate: {(ok ? "ok" : "the licence server could not be reached")}", ok);
        }
        // Asks the update endpoint what is newest. With --download as well it
        // fetches the installer.
        if (args.Contains("--update-check"))
        {
            try
            {
                var check = Licensing.Client.CheckForUpdateAsync().GetAwaiter().GetResult();
                var update = check.Update;
                // Having nothing newer exits with 1, the same as a failure.
                if (update == null)
                    return Report($"Update check: this is version {Licensing.Version}; the latest is " +
                                  $"{check.LatestVersion}. Nothing newer.", false);
                var line = $"Update check: version {update.Version} is available ({update.Size:N0} bytes), signature verified.";
                if (args.Contains("--download"))
                {
                    // The empty Progress discards the download's progress reports.
                    var path = Licensing.Client.DownloadUpdateAsync(update, new Progress<double>()).GetAwaiter().GetResult();
                    line += $" Downloaded and verified: {path}";
                }
                return Report(line, true);
            }
            catch (Exception e)
            {
                return Report("Update check failed: " + e.Message, false);
            }
        }

        // Without a full licence the switches that do the work are refused.
        // Checked here rather than in each action, so one line cannot be missed.
        if (!Licensing.Full && args.Any(a => Features.Contains(a)))
        {
            // Every argument is compared, not just the first, so a work switch anywhere on the
            // line is refused. The licence and update switches above come first so that they still
            // answer without a licence.
            Log.Write("Refused \"" + args.First(a => Features.Contains(a))
                                  + "\": the trial has ended and there is no licence.");
            // Exit 2 is the licence code, the same one --licence gives without full features.
            // Other failures exit with 1.
            return 2;
        }

        string elevated = Arg(args, "--elevated");
        if (elevated != null) return Elevation.RunHelper(elevated);

        // `--list PATH` writes the inventory as read from the registry.
        string list = Arg(args, "--list");
        if (list != null)
        {
            var apps = Inventory.Read();
            // With no callback and no cancellation, sizes are filled in before the file is
            // written. Unlike --export, this keeps the rows Windows hides.
            Inventory.MeasureMissing(apps, () => { }, CancellationToken.None);
            File.WriteAllText(list, JsonSerializer.Serialize(apps, Pretty));
            return 0;
        }

        // `--export PATH` writes what the Export button writes: the rows that
        // Windows does not hide. It does not open a window, and it does not
        // run an uninstaller.
        string export = Arg(args, "--export");
        if (export != null)
        {
            var apps = Inventory.Read().Where(a => !a.HiddenByWindows).ToList();
            Inventory.MeasureMissing(apps, () => { }, CancellationToken.None);
            Export.Apps(apps, export);
            return 0;
        }

        // `--preview NAME PATH` writes what would have been proposed for the
        // named program - the leftover scan, with nothing removed. NAME is the
        // display name, or "*" for everything.
        string preview = Arg(args, "--preview");
        if (preview != null)
        {
            // Both NAME and PATH are needed. With PATH missing, this switch is skipped and Main
            // carries on to the later switches and, failing those, opens the window.
            string previewOut = Arg(args, "--preview", 2);
            if (previewOut != null)
            {
                var all = Inventory.Read();
                var targets = preview == "*"
                    ? all.Where(a => !a.Self).ToList()
                    : Inventory.Find(all, preview) is { } one ? [one] : new List<InstalledApp>();
                if (targets.Count == 0)
                    return Report($"--preview: no installed program called \"{preview}\".", false);

                var results = new List<object>();
                foreach (var app in targets)
                {
                    Inventory.NoteExes(app);
                    var found = LeftoverScan.Run(app, all);
                    results.Add(new
                    {
                        app.Name, app.Publisher, app.Location, app.LocationDerived,
                        Strong = Names.Strong(app),
                        Leftovers = found,
                    });
                }
                File.WriteAllText(previewOut, JsonSerializer.Serialize(results, Pretty));
                return 0;
            }
        }

        // `--uninstall NAME PATH`, which is what the queue runs, once per
        // program, all the way through: the uninstaller, and the removal of
        // what --remove chooses.
        string uninstall = Arg(args, "--uninstall");
        if (uninstall != null)
        {
            string output = Arg(args, "--uninstall", 2);
            // As with --preview, a missing PATH skips this switch rather than failing.
            if (output != null)
            {
                using var db = new HistoryDatabase();
                Elevation.Allowed = !args.Contains("--no-admin");

                var app = Inventory.Find(Inventory.Read(), uninstall);
                if (app == null)
                    return Report($"--uninstall: no installed program called \"{uninstall}\".", false);

                bool forced = args.Contains("--forced");
                if (app.Self)
                    return Report("--uninstall: Sweep does not uninstall itself.", false);
                if (forced && !app.UninstallerMissing)
                    return Report($"--uninstall --forced: {app.Name} still has its uninstaller, "
                                  + "so forced removal is not offered.", false);

                // The job runs silently unless --normal is given, and then only when the saved
                // settings ask for it.
                var job = new Job(db);
                job.Entries.Add(new QueueEntry { App = app, Forced = forced });

                // How much is removed afterwards is decided by what is ticked.
                job.Run(!args.Contains("--normal") && db.LoadSettings().Silent);
                string remove = Arg(args, "--remove") ?? "none";
                // Leftovers are only ticked and acted on when the job stops for review. In any
                // other phase they are left as found.
                if (job.Phase == "review")
                {
                    foreach (var leftover in job.Found)
                        leftover.Ticked = remove switch
                        {
                            "all" => true,
                            "likely" => leftover.Confidence != Conf.Possible,
                            "certain" => leftover.Confidence == Conf.Certain,
                            _ => false,
                        };
                    // An unrecognised --remove value ticks nothing but still goes through Remove
                    // rather than KeepEverything.
                    if (remove == "none") job.KeepEverything(); else job.Remove(restorePoint: false);
                }

                File.WriteAllText(output, JsonSerializer.Serialize(new
                {
                    job.Entries, job.Found, job.Removed, job.Failed, job.Freed, job.Note,
                }, Pretty));

                // 0 only when everything in the queue actually went, so a test
                // that expects a refusal can say so.
                return job.Entries.All(e => e.Gone) ? 0 : 1;
            }
        }

        // `--history PATH` writes what the History tab would show, and nothing
        // else: it does not open a window and it does not restore anything.
        string history = Arg(args, "--history");
        if (history != null)
        {
            using var db = new HistoryDatabase();
            File.WriteAllText(history, JsonSerializer.Serialize(db.History(), Pretty));
            return 0;
        }

        // `--restore ID` takes one registry backup by its history entry and
        // writes it back.
        string restore = Arg(args, "--restore");
        if (restore != null)
        {
            using var db = new HistoryDatabase();
            // The ID is compared as text, so "07" does not find entry 7.
            var row = db.History().FirstOrDefault(h => h.Id.ToString() == restore);
            if (row == null)
                return Report($"--restore: there is no history entry {restore}.", false);

            Elevation.Allowed = !args.Contains("--no-admin");
            var result = Restore.Run(db, row);
            return Report($"--restore {restore}: {result.Message}", result.Ok);
        }

        // Reached when no switch matched, including --preview or --uninstall given without an
        // output path.
        var application = new App();
        application.InitializeComponent();
        return application.Run();
    }

    private static int Report(string line, bool ok)
    {
        Log.Write(line);
        return ok ? 0 : 1;
    }

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <summary>
    /// Each of these needs a full licence, the elevated helper and the read-only --list, --export
    /// and --history included.
    /// </summary>
    private static readonly string[] Features =
        ["--elevated", "--list", "--export", "--preview", "--uninstall", "--restore", "--history"];
}
