/*
 * Walks the licence through a fresh trial, a refused activation that must not end the trial, and
 * an expired trial, by rewriting the start stamp in the trial file. Licensing is process-wide, so
 * the file is put back and reloaded at the end.
 */
using Mint.Client;
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class LicenceTests
{
    [Fact]
    public async Task TheTrialRunsThenEndsAndNoActivationPassesIt()
    {
        Licensing.Reload();
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full);

        var activation = await Licensing.Client.ActivateAsync("MINT-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE");
        Assert.False(activation.Success);
        // Applying the status of the failed activation still leaves the trial running.
        Licensing.Set(activation.Status);
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full);

        var trial = Path.Combine(Paths.LicenceDir, "trial");
        var started = File.ReadAllText(trial);
        try
        {
            // The file holds a round-trip ("O") timestamp; a start 15 days back is expected to be
            // past the trial.
            File.WriteAllText(trial, DateTimeOffset.UtcNow.AddDays(-15).ToString("O"));
            Licensing.Reload();
            Assert.Equal(LicenceState.TrialExpired, Licensing.Status.State);
            Assert.False(Licensing.Full);
        }
        finally
        {
            File.WriteAllText(trial, started);
            Licensing.Reload();
        }
    }
}
