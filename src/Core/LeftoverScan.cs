/*
 * Builds the list of things one program left behind: folders, shortcuts, registry keys and values,
 * scheduled tasks and services that either carry the program's names or point into its recorded
 * install folder. Run constructs the scan, whose constructor strips from the program's name lists
 * every name that another still-installed program also claims. Run then calls each search as its
 * own step; a step that throws is only logged. Every search hands its candidates to Add, which
 * merges duplicates, drops what Guard refuses or what another installed program shares, and
 * records size and admin need. Later searches read earlier results, so the step order matters.
 */
using System.IO;
using Microsoft.Win32;

namespace Sweep.Core;

/// <summary>
/// Finds what a program left behind after its uninstaller was done.
/// It only reports things the program's own files put there: the install folder
/// if it has gone, the rest of its publisher's folder it owned outright,
/// shortcuts that point at things that no longer exist, its uninstall entry,
/// and the registry keys, start-up entries, scheduled tasks, services,
/// file types and right-click entries it registered.
/// It never looks outside the program's own name and files:
/// another program's folder is never reported,
/// because it may not be leftovers at all.
/// </summary>
public sealed class LeftoverScan
{
    /// <summary>
    /// The program being scanned; its Name is stamped on every Leftover, and its Location,
    /// Publisher, Msi and Kind flags steer the searches.
    /// </summary>
    private readonly InstalledApp _app;
    /// <summary>
    /// Every installed program except this one, matched by Id. Add uses it to refuse folders
    /// another program lives in.
    /// </summary>
    private readonly List<InstalledApp> _others;
    /// <summary>
    /// The recorded or derived install folder. An empty string means none is known, and every check
    /// tied to the folder then fails or returns early.
    /// </summary>
    private readonly string _loc;
    /// <summary>
    /// The three name lists NameMatch tests against. A hit in _strong counts anywhere. A hit in
    /// _inner counts fully only inside a publisher folder or key. A hit in _weak is never more than
    /// Possible.
    /// </summary>
    private readonly List<string> _strong;
    private readonly List<string> _inner;
    private readonly List<string> _weak;
    /// <summary>
    /// Normalised forms of this program's publisher name. IsPublisher and the publisher-folder
    /// branches test against them.
    /// </summary>
    private readonly List<string> _publishers;
    /// <summary>
    /// True when another installed program has the same publisher, or has a name starting with one
    /// of this publisher's forms. Every publisher-named folder or key is then left alone.
    /// </summary>
    private readonly bool _publisherShared;
    private readonly HashSet<string> _otherNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Results keyed by Leftover.Key, so one path found by two searches is kept once.
    /// RegisteredPrograms reads this while the scan is still running.
    /// </summary>
    private readonly Dictionary<string, Leftover> _found = new();

    private LeftoverScan(InstalledApp app, List<InstalledApp> installedNow)
    {
        _app = app;
        // Excluding by Id keeps the program from counting as its own competitor, which would
        // otherwise empty its name lists.
        _others = installedNow.Where(o => o.Id != app.Id).ToList();
        _loc = app.Location;
        _strong = Names.Strong(app);
        _inner = Names.Inner(app, _strong);
        _publishers = Names.Publishers(app.Publisher);
        _weak = Names.Weak(app, _strong);

        // Names, file and folder names, and publishers of every other program still installed.
        // Needed to refuse anything, publisher or shared names included.
        var otherPublishers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in _others)
        {
            // A name list built the same way as this program's, so both sides are compared on
            // equal terms.
            var s = Names.Strong(o);
            // Every file and folder name a program has installed it under is as good
            // a claim as its own list name: ticking "Ableton Live 12.3.11" from under a
            // co-installed "Ableton Live 12 Suite" is wrong.
            foreach (var n in s.Concat(Names.Inner(o, s)))
            {
                _otherNames.Add(n);
            }

            foreach (var p in Names.Publishers(o.Publisher))
            {
                otherPublishers.Add(p);
            }
        }

        // Removing shared names before any search runs means a name that another installed program
        // also uses can never produce a match.
        _strong.RemoveAll(_otherNames.Contains);
        _inner.RemoveAll(_otherNames.Contains);
        _weak.RemoveAll(_otherNames.Contains);
        // The StartsWith test also counts another program as sharing the publisher when only its
        // name shows it. For example, publisher form "acme" and another program named "acme
        // studio" make the publisher shared.
        _publisherShared = _publishers.Any(p =>
            otherPublishers.Contains(p) || _otherNames.Any(n => n.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Entry point. It makes a fresh scan for each call, runs the searches, and returns the sorted
    /// results; nothing is kept between calls.
    /// </summary>
    public static List<Leftover> Run(InstalledApp app, List<InstalledApp> installedNow)
    {
        // One place being unreadable must not discard what the others found.
        void Step(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Log.Write($"Leftover scan ({what}) for {app.Name}: {e.Message}");
            }
        }

        var scan = new LeftoverScan(app, installedNow);

        // A Store app is only checked for its package data folder. None of the install-folder,
        // registry or shortcut searches apply to it.
        if (app.Kind == AppKind.Store)
        {
            Step("package data", scan.PackageData);
        }
        else
        {
            // Order matters here. Components collects the component keys that its later checks
            // rely on. RegisteredPrograms must stay last, because it only matches keys that
            // earlier steps already put in _found.
            Step("install folder", scan.InstallFolder);
            Step("data folders", scan.DataFolders);
            Step("shortcuts", scan.Shortcuts);
            Step("uninstall entry", scan.UninstallEntry);
            Step("registry keys", scan.SoftwareKeys);
            Step("app paths", scan.AppPaths);
            Step("startup entries", scan.StartupEntries);
            Step("scheduled tasks", scan.Tasks);
            Step("services", scan.Services);
            Step("file types", scan.FileTypes);
            Step("context menus", scan.ContextMenus);
            Step("components", scan.Components);
            Step("registered programs", scan.RegisteredPrograms);
        }

        // Sorted by each group's position in Groups.Order, then by Confidence, then by path
        // ignoring case. A group missing from Groups.Order gets index -1 and sorts first.
        return scan._found.Values
            .OrderBy(l => Array.IndexOf(Groups.Order, l.Group))
            .ThenBy(l => l.Confidence)
            .ThenBy(l => l.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Single gate for every result. It merges duplicates, applies Guard's refusals, refuses
    /// folders shared with other programs, and fills in Size and Admin for new entries.
    /// </summary>
    private void Add(string kind, string group, string path, Conf conf, string reason, string valueName = "")
    {
        var l = new Leftover
        {
            Kind = kind,
            Group = group,
            Path = path,
            ValueName = valueName,
            Confidence = conf,
            Reason = reason,
            App = _app.Name,
            Ticked = conf == Conf.Certain
        };

        // A second find of the same Key only replaces confidence, reason and tick, and only when
        // the new Confidence compares lower than the stored one. Size and Admin from the first
        // find stay as they were.
        if (_found.TryGetValue(l.Key, out var existing))
        {
            if (conf < existing.Confidence)
            {
                existing.Confidence = conf;
                existing.Reason = reason;
                existing.Ticked = conf == Conf.Certain;
            }

            return;
        }

        // One fixed list: what the report says it never touches is the same
        // thing it will not delete.
        if (Guard.Refusal(l) is { } refused)
        {
            Log.Write($"Leftover scan for {_app.Name}: left alone {l.Shown} because {refused}.");
            return;
        }

        // Only the "folder" kind is checked against other programs' locations. Files and registry
        // entries skip this test.
        if (kind == "folder")
        {
            // Never a folder another installed program also lives in: the bundled
            // Redistributables inside another game's folder, say.
            var sharer = Guard.SharedWith(path, _others);
            if (sharer != null)
            {
                Log.Write(
                    $"Leftover scan for {_app.Name}: left alone {path} because {sharer} is installed there.");
                return;
            }
        }

        if (l.IsFile)
        {
            // Size comes from Native.FolderSize for files too, and is clamped so a negative return
            // shows as 0.
            l.Size = Math.Max(0, Native.FolderSize(path));
            // A filesystem entry needs admin only when it is outside the user's profile and
            // Native.CanDelete reports it cannot be removed.
            l.Admin = !Paths.Inside(Paths.Norm(path), Guard.Profile) && !Native.CanDelete(path);
        }
        else
        {
            // Registry and system entries are judged by kind alone. Services always need admin,
            // tasks never by this rule, and any other entry does when its path starts with HKLM.
            l.Admin = kind == "service" || (kind != "task" && path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase));
        }

        _found[l.Key] = l;
    }

    /// <summary>
    /// True when the program that a command line starts sits in the install folder. Cmd.Program
    /// pulls the program out of the command, and IsUnder does the test.
    /// </summary>
    private bool FromInstallFolder(string command) =>
        _loc != "" && !string.IsNullOrWhiteSpace(command) && IsUnder(Cmd.Program(command), command);

    /// <summary>
    /// For values that hold a bare path rather than a command line. Surrounding quotes are stripped
    /// for the rooted test, and relative paths never count.
    /// </summary>
    private bool InInstallFolder(string file) =>
        _loc != "" && !string.IsNullOrWhiteSpace(file) && Path.IsPathRooted(file.Trim('"')) && Paths.Inside(Paths.Norm(file), _loc);

    private bool IsUnder(string program, string command)
    {
        // The usual case: the command's program is a rooted path inside _loc.
        if (program != "" && Path.IsPathRooted(program) && Paths.Inside(Paths.Norm(program), _loc))
        {
            return true;
        }

        // C:\WINDOWS\system32\svchost.exe -k <group> is shared with every other service, so
        // this is the one place Cmd.Program names something that is not the program itself.
        return program != "" && Paths.Inside(Paths.Norm(program), Guard.Windows)
                             && command.Contains(_loc + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// How a name relates to this program: named after it,
    /// the program's short name buried inside its publisher's folder,
    /// its publisher's name on its own, or one of its file names.
    /// </summary>
    private (Conf Conf, string Reason)? NameMatch(string name, string what, bool insidePublisher = false)
    {
        // Matching runs on Names.Normalise output, the same form the name lists are compared in.
        var n = Names.Normalise(name);
        if (_inner.Contains(n))
        {
            // Inside the program's publisher folder or key, a short name counts like a full one:
            // under 4 characters it is Possible, otherwise Likely. Outside one, it is always
            // Possible. For example, "abc" inside the publisher folder gives Possible, and "abcd"
            // gives Likely.
            return insidePublisher
                ? (n.Length < 4 ? Conf.Possible : Conf.Likely,
                    $"The {what} is named after the program (\"{name}\")." )
                : (Conf.Possible,
                    $"The {what} has the program's short name (\"{name}\"), but is not inside its publisher's {what}, so another program could own it.");
        }

        if (_strong.Contains(n))
        {
            // A strong name that is also a publisher form gives no match at all while the
            // publisher is shared. This keeps a folder named after a shared publisher from being
            // claimed through the name lists.
            return _publishers.Contains(n) && _publisherShared
                ? null
                : (n.Length < 4 ? Conf.Possible : Conf.Likely,
                    $"The {what} is named after the program (\"{name}\")." );
        }

        if (_weak.Contains(n))
        {
            // File-derived names never rise above Possible, so they are never ticked by default.
            return (Conf.Possible,
                $"The {what} has the name of one of the program's files (\"{name}\"), which other programs could share." );
        }

        return null;
    }

    /// <summary>
    /// Compares the normalised name against the publisher forms only, not against any program name.
    /// </summary>
    private bool IsPublisher(string name) => _publishers.Contains(Names.Normalise(name));

    // ------------------------------------------------------------------ the folders

    private void InstallFolder()
    {
        // Nothing is reported when no folder is known or it no longer exists. The publisher-parent
        // check below is skipped too, because it returns early.
        if (_loc == "" || !Directory.Exists(_loc))
        {
            return;
        }

        // Whether the folder's own name is one of the program's strong names. Only the
        // derived-location branch uses this.
        var named = _strong.Contains(Names.Normalise(Path.GetFileName(_loc)));
        // Counting is capped at 20000. When big is set, the note reads "more than" that count
        // instead of an exact figure.
        var (n, big) = Native.CountFiles(_loc, 20000);
        var note = n == 0
            ? " It is empty."
            : " It still holds " + (big ? "more than " : "") + Fmt.Count(n, "file", "files") + ".";
        // The install folder counts as in a known place when it lies under Program Files (either),
        // local, local-low or roaming AppData, or ProgramData.
        var known = new[] { Guard.ProgramFiles, Guard.ProgramFilesX86, Guard.Local, Guard.LocalLow, Guard.Roaming, Guard.ProgramData }
            .Any(r => Paths.Inside(_loc, r));

        // Only an uninstaller's own recorded folder, in a known root, is certain.
        // One that was worked out (msiexec/Steam/Rockstar/Epic with no folder recorded)
        // is never certain, wherever it sits.
        if (_app.LocationDerived)
        {
            // A derived location is Likely only when it is both named after the program and in a
            // known root. Otherwise it is Possible.
            Add("folder", Groups.Install, _loc, named && known ? Conf.Likely : Conf.Possible,
                "The folder the program's uninstaller was in. Its uninstall entry named no install folder, so this is worked out, not recorded." + note);
        }
        else if (IsPublisher(Path.GetFileName(_loc)) && _publisherShared)
        {
            Log.Write($"Leftover scan for {_app.Name}: install folder {_loc} is named after a publisher with other programs installed; left alone.");
        }
        else
        {
            if (!known)
            {
                Add("folder", Groups.Install, _loc, Conf.Possible,
                    "The install folder recorded in the program's own uninstall entry. It is outside Program Files and AppData, in a place where programs often keep your own work beside themselves (projects, sites, saved games), so look inside before ticking it." + note);
            }
            else
            {
                Add("folder", Groups.Install, _loc, Conf.Certain,
                    "The install folder recorded in the program's own uninstall entry." + note);
            }
        }

        var parent = Path.GetDirectoryName(_loc);
        // The parent is offered only when it is named after an unshared publisher and every entry
        // in it equals the install folder. For example, Pub\App with nothing else inside Pub makes
        // Pub Likely.
        if (parent != null && IsPublisher(Path.GetFileName(parent)) && !_publisherShared && Directory.Exists(parent) &&
            Directory.EnumerateFileSystemEntries(parent).All(e => e.Equals(_loc, StringComparison.OrdinalIgnoreCase)))
        {
            Add("folder", Groups.Install, parent, Conf.Likely,
                "The publisher's folder around the install folder. It holds nothing else, and no other program from " + _app.Publisher + " is installed.");
        }
    }

    // (root, group) for everywhere a program can keep its own folders.
    private void DataFolders()
    {
        // Guard.DataRoots supplies each root together with the group its finds are filed under.
        // Roots that do not exist are skipped.
        foreach (var (root, group) in Guard.DataRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // Only the top-level folders of each root are examined here, plus one level inside
            // publisher folders below.
            foreach (var dir in SafeDirs(root))
            {
                var n = Path.GetFileName(dir);
                // Skips names Guard treats as shared, and any folder that contains or is the
                // install folder, since InstallFolder already judges that one.
                if (Guard.SharedName(n) || Paths.Inside(_loc, dir))
                {
                    continue;
                }

                if (NameMatch(n, "folder") is var (conf, reason))
                {
                    Add("folder", group, dir, conf, reason);
                }
                else if (IsPublisher(n))
                {
                    // Records whether any subfolder matched, which changes the wording of the
                    // publisher folder's own reason.
                    var deeper = false;
                    foreach (var d in SafeDirs(dir))
                    {
                        // Subfolders are matched with insidePublisher set, so the program's short
                        // name can reach Likely here. Any subfolder holding the install folder is
                        // skipped.
                        if (NameMatch(Path.GetFileName(d), "folder", true) is var (dc, dr) && !Paths.Inside(_loc, d))
                        {
                            Add("folder", group, d, dc, dr + " It is inside the publisher's folder \"" + n + "\".");
                            deeper = true;
                        }
                    }

                    // The publisher folder itself is offered as Possible, and only when no other
                    // installed program shares the publisher.
                    if (!_publisherShared)
                    {
                        Add("folder", group, dir, Conf.Possible,
                            $"The folder is named after the publisher (\"{n}\"). No other program from {_app.Publisher} is installed" +
                            (deeper ? ", but check that nothing else of yours is kept in it." : ", but it does not name the program itself."));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lists a folder's subfolders, or none if listing fails.
    /// </summary>
    private static IEnumerable<string> SafeDirs(string root)
    {
        try
        {
            // ToList runs the enumeration inside the try. Without it, an access error would be
            // thrown later, outside this catch, while the caller loops.
            return Directory.EnumerateDirectories(root).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private void PackageData()
    {
        // The empty check below matters. Path.Combine with an empty PackageFamily would give the
        // Packages folder itself, which would then be reported.
        var path = Path.Combine(Guard.Local, "Packages", _app.PackageFamily);
        if (_app.PackageFamily != "" && Directory.Exists(path))
        {
            Add("folder", Groups.AppData, path, Conf.Certain,
                "The Store app's own data folder, named after its package. Windows normally removes it with the app.");
        }
    }

    // ------------------------------------------------------------------ the files

    private void Shortcuts()
    {
        // Shortcut file -> confidence and reason
        var matched = new Dictionary<string, (Conf Conf, string Reason)>(StringComparer.OrdinalIgnoreCase);
        // Start Menus are searched recursively but skip reparse points, so junctions are not
        // followed. The desktops below are searched one level only.
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var flat = new EnumerationOptions { IgnoreInaccessible = true };

        var roots = Guard.StartMenus.Select(m => (path: m, opts: options))
            .Concat(new[] { (Guard.Desktop, flat), (Guard.PublicDesktop, flat) });
        foreach (var (root, enumOptions) in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(root, "*.lnk", enumOptions))
            {
                // A null target means the shortcut could not be read and is skipped. An empty
                // target is kept for the Windows Installer check further down.
                var target = Native.ShortcutTarget(file);
                if (target == null)
                {
                    continue;
                }

                var name = Path.GetFileNameWithoutExtension(file);
                // A shortcut into the install folder is Certain, whatever its name.
                if (InInstallFolder(target))
                {
                    matched[file] = (Conf.Certain, "The shortcut points into the removed install folder (" + target + ").");
                    continue;
                }

                // A shortcut whose rooted target is gone is reported only when its name is a
                // Likely match. Possible name matches are ignored here.
                if (target != "" && Path.IsPathRooted(target) && !File.Exists(target) && !Directory.Exists(target) &&
                    NameMatch(name, "shortcut") is var (conf, reason) && conf == Conf.Likely)
                {
                    matched[file] = (Conf.Likely, reason + " What it points at no longer exists (" + target + ").");
                }

                // Windows Installer writes advertised shortcuts that do not say what they open.
                // Anything else that publisher owns may still be around (Adobe Reader beside
                // Acrobat), so this is never certain.
                if (target == "" && _app.Msi && NameMatch(name, "shortcut") is var (mc, mr) && mc == Conf.Likely)
                {
                    matched[file] = (Conf.Possible, mr + " It is a Windows Installer shortcut that does not say what it opens.");
                }
            }
        }

        // A Start Menu folder that holds nothing but this program's shortcuts
        var done = new List<string>();
        foreach (var menu in Guard.StartMenus)
        {
            if (!Directory.Exists(menu))
            {
                continue;
            }

            // Shorter paths come first, so a parent folder is always judged before its subfolders.
            foreach (var dir in Directory.EnumerateDirectories(menu, "*", options).OrderBy(d => d.Length))
            {
                if (done.Any(d => Paths.Inside(dir, d)) || Guard.FolderRefusal(dir, false) != null)
                {
                    continue;
                }

                // Counts every file at any depth below the folder, ignoring desktop.ini, which
                // Explorer may write into any folder.
                var files = Directory.EnumerateFiles(dir, "*", options).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)).ToList();
                // The folder is taken only when every file in it is one of this program's matched
                // shortcuts. It takes the Max of their confidences, the one that sorts last. Its
                // shortcuts are then dropped so they are not also listed one by one.
                if (files.Count > 0 && files.All(matched.ContainsKey))
                {
                    Add("folder", Groups.Shortcuts, dir, files.Max(f => matched[f].Conf), "A Start Menu folder that holds only this program's shortcuts.");
                    done.Add(dir);
                    foreach (var f in files)
                    {
                        matched.Remove(f);
                    }
                }
                else if (files.Count == 0 && !Directory.EnumerateDirectories(dir).Any() &&
                         NameMatch(Path.GetFileName(dir), "Start Menu folder") is var (c, r) && c == Conf.Likely)
                {
                    Add("folder", Groups.Shortcuts, dir, Conf.Likely, r + " It is empty.");
                    done.Add(dir);
                }
            }
        }

        // Whatever was not covered by a whole folder is reported shortcut by shortcut.
        foreach (var (file, (conf, reason)) in matched)
        {
            Add("file", Groups.Shortcuts, file, conf, reason);
        }
    }

    private void UninstallEntry()
    {
        // The uninstall entry is offered only while Inventory.StillInstalled reports it present.
        if (Inventory.StillInstalled(_app))
        {
            Add("regkey", Groups.Registry, _app.RegistryPath, Conf.Certain, "The program's own entry in Windows' list of installed programs.");
        }
    }

    // ------------------------------------------------------------------ the registry

    private static readonly (string Hive, string Path)[] SoftwareRoots =
    {
        ("HKCU", "Software"),
        ("HKLM", "SOFTWARE"),
        ("HKLM", "SOFTWARE\\WOW6432Node")
    };

    /// <summary>
    /// File types and "Open with" entries are read from both the per-user and machine-wide Classes
    /// keys. They are kept as separate results, because the hive is part of each path.
    /// </summary>
    private static readonly (string Hive, string Path)[] ClassRoots =
    {
        ("HKCU", "Software\\Classes"),
        ("HKLM", "SOFTWARE\\Classes")
    };

    /// <summary>
    /// WOW6432Node holds the 32-bit registrations on 64-bit Windows, so both views of the
    /// machine-wide CLSID key are searched.
    /// </summary>
    private static readonly (string Hive, string Path)[] ComponentRoots =
    {
        ("HKCU", "Software\\Classes\\CLSID"),
        ("HKLM", "SOFTWARE\\Classes\\CLSID"),
        ("HKLM", "SOFTWARE\\Classes\\WOW6432Node\\CLSID")
    };

    /// <summary>
    /// Follows the same plan as DataFolders, applied to the top level of each Software key instead
    /// of to folders.
    /// </summary>
    private void SoftwareKeys()
    {
        foreach (var (hive, path) in SoftwareRoots)
        {
            // Inventory.Base turns the hive label into its base key. A missing Software path is
            // skipped.
            using var root = Inventory.Base(hive).OpenSubKey(path);
            if (root == null)
            {
                continue;
            }

            foreach (var name in root.GetSubKeyNames())
            {
                if (Guard.SharedName(name))
                {
                    continue;
                }

                var full = $"{hive}\\{path}\\{name}";
                if (NameMatch(name, "registry key") is var (conf, reason))
                {
                    Add("regkey", Groups.Registry, full, conf, reason);
                }
                else if (IsPublisher(name))
                {
                    using var pub = Open(root, name);
                    if (pub == null)
                    {
                        continue;
                    }

                    var deeper = false;
                    foreach (var sub in pub.GetSubKeyNames())
                    {
                        // Subkeys of a publisher key are matched with insidePublisher set, as with
                        // folders.
                        if (NameMatch(sub, "registry key", true) is var (c, r))
                        {
                            Add("regkey", Groups.Registry, full + "\\" + sub, c, r + " It is inside the publisher's key \"" + name + "\".");
                            deeper = true;
                        }
                    }

                    // The publisher key itself is Possible, and only when the publisher is not
                    // shared.
                    if (!_publisherShared)
                    {
                        Add("regkey", Groups.Registry, full, Conf.Possible,
                            $"The registry key is named after the publisher (\"{name}\"). No other program from {_app.Publisher} is installed" +
                            (deeper ? "." : ", but it does not name the program itself."));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Opens a subkey for reading and returns null on any exception, such as a denied key, so one
    /// unreadable key does not end its whole search.
    /// </summary>
    private static RegistryKey? Open(RegistryKey parent, string name)
    {
        try
        {
            return parent.OpenSubKey(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The key's default value when it is a string. Otherwise, including a null key, it is the
    /// empty string.
    /// </summary>
    private static string Default(RegistryKey? key) => key?.GetValue(null) as string ?? "";

    private void AppPaths()
    {
        foreach (var (hive, path) in SoftwareRoots)
        {
            var root = Inventory.Base(hive);
            var full = path + @"\Microsoft\Windows\CurrentVersion\App Paths";
            using var apps = root.OpenSubKey(full);
            if (apps == null)
            {
                continue;
            }

            // Each subkey here is named for an executable, and its default value gives that
            // executable's path.
            foreach (var exe in apps.GetSubKeyNames())
            {
                using var sub = Open(apps, exe);
                var value = Default(sub);
                // Only entries whose path lies in the install folder are reported, and they are
                // Certain.
                if (InInstallFolder(value))
                {
                    Add("regkey", Groups.Registry, $"{hive}\\{full}\\{exe}", Conf.Certain,
                        $"Tells Windows where to find {exe}: in the removed install folder ({value.Trim('"')}).");
                }
            }
        }
    }

    private void StartupEntries()
    {
        foreach (var (hive, path) in SoftwareRoots)
        {
            var root = Inventory.Base(hive);
            // Both the Run and RunOnce keys are searched under every Software root.
            foreach (var run in new[] { "Run", "RunOnce" })
            {
                var full = $@"{path}\Microsoft\Windows\CurrentVersion\{run}";
                using var key = root.OpenSubKey(full);
                if (key == null)
                {
                    continue;
                }

                foreach (var value in key.GetValueNames())
                {
                    // The unnamed default value is never treated as a start-up entry.
                    if (value == "")
                    {
                        continue;
                    }

                    // Read without expanding environment variables, so the text in the reason is
                    // exactly what is stored.
                    var data = key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (data == null || !FromInstallFolder(data))
                    {
                        continue;
                    }

                    // Reported as a value, with the value's name kept in ValueName and the key in
                    // Path.
                    Add("regvalue", Groups.Startup, $"{hive}\\{full}", Conf.Certain,
                        "Starts with Windows and runs from the removed install folder: " + data, value);

                    // Task Manager's record of whether it was switched off, in a well-known folder under the same hive.
                    var approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" +
                                   (path.Contains("WOW6432Node") ? "Run32" : "Run");
                    using var sa = root.OpenSubKey(approved);
                    // Task Manager's switch is offered only for Run entries, and only when a value
                    // of the same name exists.
                    if (run == "Run" && sa?.GetValue(value) != null)
                    {
                        Add("regvalue", Groups.Startup, $"{hive}\\{approved}", Conf.Certain,
                            "Task Manager's on/off switch for the start-up entry \"" + value + "\" above.", value);
                    }
                }
            }
        }
    }

    private void Tasks()
    {
        // Without a known install folder, no task can be tied to the program.
        if (_loc == "")
        {
            return;
        }

        // The Task Scheduler is reached through late binding.
        var type = Type.GetTypeFromProgID("Schedule.Service");
        if (type == null)
        {
            return;
        }

        // Connect with no arguments attaches to the local Task Scheduler as the current user. Walk
        // then starts from the root folder.
        dynamic service = Activator.CreateInstance(type);
        service.Connect();
        Walk(service.GetFolder(@"\"));
    }

    private void Walk(dynamic folder)
    {
        // Flag 1 is the Task Scheduler's flag for including hidden tasks.
        foreach (dynamic task in folder.GetTasks(1))
        {
            try
            {
                foreach (dynamic action in task.Definition.Actions)
                {
                    // Action type 0 is an executable action; other action types are ignored.
                    if ((int)action.Type == 0)
                    {
                        // Paths may hold environment variables. They are expanded before the
                        // folder test, and a null path or argument string becomes empty.
                        string program = Environment.ExpandEnvironmentVariables((string)action.Path ?? "");
                        string arguments = (string)action.Arguments ?? "";
                        // The second test wraps the program in quotes and appends its arguments,
                        // so a host program outside the folder still counts through IsUnder when
                        // its arguments name the folder.
                        if (InInstallFolder(program) || FromInstallFolder("\"" + program + "\" " + arguments))
                        {
                            Add("task", Groups.Tasks, (string)task.Path, Conf.Certain,
                                "Runs a program from the removed install folder: " + program);
                            // One matching action is enough; break keeps the task from being added
                            // again for its other actions.
                            break;
                        }
                    }
                }
            }
            catch
            {
                // old tasks can refuse to report their actions
            }
        }

        // Subfolders are walked recursively, except the top-level \Microsoft folder, so its whole
        // subtree is never searched.
        foreach (dynamic sub in folder.GetFolders(0))
        {
            if (!((string)sub.Path).Equals(@"\Microsoft", StringComparison.OrdinalIgnoreCase))
            {
                Walk(sub);
            }
        }
    }

    private void Services()
    {
        // Services are tied to the program only through the install folder, so none can match
        // without one.
        if (_loc == "")
        {
            return;
        }

        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (services == null)
        {
            return;
        }

        foreach (var name in services.GetSubKeyNames())
        {
            using var key = Open(services, name);

            // Only user mode programs, not drivers
            if (key?.GetValue("Type") is not int type || (type & 0x30) == 0)
            {
                continue;
            }

            var image = key.GetValue("ImagePath") as string ?? "";
            // FromInstallFolder also covers shared-host services whose command line names the
            // install folder, through the svchost branch in IsUnder.
            if (FromInstallFolder(image))
            {
                // The path is the bare service name, and Add always marks services as needing
                // admin.
                Add("service", Groups.Services, name, Conf.Certain, "A Windows service that runs from the removed install folder: " + image);
            }
        }
    }

    /// <summary>
    /// True only when the key has a shell subkey, every verb with a non-empty command runs from the
    /// install folder, and there is at least one such verb. For example, open and edit both from
    /// the folder give true; one of them from elsewhere gives false.
    /// </summary>
    private bool AllCommandsOurs(RegistryKey? typeKey)
    {
        using var shell = typeKey?.OpenSubKey("shell");
        if (shell == null)
        {
            return false;
        }

        var seen = 0;
        foreach (var verb in shell.GetSubKeyNames())
        {
            using var command = shell.OpenSubKey(verb + @"\command");
            var data = Default(command);
            // A verb with no command is ignored rather than counted against the type.
            if (data == "")
            {
                continue;
            }

            if (!FromInstallFolder(data))
            {
                return false;
            }

            seen++;
        }

        return seen > 0;
    }

    private void FileTypes()
    {
        if (_loc == "")
        {
            return;
        }

        foreach (var (hive, path) in ClassRoots)
        {
            var root = Inventory.Base(hive);
            using var classes = root.OpenSubKey(path);
            if (classes == null)
            {
                continue;
            }

            // Filled per hive, so an OpenWithProgids value is matched only against types removed
            // in the same Classes key.
            var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = classes.GetSubKeyNames();
            foreach (var type in names)
            {
                // Classes Guard marks as core are never judged, whatever their commands say.
                if (Guard.CoreClass(type))
                {
                    continue;
                }

                using var key = Open(classes, type);
                if (!AllCommandsOurs(key))
                {
                    continue;
                }

                Add("regkey", Groups.Associations, $"{hive}\\{path}\\{type}", Conf.Certain,
                    "The file type \"" + type + "\": everything it opens with is in the removed install folder.");
                removed.Add(type);
            }

            // "Open with" entries keyed by executable name are judged by the same all-commands
            // rule.
            using var apps = classes.OpenSubKey("Applications");
            if (apps != null)
            {
                foreach (var exe in apps.GetSubKeyNames())
                {
                    using var key = Open(apps, exe);
                    if (AllCommandsOurs(key))
                    {
                        Add("regkey", Groups.Associations, $"{hive}\\{path}\\Applications\\{exe}", Conf.Certain,
                            "The \"Open with\" entry for " + exe + ", which is in the removed install folder.");
                    }
                }
            }

            // A value in ".pdf\OpenWithProgids" pointing at a key we removed is a dead offer
            if (removed.Count == 0)
            {
                continue;
            }

            // Only extension keys, which start with a dot, are searched for OpenWithProgids lists.
            foreach (var ext in names.Where(n => n.StartsWith('.')))
            {
                using var owp = Open(classes, ext + @"\OpenWithProgids");
                if (owp == null)
                {
                    continue;
                }

                foreach (var value in owp.GetValueNames())
                {
                    // A value naming a type removed above is Likely, not Certain.
                    if (removed.Contains(value))
                    {
                        Add("regvalue", Groups.Associations, $"{hive}\\{path}\\{ext}\\OpenWithProgids", Conf.Likely,
                            $"Offers the file type \"{value}\" for {ext} files, and that file type is listed above for removal.", value);
                    }
                }
            }
        }
    }

    private void ContextMenus()
    {
        if (_loc == "")
        {
            return;
        }

        foreach (var (hive, path) in ClassRoots)
        {
            var root = Inventory.Base(hive);
            using var classes = root.OpenSubKey(path);
            if (classes == null)
            {
                continue;
            }

            // The containers Guard lists, plus the background of a folder window, are searched for
            // both plain verbs and shell extensions.
            foreach (var here in Guard.MenuContainers.Append(@"Directory\Background"))
            {
                // The shell key is closed before the handlers key is opened, because of the inner
                // using block.
                using (var shell = Open(classes, here + @"\shell"))
                {
                    if (shell != null)
                    {
                        foreach (var verb in shell.GetSubKeyNames())
                        {
                            using var command = Open(shell, verb + @"\command");
                            var data = Default(command);
                            // FromInstallFolder returns false for an empty command, so verbs
                            // without one are skipped.
                            if (FromInstallFolder(data))
                            {
                                Add("regkey", Groups.ContextMenu, $@"{hive}\{path}\{here}\shell\{verb}", Conf.Certain,
                                    "A right-click menu entry that runs from the removed install folder: " + data);
                            }
                        }
                    }
                }

                using var handlers = Open(classes, here + @"\shellex\ContextMenuHandlers");
                if (handlers == null)
                {
                    continue;
                }

                // A right-click entry is the Windows-side home for an add-in,
                // and its library is registered in CLSID rather than here
                foreach (var entry in handlers.GetSubKeyNames())
                {
                    using var sub = Open(handlers, entry);
                    var target = Default(sub);
                    // A handler names its component either in its default value or, when that is
                    // empty, through its own key name.
                    target = target is { Length: > 0 } ? target.Trim() : entry;

                    if (!Guid.TryParse(target, out var g))
                    {
                        continue;
                    }

                    // Rewritten in braced, upper-case form so the CLSID can be joined into a
                    // registry path. Registry key names ignore case, so the lookup is unaffected.
                    target = g.ToString("B").ToUpperInvariant();
                    // The entry is reported only when at least one hive registers the component's
                    // library inside the install folder.
                    var servers = Component(target);
                    if (servers.Count == 0)
                    {
                        continue;
                    }

                    Add("regkey", Groups.ContextMenu, $@"{hive}\{path}\{here}\shellex\ContextMenuHandlers\{entry}", Conf.Certain,
                        "A right-click menu extension whose library is in the removed install folder (" + servers[0].File + ").");

                    // Each hive's component key is reported as well, under the context menu group.
                    foreach (var (key, file) in servers)
                    {
                        Add("regkey", Groups.ContextMenu, key, Conf.Certain,
                            "The component behind that menu extension; its library is in the removed install folder (" + file + ").");
                    }
                }
            }
        }
    }

    private void Components()
    {
        if (_loc == "")
        {
            return;
        }

        // Every COM class whose library is in the install folder: COM objects, the
        // preview handlers and the folder integrations are all registered here and
        // run inside Explorer and other programs' processes.
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set collects CLSIDs across all three roots, so the later checks match a component
        // removed from any hive.
        foreach (var (hive, path) in ComponentRoots)
        {
            var root = Inventory.Base(hive);
            using var classes = root.OpenSubKey(path);
            if (classes == null)
            {
                continue;
            }

            foreach (var clsid in classes.GetSubKeyNames())
            {
                var file = "";
                foreach (var model in new[] { "InprocServer32", "LocalServer32" })
                {
                    using var key = Open(classes, clsid + @"\" + model);
                    var data = Default(key);
                    // InprocServer32 holds a library path and is tested as a path. LocalServer32
                    // holds a command line and is tested as a command. When both match, file keeps
                    // the LocalServer32 value, since it is checked second.
                    if (model == "InprocServer32" ? InInstallFolder(data) : FromInstallFolder(data))
                    {
                        file = data.Trim('"');
                    }
                }

                if (file != "")
                {
                    Add("regkey", Groups.Registry, $@"{hive}\{path}\{clsid}", Conf.Certain,
                        "A registered component whose file is in the removed install folder (" + file + ").");
                    // Component key names are collected here; the preview-handler and shellex
                    // checks below compare against them, ignoring case.
                    removed.Add(clsid);
                }
            }
        }

        // With no component removed, neither of the later checks can match anything.
        if (removed.Count == 0)
        {
            return;
        }

        // An entry in the preview handlers list named after a removed component is dead.
        foreach (var (hive, path) in SoftwareRoots)
        {
            var key = path + @"\Microsoft\Windows\CurrentVersion\PreviewHandlers";
            var root = Inventory.Base(hive);
            using var handlers = root.OpenSubKey(key);
            if (handlers == null)
            {
                continue;
            }

            // Values in this list are named by component CLSID; the data shown in the reason is
            // the handler's description.
            foreach (var value in handlers.GetValueNames())
            {
                if (removed.Contains(value))
                {
                    Add("regvalue", Groups.Registry, $@"{hive}\{key}", Conf.Certain,
                        $"Lists the preview handler \"{handlers.GetValue(value)}\", a component that is listed above for removal.", value);
                }
            }
        }

        foreach (var (hive, path) in ClassRoots)
        {
            var root = Inventory.Base(hive);
            using var classes = root.OpenSubKey(path);
            if (classes == null)
            {
                continue;
            }

            // Each extension's shellex subkeys name a component in their default value, and that
            // is what is compared.
            foreach (var type in classes.GetSubKeyNames().Where(n => n.StartsWith('.')))
            {
                using var shellex = Open(classes, type + @"\shellex");
                if (shellex == null)
                {
                    continue;
                }

                foreach (var entry in shellex.GetSubKeyNames())
                {
                    using var sub = Open(shellex, entry);
                    if (removed.Contains(Default(sub).Trim()))
                    {
                        Add("regkey", Groups.Associations, $@"{hive}\{path}\{type}\shellex\{entry}", Conf.Certain,
                            "Ties " + type + " files to a component that is listed above for removal.");
                    }
                }
            }
        }
    }

    private void RegisteredPrograms()
    {
        // A RegisteredApplications value that points at a key listed for removal is dead.
        var keys = _found.Values.Where(l => l.Kind == "regkey").Select(l => l.Path).ToList();

        foreach (var (hive, path) in SoftwareRoots)
        {
            var reg = path + @"\RegisteredApplications";
            var root = Inventory.Base(hive);
            using var apps = root.OpenSubKey(reg);
            if (apps == null)
            {
                continue;
            }

            foreach (var value in apps.GetValueNames())
            {
                // Skips the default value, non-string data and empty data.
                if (value == "" || apps.GetValue(value) is not string cap || cap == "")
                {
                    continue;
                }

                // A stored capabilities path is relative to its hive. Trimming a leading backslash
                // and adding the hive label puts it in the same form as the paths Add stores.
                var full = hive + "\\" + cap.TrimStart('\\');
                // Offered when the capabilities path lies inside any key found so far. It is
                // Likely, not Certain.
                if (keys.Any(k => Paths.Inside(full, k)))
                {
                    Add("regvalue", Groups.Registry, $"{hive}\\{reg}", Conf.Likely,
                        $"Registers \"{value}\" with Windows by pointing at {cap}, a key that is listed here for removal.", value);
                }
            }
        }
    }

    /// <summary>
    /// For each CLSID root where the component's InprocServer32 library lies in the install folder,
    /// returns that component key and the unquoted file. Only InprocServer32 is checked here, and
    /// the list is empty when no hive matches.
    /// </summary>
    private List<(string Key, string File)> Component(string clsid)
    {
        var found = new List<(string, string)>();
        foreach (var (hive, path) in ComponentRoots)
        {
            var root = Inventory.Base(hive);
            using var key = root.OpenSubKey($@"{path}\{clsid}\InprocServer32");
            var data = Default(key);
            if (InInstallFolder(data))
            {
                found.Add(($@"{hive}\{path}\{clsid}", data.Trim('"')));
            }
        }

        return found;
    }
}
