using System.Windows;
using Sweep.Core;

namespace Sweep.Ui;

/// <summary>
/// The window's session: its database, the pass being shown, and the start.
/// </summary>
public partial class App : Application
{
    /// <summary>The history database for the session.</summary>
    public static HistoryDatabase Data { get; private set; } = null!;

    private static Job? _job;

    /// <summary>The pass the Uninstall page shows. A Job runs on a worker, so its changes are handed to
    /// the UI thread before anyone hears of them.</summary>
    public static Job? Job
    {
        get => _job;
        set
        {
            if (_job != null) _job.Changed -= Raise;
            _job = value;
            if (value != null) value.Changed += Raise;
            Raise();
        }
    }

    public static event Action? JobChanged;

    private static void Raise() => Current.Dispatcher.BeginInvoke(() => JobChanged?.Invoke());

    /// <summary>An installer is taking over: the helper is let go and the window closes.</summary>
    public static void QuitForUpdate()
    {
        Elevation.Close();
        Current.Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Data = new HistoryDatabase();
        ThemeKit.ApplyTheme(Data.LoadSettings().Theme);

        // The invented list, review and history, for screenshots.
        if (e.Args.Contains("--demo"))
        {
            Catalog.Demo = true;
            Job = Demo.Review(Data);
        }
        _ = Catalog.Refresh();
        new MainWindow().Show();
    }
}
