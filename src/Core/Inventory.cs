using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Media;

namespace Sweep.Core;

/// <summary>
/// Everything the apps page shows. Two sources:
///
///   HKLM and HKCU ... Uninstall          desktop programs
///   HKLM and HKCU ... AppModel/.../Repository/Packages    Store apps
///
/// The uninstall keys live in four places. 64-bit Windows keeps them under
/// SOFTWARE\Microsoft and a second set under WOW6432Node for 32-bit programs.
/// A scan that skipped the second would miss every 32-bit-only program, and
/// that is a lot of them.
/// </summary>
public static partial class Inventory
{
    /// <summary>
    /// Each pair is one hive and one view. HKCU gets a WOW6432Node pass too, so all four places are
    /// scanned even where one of them is usually empty.
    /// </summary>
    private static readonly (string Hive, bool Wow)[] Places =
    {
        ("HKLM", false),
        ("HKLM", true),
        ("HKCU", false),
        ("HKCU", true),
    };

    /// <summary>
    /// Icons are read off the UI thread (shell32 will wait for the disk), so
    /// scanning again for any other reason mustn't mean reading them again.
    /// Keyed by the app's id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> IconCache =
        new(StringComparer.OrdinalIgnoreCase);

    // The key name of this program's own uninstall entry.
    public const string SelfKey = "{7B1E4C92-5A3D-4F06-B8E1-9D2C6A704F35}";

    public static string UninstallPath(bool wow) =>
        wow ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Registry64 is asked for explicitly so the WOW6432Node path is read as written. The default
    /// view of a 32-bit process would redirect SOFTWARE there, and the two scans of a hive would
    /// then read the same keys.
    /// </summary>
    public static RegistryKey Base(string hive) =>
        RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                                RegistryView.Registry64);

    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}")]
    private static partial Regex GuidPattern();

    public static List<InstalledApp> Read(bool icons = true)
    {
        var apps = new List<InstalledApp>();

        foreach (var (hive, wow) in Places)
        {
            try
            {
                using var key = Base(hive).OpenSubKey(UninstallPath(wow));
                if (key == null) continue;

                foreach (var name in key.GetSubKeyNames())
                {
                    try
                    {
                        using var app = key.OpenSubKey(name);
                        if (app == null) continue;
                        var item = FromKey(hive, wow, name, app);
                        if (item != null) apps.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // One bad key shouldn't hide the other four hundred
                        Log.Write($"Uninstall entry {hive}\\{name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Uninstall keys {hive}{(wow ? " (32-bit)" : "")}: {ex.Message}");
            }
        }

        // Store apps are added to the same list, so they share the sort and last-used pass below.
        try { StoreApps.Read(apps); }
        catch (Exception ex) { Log.Write("Store apps: " + ex.Message); }

        // One walk of the last-run records, not one per app.
        var runs = LastRuns();
        foreach (var app in apps)
        {
            // Last-used is filled in whether or not icons were asked for.
            app.LastUsed = LastUsed(app, runs);
            // Pulling an icon out of an .exe can block for as long as the disk
            // takes, so it only happens where somebody asked for icons.
            if (icons) app.Icon = IconCache.GetOrAdd(app.Id, _ => IconOf(app));
        }

        return apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// One desktop entry, looked at again in the hive it was read from rather
    /// than all of them.
    /// </summary>
    public static InstalledApp? ReadOne(string hive, bool wow, string keyName)
    {
        try
        {
            using var key = Base(hive).OpenSubKey(UninstallPath(wow) + @"\" + keyName);
            return key == null ? null : FromKey(hive, wow, keyName, key);
        }
        catch
        {
            // Null means both "entry gone" and "couldn't be read".
            return null;
        }
    }

    /// <summary>
    /// Whether an app is still there: a Store app by its package family, an
    /// uninstall entry by whether its key still exists. Anything that can't
    /// be checked counts as still installed.
    /// </summary>
    public static bool StillInstalled(InstalledApp app)
    {
        try
        {
            if (app.Kind == AppKind.Store)
                return StoreApps.Installed(app.PackageFamily);

            using var key = Base(app.Hive).OpenSubKey(UninstallPath(app.Wow) + @"\" + app.KeyName);
            return key != null;
        }
        catch
        {
            // Failing to check counts as still installed, so an app is only reported gone when its
            // absence was actually seen.
            return true;
        }
    }

    private static string Str(RegistryKey key, string name)
        => (key.GetValue(name) as string ?? "").Trim();

    private static int Int(RegistryKey key, string name)
        => key.GetValue(name) is int n ? n : 0;

    private static InstalledApp? FromKey(string hive, bool wow, string keyName, RegistryKey key)
    {
        var name = Str(key, "DisplayName");
        if (name == "")
        {
            // Some entries only carry an indirect string that points into a resource.
            name = Native.Indirect(Str(key, "DisplayName_Localized"));
        }
        // A name still starting with '@' is a resource reference that didn't resolve, and showing
        // it would show the raw reference.
        if (name == "" || name.StartsWith('@')) return null;

        // A child entry belongs to its parent and would be removed with it or
        // not at all. Listing it would let somebody delete the parent the way
        // they delete anything else, which never works right.
        if (Int(key, "SystemComponent") == 1) return null;
        if (Str(key, "ParentKeyName") != "" || Str(key, "ParentDisplayName") != "") return null;

        var release = Str(key, "ReleaseType");
        if (release is "Security Update" or "Update Rollup" or "Hotfix" or "Update" or "Service Pack")
            return null; // Programs and Features hides these too

        var uninstall = Str(key, "UninstallString");
        var msi = Int(key, "WindowsInstaller") == 1;
        // An MSI entry may lack an UninstallString because Windows Installer can remove it by
        // product code.
        if (uninstall == "" && !msi) return null; // nothing we could do with it

        var app = new InstalledApp
        {
            // Which hive the entry belongs to has to count, or an HKLM entry and
            // an HKCU entry with the same key name look like the same app twice.
            Id = hive + (wow ? "32" : "") + @"\" + keyName,
            Kind = AppKind.Desktop,
            Hive = hive,
            Wow = wow,
            KeyName = keyName,
            Name = name,
            Publisher = Str(key, "Publisher"),
            Version = Str(key, "DisplayVersion"),
            UninstallString = uninstall,
            QuietUninstallString = Str(key, "QuietUninstallString"),
            DisplayIcon = Str(key, "DisplayIcon"),
            Self = keyName.StartsWith(SelfKey, StringComparison.OrdinalIgnoreCase),
            Inno = keyName.EndsWith("_is1", StringComparison.OrdinalIgnoreCase)
                || key.GetValue("Inno Setup: Setup Version") != null,
        };

        // Only the uninstaller's file name is taken here, without touching the
        // disk; it tells an msiexec uninstall apart from the others.
        var program = uninstall == "" ? ""
            : Cmd.Split(uninstall).Program;
        app.Msi = msi || Path.GetFileNameWithoutExtension(program)
            .Equals("msiexec", StringComparison.OrdinalIgnoreCase);

        // The product code is the key's own name where that is a GUID, and
        // otherwise the first GUID in the uninstall command.
        if (app.Msi)
        {
            // The match isn't anchored, so a GUID anywhere in the key name counts. When neither
            // source holds a GUID, Value is "" and ProductCode stays empty.
            var whole = GuidPattern().Match(keyName);
            app.ProductCode = whole.Success ? whole.Value
                : GuidPattern().Match(uninstall).Value;
        }

        // Only exactly eight digits in year-month-day order parse. Anything else falls back to the
        // key's write time.
        if (DateTime.TryParseExact(Str(key, "InstallDate"), "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d))
        {
            app.Installed = d;
        }
        else
        {
            // The key's own write time, which is real but isn't when this was installed
            app.Installed = Native.LastWrite(key);
        }

        // EstimatedSize is in KB, and only a DWORD value is read. The 1024L keeps the product in
        // long: 3,000,000 KB is 3,072,000,000 bytes, past int.MaxValue. Entries without a positive
        // value keep InstalledApp's starting Size, and MeasureMissing only measures sizes below
        // zero.
        if (key.GetValue("EstimatedSize") is int kb && kb > 0)
            app.Size = kb * 1024L;

        var loc = Str(key, "InstallLocation").Trim('"');
        if (loc != "")
        {
            app.Location = Paths.Norm(loc);
        }
        else
        {
            // Plenty of entries don't carry an InstallLocation, and without one the
            // App panel says "not recorded" -- so take it from what they do carry:
            // the uninstaller's folder (never for an MSI, whose uninstaller is
            // msiexec), then the folder of the DisplayIcon.
            var guess = DerivedLocation(app, program);
            if (guess != null) { app.Location = guess; app.LocationDerived = true; }
        }

        // What is wrong with the entry, as found right now.
        var measured = new List<string>();

        if (app.Msi)
        {
            // An MSI entry whose product Windows Installer has forgotten.
            if (app.ProductCode != "" && !Native.MsiKnows(app.ProductCode))
            {
                app.UninstallerMissing = true;
                measured.Add("Windows Installer no longer knows this product, so it cannot be uninstalled the normal way.");
            }
        }
        else if (Cmd.Resolve(program) == null)
        {
            // Non-MSI entries always carry an UninstallString by this point, so a null here means
            // its program couldn't be found.
            app.UninstallerMissing = true;
            measured.Add("Its uninstaller is missing: " + program);
        }
        // Only a recorded InstallLocation is reported missing. A derived one was never the entry's
        // claim.
        if (loc != "" && !Directory.Exists(app.Location))
            measured.Add("Its install folder is missing: " + app.Location);
        // An empty string means nothing was found wrong.
        app.Broken = string.Join(" ", measured);

        Classify.Desktop(app);
        return app;
    }

    /// <summary>
    /// The most likely install folder, from what the entry does carry.
    /// null where there is nothing to go on, or nowhere sensible to go on it.
    /// </summary>
    private static string? DerivedLocation(InstalledApp app, string uninstallerExe)
    {
        // For an MSI the uninstaller is msiexec, whose folder says nothing about the program, so
        // only the icon is tried. Otherwise the uninstaller's folder comes first.
        foreach (var candidate in new[] { app.Msi ? "" : uninstallerExe,
                                          IconFile(app.DisplayIcon).Path })
        {
            try
            {
                if (candidate == "" || !Path.IsPathRooted(candidate)) continue;

                var dir = Paths.Norm(Path.GetDirectoryName(candidate) ?? "");
                // A drive root such as C:\ is 3 characters, so any length under 4 is a root or
                // less.
                if (dir.Length < 4) continue; // a drive root is not an install folder

                // The patterns are lower case and bounded by backslashes. The appended backslash
                // lets a folder that ends in "\temp" match, while a folder named "temperature"
                // does not.
                var low = dir.ToLowerInvariant() + @"\";
                if (NotAnInstallFolder.Any(low.Contains)) continue;

                // Refuse what the App panel would refuse to empty, so a guessed
                // folder is never one the next click is going to refuse.
                if (Guard.FolderRefusal(dir, true) != null) continue;

                return dir;
            }
            catch { } // input came off the registry, so no part of it is trusted
        }
        return null;
    }

    // Folders that hold installers and caches rather than programs
    private static readonly string[] NotAnInstallFolder =
    {
        @"\package cache\", @"\installshield installation information\", @"\installer\",
        @"\downloaded installations\", @"\temp\", @"\microsoft\edgeupdate",
    };

    /// <summary>A DisplayIcon, which is a path with an optional ",index" on the end.</summary>
    private static (string Path, int Index) IconFile(string displayIcon)
    {
        // Values such as %SystemRoot%\… are expanded before the comma is looked for.
        var s = Environment.ExpandEnvironmentVariables(displayIcon.Trim());
        var index = 0;
        // Only a numeric suffix after the last comma is taken as an index. A path containing a
        // comma is otherwise kept whole. Example: "\"C:\x\app.exe\",-101" gives C:\x\app.exe and
        // -101.
        var comma = s.LastIndexOf(',');
        if (comma > 0 && int.TryParse(s[(comma + 1)..].Trim(), out var i))
        {
            index = i;
            s = s[..comma];
        }
        // Quotes are stripped after the index is removed, because the closing quote sits before
        // the comma.
        return (s.Trim().Trim('"'), index);
    }

    private static ImageSource? IconOf(InstalledApp app)
    {
        try
        {
            // The logo is the package's own, so there is nothing to hunt for
            if (app.Kind == AppKind.Store)
                return app.LogoFile == "" ? null : Native.Picture(app.LogoFile);

            var (exe, index) = IconFile(app.DisplayIcon);
            if (exe != "")
            {
                var icon = Native.Icon(exe, index);
                if (icon != null) return icon;
            }

            // Most DisplayIcon values are bare file names, which nothing can
            // resolve. The program's own executable is nearly always the one
            // the installer pointed that name at.
            if (app.Location != "" && Directory.Exists(app.Location))
            {
                // Only the top folder is searched. Names starting "unins" are skipped so an Inno
                // uninstaller such as unins000.exe doesn't win by size.
                var largest = new DirectoryInfo(app.Location)
                    .EnumerateFiles("*.exe")
                    .Where(f => !f.Name.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.Length)
                    .FirstOrDefault();
                if (largest != null)
                {
                    var icon = Native.Icon(largest.FullName, 0);
                    if (icon != null) return icon;
                }
            }

            // MSI uninstall entries very commonly give nothing at all to go on,
            // but Windows copies an icon next to the MSI when it installs, named
            // by the product code (%WinDir%\Installer\{GUID}).
            if (app.ProductCode != "")
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                       "Installer", app.ProductCode);
                if (Directory.Exists(dir))
                {
                    foreach (var f in Directory.EnumerateFiles(dir))
                    {
                        var icon = Native.Icon(f, 0);
                        if (icon != null) return icon;
                    }
                }
            }
        }
        catch
        {
            // Decoding an icon can throw almost anything, depending on where it
            // points, and one missing icon must never blank the whole list.
        }
        return null;
    }

    /// <summary>
    /// Only ASCII letters move, and each moves by 13 of 26, so applying this once decodes. 'a'
    /// becomes 'n' and 'n' becomes 'a'. Braces, backslashes and digits are unchanged, which keeps
    /// the GUID prefix check below working.
    /// </summary>
    private static string Rot13(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
            b.Append(c is >= 'a' and <= 'z' ? (char)((c - 'a' + 13) % 26 + 'a')
                   : c is >= 'A' and <= 'Z' ? (char)((c - 'A' + 13) % 26 + 'A')
                   : c);
        return b.ToString();
    }

    /// <summary>
    /// UserAssist records what the user has launched. The value names are
    /// ROT13'd paths, some of which start with a known folder GUID in place of
    /// the folder; bytes 60 to 67 of each value are the last time it was run.
    /// Without the folder GUIDs translated back, apps launched from the Start
    /// menu would never match.
    /// </summary>
    private static Dictionary<string, DateTime> LastRuns()
    {
        var found = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
            if (root == null) return found;

            var knownFolders = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            foreach (var guid in root.GetSubKeyNames())
            {
                using var count = root.OpenSubKey(guid + @"\Count");
                if (count == null) continue;

                foreach (var name in count.GetValueNames())
                {
                    // The run time is the Int64 at bytes 60 to 67, so anything shorter than 68
                    // bytes can't hold it.
                    if (count.GetValue(name) is not byte[] data || data.Length < 68) continue;

                    var ft = BitConverter.ToInt64(data, 60);
                    // A zero or negative FILETIME carries no run time.
                    if (ft <= 0) continue;

                    DateTime when;
                    // FromFileTime throws for values outside the DateTime range, and such a value
                    // is skipped rather than ending the walk.
                    try { when = DateTime.FromFileTime(ft); }
                    catch { continue; }

                    var path = Rot13(name);

                    // {folder GUID} \ path
                    if (path.StartsWith('{') && path.IndexOf('}') == 37
                        && path.Length > 39 && path[38] == '\\'
                        && Guid.TryParse(path[..38], out var id))
                    {
                        // A GUID that doesn't resolve is stored as null, so it isn't looked up
                        // again for every value that carries it. TryGetValue succeeds on that
                        // null, and the null check below then leaves the path as it was.
                        var prefix = knownFolders.TryGetValue(path[..38], out var p)
                            ? p : knownFolders[path[..38]] = Native.KnownFolder(id);
                        if (prefix != null) path = prefix + path[38..];
                    }

                    // The same path can turn up more than once, so keep the latest
                    if (!found.TryGetValue(path, out var old) || when > old) found[path] = when;
                }
            }
        }
        catch (Exception ex) { Log.Write("Last-used records: " + ex.Message); }
        return found;
    }

    /// <summary>
    /// Last run time of any executable that lives under the app's install folder,
    /// or for a Store app, of its package. Without a folder there is nothing to
    /// match, and that is unknown rather than "never used".
    /// </summary>
    private static DateTime? LastUsed(InstalledApp app, Dictionary<string, DateTime> runs)
    {
        DateTime? best = null;
        if (app.Kind == AppKind.Store)
        {
            // A package launched from the Start menu has no install folder to
            // match against, so the shell records it as <family>!<app id>.
            foreach (var (path, when) in runs)
                if (path.StartsWith(app.PackageFamily + "!", StringComparison.OrdinalIgnoreCase)
                    && (best == null || when > best)) best = when;
            return best;
        }
        // No folder means unknown, not never used.
        if (app.Location == "") return null;
        foreach (var (path, when) in runs)
            if (Paths.Inside(path, app.Location) && (best == null || when > best)) best = when;

        return best;
    }

    /// <summary>
    /// The real size of programs whose entry didn't record one, measured by
    /// walking their folder. That is slow, so it is meant for a background
    /// thread; `changed` is called every few apps and once at the end.
    /// </summary>
    public static void MeasureMissing(IEnumerable<InstalledApp> apps, Action changed, CancellationToken stop)
    {
        int done = 0;
        foreach (var app in apps)
        {
            // A cancelled run returns without the final changed() call.
            if (stop.IsCancellationRequested) return;
            // A Size of zero or more is already known. Windows' own folders are never walked.
            if (app.Size >= 0 || app.Location == "" || !Directory.Exists(app.Location)
                || Paths.Inside(app.Location, Guard.Windows)) continue;

            var measured = Native.FolderSize(app.Location);
            // A negative result means the walk failed, and Size keeps its starting value.
            if (measured < 0) continue;
            app.Size = measured;
            app.SizeMeasured = true;

            // Only measured apps count toward the eight, so skipped ones don't cause calls.
            if (++done % 8 == 0) changed();
        }
        changed();
    }

    /// <summary>
    /// The names of the executables in the app's folder, two levels deep, so it
    /// can be matched by the names of the programs it ships.
    /// </summary>
    public static void NoteExes(InstalledApp app)
    {
        try
        {
            if (app.Location == "" || !Directory.Exists(app.Location)) return;
            // Skipping reparse points keeps the walk from following a junction out of the folder
            // or round in a loop.
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
                MaxRecursionDepth = 2,
                AttributesToSkip = FileAttributes.ReparsePoint,
            };
            // At most 200 distinct names are kept, compared without case.
            app.ExeNames = Directory.EnumerateFiles(app.Location, "*.exe", options)
                .Select(Path.GetFileName).Where(n => n != null).Select(n => n!)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
        }
        catch { }
    }

    /// <summary>Find an app by id first, then by display name, then by a substring only one name contains.</summary>
    public static InstalledApp? Find(IEnumerable<InstalledApp> apps, string which)
    {
        // Listed once, so the enumerable is walked once for up to three searches.
        var list = apps.ToList();
        var found = list.FirstOrDefault(a => a.Id.Equals(which, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(a => a.Name.Equals(which, StringComparison.OrdinalIgnoreCase));
        if (found != null) return found;
        var matches = list.Where(a => a.Name.Contains(which, StringComparison.OrdinalIgnoreCase)).ToList();
        // A substring shared by several names is ambiguous and finds nothing.
        return matches.Count == 1 ? matches[0] : null;
    }
}
