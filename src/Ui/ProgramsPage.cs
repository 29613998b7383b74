/*
 * Lists the installed programs that Windows does not hide. They are narrowed by the search box and
 * a filter pill, ordered by a sort pill, and shown beside a detail card. Typing, pills, row
 * clicks, catalog and theme changes and page visits all go through Rebuild, which recreates every
 * row and the detail from scratch. Only the picked Id and the set of ticked Ids survive a rebuild,
 * and each rebuild checks them against the current catalog. The single, forced and queued
 * uninstalls all end in Start. Start confirms, publishes a Job through App.Job, opens the
 * Uninstall page and runs the job on a worker, then refreshes the catalog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sweep.Core;

namespace Sweep.Ui;

/// Everything installed, and where every uninstall starts: pick one program and uninstall
/// it, or tick several and uninstall them in a queue.
public sealed class ProgramsPage : PageBase
{
    public override string Title => "Programs";
    /// <summary>
    /// MainWindow hosts this page without an outer scroller, because the list and the detail each
    /// scroll on their own.
    /// </summary>
    public override bool Fills => true;

    private readonly TextBox _search = new();
    private readonly StackPanel _rows = new();
    private readonly ContentControl _detail = new();
    private readonly TextBlock _count = ThemeKit.MakeText("", 12.5, ThemeKit.Dim),
                               _note = ThemeKit.MakeText("", 12.5, ThemeKit.Good, wrap: true);
    private readonly Button _queue = new() { Content = "Uninstall selected" };
    /// <summary>
    /// Ids are compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _ticked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matched against the visible programs on each Rebuild. If the program has gone, the detail
    /// falls back to the hint.
    /// </summary>
    private string _picked = "";
    /// <summary>
    /// These hold the pill values, 0 to 3 for sort and 0 to 4 for filter, which pick the arms of
    /// the switches in Listed.
    /// </summary>
    private int _sort, _filter;

    public ProgramsPage()
    {
        // Every keystroke rebuilds the list.
        _search.TextChanged += (_, _) => Rebuild();
        var refresh = ThemeKit.Ghost("Refresh");
        // The list updates later, when Catalog.Changed fires.
        refresh.Click += (_, _) => Catalog.Refresh();
        var export = ThemeKit.Ghost("Export to CSV");
        export.Click += (_, _) => ExportList();
        // The queue follows catalog order, not the sorted view. It also takes ticked programs that
        // the current search or filter hides.
        _queue.Click += (_, _) => Start(Visible().Where(a => _ticked.Contains(a.Id)).ToList(), false);

        // Both sets of pills start at 0, which matches the defaults of _sort and _filter: Name and
        // All.
        var sort = ThemeKit.Pills([("Name", 0), ("Size", 1), ("Installed", 2), ("Last used", 3)], 0, v => { _sort = v; Rebuild(); });
        var filter = ThemeKit.Pills([("All", 0), ("Large", 1), ("Rarely used", 2), ("Recently installed", 3), ("Broken", 4)], 0,
            v => { _filter = v; Rebuild(); });

        var tools = new DockPanel();
        var right = ThemeKit.Inline(8, refresh, export, _queue);
        DockPanel.SetDock(right, Dock.Right);
        // The right-docked buttons are added first, so the search box fills the remaining width.
        tools.Children.Add(right);
        tools.Children.Add(ThemeKit.Search(_search, "Search by name or publisher", 280));

        var choices = ThemeKit.Inline(16, ThemeKit.Inline(8, ThemeKit.MakeText("Sort", 12.5, ThemeKit.Dim), sort),
                                         ThemeKit.Inline(8, ThemeKit.MakeText("Show", 12.5, ThemeKit.Dim), filter));
        _note.Visibility = Visibility.Collapsed;
        var top = ThemeKit.Stack(12, tools, choices, _note, _count);
        top.Margin = new Thickness(0, 0, 0, 10);

        var list = ThemeKit.Card(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 6);
        var detail = ThemeKit.Card(new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The list and the detail split the width in the ratio 2.2 to 1.
        var body = ThemeKit.Row(14, [2.2, 1], list, detail);

        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        page.Children.Add(body);
        Content = page;

        // The list is read and measured on a worker.
        Catalog.Changed += () => Dispatcher.BeginInvoke(Rebuild);
        // A hidden page skips this, and it catches up in Shown, which rebuilds each time.
        ThemeKit.ThemeChanged += () => { if (IsVisible) Rebuild(); };
        Rebuild();
    }

    public override void Shown() => Rebuild();

    /// <summary>
    /// Without an icon, a letter tile stands in at the same size.
    /// </summary>
    public static FrameworkElement IconOf(InstalledApp app, double size) => app.Icon is { } icon
        ? new Image { Source = icon, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center }
        : ThemeKit.LetterTile(app.Name, size);

    /// <summary>The rows the list can show: what Windows does not hide from its own list either.</summary>
    private static List<InstalledApp> Visible() => Catalog.Apps.Where(a => !a.HiddenByWindows).ToList();

    private List<InstalledApp> Listed(List<InstalledApp> visible)
    {
        // Settings are read on each rebuild, so the thresholds follow the latest saved values.
        var s = App.Data.LoadSettings();
        var now = DateTime.Now;
        var text = _search.Text.Trim();
        var apps = visible.Where(a => text == ""
            || a.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || a.Publisher.Contains(text, StringComparison.CurrentCultureIgnoreCase));
        // The long literal keeps the product from overflowing int, so 500 MB gives 524,288,000
        // bytes. Programs with no last-used or install date never pass the Rarely used or Recently
        // installed filters.
        apps = _filter switch
        {
            1 => apps.Where(a => a.Size >= s.LargeMb * 1048576L),
            2 => apps.Where(a => a.LastUsed is DateTime d && (now - d).TotalDays >= s.RareDays),
            3 => apps.Where(a => a.Installed is DateTime d && (now - d).TotalDays <= s.RecentDays),
            4 => apps.Where(a => a.Broken != ""),
            _ => apps,
        };
        // Missing dates sort as DateTime.MinValue and so fall to the end. Name is the only
        // ascending order.
        return (_sort switch
        {
            1 => apps.OrderByDescending(a => a.Size),
            2 => apps.OrderByDescending(a => a.Installed ?? DateTime.MinValue),
            3 => apps.OrderByDescending(a => a.LastUsed ?? DateTime.MinValue),
            _ => apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
        }).ToList();
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        var all = Visible();
        // Ticks on programs that are no longer visible are dropped, so the button's count matches
        // what the queue would take.
        _ticked.IntersectWith(all.Select(a => a.Id));
        Ticked();

        var apps = Listed(all);
        // With 12 of 80 shown, this reads "12 programs of 80". Only positive sizes are summed, and
        // the detail treats a negative size as unknown.
        _count.Text = Catalog.Loading ? "Reading the installed programs…"
            : Fmt.Count(apps.Count, "program", "programs") + (apps.Count == all.Count ? "" : " of " + all.Count)
              + "  ·  " + Fmt.Size(apps.Where(a => a.Size > 0).Sum(a => a.Size)) + " in all";
        _rows.Children.Add(Header());
        // Nothing matching is reported only once loading has finished.
        if (apps.Count == 0 && !Catalog.Loading)
            _rows.Children.Add(new TextBlock { Text = "No program matches.", FontSize = 12.5, Foreground = ThemeKit.Faint, Margin = new Thickness(10) });
        foreach (var app in apps) _rows.Children.Add(Row(app));
        // The pick is found among all visible programs, so the detail stays up when the search
        // hides its row.
        ShowDetail(all.FirstOrDefault(a => a.Id == _picked));
    }

    private void Ticked()
    {
        _queue.IsEnabled = _ticked.Count > 0;
        // The singular and plural are the same, giving for example "Uninstall 3 selected".
        _queue.Content = _ticked.Count == 0 ? "Uninstall selected" : "Uninstall " + Fmt.Count(_ticked.Count, "selected", "selected");
    }

    /// <summary>The list's columns: tick, icon, name, size, installed, last used.</summary>
    private static Grid Columns()
    {
        var grid = new Grid();
        // The header and the rows share these widths: fixed tick and icon columns, then star
        // widths in the ratio 3.2:1:1.1:1.1.
        foreach (var w in new[] { new GridLength(26), new GridLength(36), new GridLength(3.2, GridUnitType.Star),
                                  new GridLength(1, GridUnitType.Star), new GridLength(1.1, GridUnitType.Star), new GridLength(1.1, GridUnitType.Star) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return grid;
    }

    private static UIElement Header()
    {
        var grid = Columns();
        grid.Margin = new Thickness(8, 4, 8, 6);
        // The header leaves the tick and icon columns blank.
        foreach (var (text, col) in new[] { ("Program", 2), ("Size", 3), ("Installed", 4), ("Last used", 5) })
        {
            var label = ThemeKit.MakeText(text, 11.5, ThemeKit.Dim, bold: true);
            Grid.SetColumn(label, col);
            grid.Children.Add(label);
        }
        return grid;
    }

    private UIElement Row(InstalledApp app)
    {
        var grid = Columns();
        void Put(UIElement e, int col) { if (e is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(e, col); grid.Children.Add(e); }

        // Sweep itself cannot be ticked.
        var box = new CheckBox { IsChecked = _ticked.Contains(app.Id), IsEnabled = !app.Self };
        box.Click += (_, _) =>
        {
            // A tick changes only the set and the button, with no Rebuild.
            if (box.IsChecked == true) _ticked.Add(app.Id); else _ticked.Remove(app.Id);
            Ticked();
        };
        Put(box, 0);
        Put(IconOf(app, 24), 1);

        var name = ThemeKit.Inline(8, ThemeKit.MakeText(app.Name, 13.5, bold: true));
        if (app.Warning != "") name.Children.Add(ThemeKit.Chip(app.Warning, ThemeKit.Watch));
        if (app.Broken != "") name.Children.Add(ThemeKit.Chip("Broken", ThemeKit.Bad));
        Put(ThemeKit.Stack(2, name, ThemeKit.MakeText(app.Publisher == "" ? "Unknown publisher" : app.Publisher, 12, ThemeKit.Dim)), 2);
        // An asterisk marks a size measured from the folder, and the tooltip explains it.
        var size = ThemeKit.MakeText(Fmt.Size(app.Size) + (app.SizeMeasured ? " *" : ""), 12.5, ThemeKit.Dim);
        if (app.SizeMeasured) size.ToolTip = "Measured from its folder: the program did not record a size.";
        Put(size, 3);
        Put(ThemeKit.MakeText(Fmt.Date(app.Installed), 12.5, ThemeKit.Dim), 4);
        Put(ThemeKit.MakeText(Fmt.Ago(app.LastUsed), 12.5, ThemeKit.Dim), 5);

        var row = new Border
        {
            Child = grid, Padding = new Thickness(8, 7, 8, 7), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
            Background = app.Id == _picked ? ThemeKit.Panel2 : Brushes.Transparent,
        };
        // Picking rebuilds the whole list so that the highlight moves to this row.
        row.MouseLeftButtonUp += (_, _) => { _picked = app.Id; Rebuild(); };
        return row;
    }

    private void ShowDetail(InstalledApp? app)
    {
        if (app == null)
        {
            _detail.Content = ThemeKit.MakeText("Pick a program to see where it is installed and to uninstall it. " +
                "Tick several to uninstall them one after another.", 12.5, ThemeKit.Faint, wrap: true);
            return;
        }

        var stack = ThemeKit.Stack(10, ThemeKit.Inline(10, IconOf(app, 32), ThemeKit.MakeText(app.Name, 15, bold: true, wrap: true)));
        // A fact with an empty value is left out, so an unknown size or location shows nothing.
        void Fact(string label, string value)
        {
            if (value != "") stack.Children.Add(ThemeKit.Stack(1, ThemeKit.MakeText(label, 11.5, ThemeKit.Dim), ThemeKit.MakeText(value, 12.5, wrap: true)));
        }
        Fact("Publisher", app.Publisher);
        Fact("Version", app.Version);
        Fact("Installed for", app.Source);
        Fact("Size", app.Size < 0 ? "" : Fmt.Size(app.Size) + (app.SizeMeasured ? ", measured from its folder" : ""));
        Fact("Location", app.Location + (app.LocationDerived ? "  (worked out from its uninstaller, not recorded)" : ""));
        if (app.Self)
            stack.Children.Add(ThemeKit.MakeText("This is Sweep itself. Use Windows' Installed apps to remove it.", 12.5, ThemeKit.Dim, wrap: true));
        if (app.Warning != "")
            stack.Children.Add(ThemeKit.Stack(4, ThemeKit.Chip(app.Warning, ThemeKit.Watch), ThemeKit.MakeText(app.WarningWhy, 12.5, ThemeKit.Dim, wrap: true)));
        if (app.Broken != "")
            stack.Children.Add(ThemeKit.MakeText(app.Broken, 12.5, ThemeKit.Bad, wrap: true));

        // Sweep itself gets no buttons.
        if (!app.Self)
        {
            var uninstall = new Button { Content = "Uninstall", IsEnabled = !app.UninstallerMissing };
            uninstall.Click += (_, _) => Start([app], false);
            var buttons = ThemeKit.Inline(8, uninstall);
            // When the uninstaller is missing, Uninstall is disabled and Forced removal is offered
            // beside it.
            if (app.UninstallerMissing)
            {
                var forced = ThemeKit.Ghost("Forced removal");
                forced.Click += (_, _) => Start([app], true);
                buttons.Children.Add(forced);
            }
            stack.Children.Add(buttons);
        }
        _detail.Content = stack;
    }

    /// <summary>Confirms, then runs one pass over the programs on a worker and shows it on the Uninstall page.</summary>
    private void Start(List<InstalledApp> apps, bool forced)
    {
        // Sweep itself is removed from the list once more. If nothing is left, nothing happens.
        apps = apps.Where(a => !a.Self).ToList();
        if (apps.Count == 0) return;
        // In demo mode the page stops here, before any confirmation.
        if (Catalog.Demo)
        {
            Say("These programs are invented for the demo, so nothing is uninstalled.", false);
            return;
        }
        // Only one job may run at a time.
        if (App.Job is { Busy: true })
        {
            Say("An uninstall is still running. Wait for it to finish, then try again.", false);
            return;
        }

        // A forced removal is only started from the detail, for one program, so apps[0] is that
        // program. Each protected program adds its warning to the question.
        var question = (forced
                ? $"Remove \"{apps[0].Name}\" by force?\n\nIts uninstaller is missing, so it is skipped. Sweep goes straight to looking for what the program left behind, and you review that before anything is removed."
                : apps.Count == 1 ? $"Uninstall \"{apps[0].Name}\"?" : $"Uninstall {apps.Count} programs, one after another?\n\n" + string.Join("\n", apps.Select(a => a.Name)))
            + string.Concat(apps.Where(a => a.Protected).Select(a => $"\n\n{a.Name} is marked \"{a.Warning}\". {a.WarningWhy}"));
        if (!ThemeKit.Confirm(this, question)) return;

        var job = new Job(App.Data);
        job.Entries.AddRange(apps.Select(a => new QueueEntry { App = a, Forced = forced }));
        // The silent setting is read on the UI thread before the worker starts.
        var silent = App.Data.LoadSettings().Silent;
        // App.Job is set before navigating, so the Uninstall page opens on this job.
        App.Job = job;
        ThemeKit.Navigate?.Invoke("Uninstall");
        // The catalog is refreshed whether the job finishes or throws, so the list shows what was
        // removed.
        Task.Run(() =>
        {
            try { job.Run(silent); }
            catch (Exception ex) { Log.Write("Uninstall: " + ex); }
            Catalog.Refresh();
        });
        // The ticks are cleared at once, while the job is still running.
        _ticked.Clear();
    }

    private void ExportList()
    {
        // A null file means the dialog was cancelled.
        var file = ThemeKit.AskCsvFile("Installed programs");
        if (file == null) return;
        // Every visible program is exported, whatever the search or filter.
        try { Say(Fmt.Count(Export.Apps(Visible(), file), "program", "programs") + " exported to " + file + ".", true); }
        catch (Exception ex) { Log.Write("Export: " + ex); Say("The list could not be written: " + ex.Message, false); }
    }

    private void Say(string text, bool ok) => ThemeKit.Say(_note, new ActionResult(ok, text));
}
