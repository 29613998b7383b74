/*
 * Tests how Uninstaller.Make turns an app's registry data into a plan with a command line, a
 * silent flag and a folder. Silent mode uses msiexec for MSI products, prefers the program's own
 * quiet command, and adds the switches each installer kind needs; it yields null when no silent
 * form is known.
 */
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class UninstallPlanTests
{
    /// <summary>
    /// Writes a small file under the data folder so that Make can read its bytes for an installer
    /// signature.
    /// </summary>
    private static string Program(string name, string content)
    {
        var dir = Path.Combine(DataFolder.Dir, "programs");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void AnMsiIsRemovedThroughMsiexecQuietOnlyWhenSilent()
    {
        var app = new InstalledApp { Msi = true, ProductCode = "{11111111-2222-3333-4444-555555555555}", UninstallString = "MsiExec.exe /X{11111111-2222-3333-4444-555555555555}" };

        var silent = Uninstaller.Make(app, true)!;
        // The product code, not the stored MsiExec string, builds the command, and /qn /norestart
        // is added only when silent.
        Assert.EndsWith("msiexec.exe\" /x {11111111-2222-3333-4444-555555555555} /qn /norestart", silent.CommandLine);
        Assert.True(silent.Silent);

        var normal = Uninstaller.Make(app, false)!;
        Assert.EndsWith("msiexec.exe\" /x {11111111-2222-3333-4444-555555555555}", normal.CommandLine);
        Assert.False(normal.Silent);
    }

    [Fact]
    public void TheProgramsOwnQuietCommandIsPreferredWhenSilent()
    {
        var app = new InstalledApp { UninstallString = "\"/opt/app/uninstall.exe\"", QuietUninstallString = "\"/opt/app/uninstall.exe\" --quiet", Inno = true };
        // The third part of the plan is the uninstaller's folder.
        Assert.Equal(new Uninstaller.Plan("\"/opt/app/uninstall.exe\" --quiet", true, "/opt/app"), Uninstaller.Make(app, true));
        Assert.Equal("\"/opt/app/uninstall.exe\"", Uninstaller.Make(app, false)!.CommandLine);
    }

    [Fact]
    public void InnoGetsItsSilentSwitches()
    {
        var app = new InstalledApp { UninstallString = "\"/opt/app/unins000.exe\" /LOG", Inno = true };
        // The Inno switches go after the arguments already present.
        Assert.Equal("\"/opt/app/unins000.exe\" /LOG /VERYSILENT /SUPPRESSMSGBOXES /NORESTART", Uninstaller.Make(app, true)!.CommandLine);
    }

    [Fact]
    public void OnlyAnUninstallerThatCarriesTheNsisSignatureGetsSlashS()
    {
        var nsis = Program("nsis-uninstall.exe", "MZ....NullsoftInst....");
        // The signature in the file's bytes earns /S, placed before the existing arguments.
        Assert.Equal($"\"{nsis}\" /S _?=/opt/app", Uninstaller.Make(new InstalledApp { UninstallString = $"\"{nsis}\" _?=/opt/app" }, true)!.CommandLine);

        var unknown = Program("other-uninstall.exe", "MZ....nothing known....");
        // With no known silent form, a silent plan is null, while the normal plan still runs the
        // command as it stands.
        Assert.Null(Uninstaller.Make(new InstalledApp { UninstallString = $"\"{unknown}\"" }, true));
        Assert.Equal($"\"{unknown}\"", Uninstaller.Make(new InstalledApp { UninstallString = $"\"{unknown}\"" }, false)!.CommandLine);
    }
}
