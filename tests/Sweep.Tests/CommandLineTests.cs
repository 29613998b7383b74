/*
 * Tests how Cmd.Split cuts an uninstall command line into a program and its arguments, trimming
 * the outer blanks, for a quoted program, for an unquoted path with spaces that must be checked
 * against the disk, and for a bare name.
 */
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class CommandLineTests
{
    [Fact]
    public void AQuotedProgramEndsAtItsClosingQuote() =>
        Assert.Equal((@"C:\Program Files\Lumen\uninstall.exe", "/S /D=x"), Cmd.Split("  \"C:\\Program Files\\Lumen\\uninstall.exe\" /S /D=x "));

    [Fact]
    public void AnUnquotedPathWithSpacesIsTheFirstCutThatIsThereElseTheFirstThatLooksLikeAProgram()
    {
        // The folder name holds ".exe ", so the line offers two cuts that look like programs; with
        // only "cmd" created, the full path is not there and Split falls back to the cut ending at
        // "Old App.exe".
        var dir = Path.Combine(DataFolder.Dir, "cmd", "Old App.exe Files");
        var line = Path.Combine(dir, "uninst.exe") + " /S";
        Directory.CreateDirectory(Path.Combine(DataFolder.Dir, "cmd"));
        Assert.Equal((Path.Combine(DataFolder.Dir, "cmd", "Old App.exe"), "Files/uninst.exe /S"), Cmd.Split(line));

        // Once the whole file exists, the longer cut that is really on disk wins.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "uninst.exe"), "");
        Assert.Equal((Path.Combine(dir, "uninst.exe"), "/S"), Cmd.Split(line));
    }

    [Fact]
    public void WithNoExtensionTheProgramEndsAtTheFirstBlank() =>
        Assert.Equal(("uninstall", "--all --quiet"), Cmd.Split("uninstall --all --quiet"));
}
