/*
 * Tests that Classify.Store sets a warning label for Store packages from their package name,
 * family or display name, and leaves both the warning and its reason empty otherwise.
 */
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class StoreWarningTests
{
    /// <summary>
    /// Builds a Store app and runs Classify.Store on it with the given package name.
    /// </summary>
    private static InstalledApp Classified(string packageName, string family, string name = "An app", string publisher = "")
    {
        var app = new InstalledApp { Kind = AppKind.Store, Name = name, Publisher = publisher, PackageFamily = family };
        Classify.Store(app, packageName);
        return app;
    }

    [Fact]
    public void WindowsSecurityAndWindowsOwnPackagesAreMarkedAndAnOrdinaryAppIsNot()
    {
        Assert.Equal("Security software", Classified("Microsoft.SecHealthUI", "Microsoft.SecHealthUI_8wekyb3d8bbwe").Warning);
        Assert.Equal("Windows component", Classified("Microsoft.Windows.Photos", "Microsoft.Windows.Photos_8wekyb3d8bbwe").Warning);
        // The family's publisher part alone marks this package as a Windows component.
        Assert.Equal("Windows component", Classified("Contoso.Shell", "Contoso.Shell_cw5n1h2txyewy").Warning);
        // Here the display name alone brings the security label.
        Assert.Equal("Security software", Classified("Contoso.Guard", "Contoso.Guard_abcdefghijklm", "Contoso Antivirus").Warning);

        var ordinary = Classified("Paperplane.Sketchboard", "Paperplane.Sketchboard_abcdefghijklm", "Sketchboard", "Paperplane Studio");
        Assert.Equal(("", ""), (ordinary.Warning, ordinary.WarningWhy));
    }
}
