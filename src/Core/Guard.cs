using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Sweep.Core;

/// <summary>
/// The last word before anything is deleted.
///
/// Every deletion in the program passes through <see cref="Refusal"/>: a leftover whose
/// path it refuses is not removed, whatever the check box said.
///
/// Two kinds of test: paths that may never be removed at all (drives, Windows, Program
/// Files itself, documents, the folders every program shares), and the shape a removal
/// must have: a folder below a shared vendor folder only where the uninstaller recorded it
/// as the install folder, a registry key only where it is one program's own, and single
/// values only from the start-up keys, the open-with lists and the registered programs.
/// </summary>
public static partial class Guard
{
    public static readonly string Windows = Folder(Environment.SpecialFolder.Windows);
    /// <summary>
    /// ProgramW6432 names the 64-bit Program Files even in a 32-bit process, where
    /// SpecialFolder.ProgramFiles would give the x86 one.
    /// </summary>
    public static readonly string ProgramFiles = Paths.Norm(Environment.GetEnvironmentVariable("ProgramW6432")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
    public static readonly string ProgramFilesX86 = Folder(Environment.SpecialFolder.ProgramFilesX86);
    public static readonly string Profile = Folder(Environment.SpecialFolder.UserProfile);
    public static readonly string Local = Folder(Environment.SpecialFolder.LocalApplicationData);
    public static readonly string Roaming = Folder(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// Falls back to Profile\AppData\LocalLow when the known folder cannot be read.
    /// </summary>
    public static readonly string LocalLow = Native.LocalLow is { Length: > 0 } low
        ? Paths.Norm(low)
        : Path.Combine(Folder(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");
    public static readonly string ProgramData = Folder(Environment.SpecialFolder.CommonApplicationData);
    public static readonly string UserPrograms = Folder(Environment.SpecialFolder.Programs);
    public static readonly string CommonPrograms = Folder(Environment.SpecialFolder.CommonPrograms);
    public static readonly string Desktop = Folder(Environment.SpecialFolder.DesktopDirectory);
    public static readonly string PublicDesktop = Native.PublicDesktop is { Length: > 0 } pub
        ? Paths.Norm(pub)
        : Folder(Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>The data folders searched for leftovers, with the group each is shown under.</summary>
    public static readonly (string Root, string Group)[] DataRoots =
    {
        (Local, Groups.AppData),
        (LocalLow, Groups.AppData),
        (Roaming, Groups.AppData),
        (ProgramData, Groups.ProgramData),
    };

    /// <summary>The Start Menu's program folders, for the current user and for everyone.</summary>
    public static readonly string[] StartMenus =
    {
        UserPrograms,
        CommonPrograms,
    };

    /// <summary>
    /// The filter drops empty entries, such as an unset OneDrive or an unread folder. It also drops
    /// bare drive roots such as "C:\" (3 characters), which would otherwise hold every path.
    /// </summary>
    private static readonly string[] Personal = new[]
    {
        Folder(Environment.SpecialFolder.MyDocuments),
        Folder(Environment.SpecialFolder.MyPictures),
        Folder(Environment.SpecialFolder.MyMusic),
        Folder(Environment.SpecialFolder.MyVideos),
        Folder(Environment.SpecialFolder.Favorites),
        Path.Combine(Folder(Environment.SpecialFolder.UserProfile), "Downloads"),
        Environment.GetEnvironmentVariable("OneDrive") is { Length: > 0 } od ? Paths.Norm(od) : "",
        Native.KnownFolder(new("374DE290-123F-4565-9164-39C4925E467B")) is { Length: > 0 } dl
            ? Paths.Norm(dl) : "",
    }.Where(p => p.Length > 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Empty names are dropped before normalising, so "" never lands in the set.
    /// </summary>
    private static readonly HashSet<string> Exact = new(new[]
    {
        Windows, ProgramFiles, ProgramFilesX86, Profile, Path.GetDirectoryName(Profile) ?? "",
        Environment.GetEnvironmentVariable("PUBLIC") ?? "", Path.Combine(Profile, "AppData"), Local, LocalLow, Roaming,
        ProgramData, Desktop, PublicDesktop, UserPrograms, CommonPrograms,
        Folder(Environment.SpecialFolder.StartMenu), Folder(Environment.SpecialFolder.CommonStartMenu),
        Folder(Environment.SpecialFolder.Startup), Folder(Environment.SpecialFolder.CommonStartup),
        Path.Combine(Local, "Programs"), Path.Combine(Local, "Packages"), Path.Combine(Local, "Temp"),
    }.Where(p => p.Length > 0).Select(Paths.Norm), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folder and key names that every program shares or that hold many programs' files:
    /// a folder or key of one of these names is never taken whole.
    /// </summary>
    private static readonly HashSet<string> SharedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Microsoft Shared", "Microsoft.NET", "Microsoft Corporation",
        "Windows", "WindowsApps", "Windows NT", "Windows Defender",
        "Windows Defender Advanced Threat Protection", "Windows Mail", "Windows Media Player",
        "Windows Multimedia Platform", "Windows Photo Viewer", "Windows Portable Devices",
        "Windows Security", "Windows Sidebar", "WindowsPowerShell", "Windows Kits",
        "Common Files", "Internet Explorer", "ModifiableWindowsApps", "Uninstall Information",
        "Reference Assemblies", "MSBuild", "dotnet", ".dotnet", "NuGet", "PackageManagement",
        "Package Cache", "Packages", "Programs", "Temp", "Tmp", "Publishers",
        "ConnectedDevicesPlatform", "D3DSCache", "CrashDumps", "IconCache", "Comms", "PeerDistRepub",
        "PlaceholderTileLogoFolder", "VirtualStore", "USOShared", "USOPrivate",
        "SoftwareDistribution", "ssh", "Application Data", "History", "Temporary Internet Files",
        "Desktop", "Documents", "Start Menu", "Templates", "Java", "JavaSoft", "Oracle",
        "Python", "pip", "npm", "npm-cache", "node-gyp", "conda", "Yarn",
        "Intel", "Intel Corporation", "NVIDIA", "NVIDIA Corporation", "AMD", "ATI",
        "ATI Technologies", "Realtek", "Khronos", "OpenSSH",
        "Classes", "Policies", "Clients", "RegisteredApplications", "ODBC", "WOW6432Node", "Wow6432Node",
        "Mint", "Sweep", "regid.1991-06.com.microsoft",
        // Start Menu folders every program shares.
        "Startup", "Accessories", "Accessibility", "Administrative Tools", "Maintenance",
        "System Tools", "Windows Accessories", "Windows Administrative Tools",
        "Windows Ease of Access", "Windows PowerShell", "Windows System", "Windows Tools",
    };

    /// <summary>Any folder that is, or holds, one of these; not removed, whatever is asked of it.</summary>
    private static readonly string[] Own =
    {
        Paths.Norm(AppContext.BaseDirectory),
        Paths.Norm(Paths.DataDir),
    };

    /// <summary>The classes whose context menus every program shares.</summary>
    public static readonly string[] MenuContainers =
    {
        "*", "Directory", "Folder", "Drive", "AllFilesystemObjects", "DesktopBackground", "LibraryFolder",
    };

    /// <summary>
    /// DoNotVerify gives a folder's path even when the folder does not exist yet, rather than an
    /// empty string.
    /// </summary>
    private static string Folder(Environment.SpecialFolder f) =>
        Paths.Norm(Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify));

    /// <summary>
    /// Compared ignoring case. Any name beginning with "regid." counts as shared as well.
    /// </summary>
    public static bool SharedName(string name) =>
        SharedNames.Contains(name) || name.StartsWith("regid.", StringComparison.OrdinalIgnoreCase);

    // A Microsoft Store package keeps its private storage in a folder named for the
    // package and a thirteen-character publisher hash.
    [GeneratedRegex(@"^[A-Za-z0-9.\-]+_[a-z0-9]{13}$")]
    private static partial Regex FamilyName();

    /// <summary>
    /// Why this folder must not be removed, null where it may be. Folders the
    /// uninstaller recorded outright are passed with <paramref name="installFolder"/>.
    /// </summary>
    public static string? FolderRefusal(string path, bool installFolder)
    {
        var p = Paths.Norm(path);
        // The checks run in order and the first that applies gives the reason. "C:\" is 3
        // characters, so a bare drive root and anything shorter is refused here, as is any path
        // starting with \\.
        if (p.Length <= 3 || !Path.IsPathRooted(p) || p.StartsWith(@"\\"))
            return "it is a whole drive or a network place";
        // Checked both ways: a folder inside Sweep's own folders, and a folder that holds one of
        // them, such as its parent.
        if (Own.Any(o => Paths.Inside(p, o) || Paths.Inside(o, p)))
            return "it is, or holds, Sweep's own program or data";
        if (Exact.Contains(p))
            return "it is a Windows or user folder that every program shares";
        if (Paths.Inside(p, Windows))
            return "it is inside the Windows folder";
        // Also both ways, so a parent of Documents is refused as well as anything inside it.
        if (Personal.Any(d => Paths.Inside(p, d) || Paths.Inside(d, p)))
            return "it is, or holds, your own documents";
        // A folder straight under a root (Program Files, ProgramData, Users itself) is a
        // system folder even when nothing lower down in it is recognised.
        if (Path.GetDirectoryName(p) is { Length: <= 3 } && Path.GetFileName(p) is var own
            && (SharedName(own) || own.StartsWith('$')
                || own is "Users" or "ProgramData" or "Recovery" or "PerfLogs"
                    or "System Volume Information" or "Documents and Settings" or "Boot" or "EFI"))
            return "it is a system folder";
        // The first root that contains the path decides. The Start Menu roots come before Roaming
        // and ProgramData, which normally hold them. A Start Menu folder is therefore judged as
        // one, and not refused under "Microsoft".
        foreach (var root in new[] { UserPrograms, CommonPrograms, ProgramFiles, ProgramFilesX86, Local, LocalLow, Roaming, ProgramData })
        {
            // Each root itself is in Exact and was refused above. Only paths strictly below it go
            // on.
            if (!Paths.Inside(p, root) || p.Length == root.Length)
                continue;
            // The part below the root: Local\Foo\Bar gives ["Foo", "Bar"].
            var rest = p[(root.Length + 1)..].Split('\\');
            // Only a folder exactly one level under Packages is handled here. Anything deeper
            // falls to the shared-name test on "Packages" and is refused.
            if (root == Local && rest is ["Packages", var package])
            {
                // A Microsoft Store package's private storage, removed only once the
                // package is no longer installed.
                return !FamilyName().IsMatch(package) || StoreApps.Installed(package)
                    ? "it is a Store app's data folder and the app is still installed"
                    : null;
            }

            // With Program Files\Microsoft\Foo recorded as the install folder, rest is
            // ["Microsoft", "Foo"] and the folder passes. Program Files\Microsoft on its own has
            // one part and is refused.
            if (SharedName(rest[0]))
            {
                // An install folder the uninstaller recorded below a shared vendor folder
                // is the program's own, unless it lies in Common Files or a Windows folder.
                if (installFolder && rest.Length >= 2 && !SharedName(rest[^1])
                    && !rest[0].Equals("Common Files", StringComparison.OrdinalIgnoreCase)
                    && !rest[0].StartsWith("Windows", StringComparison.OrdinalIgnoreCase))
                    return null;
                return $"it is, or is inside, the shared folder \"{rest[0]}\"";
            }

            // Program Files may only be named by the folder the uninstaller recorded as the
            // program's install folder.
            if (!installFolder && (root == ProgramFiles || root == ProgramFilesX86))
                return "it is in Program Files but is not the program's install folder";
            // Below AppData, ProgramData or the Start Menu, any folder whose first part is not a
            // shared name passes.
            return null;
        }

        // A folder outside every root, such as C:\Games, passes only as the recorded install
        // folder.
        if (!installFolder)
            return "it is outside the places Sweep cleans (the install folder, AppData, ProgramData and the Start Menu)";
        return null;
    }

    /// <summary>
    /// Why this file must not be removed, null where it may be: a shortcut on the desktop
    /// or in the Start Menu, or a file in a folder that may itself be removed.
    /// </summary>
    public static string? FileRefusal(string path)
    {
        var p = Paths.Norm(path);
        var dir = Paths.Norm(Path.GetDirectoryName(p) ?? "");
        if (p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            // The desktop's own shortcuts are the one loose thing a program leaves behind.
            if (dir.Equals(Desktop, StringComparison.OrdinalIgnoreCase)
                || dir.Equals(PublicDesktop, StringComparison.OrdinalIgnoreCase))
                return null;
            // A shortcut inside the Start Menu's program folders.
            if (StartMenus.Any(m => Paths.Inside(dir, m)))
                return null;
        }
        // Any file on the desktop that is not a shortcut ends here.
        if (dir.Equals(Desktop, StringComparison.OrdinalIgnoreCase)
            || dir.Equals(PublicDesktop, StringComparison.OrdinalIgnoreCase))
            return "only shortcuts are removed from the desktop";
        // A file sitting in a folder every program shares is never taken; elsewhere the
        // same check applies as to the folder that holds it.
        if (Exact.Contains(dir))
            return "it is a loose file in a folder every program shares";
        // Passed as not the install folder, so a loose file anywhere in Program Files is refused.
        return FolderRefusal(dir, false);
    }

    /// <summary>
    /// "{" plus 36 characters plus "}" makes 38, so only the braced form is accepted.
    /// </summary>
    private static bool IsGuid(string s) => s.Length == 38 && s[0] == '{' && Guid.TryParse(s, out _);

    /// <summary>
    /// Whether a name under Classes belongs to Windows or is shared: an extension, a class
    /// Windows itself ships, a shared menu container or a system name prefix.
    /// </summary>
    public static bool CoreClass(string name) =>
        name.StartsWith('.') || CoreClasses.Contains(name) || MenuContainers.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.StartsWith("AppX", StringComparison.Ordinal)
        || name.StartsWith("ms-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("IE.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase);

    /// <summary>The class names Windows itself ships or every program shares.</summary>
    private static readonly HashSet<string> CoreClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "CLSID", "Interface", "TypeLib", "AppID", "MIME", "Local Settings",
        "SystemFileAssociations", "PROTOCOLS", "Component Categories", "Installer", "Record",
        "ActivatableClasses", "Extensions", "PackagedCom", "Applications", "WOW6432Node", "Media Type",
        "DirectShow", "Filter", "Licenses", "ms-settings", "http", "https", "file", "ftp", "mailto",
        "Unknown", "exefile", "dllfile", "batfile", "cmdfile", "comfile", "lnkfile", "regfile",
        "txtfile", "inffile", "inifile", "sysfile", "piffile", "scrfile", "Msi.Package", "Msi.Patch",
        "htmlfile", "mhtmlfile", "xmlfile", "jpegfile", "pngfile", "giffile", "icofile", "themefile",
        "CompressedFolder", "Shell", "Paint.Picture", "Windows.IsoFile", "Windows.VhdFile", "VBSFile",
        "JSFile", "WSFFile", "AudioCD", "DVD", "Network", "Printers", "Stack", "Search",
        "Results", "Launcher.SystemSettings",
    };

    private static readonly string[] ValueKeys =
    {
        @"Microsoft\Windows\CurrentVersion\Run",
        @"Microsoft\Windows\CurrentVersion\RunOnce",
        @"Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
        @"Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32",
        @"Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder",
    };

    private static (string Hive, string[] Parts)? UnderSoftware(string key)
    {
        var parts = key.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Only the short hive names HKLM and HKCU are recognised, and there must be a part below
        // SOFTWARE. HKLM\SOFTWARE\WOW6432Node\Vendor\App gives ("HKLM", ["Vendor", "App"]).
        if (parts.Length < 3 || parts[0] is not ("HKLM" or "HKCU")
            || !parts[1].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase))
            return null;
        var rest = parts.Skip(2).ToList();
        if (rest[0].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase))
            rest.RemoveAt(0);
        // A key that is only SOFTWARE\WOW6432Node leaves nothing and is refused.
        return rest.Count == 0 ? null : (parts[0], rest.ToArray());
    }

    public static string? RegistryRefusal(string key, string kind, string valueName)
    {
        if (UnderSoftware(key) is not { Parts: var parts })
            return "it is outside the Software part of the registry";
        var below = string.Join('\\', parts);
        // The value's key must match a listed key exactly, so a child key of Run does not match.
        // An empty value name is the key's default value, and it never passes.
        if (kind == "regvalue")
        {
            // Start-up commands and their start-up approvals.
            if (ValueKeys.Any(k => k.Equals(below, StringComparison.OrdinalIgnoreCase)) && valueName != "")
                return null;
            // A preview handler is listed under its class id.
            if (below.Equals(@"Microsoft\Windows\CurrentVersion\PreviewHandlers", StringComparison.OrdinalIgnoreCase)
                && IsGuid(valueName))
                return null;
            if (below.Equals("RegisteredApplications", StringComparison.OrdinalIgnoreCase) && valueName != "")
                return null;
            // OpenWithProgIDs lists programs that can open an extension in Open With.
            if (MatchesPartsShape("Classes", "?", "OpenWithProgids") && parts[1].StartsWith('.') && valueName != "")
                return null;
            return "single values are only removed from the start-up keys, the open-with lists and the lists of registered programs";
        }

        // Under Classes only a single class, a program's own file type or a handler below an
        // extension or a shared menu is removed.
        if (parts[0].Equals("Classes", StringComparison.OrdinalIgnoreCase))
        {
            // The WOW6432Node view of Classes is judged like the main one.
            var components = parts.Skip(1).ToArray();
            if (components.Length > 0 && components[0].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase))
                components = components.Skip(1).ToArray();
            bool MatchesComponentShape(params string[] shape) => components.Length == shape.Length && shape.Select((s, i) =>
                s == "?" || s.Equals(components[i], StringComparison.OrdinalIgnoreCase)).All(x => x);
            string? Refuse()
            {
                if (components.Length == 0) return "it is the file-type root";
                // Classes\CLSID\{guid} passes. CLSID itself, or a key below one component's key,
                // is refused.
                if (components[0].Equals("CLSID", StringComparison.OrdinalIgnoreCase))
                    return components.Length == 2 && IsGuid(components[1]) ? null
                        : "only a single component's key is removed from CLSID";
                // Classes\.txt\shellex\{guid} passes; .txt itself never does.
                if (components[0].StartsWith('.'))
                    // A handler registered by its class id under an extension's shellex key.
                    return MatchesComponentShape("?", "shellex", "?") && IsGuid(components[2]) ? null
                        : "file extensions themselves are never removed";
                if (components[0].Equals("Applications", StringComparison.OrdinalIgnoreCase))
                    return components.Length == 2 ? null : "only a single program's key is removed from Applications";
                // Classes\*\shell\Open with X gives ["*", "shell", "Open with X"] and passes.
                // Classes\*\shell itself is refused. The Background shapes only match under
                // Directory.
                if (MenuContainers.Contains(components[0], StringComparer.OrdinalIgnoreCase))
                    // A context-menu entry is one program's own key under a shared container;
                    // the container itself stays.
                    return MatchesComponentShape("?", "shell", "?")
                            || MatchesComponentShape("?", "shellex", "ContextMenuHandlers", "?")
                            || MatchesComponentShape("Directory", "Background", "shell", "?")
                            || MatchesComponentShape("Directory", "Background", "shellex", "ContextMenuHandlers", "?")
                        ? null
                        : "only a single context-menu entry is removed from a shared menu";
                // A file type of its own, unless Windows ships it or it is shared.
                return components.Length == 1 && !CoreClass(components[0])
                    ? null : "it is a file type that belongs to Windows or is shared";
            }
            return Refuse();
        }
        // Everything else under Microsoft is refused, including the Uninstall key itself.
        if (parts[0].Equals("Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            // Under Microsoft only a single Uninstall or App Paths entry is taken.
            if (!MatchesPartsShape("Microsoft", "Windows", "CurrentVersion", "Uninstall", "?")
                && !MatchesPartsShape("Microsoft", "Windows", "CurrentVersion", "App Paths", "?"))
                return "it is inside Microsoft's part of the registry";
            return null;
        }
        if (SharedName(parts[0]))
            return $"it is, or is inside, the shared key \"{parts[0]}\"";
        // A vendor key and one program key below it, such as Vendor\Program, pass.
        // Vendor\Program\Settings is refused.
        if (parts.Length > 2)
            return "it is deeper than a program's own key";
        return null;

        // Declared after the return; a local function can be called anywhere in its method.
        bool MatchesPartsShape(params string[] shape) => parts.Length == shape.Length && shape.Select((s, i) =>
            s == "?" || s.Equals(parts[i], StringComparison.OrdinalIgnoreCase)).All(x => x);
    }

    /// <summary>
    /// A service is only removed when it is a program's own, not a driver, and does not
    /// run from the Windows folder.
    /// </summary>
    private static string? ServiceRefusal(string name)
    {
        // Any failure while reading the key refuses rather than allows.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{name}");
            if (key is null) return "the service is no longer there";
            // Type 0x10 is a service of its own, 0x20 a share of one; a driver (0x01, 0x02)
            // is the system's and is never a program's to remove, whatever path it names.
            if (key.GetValue("Type") is not int type || (type & 0x30) == 0)
                return "it is a driver, not a program's service";
            var exe = Cmd.Program(key.GetValue("ImagePath") as string ?? "");
            // An ImagePath that yields no program is refused as well.
            return exe == "" || Paths.Inside(Paths.Norm(exe), Windows)
                ? "it runs from the Windows folder" : null;
        }
        catch (Exception ex) { return $"it could not be checked: {ex.Message}"; }
    }

    /// <summary>
    /// Why this leftover must not be removed, null where it may be — the last check
    /// before anything is deleted.
    /// </summary>
    public static string? Refusal(Leftover it) => it.Kind switch
    {
        "folder" => FolderRefusal(it.Path, installFolder: it.Group == Groups.Install),
        "file" => FileRefusal(it.Path),
        "regkey" or "regvalue" => RegistryRefusal(it.Path, it.Kind, it.ValueName),
        "task" => it.Path.StartsWith('\\') && !it.Path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)
            ? null : "Windows' own tasks are never removed",
        "service" => ServiceRefusal(it.Path),
        _ => "Sweep does not know what it is",
    };

    /// <summary>The name of an installed program living in this folder, for the warning.</summary>
    public static string? SharedWith(string folder, IEnumerable<InstalledApp> others)
    {
        var p = Paths.Norm(folder);
        foreach (var o in others)
        {
            // A program with no recorded location is never matched.
            if (o.Location == "") continue;
            // Both ways: the folder lies inside that program's location, or holds it. The first
            // match wins.
            if (Paths.Inside(o.Location, p) || Paths.Inside(p, o.Location))
                return o.Name;
        }
        return null;
    }
}
