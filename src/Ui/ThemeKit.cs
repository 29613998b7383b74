/*
 * Keeps one theme palette in two forms: shared brushes that are recoloured in place, and frozen
 * brushes stored as named application resources. It also supplies factory helpers that build
 * styled WPF elements from that palette. The static constructor applies the dark theme first.
 * After that, Apply or ApplyTheme can switch palettes at any time and then raise ThemeChanged.
 * Elements built with the shared brushes repaint by themselves. Brushes made by Frozen or Alpha
 * are fixed snapshots of the colour at creation time and keep it after a switch. Ghost and Pills
 * need a running Application that defines the "Ghost" and "Pill" styles. Stat and Table are small
 * controls assembled from these helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Sweep.Core;

namespace Sweep.Ui;

public static class ThemeKit
{
    /// <summary>
    /// Raised at the end of every Apply, after all brushes and resources hold the new colours, so
    /// handlers can rebuild anything that captured a frozen copy.
    /// </summary>
    public static event Action? ThemeChanged;
    public static Action<string>? Navigate;

    /// <summary>
    /// These brushes are never frozen, so Apply can set their Color in place. They are declared
    /// above Palette so its tuples capture these instances rather than nulls. Palette entries with
    /// a null brush exist only as application resources.
    /// </summary>
    public static readonly SolidColorBrush Bg = new(), Side = new(), Panel = new(),
        Panel2 = new(), Line = new(), Fg = new(), Dim = new(), Faint = new(),
        Accent = new(), Good = new(), Watch = new(), Bad = new(), Blue = new(), Grey = new();

    // Colors hardcoded where they're created. XAML-defined frozen brushes can't
    // be repainted.
    private static readonly (string Key, SolidColorBrush Shared, string Dark, string Light)[] Palette =
    {
        ("Bg",          Bg,     "#111016", "#F5F4F8"),
        ("Side",        Side,   "#16151C", "#FBFAFD"),
        ("Panel",       Panel,  "#1C1B24", "#FFFFFF"),
        ("Panel2",      Panel2, "#282632", "#ECEAF2"),
        ("Line",        Line,   "#353242", "#DAD6E4"),
        ("Fg",          Fg,     "#EEECF4", "#1F1C29"),
        ("Dim",         Dim,    "#A29DB3", "#655F78"),
        ("Faint",       Faint,  "#756F88", "#9089A3"),
        ("Accent",      Accent, "#A78BFA", "#6D4AE0"),
        ("Good",        Good,   "#3CCB7F", "#1A9A57"),
        ("Watch",       Watch,  "#F0B429", "#B37400"),
        ("Bad",         Bad,    "#EF5B5B", "#D23F3F"),
        ("Blue",        Blue,   "#5AA9FF", "#2271D1"),
        ("Grey",        Grey,   "#807A92", "#9089A3"),
        ("OnAccent",    null!,  "#1A0F3A", "#FFFFFF"),
        ("AccentHover", null!,  "#BFA8FF", "#8163EE"),
        ("Selected",    null!,  "#2A2440", "#EDE7FF"),
        ("Hover",       null!,  "#211F2A", "#EEECF4"),
        ("Input",       null!,  "#111016", "#FFFFFF"),
        ("Thumb",       null!,  "#454158", "#C7C1D6"),
    };

    /// <summary>
    /// Holds the argument of the most recent Apply call.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// Runs before any member is first used, so the shared brushes already carry dark colours
    /// before any helper reads them.
    /// </summary>
    static ThemeKit() => Apply(true);

    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, shared, d, l) in Palette)
        {
            // The hex string is parsed on every call; a malformed entry would throw here.
            var c = (Color)ColorConverter.ConvertFromString(dark ? d : l);
            if (shared != null) shared.Color = c;
            // With no Application yet, as can happen during the static constructor, only the
            // shared brushes change. Otherwise each key gets a new frozen brush, which dynamic
            // resource lookups pick up.
            if (Application.Current != null) Application.Current.Resources[key] = Frozen(c);
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// "dark" forces dark and "light" forces light. Any other value follows Windows. For example,
    /// "system" with AppsUseLightTheme=1 gives Apply(false).
    /// </summary>
    public static void ApplyTheme(string theme) =>
        Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    private static bool SystemIsLight()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-int value counts as dark. Any exception also
            // falls back to dark.
            return k?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// A frozen brush is immutable and can be shared freely, but it never follows later theme
    /// changes.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Keeps the RGB of the brush's current colour and replaces only alpha. For example, a=38 gives
    /// about 15% opacity. The result is a snapshot.
    /// </summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a)
    {
        var c = b.Color;
        return Frozen(Color.FromArgb(a, c.R, c.G, c.B));
    }

    // ---- reusable bits ------------------------------------------------------

    public static TextBlock MakeText(string text, double size = 13, Brush? fg = null,
                              bool bold = false, bool wrap = false) => new()
    {
        Text = text, FontSize = size, Foreground = fg ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>
    /// The 10-unit bottom margin separates the caption from whatever follows it in Titled.
    /// </summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
    };

    /// <summary>A flat surface: the single card level; everything sits on it.</summary>
    public static Border Card(UIElement child, double pad = 16) => new()
    {
        Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child,
    };

    public static Border Titled(string title, UIElement body)
    {
        var s = new StackPanel();
        s.Children.Add(Caption(title));
        s.Children.Add(body);
        return Card(s);
    }

    /// <summary>
    /// Adds the gap to the existing top margin of every child after the first. Children that are
    /// not FrameworkElements get no gap.
    /// </summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (var i = 0; i < kids.Length; i++)
        {
            // The margin is changed on the passed element itself, so reusing an element in a
            // second Stack adds the gap again.
            if (i > 0 && kids[i] is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>Equal or weighted columns; gaps become outer margins.</summary>
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        // Null weights make every column 1*. Otherwise weights[i] sets column i's share.
        var g = new Grid();
        for (var i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(weights?[i] ?? 1, GridUnitType.Star) });
            // Unlike Stack, this replaces the margin. Each gap is split between neighbours and
            // outer edges stay flush. For example, three kids with gap 14 get right 7, then 7/7,
            // then left 7.
            if (kids[i] is FrameworkElement f)
                f.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    /// <summary>
    /// Equal columns with a 14-unit gap.
    /// </summary>
    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    public static StackPanel Inline(double gap, params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                // Every child, including the last, gets a trailing gap, and any previous margin is
                // replaced.
                f.Margin = new Thickness(0, 0, gap, 0);
            }
            s.Children.Add(k);
        }
        return s;
    }

    /// <summary>
    /// Wraps each Stat in a Card and lays them out as equal-width columns.
    /// </summary>
    public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => (UIElement)Card(s)).ToArray());

    public static Ellipse Dot(Brush fill, double size = 10) => new()
        { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The background is a frozen 38-alpha snapshot, while the text uses the passed brush itself.
    /// With a shared brush, only the text repaints on a theme switch.
    /// </summary>
    public static Border Chip(string text, SolidColorBrush color) => new()
    {
        Background = Alpha(color, 38), CornerRadius = new CornerRadius(9),
        Padding = new Thickness(9, 2, 9, 3), HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = color },
    };

    /// <summary>
    /// FindResource throws when no "Ghost" style is found.
    /// </summary>
    public static Button Ghost(string text) => new()
        { Content = text, Style = (Style)Application.Current.FindResource("Ghost") };

    public static CheckBox Check(string text) => new()
    {
        Content = text, Foreground = Fg, FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>Horizontal selector: a run of flat toggle buttons sharing a group.</summary>
    public static StackPanel Pills((string Label, int Value)[] options, int initial, Action<int> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh GroupName per call keeps each pill row its own exclusive group, so two rows
        // never uncheck each other.
        var group = Guid.NewGuid().ToString();
        foreach (var (label, value) in options)
        {
            // IsChecked is set before the Checked handler is attached, so the initial selection
            // does not call pick.
            var p = new RadioButton
            {
                Content = label, Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group, IsChecked = value == initial, Tag = value,
            };
            // Each handler captures its own iteration's value. Clicking a pill that is already
            // checked raises no Checked event.
            p.Checked += (_, _) => pick(value);
            row.Children.Add(p);
        }
        return row;
    }

    /// <summary>
    /// Any value other than Certain or Likely falls to Watch. ConfText mirrors this with
    /// "Possible".
    /// </summary>
    public static SolidColorBrush ConfColor(Conf c) => c switch
    {
        Conf.Certain => Good,
        Conf.Likely => Blue,
        _ => Watch,
    };

    public static string ConfText(Conf c) => c switch
    {
        Conf.Certain => "Certain",
        Conf.Likely => "Likely",
        _ => "Possible",
    };

    /// <summary>Segoe MDL2 Assets glyph.</summary>
    public static TextBlock Glyph(string code, double size = 16, Brush? fg = null) => new()
    {
        Text = code, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
        Foreground = fg ?? Dim, VerticalAlignment = VerticalAlignment.Center,
    };

    private static readonly string[] TileColors =
        { "#7C5CE0", "#2E9E8F", "#D9731F", "#2271D1", "#C2478B", "#5B8C2A", "#B8860B", "#4C6FB3" };

    /// <summary>A small rounded tile with a stable color-initial.</summary>
    public static Border LetterTile(string name, double size = 24)
    {
        // Takes the first letter or digit. An empty name, or one without either, shows '?'.
        var ch = name.FirstOrDefault(char.IsLetterOrDigit, '?');
        // A 31-multiplier string hash. Overflow wraps in the default unchecked context, and
        // masking the sign bit keeps the modulo non-negative. For "ab": 97, then 97*31+98=3105,
        // and 3105%8=1, which picks "#2E9E8F". The same name always gets the same colour.
        var hash = name.Aggregate(0, (h, c) => h * 31 + c) & int.MaxValue;
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 4.5),
            Background = Frozen((Color)ColorConverter.ConvertFromString(TileColors[hash % TileColors.Length])),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = char.ToUpperInvariant(ch).ToString(), FontSize = size * 0.55,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>A text field with a placeholder overlaid - TextBox has no hint of its own.</summary>
    public static Grid Search(TextBox box, string hint, double width)
    {
        var label = MakeText(hint, 12, Faint);
        // The label sits over the box in the same cell and is added after it, so it draws on top.
        // Turning off hit testing lets clicks reach the box.
        label.IsHitTestVisible = false;
        label.Margin = new Thickness(10, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        box.TextAlignment = TextAlignment.Left;
        // Visibility is updated only on TextChanged, so a box passed in with text already set
        // still shows the hint until its text next changes.
        box.TextChanged += (_, _) => label.Visibility = box.Text == "" ? Visibility.Visible : Visibility.Collapsed;
        var g = new Grid { Width = width, HorizontalAlignment = HorizontalAlignment.Left };
        g.Children.Add(box);
        g.Children.Add(label);
        return g;
    }

    /// <summary>Real Windows dialog - never a fake in-app sheet.</summary>
    public static bool Confirm(DependencyObject from, string question) =>
        MessageBox.Show(Window.GetWindow(from), question, "Sweep",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
            == MessageBoxResult.OK;

    public static void Say(TextBlock note, ActionResult result)
    {
        // Ok is checked first. A result that is neither Ok nor Cancelled is treated as failure.
        note.Foreground = result.Ok ? Good : result.Cancelled ? Dim : Bad;
        note.Text = result.Message;
        note.Visibility = Visibility.Visible;
    }

    public static string? AskCsvFile(string name)
    {
        var dlg = new SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv",
        };
        // ShowDialog returns a nullable bool. Both a cancel and a null result give null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}

/// <summary>Big number with a caption; set value/sub later.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value;
    private readonly TextBlock _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(ThemeKit.MakeText(label, 12, ThemeKit.Dim));
        // An en dash stands in until Set supplies a value.
        Children.Add(_value = ThemeKit.MakeText("–", size, bold: true));
        Children.Add(_sub = ThemeKit.MakeText("", 12, ThemeKit.Dim, wrap: true));
        _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? ThemeKit.Fg;
        _sub.Text = sub ?? "";
        // A null or empty sub hides the second line. A null color resets the value text to Fg.
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Columns sized by weight; rows created on demand.</summary>
public sealed class Table : Grid
{
    private readonly (string Header, double Weight, bool Right)[] _cols;

    public Table(params (string Header, double Weight, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Weight, GridUnitType.Star) });
        // The table shows its empty-state message as soon as it is constructed.
        SetRows([], empty: "Nothing to show yet.");
    }

    /// <param name="color">Text color for cell (row, col); null = default.</param>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null,
                        string empty = "Nothing to show yet.", bool wrap = false)
    {
        // Every call rebuilds the grid from scratch. Row 0 is always reserved for headers, even
        // when none are drawn.
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Headers and the underline rule appear only if at least one header is non-empty. The rule
        // sits at the bottom of row 0 across all columns.
        if (_cols.Any(c => c.Header != ""))
        {
            for (var c = 0; c < _cols.Length; c++)
                Add(ThemeKit.MakeText(_cols[c].Header, 11.5, ThemeKit.Dim, bold: true), 0, c, 0, 8);
            var rule = new Border { Height = 1, Background = ThemeKit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        // With no rows, one message spans every column in grid row 1.
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = ThemeKit.MakeText(empty, 12.5, ThemeKit.Faint, wrap: true);
            t.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(t, 1);
            Grid.SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }

        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Cells beyond the column count are ignored, and short rows leave their trailing
            // columns blank.
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                // The callback receives the 0-based data row, not the grid row. A null answer
                // gives Fg for the first column and Dim for the others.
                var fg = color?.Invoke(r, c) ?? (c == 0 ? ThemeKit.Fg : ThemeKit.Dim);
                Add(ThemeKit.MakeText(rows[r][c], 12.5, fg, wrap: wrap), r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column except the first is padded 8 on the left. Headers pass 0 top and 8 bottom;
        // data cells pass 7 top and 0 bottom.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}
