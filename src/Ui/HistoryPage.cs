/*
 * Shows the record of past uninstalls as three totals tiles above a list of rows, any one of which
 * can be expanded to show what was removed and to restore its registry backup. Rebuild is the
 * single path that redraws the page: it reloads the rows from demo data or App.Data, updates the
 * tiles and recreates every row from scratch. The expanded row is remembered only through _open,
 * so clicking a header changes that id and calls Rebuild again rather than editing the existing
 * elements. A restore runs on a background thread, guarded by _busy, and then rebuilds the page
 * and reports its result in _note.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sweep.Core;

namespace Sweep.Ui;

public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    private readonly Stat _count = new("Uninstalls");
    private readonly Stat _freed = new("Space freed");
    private readonly Stat _items = new("Leftovers removed");
    private readonly StackPanel _list = new();
    private readonly TextBlock _note = ThemeKit.MakeText("", 12.5, ThemeKit.Good, wrap: true);
    /// <summary>
    /// Id of the expanded row, or 0 when none is expanded, so at most one row shows its detail at a
    /// time.
    /// </summary>
    private long _open;
    /// <summary>
    /// Set while a restore is running so that a second click cannot start another one.
    /// </summary>
    private bool _busy;

    public HistoryPage()
    {
        _note.Visibility = Visibility.Collapsed;
        Content = ThemeKit.Stack(14, ThemeKit.Tiles(_count, _freed, _items), _note, ThemeKit.Card(_list));
        // Job and theme changes redraw only while the page is visible; Shown covers the case where
        // the page is opened later.
        App.JobChanged += () => { if (IsVisible) Rebuild(); };
        ThemeKit.ThemeChanged += () => { if (IsVisible) Rebuild(); };
    }

    public override void Shown() => Rebuild();

    private void Rebuild()
    {
        var rows = Catalog.Demo ? Demo.History() : App.Data.History();
        // The subtitle takes the timestamp of the last row in the list; with no rows it is null,
        // since there is no row to index.
        _count.Set(rows.Count.ToString(), rows.Count == 0 ? null : $"since {Fmt.Local(rows[^1].Ts):d MMM yyyy}");
        _freed.Set(Fmt.Size(rows.Sum(r => r.Freed)));
        // Counts only items marked Removed across all rows, so skipped or failed leftovers do not
        // add to this total.
        _items.Set(rows.Sum(r => r.Items.Count(i => i.Removed)).ToString());

        _list.Children.Clear();
        if (rows.Count == 0)
        {
            _list.Children.Add(ThemeKit.MakeText("Nothing has been uninstalled with Sweep yet. Every uninstall will be listed here, with what was removed and a way to restore its registry backup.", 12.5, ThemeKit.Faint, wrap: true));
            return;
        }

        foreach (var r in rows) _list.Children.Add(Row(r));
    }

    private UIElement Row(HistoryRow row)
    {
        var grid = new Grid();
        // Four star columns share the width in the ratio 3 : 1.4 : 1.5 : 1, so out of 6.9 parts
        // the name column gets about 43%.
        foreach (var w in new double[] { 3.0, 1.4, 1.5, 1 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        // Centres each cell vertically and places it in its column, so text of different sizes
        // lines up on one row.
        void Put(UIElement e, int col) { if (e is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(e, col); grid.Children.Add(e); }

        int removed = row.Items.Count(i => i.Removed);
        var name = ThemeKit.Inline(8, ThemeKit.MakeText(row.Name, 13.5, bold: true));
        if (row.Forced) name.Children.Add(ThemeKit.Chip("Forced removal", ThemeKit.Watch));
        if (row.RestoredTs > 0) name.Children.Add(ThemeKit.Chip("Registry restored", ThemeKit.Blue));
        // An empty publisher shows as "Unknown publisher", and an empty version drops the
        // separator instead of leaving a dangling dot.
        Put(ThemeKit.Stack(2, name, ThemeKit.MakeText((row.Publisher == "" ? "Unknown publisher" : row.Publisher) + (row.Version == "" ? "" : "  ·  " + row.Version), 12, ThemeKit.Dim)), 0);
        Put(ThemeKit.MakeText(Fmt.When(row.Ts), 12.5, ThemeKit.Dim), 1);
        Put(ThemeKit.MakeText(removed == 0 ? "No leftovers removed" : Fmt.Count(removed, "leftover removed", "leftovers removed"), 12.5, ThemeKit.Dim), 2);
        Put(ThemeKit.MakeText(row.Freed > 0 ? Fmt.Size(row.Freed) + " freed" : "–", 12.5, ThemeKit.Dim), 3);

        var header = new Border
        {
            Child = grid, Padding = new Thickness(6, 9, 6, 9),
            Background = _open == row.Id ? ThemeKit.Panel2 : Brushes.Transparent,
            Cursor = Cursors.Hand, CornerRadius = new CornerRadius(6),
        };
        // Clicking the open row sets _open back to 0 and collapses it, while clicking any other
        // row replaces it; Rebuild then redraws every row with the new state.
        header.MouseLeftButtonUp += (_, _) => { _open = _open == row.Id ? 0 : row.Id; Rebuild(); };

        var detail = new Border { Visibility = _open == row.Id ? Visibility.Visible : Visibility.Collapsed };
        // Detail is built only for the expanded row, so collapsed rows never query the backup
        // through Remover.Holds or check its folder.
        if (_open == row.Id) detail.Child = Detail(row);

        return new Border { BorderBrush = ThemeKit.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = ThemeKit.Stack(0, header, detail) };
    }

    private UIElement Detail(HistoryRow row)
    {
        var stack = new StackPanel();
        stack.Children.Add(ThemeKit.MakeText(row.Kind + "  ·  " + row.Result + (row.RestoredTs > 0 ? "  ·  registry backup restored " + Fmt.When(row.RestoredTs) : ""), 12.5, ThemeKit.Dim));

        if (row.Items.Count == 0)
        {
            var none = ThemeKit.MakeText("No leftovers were removed for this uninstall.", 12.5, ThemeKit.Faint);
            none.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(none);
        }

        // Items are shown in the order of Groups.Order, and an item whose Group is not in that
        // list is not shown at all.
        foreach (var group in Groups.Order)
        {
            var rows = row.Items.Where(i => i.Group == group).ToList();
            if (rows.Count == 0) continue;
            var caption = ThemeKit.Caption(group);
            caption.Margin = new Thickness(0, 12, 0, 4);
            stack.Children.Add(caption);
            foreach (var item in rows)
            {
                // A size is appended only for files that were actually removed and have a positive
                // size.
                string line = item.Shown + (item.IsFile && item.Removed && item.Size > 0 ? "   (" + Fmt.Size(item.Size) + ")" : "");
                // The outcome line is drawn in the Bad colour when the item was not removed, so
                // failures stand out within the group.
                var one = ThemeKit.Stack(1, ThemeKit.MakeText(line, 12.5, wrap: true), ThemeKit.MakeText(item.Outcome, 12, item.Removed ? ThemeKit.Dim : ThemeKit.Bad, wrap: true));
                one.Margin = new Thickness(0, 3, 0, 3);
                stack.Children.Add(one);
            }
        }

        // In demo mode the page acts as if a backup exists, with no tasks, so the restore button
        // stays enabled; otherwise the tuple from Remover.Holds decides.
        var (user, admin, tasks) = Catalog.Demo ? (true, true, 0) : Remover.Holds(row.Backup);
        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // The button is enabled when any of the three parts of the backup is present; the admin
        // flag is passed on so the confirmation can warn about elevation.
        var restore = new Button { Content = "Restore registry backup", IsEnabled = user || admin || tasks > 0, Margin = new Thickness(0, 0, 8, 0) };
        restore.Click += async (_, _) => await RunRestore(row, admin);
        buttons.Children.Add(restore);
        if (row.Backup != "" && Directory.Exists(row.Backup))
        {
            var open = ThemeKit.Ghost("Open backup folder");
            open.Margin = new Thickness(0, 0, 8, 0);
            // The path is quoted so folders with spaces open correctly, and a failure to start
            // Explorer is only logged.
            open.Click += (_, _) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + row.Backup + "\"")?.Dispose(); } catch (Exception ex) { Log.Write("Open folder: " + ex.Message); } };
            buttons.Children.Add(open);
        }
        var hint = ThemeKit.MakeText((user || admin || tasks > 0)
            ? "Puts back the registry entries" + (tasks > 0 ? " and scheduled tasks" : "") + " removed with this uninstall. Files are in the Recycle Bin."
            : "There is no registry backup for this uninstall, because nothing was removed from the registry.", 12, ThemeKit.Faint);
        hint.VerticalAlignment = VerticalAlignment.Center;
        buttons.Children.Add(hint);
        stack.Children.Add(buttons);

        return new Border { Padding = new Thickness(6, 4, 12, 16), Child = stack };
    }

    private async Task RunRestore(HistoryRow row, bool needsAdmin)
    {
        // The busy flag stops overlapping restores, and in demo mode nothing is restored.
        if (_busy || Catalog.Demo) return;
        // The administrator warning is added only when the backup holds machine-wide entries and
        // the process is not already elevated.
        if (!ThemeKit.Confirm(this, "Restore the registry backup of \"" + row.Name + "\"?\n\nThe registry entries Sweep removed with this uninstall are written back as they were. The program itself is not reinstalled, and files stay in the Recycle Bin." + (needsAdmin && !Native.IsAdmin ? "\n\nSome of them are machine-wide, so Windows will ask for an administrator." : ""))) return;

        _busy = true;
        _note.Foreground = ThemeKit.Dim;
        _note.Text = "Restoring…";
        _note.Visibility = Visibility.Visible;
        // Restore.Run is moved off the UI thread, and any exception is logged and turned into a
        // failed ActionResult, so the await itself never throws.
        var result = await Task.Run(() => { try { return Restore.Run(App.Data, row); } catch (Exception ex) { Log.Write("Restore: " + ex); return ActionResult.Fail("Something went wrong: " + ex.Message); } });
        _busy = false;
        // Rebuilding after the restore lets the row pick up its new restored state before the
        // result is shown in the note.
        Rebuild();
        ThemeKit.Say(_note, result);
    }
}
