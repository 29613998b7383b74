/*
 * Runs one removal pass as a series of phases held in a string. Run uninstalls each queued entry,
 * records history for those now gone and scans for their leftovers, ending in "review". From
 * "review", either Remove deletes the ticked leftovers (taking a restore point first if asked) or
 * KeepEverything ends the pass untouched. Staged builds a job that is already in "review", so
 * those two can be called on it directly. Every visible change raises Changed, and the elevated
 * helper is closed whenever the pass reaches "done".
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sweep.Core;

/// <summary>
/// One pass, start to finish: uninstall the chosen apps, look for what they left, remove what
/// was ticked. It reports back as it works.
/// </summary>
public sealed class Job
{
    public List<QueueEntry> Entries { get; }
    public List<Leftover> Found { get; private set; }
    /// <summary>idle, uninstalling, scanning, review, removing, done</summary>
    public string Phase { get; private set; }
    public string Note { get; private set; }
    /// <summary>The note is a warning the user needs to see, not an update</summary>
    public bool NoteIsProblem { get; private set; }
    public int Removed { get; private set; }
    public int Failed { get; private set; }
    public long Freed { get; private set; }
    /// <summary>
    /// Only the three working phases count as busy; "idle", "review" and "done" do not.
    /// </summary>
    public bool Busy => Phase is "uninstalling" or "scanning" or "removing";

    private HistoryDatabase _db;
    /// <summary>
    /// Holds the token source of the uninstaller now running so that StopWaiting can cancel it; it
    /// is null between uninstallers.
    /// </summary>
    private CancellationTokenSource? _waiting;

    public Job(HistoryDatabase db)
    {
        _db = db;
        Entries = new List<QueueEntry>();
        Found = new List<Leftover>();
        Phase = "idle";
        Note = "";
    }

    /// <summary>Raised when a screen should look different</summary>
    public event Action? Changed;

    /// <summary>Built after uninstalling, to be shown as it stands and picked up from; Remove() does the removing when told</summary>
    public static Job Staged(HistoryDatabase db, List<QueueEntry> entries,
        List<Leftover> found)
    {
        var j = new Job(db) { Found = found, Phase = "review" };
        j.Entries.AddRange(entries);
        return j;
    }

    /// <summary>Stops waiting on the uninstaller that is running.</summary>
    public void StopWaiting() => _waiting?.Cancel();

    private void Say(string note, bool problem = false) { Note = note; NoteIsProblem = problem; }

    /// <summary>Runs each entry's uninstaller (silently if asked), then looks for what the removed apps left behind.</summary>
    public void Run(bool silent)
    {
        Phase = "uninstalling";
        Say("");
        Changed?.Invoke();
        foreach (var entry in Entries)
        {
            Inventory.NoteExes(entry.App);
            if (entry.Forced)
            {
                entry.Status = "Forced";
                entry.Message = "Its own uninstaller was skipped because it is missing.";
                Log.Write("Forced removal of " + entry.App.Name + ": uninstaller skipped.");
            }
            else
            {
                entry.Status = "Running";
                Changed?.Invoke();
                using (var cts = new CancellationTokenSource())
                {
                    _waiting = cts;
                    ActionResult ar;
                    try
                    {
                        ar = Uninstaller.Run(entry.App, silent, cts.Token);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"Uninstall {entry.App.Name}: {ex}");
                        ar = ActionResult.Fail("Something went wrong: " + ex.Message);
                    }
                    // Cleared before the using block disposes the source, so a later StopWaiting
                    // finds null instead of a disposed source.
                    _waiting = null;
                    // Ok gives "Uninstalled"; a result that failed and was cancelled gives
                    // "Skipped"; any other failure gives "Not removed".
                    entry.Status = ar.Ok ? "Uninstalled" : ar.Cancelled ? "Skipped" : "Not removed";
                    entry.Message = ar.Message;
                    Log.Write($"Uninstall {entry.App.Name}: {entry.Status}. {entry.Message}");
                }
            }
            // Only entries that count as gone get a history record; Remove later updates that
            // record through HistoryId.
            if (entry.Gone)
                entry.HistoryId = _db.AddHistory(entry.App, entry.Forced, entry.Forced ? "Forced removal" : "Uninstalled");
            Changed?.Invoke();
        }
        var gone = Entries.Where(e => e.Gone).ToList();
        // With nothing uninstalled, the scan and the review are skipped and the pass ends at once
        // with a warning note.
        if (gone.Count == 0)
        {
            Elevation.Close();
            Phase = "done";
            Say("Nothing was uninstalled, so nothing else was looked for or touched.", true);
            Changed?.Invoke();
            return;
        }
        Phase = "scanning";
        Changed?.Invoke();
        Found = Scan(gone.Select(e => e.App).ToList());
        Phase = "review";
        Changed?.Invoke();
    }

    /// <summary>The leftovers of the removed apps, checked against the apps still installed; one per key</summary>
    public static List<Leftover> Scan(List<InstalledApp> removed)
    {
        var gone = new HashSet<string>(removed.Select(a => a.Id));
        // The removed apps are left out of the still-installed list, so their own entries cannot
        // count as belonging to an app that stays.
        var stay = Inventory.Read(false).Where(a => !gone.Contains(a.Id)).ToList();
        var found = new Dictionary<string, Leftover>();
        foreach (var app in removed)
            foreach (var l in LeftoverScan.Run(app, stay))
                found.TryAdd(l.Key, l);
        return found.Values.ToList();
    }

    private static readonly Regex NotPlain = new(@"[^A-Za-z0-9]+");

    /// <summary>A new backup folder named after the time and the app</summary>
    private static string BackupFolder(string app)
    {
        // For example, "My App 2.0" becomes "My-App-2-0", and a name longer than 40 characters is
        // cut to 40. If the folder exists, "-2", "-3" and so on are appended. Only a path is
        // returned; the folder is not created here.
        string s = NotPlain.Replace(app, "-").Trim('-');
        if (s.Length > 40) s = s[..40];
        var d = Path.Combine(Paths.BackupDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{s}");
        for (int n = 2; Directory.Exists(d); n++)
            d = Path.Combine(Paths.BackupDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{s}-{n}");
        return d;
    }

    /// <summary>Remove what is ticked, taking a restore point first if asked. What needs an administrator goes through the elevated helper</summary>
    public void Remove(bool restorePoint)
    {
        // Remove works only on a job in review, so a second call or a call during Run does
        // nothing.
        if (Phase != "review") return;
        var picked = Found.Where(l => l.Ticked).ToList();
        Phase = "removing";
        Say("");
        Changed?.Invoke();
        string pointNote = "";
        // No restore point is taken when nothing is ticked. As administrator it is made directly;
        // otherwise it goes through the helper.
        if (restorePoint && picked.Count > 0)
        {
            string name = "Sweep: before removing leftovers of " + string.Join(", ", Entries.Where(e => e.Gone).Select(e => e.App.Name));
            ActionResult ar;
            if (Native.IsAdmin)
            {
                ar = Remover.RestorePoint(name);
            }
            else
            {
                HelperReply hr = Elevation.Call(new HelperRequest { Cmd = "restorepoint", Text = name });
                ar = new ActionResult(hr.Ok, hr.Message, hr.Cancelled);
            }
            // A cancelled restore point returns the job to review with nothing removed. A failure
            // that was not cancelled carries on, and its message is kept for the final note.
            if (ar.Cancelled)
            {
                Phase = "review";
                Say(ar.Message + " Untick the restore point to remove leftovers without one.", true);
                Changed?.Invoke();
                return;
            }
            pointNote = ar.Message;
            Log.Write("Restore point: " + ar.Message);
        }
        foreach (var e in Entries.Where(e => e.Gone))
        {
            // Leftovers are matched to the entry by the app's name.
            var files = picked.Where(l => l.App == e.App.Name).ToList();
            if (files.Count == 0) continue;
            string backup = BackupFolder(e.App.Name);
            try
            {
                // Items that need no administrator are removed in this process, and admin items
                // are removed here too when it already runs as administrator.
                var here = files.Where(l => !l.Admin || Native.IsAdmin).ToList();
                if (here.Count > 0)
                    Remover.Remove(here, backup, "user.reg");
                // Items go to the helper if the local pass marked them "needs-admin", or if they
                // are admin items it skipped because this process is not elevated (outcome still
                // empty).
                var elevatedFiles = files.Where(l => !l.Removed && (l.Outcome == "needs-admin" || (l.Admin && !Native.IsAdmin && l.Outcome == ""))).ToList();
                if (elevatedFiles.Count > 0)
                {
                    // Outcomes are cleared before the request so that the helper's answer, or the
                    // failure text below, is the only one left.
                    foreach (var file in elevatedFiles) file.Outcome = "";
                    var r = Elevation.Call(new HelperRequest { Cmd = "remove", Items = elevatedFiles, BackupDir = backup });
                    var result = r.Items.ToDictionary(i => i.Key);
                    foreach (var file in elevatedFiles)
                    {
                        // An item with no reply, or a batch the helper did not report as ok, is
                        // marked not removed with the helper's message.
                        if (r.Ok && result.TryGetValue(file.Key, out var done))
                        {
                            file.Removed = done.Removed;
                            file.Outcome = done.Outcome == "needs-admin" ? "Not removed: Windows refused, even for an administrator." : done.Outcome;
                            file.Size = done.Size;
                        }
                        else
                            file.Outcome = "Not removed: " + (r.Message == "" ? "the administrator helper gave no answer." : r.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Removing leftovers of {e.App.Name}: {ex}");
                // Only items still without an outcome take the exception's message; items already
                // handled keep their own result.
                foreach (var f in files.Where(l => l.Outcome == "")) f.Outcome = "Not removed: " + ex.Message;
            }
            // Anything still blank or "needs-admin" at this point gets a plain "Not removed.".
            foreach (var f in files.Where(l => l.Outcome is "" or "needs-admin"))
                f.Outcome = "Not removed.";
            // Only removed files count toward the space freed: a 1000-byte file and a registry
            // key, both removed, give 1000.
            long freed = files.Where(l => l.Removed && l.IsFile).Sum(l => l.Size);
            // The backup path is recorded only if the removal actually created the folder.
            _db.UpdateHistory(e.HistoryId, freed, Directory.Exists(backup) ? backup : "", files);
            foreach (var f in files) Log.Write($"Leftover of {e.App.Name}: {f.Shown}: {f.Outcome}");
        }
        Elevation.Close();
        // The totals cover every ticked leftover across all entries.
        Removed = picked.Count(l => l.Removed);
        Failed = picked.Count(l => !l.Removed);
        Freed = picked.Where(l => l.Removed && l.IsFile).Sum(l => l.Size);
        Phase = "done";
        // An empty note is not a warning, and neither is a note that begins with the restore point
        // success text; any other restore point message is shown as a problem.
        Say(pointNote, pointNote != "" && !pointNote.StartsWith("System Restore point created"));
        Changed?.Invoke();
    }

    /// <summary>Ends the pass with everything it found left in place</summary>
    public void KeepEverything()
    {
        if (Phase != "review") return;
        // Ends the pass with nothing removed, closing the elevated helper as the other endings do.
        Elevation.Close();
        Phase = "done";
        Say("");
        Changed?.Invoke();
    }
}
