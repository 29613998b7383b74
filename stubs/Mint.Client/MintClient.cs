// A stand-in for the maker's Mint licensing client, which can't be had here.
// The trial is counted for real from a file in the licence folder; the licence
// server always refuses, and the update server can't be reached.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public sealed class MintClient(string licenceDir)
{
    private const int TrialDays = 14;

    private string TrialFile => Path.Combine(licenceDir, "trial");

    /// <summary>The state as it stands; the first read starts the trial.</summary>
    public LicenceStatus ReadStatus()
    {
        if (!File.Exists(TrialFile))
        {
            Directory.CreateDirectory(licenceDir);
            File.WriteAllText(TrialFile, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }

        // A start that can't be read, or lies ahead, counts as a trial that has ended.
        var left = DateTimeOffset.TryParse(File.ReadAllText(TrialFile).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var start) && start <= DateTimeOffset.UtcNow
            ? start.AddDays(TrialDays) - DateTimeOffset.UtcNow
            : TimeSpan.Zero;
        if (left <= TimeSpan.Zero)
            return new LicenceStatus { State = LicenceState.TrialExpired, Message = "The free trial has ended." };

        int days = (int)Math.Ceiling(left.TotalDays);
        return new LicenceStatus
        {
            State = LicenceState.Trial,
            CanRun = true,
            Message = days == 1 ? "1 day of the free trial is left." : $"{days} days of the free trial are left.",
        };
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "refused",
            "The licence server did not accept this key.", ReadStatus()));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Rejected, ReadStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        throw new MintUnreachableException("The update server could not be reached.");

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        throw new MintUnreachableException("The update server could not be reached.");

    public void LaunchInstaller(string path, UpdateInfo update, string arguments) =>
        Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true })?.Dispose();
}
