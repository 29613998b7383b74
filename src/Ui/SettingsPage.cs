/*
 * Builds the settings controls once, in the constructor, from the settings loaded at that moment.
 * Every control writes back through SaveChange, which loads the stored settings again, changes one
 * field and saves them, so one change never overwrites another field with stale values. The theme
 * pills map their indexes 0, 1 and 2 to "system", "light" and "dark" and apply the theme at once.
 * Numeric filters are checked against a range when their box loses focus.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Sweep.Core;

namespace Sweep.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    public SettingsPage()
    {
        var s = App.Data.LoadSettings();

        // Any stored theme other than "light" or "dark" selects the first pill, "Follow Windows".
        var theme = ThemeKit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
            s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0,
            v =>
            {
                string name = v == 1 ? "light" : v == 2 ? "dark" : "system";
                SaveChange(x => x.Theme = name);
                ThemeKit.ApplyTheme(name);
            });

        var silent = ThemeKit.Check("Run uninstallers silently when they are known to support it");
        silent.IsChecked = s.Silent;
        // Comparing with true treats a null IsChecked as false.
        silent.Click += (_, _) => SaveChange(x => x.Silent = silent.IsChecked == true);

        var point = ThemeKit.Check("Tick \"Create a System Restore point first\" by default on the review list");
        point.IsChecked = s.RestorePoint;
        point.Click += (_, _) => SaveChange(x => x.RestorePoint = point.IsChecked == true);

        var folder = ThemeKit.Ghost("Open data folder");
        folder.HorizontalAlignment = HorizontalAlignment.Left;
        folder.Click += (_, _) => { try { Process.Start("explorer.exe", "\"" + Paths.DataDir + "\"")?.Dispose(); } catch (Exception ex) { Log.Write("Open folder: " + ex.Message); } };

        Content = ThemeKit.Stack(14, ThemeKit.Titled("Appearance", theme),
            ThemeKit.Titled("Uninstalling", ThemeKit.Stack(10, silent,
                ThemeKit.MakeText("Silent means the uninstaller's own windows are not shown: Windows Installer packages, Inno Setup and NSIS uninstallers, and programs that name a quiet command. If a silent run leaves the program in place, its normal window is shown instead. Everything else always shows its normal window.", 12, ThemeKit.Faint, wrap: true),
                point,
                ThemeKit.MakeText("A restore point needs System Protection to be switched on for the Windows drive, and Windows makes at most one a day by default.", 12, ThemeKit.Faint, wrap: true))),
            ThemeKit.Titled("Filters", ThemeKit.Stack(10,
                Number("Large is", s.LargeMb, "MB or more", (x, n) => x.LargeMb = n, 1, 1_000_000),
                Number("Rarely used is not started for", s.RareDays, "days", (x, n) => x.RareDays = n, 1, 10_000),
                Number("Recently installed is within", s.RecentDays, "days", (x, n) => x.RecentDays = n, 1, 10_000))),
            ThemeKit.Titled("Data", ThemeKit.Stack(10, ThemeKit.MakeText("History, registry backups and the log are kept in " + Paths.DataDir + ". Sweep never deletes a backup.", 13, ThemeKit.Dim, wrap: true), folder)),
            ThemeKit.Titled("About", ThemeKit.MakeText($"Sweep {Licensing.Version}. A clean uninstaller: it runs a program's own uninstaller, then finds what was left behind and removes only what you approve.", 13, ThemeKit.Dim, wrap: true)));

        // Saves on LostFocus only when the text parses and lies within min..max; otherwise the box
        // reverts to the last accepted value. For example, with "Large is" (1 to 1,000,000),
        // typing 0 restores the previous number, and typing 500 saves it and makes 500 the new
        // fallback.
        UIElement Number(string before, int value, string after, Action<Settings, int> set, int min, int max)
        {
            var box = new TextBox { Width = 64, Text = value.ToString() };
            box.LostFocus += (_, _) =>
            {
                if (int.TryParse(box.Text.Trim(), out int n) && n >= min && n <= max) { value = n; SaveChange(x => set(x, n)); }
                else box.Text = value.ToString();
            };
            return ThemeKit.Inline(8, ThemeKit.MakeText(before, 13), box, ThemeKit.MakeText(after, 13, ThemeKit.Dim));
        }
    }

    /// <summary>
    /// Loads a fresh copy on every call so each change is applied to the latest saved settings
    /// rather than to the copy read when the page was built.
    /// </summary>
    internal static void SaveChange(Action<Settings> change)
    {
        var s = App.Data.LoadSettings();
        change(s);
        App.Data.SaveSettings(s);
    }

    /// <summary>
    /// Builds the same validated number field as the local helper in the constructor, as a static
    /// member that other code can call.
    /// </summary>
    internal static UIElement NumberField(string before, int value, string after, Action<Settings, int> set, int min, int max)
    {
        var box = new TextBox { Width = 64, Text = value.ToString() };
        box.LostFocus += (_, _) =>
        {
            if (int.TryParse(box.Text.Trim(), out int n) && n >= min && n <= max) { value = n; SaveChange(x => set(x, n)); }
            else box.Text = value.ToString();
        };
        return ThemeKit.Inline(8, ThemeKit.MakeText(before, 13), box, ThemeKit.MakeText(after, 13, ThemeKit.Dim));
    }
}
