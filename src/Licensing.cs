using Mint.Client;
using Sweep.Core;

namespace Sweep;

/// <summary>
/// The licence as the whole program sees it: read once, kept, and handed on to
/// whoever shows it when it changes.
/// </summary>
public static class Licensing
{
    private static MintClient? _client;
    private static LicenceStatus? _status;

    /// <summary>Made on first use, so that --data has been read before the folder is chosen.</summary>
    public static MintClient Client => _client ??= new MintClient(Paths.LicenceDir);

    public static LicenceStatus Status => _status ??= Client.ReadStatus();

    /// <summary>Whether the switches and pages that do the work may run.</summary>
    public static bool Full => Status.CanRun;

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public const string StoreUrl = "https://sweep-uninstaller.com/buy";
    public const string ManageUrl = "https://sweep-uninstaller.com/account";

    public static event Action? Changed;

    /// <summary>The newest version a check found this session, if any.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    public static void Reload() => _status = Client.ReadStatus();

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Valid => "Licensed",
        LicenceState.Trial => "Free trial",
        LicenceState.TrialExpired => "Trial ended",
        _ => "Licence needs checking",
    };
}
