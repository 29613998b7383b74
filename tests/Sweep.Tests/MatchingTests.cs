/*
 * Tests the name helpers that turn an app's display name, publisher, folder, key name and program
 * files into lower-case tokens used to match its leftovers.
 */
using Sweep.Core;
using Xunit;

namespace Sweep.Tests;

public class MatchingTests
{
    /// <summary>
    /// Product drops bracketed text, the version, "version" plus an architecture, and even a
    /// trailing number unlike the version, but keeps a name that is only a number.
    /// </summary>
    [Theory]
    [InlineData("7-Zip 23.01 (x64)", "23.01", "7-Zip")]
    [InlineData("Northwind Photo Studio 2025", "26.0.2", "Northwind Photo Studio")]
    [InlineData("Mosaic Screen Recorder version 3.1 x64", "3.1.0", "Mosaic Screen Recorder")]
    [InlineData("2048", "1.0", "2048")]
    public void ProductDropsBracketsVersionsAndArchitectures(string display, string version, string product) =>
        Assert.Equal(product, Names.Product(display, version));

    [Fact]
    public void PublishersLoseTheirLegalSuffixAndLooseWords()
    {
        // The legal suffix goes, spaces and punctuation are removed, and a second form without
        // "Software" is added; a two-letter result is too short to give anything.
        Assert.Equal(["brightlinesoftware", "brightline"], Names.Publishers("Brightline Software, Inc."));
        Assert.Equal(["fathomutilities"], Names.Publishers("Fathom Utilities Ltd"));
        Assert.Empty(Names.Publishers("AB"));
    }

    [Fact]
    public void StrongNamesAreTheProductItsDeclaredFolderAndAKeyNameThatIsNoGuid()
    {
        var named = new InstalledApp { Name = "Orbit Media Player 5.6.2", Version = "5.6.2", Location = "/opt/Orbit Player", KeyName = "OrbitMedia_is1" };
        // The version is dropped from the product, the last part of the declared folder is added,
        // and so is the key name without its "_is1" ending.
        Assert.Equal(["orbitmediaplayer", "orbitplayer", "orbitmedia"], Names.Strong(named));

        var guessed = new InstalledApp { Name = "Orbit Media Player", Location = "/opt/Orbit Player", LocationDerived = true, KeyName = "{7B1E4C92-5A3D-4F06-B8E1-9D2C6A704F35}" };
        // A derived location and a GUID key name add nothing.
        Assert.Equal(["orbitmediaplayer"], Names.Strong(guessed));

        var store = new InstalledApp { Kind = AppKind.Store, Name = "Sketchboard", Location = "/opt/Sketch Pad", KeyName = "SketchPad" };
        // Store apps yield only their name.
        Assert.Equal(["sketchboard"], Names.Strong(store));
    }

    [Fact]
    public void InnerIsWhatFollowsThePublishersName()
    {
        var app = new InstalledApp { Name = "Cobalt Game Launcher", Publisher = "Cobalt" };
        // Inner is the product text after the publisher's name and is empty when the name does not
        // start with it.
        Assert.Equal(["gamelauncher"], Names.Inner(app, Names.Strong(app)));
        var other = new InstalledApp { Name = "Game Launcher", Publisher = "Cobalt" };
        Assert.Empty(Names.Inner(other, Names.Strong(other)));
    }

    [Fact]
    public void WeakNamesSkipHelpersCommonWordsAndShortNames()
    {
        var app = new InstalledApp
        {
            Name = "Orbit Media Player",
            ExeNames = ["Orbit.exe", "unins000.exe", "OrbitHelper.exe", "op.exe", "player.exe", "OrbitMediaPlayer.exe"],
        };
        // From the program files only "orbit" is left: the uninstaller and helper drop out, "op"
        // is too short, "player" is a common word, and OrbitMediaPlayer matches the strong name
        // passed in.
        Assert.Equal(["orbit"], Names.Weak(app, Names.Strong(app)));
    }
}
