/*
 * Builds a window with a side bar of five pages and an area beside it, where Show swaps in one
 * page at a time. Each side-bar entry, and any caller of ThemeKit.Navigate, goes through Show.
 * Show highlights that entry, sets the heading and puts the page's host in the area. The window's
 * content is either that shell or a single lock screen, chosen from Licensing.Status.CanRun. That
 * choice is made again each time Licensing.Changed fires.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sweep.Core;

namespace Sweep.Ui;

/// <summary>
/// The side bar and the page beside it; while Sweep is not licensed, the lock screen alone.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Each page by its title, with its side-bar entry and what holds it: the page itself where it
    /// fills the window, else a scroller made once.</summary>
    private readonly Dictionary<string, (PageBase Page, Border Entry, FrameworkElement Host)> _pages = new();
    /// <summary>
    /// Show sets this heading to the title the page is keyed by.
    /// </summary>
    private readonly TextBlock _title = ThemeKit.MakeText("", 22, bold: true);
    private readonly ContentControl _area = new();
    private readonly Grid _shell = new();
    /// <summary>
    /// Built on the first lock and reused after that.
    /// </summary>
    private LockScreen? _lock;

    public MainWindow()
    {
        Title = "Sweep";
        Width = 1180;
        Height = 780;
        MinWidth = 880;
        MinHeight = 560;
        Background = ThemeKit.Bg;

        var word = ThemeKit.MakeText("Sweep", 17, bold: true);
        var side = new StackPanel { Margin = new Thickness(14, 18, 14, 18) };
        var head = ThemeKit.Inline(10, Logo(26), word);
        head.Margin = new Thickness(6, 0, 0, 22);
        side.Children.Add(head);
        foreach (var page in new PageBase[] { new ProgramsPage(), new UninstallPage(), new HistoryPage(), new SettingsPage(), new LicencePage() })
        {
            var entry = new Border
            {
                Child = ThemeKit.MakeText(page.Title, 13.5), Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand, Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 2),
            };
            // Each pass of the foreach has its own page variable, so each entry opens its own
            // page.
            entry.MouseLeftButtonUp += (_, _) => Show(page.Title);
            page.Margin = new Thickness(0, 0, 0, page.Fills ? 22 : 28);
            // A page that fills the window is hosted as it is. Any other page is wrapped in a
            // ScrollViewer made here, and that same scroller is reused on every visit.
            _pages[page.Title] = (page, entry, page.Fills ? page : new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            side.Children.Add(entry);
        }

        // The side bar has a fixed 210 pixels, and the page column takes the rest.
        _shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        _shell.ColumnDefinitions.Add(new ColumnDefinition());
        _shell.Children.Add(new Border { Background = ThemeKit.Side, BorderBrush = ThemeKit.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = side });
        var main = new DockPanel { Margin = new Thickness(28, 22, 28, 0) };
        _title.Margin = new Thickness(0, 0, 0, 16);
        // The heading is docked to the top, and _area, as the last child, fills what is left.
        DockPanel.SetDock(_title, Dock.Top);
        main.Children.Add(_title);
        main.Children.Add(_area);
        Grid.SetColumn(main, 1);
        _shell.Children.Add(main);

        // This is set before the first Show, so pages can move to another page by title.
        ThemeKit.Navigate = Show;
        Show("Programs");
        Licensing.Changed += Lock;
        // The shell is filled with the Programs page first, and only then does Lock decide whether
        // the shell or the lock screen is shown.
        Lock();
        // The helper is let go when the window closes.
        Closed += (_, _) => Elevation.Close();
    }

    /// <summary>The whole window is the lock screen for as long as Sweep may not run.</summary>
    private void Lock() => Content = Licensing.Status.CanRun ? _shell : (_lock ??= new LockScreen());

    private void Show(string name)
    {
        // An unknown title leaves the window as it is.
        if (!_pages.TryGetValue(name, out var shown)) return;
        foreach (var (title, (_, entry, _)) in _pages)
        {
            // A resource reference lets the highlight follow theme changes. Setting the other
            // entries to Transparent also drops their reference.
            if (title == name) entry.SetResourceReference(Border.BackgroundProperty, "Selected");
            else entry.Background = Brushes.Transparent;
        }
        _title.Text = name;
        _area.Content = shown.Host;
        // Shown runs on every visit, including a click on the page already open.
        shown.Page.Shown();
    }

    /// <summary>Sweep's mark: a broom stroke on the accent colour.</summary>
    public static FrameworkElement Logo(double size)
    {
        // The stroke coordinates are scaled by Uniform stretch into the tile, inset by 20%. At
        // size 26 that is 5.2 on each side, which leaves 15.6 for the mark.
        var mark = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 7,25 L 17,7 M 5,21 C 9,23 13,25 17,26 M 9,16 C 13,19 17,21 21,22"),
            StrokeThickness = 2.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform, Margin = new Thickness(size * 0.2),
        };
        mark.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "OnAccent");
        // The corners are a quarter of the size, so 6.5 at size 26.
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = ThemeKit.Accent, Child = mark };
    }
}
