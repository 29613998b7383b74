using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Sweep.Core;

// Apps from the Microsoft Store. Windows keeps these out of the registry, so the desktop
// list in Inventory never shows them. They live in Program Files\WindowsApps, which the
// system protects, so Sweep edits nothing there. Removal is Windows' own yes/no dialog.
public static class StoreApps
{
    // Store packages that belong to Windows itself; these are marked as hidden by Windows.
    static readonly HashSet<string> SystemApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.DesktopAppInstaller",
        "Microsoft.GetHelp",
        "Microsoft.Getstarted",
        "Microsoft.MixedReality.Portal",
        "Microsoft.StorePurchaseApp",
        "Microsoft.VP9VideoExtensions",
        "Microsoft.Wallet",
        "Microsoft.Windows.DevHome",
        "Microsoft.WindowsStore",
        "Microsoft.XboxGameOverlay",
        "Microsoft.XboxGamingOverlay",
        "Microsoft.XboxIdentityProvider",
        "Microsoft.XboxSpeechToTextOverlay",
        "Microsoft.YourPhone"
    };

    /// <summary>
    /// Each package is read inside its own try, so one package that throws is logged and skipped
    /// while the rest are still listed.
    /// </summary>
    public static void Read(List<InstalledApp> list)
    {
        var manager = new PackageManager();
        foreach (var package in manager.FindPackagesForUser(""))
        {
            try
            {
                // Frameworks, resource packages and bundles are skipped, so only main packages are
                // listed.
                if (package.IsFramework || package.IsResourcePackage || package.IsBundle) continue;
                if (package.SignatureKind == PackageSignatureKind.System) continue;
                string name = "";
                try { name = package.DisplayName ?? ""; } catch { }
                // A package whose display name is empty or still an unresolved ms-resource
                // reference is left out before its manifest is read.
                if (name == "" || name.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) continue;

                var version = package.Id.Version;
                var app = new InstalledApp
                {
                    Id = @"Store\" + package.Id.FullName,
                    Kind = AppKind.Store,
                    Name = name,
                    Version = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}",
                    PackageFullName = package.Id.FullName,
                    PackageFamily = package.Id.FamilyName,
                    PackageName = package.Id.Name
                };
                // Each optional field is read on its own. A property that throws leaves that field
                // at its default, and the app is still listed.
                try { app.Publisher = package.PublisherDisplayName ?? ""; } catch { }
                try { app.Installed = package.InstalledDate.LocalDateTime; } catch { }
                try { app.Location = package.InstalledLocation?.Path ?? ""; } catch { }
                try { app.LogoFile = Logo(package.Logo); } catch { }

                // The manifest gives the display name and whether the package is the
                // registered part of a desktop program.
                (string display, bool hidden) = Manifest(app);
                // The manifest name replaces the package name only when it resolved to something
                // non-empty.
                if (display != "") app.Name = display;
                app.HiddenByWindows = hidden || SystemApps.Contains(package.Id.Name);

                Classify.Store(app, package.Id.Name);
                // A warning already set by Classify.Store is kept, and this one is added only when
                // none was set.
                if (hidden && app.Warning == "")
                {
                    app.Warning = "Windows component";
                    app.WarningWhy = "This package is the registered part of a desktop program, which Windows lists separately. Remove that program instead.";
                }
                list.Add(app);
            }
            catch (Exception e)
            {
                Log.Write("Store app: " + e.Message);
            }
        }
    }

    // Reads the display name from the package manifest, and whether the package allows
    // external content, which marks it as the registered part of a desktop program.
    static (string name, bool hidden) Manifest(InstalledApp app)
    {
        try
        {
            string path = Path.Combine(app.Location, "AppxManifest.xml");
            // Path.Combine with an empty Location yields a bare file name relative to the current
            // directory, so the empty check stops a stray file from being read.
            if (app.Location == "" || !File.Exists(path)) return ("", false);
            var xml = XDocument.Load(path);
            // Elements are matched by local name, so the namespace prefix the manifest uses does
            // not matter.
            bool hidden = xml.Descendants().Any(e =>
                e.Name.LocalName == "AllowExternalContent"
                && e.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
            // A package can carry several applications. Only single app packages are read.
            var apps = xml.Descendants().Where(e => e.Name.LocalName == "Application").ToList();
            // With zero or several applications no name is taken, but the hidden flag is still
            // reported.
            if (apps.Count != 1) return ("", hidden);
            var visual = apps[0].Descendants().FirstOrDefault(e => e.Name.LocalName == "VisualElements");
            string raw = visual?.Attribute("DisplayName")?.Value;
            return (Resource(app, raw ?? ""), hidden);
        }
        catch
        {
            // A manifest that cannot be read or parsed gives no name and does not mark the package
            // hidden.
            return ("", false);
        }
    }

    // Resolves an ms-resource reference. The reference is spelled out against the package
    // that declared it and then tried through Windows indirection.
    static string Resource(InstalledApp app, string value)
    {
        if (!value.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) return value;
        string body = value["ms-resource:".Length..];

        // Forms after "ms-resource:":
        //   //Package/Path           already spelled out
        //   /Path                    relative to the package: the package name goes in front
        //   Name                     bare: tried under /Resources/ and under the package root
        var spellings = body.StartsWith("//") ? new[] { "ms-resource:" + body }
            : body.StartsWith('/') ? new[] { "ms-resource://" + app.PackageName + body }
            : new[]
            {
                "ms-resource://" + app.PackageName + "/Resources/" + body,
                "ms-resource://" + app.PackageName + "/" + body
            };

        foreach (string spelling in spellings)
        {
            string got = Native.Indirect($"@{{{app.PackageFullName}?{spelling}}}");
            if (got != null && got != "") return got;
        }
        return "";
    }

    // The manifest names the logo generically, for example Assets/Images/Square150x150Logo.png,
    // while the real files carry scale markers. The 100% scale file is tried first, then the
    // smallest of whatever is there. Returns the full path, or "" when nothing is on disk.
    static string Logo(Uri logo)
    {
        if (logo == null || !logo.IsFile) return "";
        string path = logo.LocalPath;
        if (File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path);
        if (dir == null || !Directory.Exists(dir)) return "";
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // The pattern keeps the stem and extension and allows any marker between them.
        // Square150x150Logo.*.png matches Square150x150Logo.scale-200.png.
        var found = Directory.EnumerateFiles(dir, stem + ".*" + ext).ToList();
        // "Smallest" is by file size in bytes, not by the scale number.
        return found.FirstOrDefault(f => f.Contains("scale-100", StringComparison.OrdinalIgnoreCase))
            ?? found.OrderBy(f => new FileInfo(f).Length).FirstOrDefault() ?? "";
    }

    public static bool Installed(string family)
    {
        // A failed query reports the package as still installed, so a lookup error never reads as
        // a completed removal.
        try { return new PackageManager().FindPackagesForUser("", family).Any(); }
        catch { return true; }
    }

    public static ActionResult Remove(string fullName)
    {
        try
        {
            // This blocks the calling thread until Windows finishes or refuses the removal.
            var result = new PackageManager().RemovePackageAsync(fullName).AsTask().GetAwaiter().GetResult();
            // A null extended error or an HResult of 0 counts as success.
            return result.ExtendedErrorCode == null || result.ExtendedErrorCode.HResult == 0
                ? ActionResult.Done("Windows removed the app.")
                : ActionResult.Fail($"Windows could not remove the app: {result.ErrorText} (0x{result.ExtendedErrorCode.HResult:X8})");
        }
        catch (Exception e)
        {
            return ActionResult.Fail("Windows could not remove the app: " + e.Message);
        }
    }
}
