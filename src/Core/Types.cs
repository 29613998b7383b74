/*
 * Plain data types for installed programs, the leftovers offered for removal, the removal queue,
 * history and settings. An InstalledApp describes one program; a QueueEntry wraps one while it
 * waits to be removed; a HistoryRow keeps the Leftover items that went with a removal.
 * Leftover.Group takes its names from the Groups constants. Properties marked JsonIgnore are
 * derived values or an image, so they are left out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Sweep.Core
{
    /// <summary>One installed program, as Windows sees it, plus what it costs to go.</summary>
    public sealed class InstalledApp
    {
        /// <summary>
        /// Only the Desktop kind yields folder and registry key names in Names.Strong, and a Store
        /// kind empties RegistryPath and fixes Source.
        /// </summary>
        public AppKind Kind { get; set; }

        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Version { get; set; } = "";

        /// <summary>Size in bytes, -1 when not known.</summary>
        public long Size { get; set; } = -1;
        public DateTime? Installed { get; set; }

        public DateTime? LastUsed { get; set; }

        public string Location { get; set; } = "";

        public string Hive { get; set; } = "";
        /// <summary>
        /// Passed to Inventory.UninstallPath to build RegistryPath, and turns a machine-wide Source
        /// into "All users (32-bit)".
        /// </summary>
        public bool Wow { get; set; }
        /// <summary>
        /// Names.Strong uses this as an identifier unless it starts like a GUID, first dropping an
        /// "_is1" suffix, so "Foo_is1" counts as "foo".
        /// </summary>
        public string KeyName { get; set; } = "";

        public string UninstallString { get; set; } = "";
        public string QuietUninstallString { get; set; } = "";

        [JsonIgnore] public ImageSource? Icon { get; set; }
        public string DisplayIcon { get; set; } = "";
        public string ProductCode { get; set; } = "";

        public bool Msi { get; set; }
        public bool Inno { get; set; }

        public string PackageFullName { get; set; } = "";
        public string PackageFamily { get; set; } = "";
        public string LogoFile { get; set; } = "";
        public string PackageName { get; set; } = "";

        /// <summary>
        /// Names.Weak turns these into identifiers, skipping short, common or helper-like stems and
        /// keeping at most 12.
        /// </summary>
        public List<string> ExeNames { get; set; } = new();

        public bool HiddenByWindows { get; set; }

        /// <summary>Counted from disk rather than declared by the program.</summary>
        public bool SizeMeasured { get; set; }

        /// <summary>The location was worked out rather than declared by the program.</summary>
        public bool LocationDerived { get; set; }

        /// <summary>Sweep itself. Listed anyway, but you don't uninstall the thing you're standing in.</summary>
        public bool Self { get; set; }

        /// <summary>Nothing left to run its uninstaller.</summary>
        public bool UninstallerMissing { get; set; }

        /// <summary>
        /// Empty for Store apps; for Hive "HKCU" and KeyName "Foo" it reads HKCU, then the path
        /// from Inventory.UninstallPath, then Foo, joined by backslashes.
        /// </summary>
        [JsonIgnore]
        public string RegistryPath => Kind == AppKind.Store ? "" : $@"{Hive}\{Inventory.UninstallPath(Wow)}\{KeyName}";

        /// <summary>
        /// Checked in order, so a Store app never reads as per-user, and an HKCU entry reads "This
        /// user only" whatever Wow says.
        /// </summary>
        [JsonIgnore]
        public string Source => Kind == AppKind.Store ? "Microsoft Store app" : Hive == "HKCU" ? "This user only" : Wow ? "All users (32-bit)" : "All users";

        public string Warning { get; set; } = "";
        public string WarningWhy { get; set; } = "";
        public string Broken { get; set; } = "";

        /// <summary>
        /// Any non-empty Warning, or Self, makes the program protected.
        /// </summary>
        [JsonIgnore]
        public bool Protected => Warning != "" || Self;
    }

    /// <summary>One thing the review list offers to remove.</summary>
    public sealed class Leftover
    {
        public string Kind { get; set; } = "";
        public string Group { get; set; } = "";
        public string Path { get; set; } = "";
        public string ValueName { get; set; } = "";
        public string Reason { get; set; } = "";
        public string App { get; set; } = "";
        public long Size { get; set; }

        public Conf Confidence { get; set; }
        public bool Admin { get; set; }
        public bool Ticked { get; set; }
        public bool Removed { get; set; }

        public string Outcome { get; set; } = "";

        /// <summary>
        /// The text shown for an item depends on its Kind; a registry value with an empty name
        /// shows as "(Default)".
        /// </summary>
        [JsonIgnore]
        public string Shown
        {
            get
            {
                if (Kind == "regvalue")
                {
                    return Path + "  →  " + (ValueName == "" ? "(Default)" : ValueName);
                }

                if (Kind == "task")
                {
                    return "Task " + Path;
                }

                if (Kind == "service")
                {
                    return "Service " + Path;
                }

                return Path;
            }
        }

        /// <summary>
        /// Lowercased, so two leftovers whose kind, path and value name differ only in letter case
        /// get the same key.
        /// </summary>
        [JsonIgnore]
        public string Key => $"{Kind}|{Path}|{ValueName}".ToLowerInvariant();

        /// <summary>
        /// Only the "folder" and "file" kinds count; registry, task and service items do not.
        /// </summary>
        [JsonIgnore]
        public bool IsFile => Kind is "folder" or "file";
    }

    public static class Groups
    {
        public const string Install = "Install folder";
        public const string AppData = "App data";
        public const string ProgramData = "Program data";
        public const string Shortcuts = "Shortcuts";
        public const string Registry = "Registry";
        public const string Startup = "Startup entries";
        public const string Tasks = "Scheduled tasks";
        public const string Services = "Services";
        public const string Associations = "File associations";
        public const string ContextMenu = "Context menu";

        /// <summary>
        /// Holds each of the ten group names once.
        /// </summary>
        public static readonly string[] Order =
        {
            Install, AppData, ProgramData, Shortcuts, Registry, Startup,
            Tasks, Services, Associations, ContextMenu,
        };
    }

    /// <summary>One program in the removal queue at the bottom of the window.</summary>
    public sealed class QueueEntry
    {
        public InstalledApp App { get; set; } = new();
        public string Status { get; set; } = "Waiting";
        /// <summary>Why it failed, if it did.</summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// Only the statuses "Uninstalled" and "Forced" count as gone; a new entry starts as
        /// "Waiting".
        /// </summary>
        [JsonIgnore] public bool Gone => Status is "Uninstalled" or "Forced";
        public bool Forced { get; set; }
        /// <summary>The History row this went to, once it has been written.</summary>
        public long HistoryId { get; set; }
    }

    public sealed class HistoryRow
    {
        public long Id { get; set; }
        public long Ts { get; set; }
        public string Name { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Version { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Result { get; set; } = "";
        public bool Forced { get; set; }
        public long Freed { get; set; }
        public string Backup { get; set; } = "";
        public long RestoredTs { get; set; }
        public List<Leftover> Items { get; set; } = new();
    }

    public sealed class Settings
    {
        /// <summary>
        /// These initialisers are the defaults, and JSON deserialisation keeps them for any
        /// property the JSON leaves out.
        /// </summary>
        public string Theme { get; set; } = "system";
        public bool Silent { get; set; } = true;
        public int LargeMb { get; set; } = 500;
        public int RareDays { get; set; } = 90;
        public int RecentDays { get; set; } = 30;
        public bool RestorePoint { get; set; }
    }
}
