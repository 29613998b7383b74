using System.Text.RegularExpressions;

namespace Sweep.Core;

/// <summary>
/// Warnings for software that is likely to be a trap to remove.
///
///   - Windows' own tools installed in the Windows folder
///   - Shared runtimes ("Microsoft Visual C++", .NET, DirectX, Java and the like)
///   - Windows components published by Microsoft
///   - Security software (Defender, Avast, Norton)
///   - Hardware drivers and the software that comes with them
///   - Store packages that belong to Windows
/// </summary>
public static partial class Classify
{
    // Driver matching is intentionally broad and deliberately does not try to be
    // exhaustive. The goal is to make someone consider it before deleting a
    // program blindly, not to be definitive.
    [GeneratedRegex(@"(?i)\bdrivers?\b|\bchipset\b|high definition audio|\bhd audio\b|\bphysx\b|management engine|rapid storage|serial io|touchpad|\bsynaptics\b|geforce experience|nvidia (graphics|control panel|app)|radeon software|amd software|intel.*(graphics|wireless|bluetooth|network connections)|realtek.*(audio|ethernet|card reader|lan|wireless|bluetooth)")]
    private static partial Regex Driver();

    [GeneratedRegex(@"(?i)anti-?virus|anti-?malware|internet security|total security|endpoint (protection|security)|\bdefender\b|\bfirewall\b|\bavast\b|\bavg\b|\bavira\b|bitdefender|\beset\b|kaspersky|mcafee|\bnorton\b|malwarebytes|sophos|trend micro|webroot|quick heal|\bk7\b|f-secure|panda (dome|security)|comodo|crowdstrike|sentinelone|symantec")]
    private static partial Regex Security();

    [GeneratedRegex(@"(?i)^microsoft visual c\+\+ .*(redistributable|runtime)|^microsoft \.net|^microsoft asp\.net core|^microsoft windows desktop runtime|^microsoft visual studio .* tools for office runtime|\bdirectx\b|^microsoft xna framework|^java(\(tm\))? \d|^java \d+ update|^openal$|vulkan run ?time|webview2 runtime|^microsoft windows app runtime|^windows app runtime")]
    private static partial Regex Runtime();

    // Entries that show up in the list but really belong to Windows itself
    [GeneratedRegex(@"(?i)^microsoft edge( update)?$|^microsoft edge webview2|^update for windows|^microsoft update health tools|^windows .*(update|upgrade) assistant|^windows pc health check|^microsoft windows ")]
    private static partial Regex Windows();

    // Package name prefixes that belong to Windows itself. These match the start of the package name.
    private static readonly string[] StoreWindows =
    {
        "Microsoft.WindowsStore", "Microsoft.StorePurchaseApp", "Microsoft.DesktopAppInstaller",
        "Microsoft.WindowsAppRuntime", "Microsoft.Winget", "Microsoft.Windows.",
        "MicrosoftWindows.", "Microsoft.AAD", "Microsoft.AccountsControl", "Microsoft.LockApp",
        "Microsoft.UI.Xaml", "Microsoft.VCLibs", "Microsoft.NET.", "Microsoft.Services.Store",
        "Microsoft.SecHealthUI", "Microsoft.XboxGameCallableUI", "Microsoft.Win32WebViewHost",
        "Microsoft.MicrosoftEdge", "Microsoft.ECApp", "Microsoft.AsyncTextService",
        "Microsoft.BioEnrollment", "Microsoft.CredDialogHost", "windows.", "Windows.",
        "NcsiUwpApp",
    };

    public static void Desktop(InstalledApp app)
    {
        var text = app.Name + " | " + app.Publisher;
        var msVendor = app.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);

        // Checked in order; the first that matches sets the label.

        if (app.Location != "" && Paths.Inside(app.Location, Guard.Windows))
            Set(app, "Windows component", "This is one of Windows' own tools, installed in the Windows folder. Windows can add it back under Optional features.");

        else if (Runtime().IsMatch(app.Name))
            Set(app, "Shared runtime", "Other programs on this PC may need it to run. Removing it can stop them from starting.");

        else if (msVendor && Windows().IsMatch(app.Name))
            Set(app, "Windows component", "This is part of Windows or is maintained by it. Removing it can break Windows features or be undone by Windows Update.");

        else if (Security().IsMatch(text))
            Set(app, "Security software", "This looks like security software. Removing it leaves this PC without that protection.");

        else if (Driver().IsMatch(app.Name) || app.Name.StartsWith("Windows Driver Package", StringComparison.OrdinalIgnoreCase))
            Set(app, "Driver", "This looks like a driver or the software that comes with one. Removing it can stop hardware from working.");
    }

    public static void Store(InstalledApp app, string packageName)
    {
        if (packageName.Equals("Microsoft.SecHealthUI", StringComparison.OrdinalIgnoreCase))
            Set(app, "Security software", "This is Windows Security. Removing it leaves this PC without that protection.");

        else if (app.PackageFamily.EndsWith("_cw5n1h2txyewy", StringComparison.OrdinalIgnoreCase)
            || StoreWindows.Any(p => packageName.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            Set(app, "Windows component", "This app is part of Windows. Removing it can break Windows features.");

        else if (Security().IsMatch(app.Name + " | " + app.Publisher))
            Set(app, "Security software", "This looks like security software. Removing it leaves this PC without that protection.");
    }

    private static void Set(InstalledApp app, string label, string why)
    {
        app.Warning = label;
        app.WarningWhy = why;
    }
}
