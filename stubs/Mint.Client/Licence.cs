// A stand-in for the maker's Mint licensing client, which can't be had here:
// the licence state and what a licence holds, as Sweep reads them.
namespace Mint.Client;

public enum LicenceState
{
    Valid,
    Trial,
    TrialExpired,
    GraceEnded,
}

/// <summary>An activated licence. The stand-in never holds one.</summary>
public sealed class Licence
{
    public DateTime UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus
{
    public LicenceState State { get; init; }
    public bool CanRun { get; init; }
    public string Message { get; init; } = "";
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public enum CheckOutcome
{
    Confirmed,
    NetworkError,
    Rejected,
}

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);
