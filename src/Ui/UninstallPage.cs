/*
 * Drives the uninstall screen from the current App.Job. Render reads the job's phase and shows one
 * of four cards: idle when there is no job, the queue for any job, the leftover review during
 * "review" and "removing", and the result at "done". The queue rows are rebuilt on every Render.
 * The review rows are built once per job, and their checkboxes write straight into each Leftover's
 * Ticked flag. Remove asks for confirmation, then runs job.Remove on a background task. Render is
 * subscribed to App.JobChanged and to theme changes in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Sweep.Core;

namespace Sweep.Ui;

/// Uninstall works from here: a queue of programs, then one review of everything
/// the uninstallers left behind, then a result.
public sealed class UninstallPage : PageBase
{
    /// <summary>
    /// _queue holds one row per queue entry and is refilled on every Render; _review holds group
    /// captions and leftover rows and is refilled only when a different job reaches review.
    /// </summary>
    private readonly StackPanel _queue = new(), _review = new();
    /// <summary>
    /// Render sets these four cards' visibility from the job's phase; the queue card stays visible
    /// beside the review or result card.
    /// </summary>
    private readonly Border _queueCard, _reviewCard, _doneCard, _idleCard;
    private readonly TextBlock _phase = ThemeKit.MakeText("", 15, bold: true),
                               _phaseNote = ThemeKit.MakeText("", 12.5, ThemeKit.Dim, wrap: true),
                               _summary = ThemeKit.MakeText("", 13, bold: true),
                               _note = ThemeKit.MakeText("", 12.5, ThemeKit.Watch, wrap: true),
                               _doneTitle = ThemeKit.MakeText("", 15, bold: true),
                               _doneText = ThemeKit.MakeText("", 13, ThemeKit.Dim, wrap: true);
    private readonly StackPanel _doneList = new();
    /// <summary>
    /// Only visible while the phase is "uninstalling" and some entry is "Running"; it calls
    /// StopWaiting on whichever job is current at click time.
    /// </summary>
    private readonly Button _stop = ThemeKit.Ghost("Stop waiting for this uninstaller");
    private readonly Button _remove = new() { Content = "Remove" };
    /// <summary>
    /// Reset from saved settings each time a new review is built; Remove reads it once and passes
    /// it to job.Remove.
    /// </summary>
    private readonly CheckBox _point = ThemeKit.Check(
        "Create a System Restore point first (Windows will ask for an administrator)");

    /// <summary>
    /// Compared by reference in Render; setting it to null forces the next Render to rebuild the
    /// review rows.
    /// </summary>
    private Job? _shown;                             // the review we last built the cards for
    /// <summary>
    /// Pairs each review row's leftover with its checkbox so Tick can update both the model and the
    /// visible box in one pass; ReviewRow fills it and BuildReview clears it.
    /// </summary>
    private readonly List<(Leftover L, CheckBox Box)> _boxes = [];
    public override string Title => "Uninstall";

    public UninstallPage()
    {
        _stop.Click += (_, _) => App.Job?.StopWaiting();
        _stop.HorizontalAlignment = HorizontalAlignment.Left;

        // The queue.
        _queueCard = ThemeKit.Card(ThemeKit.Stack(10,
            _phase, _phaseNote, _queue, _stop), 16);

        // The review.
        var certainOnly = ThemeKit.Ghost("Tick certain only");
        var certainMaybe = ThemeKit.Ghost("Tick certain and likely");
        var none = ThemeKit.Ghost("Untick all");
        var keep = ThemeKit.Ghost("Keep everything");
        var ticks = ThemeKit.Inline(8, certainOnly, certainMaybe, none);

        certainOnly.Click += (_, _) => Tick(l => l.Confidence == Conf.Certain);
        // Anything that is not Possible, so certain and likely items are ticked and possible ones
        // untick.
        certainMaybe.Click += (_, _) => Tick(l => l.Confidence != Conf.Possible);
        none.Click += (_, _) => Tick(_ => false);
        // Runs on a thread-pool thread so the UI thread is not held while the job keeps
        // everything.
        keep.Click += (_, _) => Task.Run(() => App.Job?.KeepEverything());
        _remove.Click += (_, _) => Remove();

        var actions = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var buttons = ThemeKit.Inline(8, keep, _remove);
        // The buttons are docked right before _summary is added, so the summary, as the
        // DockPanel's last child, fills the space to their left.
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(_summary);
        // Stays hidden until Render finds a non-empty job note.
        _note.Visibility = Visibility.Collapsed;

        _reviewCard = ThemeKit.Card(ThemeKit.Stack(12,
            ThemeKit.MakeText("Left behind", 15, bold: true),
            ThemeKit.MakeText("This is everything Sweep found that the uninstalled programs left on this " +
                  "PC, and why it thinks so. Certain items are ticked; likely and possible ones " +
                  "are not. Nothing is removed until you press Remove. Files and folders go to " +
                  "the Recycle Bin, and registry keys are saved to a backup file first.",
                 12.5, ThemeKit.Dim, wrap: true),
            ticks, _review, _point, _note, actions), 16);

        // The result.
        var toHistory = ThemeKit.Ghost("Open History");
        toHistory.Click += (_, _) => ThemeKit.Navigate?.Invoke("History");
        var back = new Button { Content = "Back to the list" };
        back.Click += (_, _) => ThemeKit.Navigate?.Invoke("Programs");
        _doneCard = ThemeKit.Card(ThemeKit.Stack(10, _doneTitle, _doneText, _doneList, ThemeKit.Inline(8, back, toHistory)), 16);

        // Nothing to do.
        var toPrograms = new Button { Content = "Go to the list", HorizontalAlignment = HorizontalAlignment.Left,
                                      Margin = new Thickness(0, 6, 0, 0) };
        toPrograms.Click += (_, _) => ThemeKit.Navigate?.Invoke("Programs");
        _idleCard = ThemeKit.Card(ThemeKit.Stack(6,
            ThemeKit.MakeText("Nothing is queued", 15, bold: true),
            ThemeKit.MakeText("Pick a program on the Installed programs page and press Uninstall, or tick " +
                  "several and press Uninstall selected. They are uninstalled one after " +
                  "another, and what they leave behind is shown here in one list for you to " +
                  "review.", 13, ThemeKit.Dim, wrap: true),
            toPrograms), 20);

        // The stack order fixes where each card appears; Render decides which ones show.
        Content = ThemeKit.Stack(14, _idleCard, _queueCard, _reviewCard, _doneCard);

        App.JobChanged += Render;
        // Clearing _shown makes the next Render rebuild the review rows, so they pick up the new
        // theme brushes.
        ThemeKit.ThemeChanged += () => { _shown = null; Render(); };
        Render();
    }

    public override void Shown() => Render();

    // ----------------------------------------------------------------- rendering

    private void Render()
    {
        // App.Job is read afresh on every call rather than passed in.
        var job = App.Job;

        _idleCard.Visibility = job == null ? Visibility.Visible : Visibility.Collapsed;
        _queueCard.Visibility = job != null ? Visibility.Visible : Visibility.Collapsed;
        _reviewCard.Visibility = job is { Phase: "review" or "removing" } ? Visibility.Visible : Visibility.Collapsed;
        _doneCard.Visibility = job is { Phase: "done" } ? Visibility.Visible : Visibility.Collapsed;
        // With no job only the idle card shows and there is nothing else to fill.
        if (job == null) return;

        (_phase.Text, _phaseNote.Text) = job.Phase switch
        {
            "uninstalling" => ("Uninstalling", "Each program's own uninstaller runs in turn. " +
                                               "If one opens a window, answer it; Sweep waits " +
                                               "until it has finished."),
            "scanning"     => ("Looking for leftovers", "Checking the install folders, AppData, " +
                                                        "ProgramData, the Start Menu, the " +
                                                        "desktop, the registry, start-up " +
                                                        "entries, scheduled tasks, services, " +
                                                        "file types and right-click menus."),
            "review"       => ("Uninstalled", "The uninstallers have finished. Review what was " +
                                              "left behind, below."),
            "removing"     => ("Removing leftovers", "Backing up the registry entries, then " +
                                                     "removing what you ticked."),
            _              => ("Finished", "")
        };
        // Phases not listed above, "done" included, get "Finished" with an empty note, which is
        // hidden here.
        _phaseNote.Visibility = _phaseNote.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        // For example, during "uninstalling" with every entry still waiting and none "Running",
        // the stop button stays hidden.
        _stop.Visibility = job.Phase == "uninstalling" &&
                           job.Entries.Any(e => e.Status == "Running") ? Visibility.Visible : Visibility.Collapsed;

        // Queue rows are replaced on every update, unlike the review rows below.
        _queue.Children.Clear();
        foreach (var e in job.Entries) _queue.Children.Add(QueueRow(e));

        // Build the review cards once per review, so a row being clicked is not
        // thrown away under the mouse by the next progress update.
        if (job is { Phase: "review" or "removing" } && !ReferenceEquals(_shown, job))
        {
            _shown = job;
            // The setting is loaded only when a review is first built, so a change the user makes
            // during the review survives later progress updates.
            _point.IsChecked = App.Data.LoadSettings().RestorePoint;
            BuildReview(job);
        }
        if (job is { Phase: "review" or "removing" })
        {
            // While removing, the disabled card blocks ticks and buttons from changing the set
            // being removed.
            _reviewCard.IsEnabled = job.Phase == "review";
            _note.Text = job.Note;
            _note.Foreground = job.NoteIsProblem ? ThemeKit.Watch : ThemeKit.Dim;
            _note.Visibility = job.Note == "" ? Visibility.Collapsed : Visibility.Visible;
            // Refreshed on every Render because the Remove button's label and enabled state depend
            // on the phase.
            ShowSummary();
        }

        if (job.Phase == "done") ShowDone(job);
    }

    private static UIElement QueueRow(QueueEntry e)
    {
        // Any status not listed, such as a waiting entry, is shown in grey.
        var color = e.Status switch
        {
            "Uninstalled" or "Forced" => ThemeKit.Good,
            "Running"                 => ThemeKit.Accent,
            "Not removed"             => ThemeKit.Bad,
            "Skipped"                 => ThemeKit.Watch,
            _                         => ThemeKit.Grey
        };
        // Only "Running" and "Forced" are reworded; every other status is shown as written.
        var text = e.Status switch { "Running" => "Running its uninstaller…", "Forced" => "Forced removal", _ => e.Status };
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var icon = ProgramsPage.IconOf(e.App, 22);
        icon.Margin = new Thickness(0, 0, 12, 0);
        // The icon docks left and the chip docks right before the text stack is added, so the text
        // takes the middle width.
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var chip = ThemeKit.Chip(text, color);
        chip.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(chip, Dock.Right);
        row.Children.Add(chip);
        var left = ThemeKit.Stack(1, ThemeKit.MakeText(e.App.Name, 13.5, bold: true));
        // The message line appears only when it is non-empty, and it is red only for "Not
        // removed".
        if (e.Message != "") left.Children.Add(ThemeKit.MakeText(e.Message, 12, e.Status == "Not removed" ? ThemeKit.Bad : ThemeKit.Dim, wrap: true));
        row.Children.Add(left);
        return row;
    }

    private void BuildReview(Job job)
    {
        _review.Children.Clear();
        _boxes.Clear();

        // With nothing found, a single message replaces the groups and _boxes stays empty, so the
        // tick buttons change nothing.
        if (job.Found.Count == 0)
        {
            _review.Children.Add(ThemeKit.MakeText("Nothing was left behind: Sweep found no folders, " +
                "shortcuts or registry entries it could tie to what was uninstalled.", 13, ThemeKit.Good, wrap: true));
            return;
        }

        // When more than one program is gone, each row names the program its leftover belongs to.
        var several = job.Entries.Count(e => e.Gone) > 1;
        // Sections follow Groups.Order, and a group's caption is added only when it has items.
        foreach (var group in Groups.Order)
        {
            var items = job.Found.Where(l => l.Group == group).ToList();
            if (items.Count == 0) continue;

            var head = ThemeKit.Caption($"{group}  ·  {items.Count}");
            // The first caption gets no top margin; each later one gets 16 to separate the
            // sections.
            head.Margin = new Thickness(0, _review.Children.Count == 0 ? 0 : 16, 0, 6);
            _review.Children.Add(head);

            foreach (var it in items) _review.Children.Add(ReviewRow(it, several));
        }
    }

    private UIElement ReviewRow(Leftover it, bool several)
    {
        // The box starts from the model's Ticked value, so a rebuild after a theme change keeps
        // the user's ticks.
        var box = new CheckBox { IsChecked = it.Ticked, VerticalAlignment = VerticalAlignment.Top,
                                 Margin = new Thickness(0, 2, 10, 0) };
        // Handling Click rather than Checked means Tick's programmatic IsChecked changes do not
        // run this handler.
        box.Click += (_, _) => { it.Ticked = box.IsChecked == true; ShowSummary(); };
        _boxes.Add((it, box));

        var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);

        var conf = ThemeKit.Chip(ThemeKit.ConfText(it.Confidence), ThemeKit.ConfColor(it.Confidence));
        conf.VerticalAlignment = VerticalAlignment.Top;
        conf.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(conf, Dock.Right);
        row.Children.Add(conf);

        // Size is shown only for files; other items show empty text, and ShowSummary leaves them
        // out of the total.
        var size = ThemeKit.MakeText(it.IsFile ? Fmt.Size(it.Size) : "", 12, ThemeKit.Dim);
        size.Margin = new Thickness(12, 1, 0, 0);
        size.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(size, Dock.Right);
        row.Children.Add(size);

        // With two programs gone and a machine-wide item, the line reads reason, then program,
        // then "needs an administrator", separated by dots.
        var why = it.Reason + (several ? "  ·  " + it.App : "") +
                  (it.Admin ? "  ·  needs an administrator" : "");
        var left = ThemeKit.Stack(2, ThemeKit.MakeText(it.Shown, 12.5, wrap: true),
                                ThemeKit.MakeText(why, 12, ThemeKit.Dim, wrap: true));
        row.Children.Add(left);
        return row;
    }

    private void Tick(Func<Leftover, bool> rule)
    {
        // Sets the model first, then mirrors it into the box, so both agree after a bulk tick.
        foreach (var (l, box) in _boxes) { l.Ticked = rule(l); box.IsChecked = l.Ticked; }
        ShowSummary();
    }

    /// How many ticked items across the whole review, what they occupy, and whether
    /// Remove can be pressed.
    private void ShowSummary()
    {
        var job = App.Job;
        if (job == null) return;
        // Counts over job.Found rather than _boxes, so the summary matches what Remove will act
        // on.
        var ticked = job.Found.Where(l => l.Ticked).ToList();
        var size = ticked.Where(l => l.IsFile).Sum(l => l.Size);
        // For example, with 10 found and two ticked files of 100 and 50 bytes, the text reads "2
        // of 10 ticked" with 150 bytes passed to Fmt.Size.
        _summary.Text = job.Found.Count == 0 ? "" :
            $"{ticked.Count} of {job.Found.Count} ticked  ·  {Fmt.Size(size)} to free";
        _remove.Content = job.Phase == "removing" ? "Removing…" :
                          ticked.Count == 0 ? "Remove" : "Remove " + Fmt.Count(ticked.Count, "item", "items");
        // Needs at least one tick and the "review" phase, so the button is disabled while
        // removing.
        _remove.IsEnabled = ticked.Count > 0 && job.Phase == "review";
        _point.Visibility = job.Found.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Remove()
    {
        var job = App.Job;
        // Re-checked here in case the job or its phase changed after the button was last enabled.
        if (job == null || job.Phase != "review") return;
        var ticked = job.Found.Where(l => l.Ticked).ToList();
        if (ticked.Count == 0) return;

        // Possible matches get an extra warning in the confirmation text.
        var possible = ticked.Count(l => l.Confidence == Conf.Possible);
        var msg = "Remove " + Fmt.Count(ticked.Count, "item", "items") + "?\n\n" +
                  "Files and folders go to the Recycle Bin. Registry entries are saved to a " +
                  "backup file first, which History can restore." +
                  (possible > 0 ? "\n\n" + Fmt.Count(possible, "ticked item is", "ticked items are") +
                                  " only a possible match. Check that they really belong to " +
                                  "what you uninstalled." : "") +
                  (ticked.Any(l => l.Admin) && !Native.IsAdmin ?
                      "\n\nSome items are machine-wide, so Windows will ask for an administrator." : "");
        // Nothing happens if the user declines.
        if (!ThemeKit.Confirm(this, msg)) return;

        // Read on the UI thread before Task.Run, because WPF controls may not be touched from the
        // background thread.
        var point = _point.IsChecked == true;
        Task.Run(() =>
        {
            // A failure is only written to the log here; no message is shown from this handler.
            try { job.Remove(point); }
            catch (Exception ex) { Log.Write("Remove: " + ex); }
        });
    }

    private void ShowDone(Job job)
    {
        // The count of entries marked Gone, used for both the title and whether leftover lines are
        // added.
        var removed = job.Entries.Count(e => e.Gone);
        var ticked = job.Found.Where(l => l.Ticked).ToList();
        _doneTitle.Text = removed == 0 ? "Nothing was uninstalled" : Fmt.Count(removed, "program", "programs") + " uninstalled";

        var lines = new List<string>();
        if (removed > 0)
        {
            // Exactly one of three leftover lines is chosen: some removed, nothing found, or found
            // but none removed.
            if (job.Removed > 0) lines.Add(Fmt.Count(job.Removed, "leftover", "leftovers") +
                " removed, " + Fmt.Size(job.Freed) + " freed. Files are in the Recycle Bin; " +
                "the registry backup is listed in History.");
            else if (job.Found.Count == 0) lines.Add("Nothing was left behind.");
            else lines.Add("No leftovers were removed.");
            if (job.Failed > 0) lines.Add(Fmt.Count(job.Failed, "item", "items") + " could not be removed and are listed below.");
        }
        // The job note is appended whether or not anything was uninstalled.
        if (job.Note != "") lines.Add(job.Note);
        _doneText.Text = string.Join(" ", lines);

        _doneList.Children.Clear();
        // Lists the ticked items that were not removed and carry an outcome message, each shown in
        // red under its name.
        foreach (var l in ticked.Where(l => !l.Removed && l.Outcome != ""))
            _doneList.Children.Add(ThemeKit.Stack(1, ThemeKit.MakeText(l.Shown, 12.5, wrap: true),
                                                ThemeKit.MakeText(l.Outcome, 12, ThemeKit.Bad, wrap: true)));
    }
}
