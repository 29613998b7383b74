using System.Runtime.CompilerServices;

// Paths, the history database and the licence are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sweep.Tests;

static class DataFolder
{
    /// <summary>Every test's data folder: a new one for the run, set before anything reads it.</summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "sweep-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs when the test assembly loads, ahead of any test that touches
    /// Sweep's paths.
    /// </summary>
    [ModuleInitializer]
    internal static void Set() => Environment.SetEnvironmentVariable("SWEEP_DATA_DIR", Dir);
}
