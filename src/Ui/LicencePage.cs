/*
 * Builds the licence page in code and keeps it in step with the shared Licensing state. Render
 * redraws the status card and chooses between the key-entry and owner panels, both when
 * Licensing.Changed fires and when the page is shown. Every button handler runs through Busy, so
 * only one licence or update action runs at a time, and unexpected exceptions become a logged
 * error and a red note. Activation, checking and deactivation call Licensing.Client and then pass
 * the returned status to Licensing.Set. The updates panel stores a found update in
 * Licensing.PendingUpdate, so Install and later visits to the page work from the last check's
 * result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Mint.Client;
using Sweep.Core;

namespace Sweep.Ui;

/// <summary>
/// The licence page: the licence's state, key entry, the management links,
/// and the updates panel.
/// </summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// Field initialisers have already created the controls, so the constructor only arranges them
    /// and wires their events. It ends with a first Render so the page is correct before
    /// Licensing.Changed ever fires.
    /// </summary>
    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);

        // The key panel and the owner panel share one card, and Render shows exactly one of them.
        _keyPanel = ThemeKit.Stack(12,
            ThemeKit.MakeText("Enter the licence key from your purchase email to unlock everything on this PC.",
                  13, ThemeKit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = ThemeKit.Stack(0,
            Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box activates just as the button does. If a click and Enter
        // arrive together, Busy drops the second call.
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // What a licence includes, as a table rather than a paragraph.
        var includes = new Table(
            ("", 2.2, false),
            ("After the trial", 0.8, false),
            ("Licensed", 0.8, false));
        // The colour callback receives the column index. Column 0 (the feature) uses normal text,
        // column 2 (Licensed) is green, and column 1 (After the trial) is dimmed.
        includes.SetRows(
            [
                ["The list of everything installed, with size, install date and last use", "No", "Yes"],
                ["Search, sorting and the large, rarely used, recently installed and broken filters", "No", "Yes"],
                ["Uninstalling, one program or a queue of them", "No", "Yes"],
                ["The leftover scan and its review list", "No", "Yes"],
                ["Forced removal of broken entries", "No", "Yes"],
                ["History, and restoring a registry backup", "No", "Yes"],
                ["Export of the installed-programs list to CSV", "No", "Yes"],
            ],
            (_, c) => c is 0 ? ThemeKit.Fg : c is 2 ? ThemeKit.Good : ThemeKit.Dim);

        Content = ThemeKit.Stack(14,
            ThemeKit.Card(ThemeKit.Stack(8, _state, _message, _detail)),
            ThemeKit.Card(ThemeKit.Stack(12, _keyPanel, _ownerPanel, _note)),
            ThemeKit.Titled("What a licence includes",
                ThemeKit.Stack(12,
                    includes,
                    ThemeKit.MakeText("A licence is a one-time purchase for one PC and covers every version released " +
                          "in the following 12 months. The version you have keeps working after that. " +
                          "Your history and registry backups from the trial are kept, so they are there " +
                          "when you decide.",
                          12, ThemeKit.Faint, wrap: true))),
            ThemeKit.Titled("Updates",
                ThemeKit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // At first the update text shows only the installed version, and the install button stays
        // hidden until a check finds something.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;
        // Render runs again whenever the licence state changes, so changes made outside this page
        // also appear here.
        Licensing.Changed += Render;
        Render();
    }

    public override string Title => "Licence";

    public override void Shown()
    {
        // A note left by an earlier action is cleared first, and the following Render then hides
        // the empty note.
        _note.Text = "";
        Render();
        // Brings back an update that an earlier check in this session found, even if the page was
        // left in between.
        ShowPendingUpdate();
    }

    private static Button Btn(string text)
    {
        // The right margin spaces out buttons that Line places side by side.
        return new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };
    }

    private static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            // Only framework elements carry a vertical alignment; any other element is added
            // unchanged.
            if (kid is FrameworkElement element)
                element.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(kid);
        }
        return row;
    }

    // --- The licence panel -------------------------------------------------

    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;

    private readonly TextBlock _state = ThemeKit.MakeText("", 24, bold: true);
    private readonly TextBlock _message = ThemeKit.MakeText("", 13.5, wrap: true);
    private readonly TextBlock _detail = ThemeKit.MakeText("", 12.5, ThemeKit.Dim, wrap: true);
    private readonly TextBlock _note = ThemeKit.MakeText("", 12.5, ThemeKit.Dim, wrap: true);

    private readonly TextBox _key = new()
    { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };

    private readonly Button _activate = Btn("Activate");
    private readonly Button _buy = Btn("Buy a licence");
    private readonly Button _check = Btn("Check licence now");
    private readonly Button _deactivate = Btn("Deactivate this PC");
    private readonly Button _manage = Btn("Manage licence online");

    /// <summary>
    /// Reads Licensing.Status afresh on each call and rewrites every part of the status card, so it
    /// is harmless to call it repeatedly.
    /// </summary>
    private void Render()
    {
        var status = Licensing.Status;

        _state.Text = Licensing.ShortLabel(status);
        // A valid licence is green, any other state that can still run uses the accent colour, and
        // the warning colour is used once the app cannot run.
        _state.Foreground = status.State is LicenceState.Valid ? ThemeKit.Good
                          : status.CanRun ? ThemeKit.Accent
                          : ThemeKit.Watch;

        // Trial and GraceEnded get fixed wording; every other state shows the message carried by
        // the status itself.
        _message.Text = status.State switch
        {
            LicenceState.Trial =>
                "Everything is unlocked during the trial. After it ends, Sweep stops working until a " +
                "licence key is entered: it opens only a screen that asks for one.",
            LicenceState.GraceEnded =>
                "The trial has ended. Enter a licence key to carry on; your history and backups are still here.",
            _ => status.Message,
        };

        var notes = new List<string>();
        var licence = status.Licence;
        if (licence != null)
        {
            notes.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means there is no offline limit. Otherwise the date is shown in
            // local time.
            notes.Add(licence.OfflineUntil == null
                ? "Works without reaching the licence server indefinitely."
                : "Works without reaching the licence server until " +
                  $"{licence.OfflineUntil.Value.LocalDateTime:d MMM yyyy}; " +
                  "it re-checks by itself when it can.");
        }
        if (status.LicenceFileRejected)
            notes.Add("A licence file on this PC was not genuine and was ignored.");

        _detail.Text = string.Join(" ", notes);
        // When there is no licence and no rejected file, the detail line is hidden so it does not
        // leave an empty gap.
        _detail.Visibility = notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Which panel shows depends on whether a licence object is present, not on the state name.
        // Without one, the key entry shows; with one, the check, deactivate and manage buttons
        // show.
        bool licensed = status.Licence != null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // Render never sets the note's text. It only keeps the note hidden while the text is
        // empty.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        // Problems show in red and confirmations in green. An empty text hides the note, which is
        // how a new action clears the previous result.
        _note.Foreground = problem ? ThemeKit.Bad : ThemeKit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler. Any process
            // returned is disposed at once, because nothing tracks it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            // If a link cannot be opened, the failure is only logged and the page shows nothing.
            Log.Write("Open link: " + e.Message);
        }
    }

    /// <summary>
    /// All licence and update actions share the one _busy flag. While any of them is awaiting,
    /// clicks on any button are ignored rather than queued. Exceptions that an action does not
    /// catch itself are logged in full and summarised in the note, and finally releases the flag
    /// even in that case.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy)
            return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
        finally { _busy = false; }
    }

    private bool _busy;

    private Task Activate() => Busy(async () =>
    {
        // The box upper-cases whatever is typed, and Trim removes spaces around a pasted key.
        string key = _key.Text.Trim();
        if (key == "") { Say("Enter your licence key first.", true); return; }

        // Any earlier note is cleared before the server call, so an old result is not shown while
        // waiting.
        Say("", false);
        var result = await Licensing.Client.ActivateAsync(key);
        // Once activated, the key is cleared from the text box.
        if (result.Success) _key.Clear();
        // The returned status is applied whether or not activation succeeded.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // Any other outcome leaves the note unchanged.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.NetworkError: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // Nothing happens unless the user confirms with OK. The dialog is owned by the page's
        // window.
        if (MessageBox.Show(Window.GetWindow(this)!,
                "Deactivate this PC so the licence can be used on another one?",
                "Sweep", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;
        bool ok = await Licensing.Client.DeactivateAsync();
        // The licence is reloaded and its status pushed in both cases, so the page shows the
        // licence as it stands after the attempt, whether or not the server was reached.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
               : "The licence server could not be reached, so this PC is still activated.", !ok);
    });

    // --- The updates panel --------------------------------------------------

    private readonly TextBlock _updateText = ThemeKit.MakeText("", 13, wrap: true);
    private readonly Button _updateCheck = Btn("Check for updates");
    private readonly Button _install = Btn("Download and install");

    /// <summary>
    /// Point at the newest version that a check made this session found.
    /// </summary>
    private void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        if (update == null)
            return;

        // Size is in bytes and is shown in MiB to one decimal place; for example, 52,428,800 /
        // 1,048,576 gives 50.0 MB. TrimEnd drops the trailing newline when there are no notes.
        _updateText.Text =
            $"Version {update.Version} is available ({update.Size / (1024.0 * 1024.0):0.0} MB). " +
            $"You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The old button and pending update are cleared first, so a failed check leaves nothing
        // stale to install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;

        try
        {
            var check = await Licensing.Client.CheckForUpdateAsync();
            // The result is stored on Licensing rather than in the page, so ShowPendingUpdate and
            // Install can use it later.
            Licensing.PendingUpdate = check.Update;

            if (check.Update != null)
            {
                ShowPendingUpdate();
            }
            else if (!check.Entitled)
            {
                // There is something newer, but this licence's update period
                // has ended. The version that is installed keeps working.
                _updateText.Text =
                    $"Version {check.LatestVersion} is out, but your licence's update period has ended. " +
                    $"Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            }
            else
            {
                _updateText.Text = $"You have the latest version ({Licensing.Version}).";
            }
        }
        catch (UpdateVerificationException e)
        {
            // Verification errors and an unreachable server are shown in the update text; any
            // other exception falls through to Busy's note.
            _updateText.Text = e.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update server could not be reached.";
        }
    });

    private Task Install() => Busy(async () =>
    {
        // Downloads the installer of the pending update, verifies it, and
        // hands it over to be run.
        var update = Licensing.PendingUpdate;
        if (update == null)
            return;

        try
        {
            // Progress is created on the UI thread and reports back there, so the callback can set
            // the text directly. p is a fraction, so 0.42 shows as 42%.
            var progress = new Progress<double>(p =>
                _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");

            string installer = await Licensing.Client.DownloadUpdateAsync(update, progress);

            _updateText.Text = "Verified. Installing…";

            // QuitForUpdate runs only after this call returns. If launching throws, the app keeps
            // running and one of the messages below is shown.
            Licensing.Client.LaunchInstaller(installer, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");

            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e)
        {
            _updateText.Text = e.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        }
        catch (Win32Exception)
        {
            // Win32Exception is what starting a process throws when the file cannot be run. At
            // this point the app has not quit.
            _updateText.Text = "The installer could not be started. Nothing was installed.";
        }
    });
}
