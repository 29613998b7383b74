/*
 * Covers the whole window with a licence prompt: Render fills the title and message from
 * Licensing.Status and runs again on every Licensing.Changed, while Activate sends the typed key
 * to the licence client and hands the returned status to Licensing.Set. _busy stops a second
 * activation from starting while one is in flight, and Say shows or hides the error note.
 */
using System.Windows;
using System.Windows.Controls;
using Mint.Client;

namespace Sweep.Ui;

/// <summary>
/// Shown in place of the whole window while Sweep is not licensed.
/// </summary>
public sealed class LockScreen : UserControl
{
    private readonly TextBox _key;
    private readonly TextBlock _title, _message, _note;
    private readonly Button _activate, _buy;
    private bool _busy;

    public LockScreen()
    {
        // Upper casing turns anything the user types into capitals as it is entered.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _title = ThemeKit.MakeText("", 24, bold: true);
        _message = ThemeKit.MakeText("", 13.5, ThemeKit.Dim, wrap: true);
        _note = ThemeKit.MakeText("", 12.5, ThemeKit.Bad, wrap: true);

        _activate = new Button { Content = "Enter licence key" };
        _buy = ThemeKit.Ghost("Buy a licence");
        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box goes through the same Activate path, and _busy keeps it
        // from overlapping a button click.
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) =>
        {
            // UseShellExecute is needed to open a URL with the default browser; if that fails, the
            // error is only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Sweep.Core.Log.Write("Open link: " + ex.Message); }
        };
        _note.Visibility = Visibility.Collapsed;

        var logo = MainWindow.Logo(30);
        var wordmark = ThemeKit.MakeText("Sweep", 19, bold: true);
        var head = ThemeKit.Inline(0, logo, wordmark);
        wordmark.Margin = new Thickness(11, 0, 0, 0);
        head.Margin = new Thickness(0, 0, 0, 22);

        var card = ThemeKit.Card(ThemeKit.Stack(14,
            head,
            _title,
            _message,
            ThemeKit.Inline(10, ThemeKit.Search(_key, "MINT-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", 330), _activate, _buy),
            _note,
            ThemeKit.MakeText("Nothing has been deleted. Your uninstall history and every registry backup Sweep made are kept, and are usable again as soon as a licence is active.", 12, ThemeKit.Faint, wrap: true)), 34);
        card.MaxWidth = 760;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.HorizontalAlignment = HorizontalAlignment.Center;

        var overlay = new Grid { Background = ThemeKit.Bg };
        overlay.Children.Add(card);
        Content = overlay;

        // Subscribing keeps the screen in step with later status changes; the direct call fills it
        // once for the current status.
        Licensing.Changed += Render;
        Render();
    }

    private void Render()
    {
        var s = Licensing.Status;
        // An expired trial gets fixed wording; every other state uses the short label and the
        // status's own message.
        _title.Text = s.State == LicenceState.TrialExpired ? "Your free trial has ended" : Licensing.ShortLabel(s);
        _title.Foreground = ThemeKit.Fg;
        _message.Text = s.State == LicenceState.TrialExpired
            ? "The 14-day trial of Sweep is over. To keep using it, enter the licence key from your purchase email, or buy a licence."
            : s.Message + " Enter a licence key, or buy a licence, to use Sweep on this PC.";
    }

    private async Task Activate()
    {
        if (_busy) return;
        var key = _key.Text.Trim();
        // An empty or whitespace-only key is rejected here, without calling the licence client.
        if (key == "") { Say("Enter your licence key first."); return; }
        _busy = true;
        // Clears any note left over from the last attempt before the new request.
        Say("");
        try
        {
            var r = await Licensing.Client.ActivateAsync(key);
            // On success the box is cleared, and on failure the message is shown; in both cases
            // the returned status is passed to Licensing.Set.
            if (r.Success) _key.Clear();
            else Say(r.Message);
            Licensing.Set(r.Status);
        }
        catch (Exception ex) { Sweep.Core.Log.Write("Activate: " + ex); Say("Something went wrong: " + ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// An empty string hides the note, so no blank line takes up space in the card.
    /// </summary>
    private void Say(string text) { _note.Text = text; _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible; }
}
