using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Sweep.Core;

/// <summary>
/// Removes what the review ticked, keeping a way back: files and folders go to the Recycle
/// Bin, and registry keys, services and scheduled tasks are written into the backup folder
/// before they are deleted. Sweep never deletes a backup.
/// </summary>
public static class Remover
{
    /// <summary>A scheduled task as it was before it was deleted, and whether an administrator saved it.</summary>
    public sealed record SavedTask(string Path, bool Admin, string Xml);

    /// <summary>Removes each item that Guard lets through. Where Windows refuses for want of rights and this
    /// process is not an administrator, the Outcome is "needs-admin", so that Job hands it to the helper.</summary>
    public static void Remove(List<Leftover> items, string backupDir, string regFile)
    {
        // Each item is settled on its own. A failure goes into its Outcome and the loop carries
        // on.
        foreach (var it in items)
        {
            // Guard is asked before anything is touched, so a refused item is left exactly as it
            // was.
            if (Guard.Refusal(it) is { } refused)
            {
                it.Outcome = "Not removed: " + refused + ".";
                continue;
            }
            try
            {
                it.Outcome = it.Kind switch
                {
                    "folder" or "file" => Recycle(it),
                    "regkey" or "regvalue" => RemoveRegistry(it, Path.Combine(backupDir, regFile)),
                    "service" => RemoveService(it.Path, Path.Combine(backupDir, regFile)),
                    _ => RemoveTask(it.Path, backupDir),
                };
                // Reached only when nothing was thrown, so "It was already gone." also counts as
                // removed.
                it.Removed = true;
            }
            catch (Exception e) when (Denied(e) && !Native.IsAdmin)
            {
                // Not logged. This Outcome is what Job looks for when it hands the item to the
                // helper.
                it.Outcome = "needs-admin";
            }
            catch (Exception e)
            {
                Log.Write($"Remove {it.Shown}: {e}");
                it.Outcome = "Not removed: " + e.Message;
            }
        }
    }

    /// <summary>
    /// Access denied can surface as a SecurityException, as Win32 error 5 or the other listed code,
    /// or as HRESULT 0x80070005.
    /// </summary>
    private static bool Denied(Exception e) =>
        e is SecurityException or Win32Exception { NativeErrorCode: 5 or 0x78 } || e.HResult == unchecked((int)0x80070005);

    // ---- files and folders ----

    private static string Recycle(Leftover it)
    {
        // A path that no longer exists is reported, not treated as an error.
        if (!File.Exists(it.Path) && !Directory.Exists(it.Path)) return "It was already gone.";
        // Raised as error 5 so that Denied sends it to "needs-admin" when not running as an
        // administrator.
        if (!Native.CanDelete(it.Path)) throw new Win32Exception(5);
        // Measured before it goes, since the path is gone afterwards. A negative result is stored
        // as 0.
        it.Size = Math.Max(0, Native.FolderSize(it.Path));
        int code = Native.Recycle(it.Path);
        // A failing code also becomes a Win32Exception, so a refusal for want of rights takes the
        // same "needs-admin" route.
        if (code != 0) throw new Win32Exception(code, $"Windows could not move it to the Recycle Bin (code {code}).");
        return "Moved to the Recycle Bin.";
    }

    // ---- the registry ----

    private static string RemoveRegistry(Leftover it, string regFile)
    {
        // Path is "HIVE\subkey": "HKCU\Software\Foo" gives hive "HKCU" and sub "Software\Foo".
        int cut = it.Path.IndexOf('\\');
        var (hive, sub) = (it.Path[..cut], it.Path[(cut + 1)..]);
        using var root = Inventory.Base(hive);
        using var key = root.OpenSubKey(sub, writable: true);
        // A missing key, or a missing value under it, counts as already gone.
        if (key == null || (it.Kind == "regvalue" && key.GetValue(it.ValueName) == null)) return "It was already gone.";

        var reg = new StringBuilder();
        if (it.Kind == "regkey")
        {
            // The whole tree is written to the backup before it is deleted. If writing fails, the
            // exception stops the delete.
            Export(reg, key, Long(hive) + "\\" + sub);
            Append(regFile, reg);
            root.DeleteSubKeyTree(sub, false);
        }
        else
        {
            // A single value goes under its own key header, so importing the file recreates the
            // key if it is missing.
            reg.Append("\r\n[").Append(Long(hive)).Append('\\').Append(sub).Append("]\r\n").Append(Value(key, it.ValueName)).Append("\r\n");
            Append(regFile, reg);
            key.DeleteValue(it.ValueName, false);
        }
        return "Removed. A copy is in the registry backup.";
    }

    private static string RemoveService(string name, string regFile)
    {
        var sub = @"SYSTEM\CurrentControlSet\Services\" + name;
        // The key is opened read-only and closed before the service is removed.
        using (var key = Registry.LocalMachine.OpenSubKey(sub))
        {
            if (key == null) return "It was already gone.";
            var reg = new StringBuilder();
            Export(reg, key, @"HKEY_LOCAL_MACHINE\" + sub);
            Append(regFile, reg);
        }
        // Only reached after the backup was appended, so a failed backup leaves the service in
        // place.
        Native.RemoveService(name);
        return "Stopped and removed. A copy is in the registry backup; it is gone for good once Windows restarts.";
    }

    /// <summary>
    /// Every hive other than "HKLM" is written as HKEY_CURRENT_USER.
    /// </summary>
    private static string Long(string hive) => hive == "HKLM" ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";

    /// <summary>Adds to a .reg file that `reg import` takes, starting it where it is new.</summary>
    private static void Append(string regFile, StringBuilder text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(regFile)!);
        // The header goes in only when the file is new, so later appends add sections under it.
        // Both writes are UTF-16, which the version 5.00 header expects.
        if (!File.Exists(regFile)) File.WriteAllText(regFile, "Windows Registry Editor Version 5.00\r\n", Encoding.Unicode);
        File.AppendAllText(regFile, text.ToString(), Encoding.Unicode);
    }

    private static void Export(StringBuilder reg, RegistryKey key, string name)
    {
        // Recurses through every subkey. A subkey that cannot be opened is left out of the backup.
        reg.Append("\r\n[").Append(name).Append("]\r\n");
        foreach (var value in key.GetValueNames()) reg.Append(Value(key, value)).Append("\r\n");
        foreach (var child in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(child);
            if (sub != null) Export(reg, sub, name + "\\" + child);
        }
    }

    /// <summary>One value as a .reg line, with its type kept.</summary>
    private static string Value(RegistryKey key, string name)
    {
        // Backslashes and quotes are escaped, as a .reg string requires.
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        static string Hex(string type, byte[] bytes) => "hex" + type + ":" + string.Join(",", bytes.Select(b => b.ToString("x2")));

        // Environment names stay unexpanded, so an expandable string is saved as written, with its
        // %NAME% parts intact.
        var data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The default value, whose name is empty, is written as @. For example, DWORD 255 becomes
        // dword:000000ff, and a multi-string {"a","b"} is stored as UTF-16 "a\0b\0\0".
        return (name == "" ? "@" : Quote(name)) + "=" + key.GetValueKind(name) switch
        {
            // A string with a line break or another control character cannot stand between quotes on a .reg line.
            RegistryValueKind.String when ((string)data!).Any(char.IsControl) => Hex("(1)", Encoding.Unicode.GetBytes((string)data! + "\0")),
            RegistryValueKind.String => Quote((string)data!),
            RegistryValueKind.DWord => "dword:" + ((int)data!).ToString("x8"),
            RegistryValueKind.QWord => Hex("(b)", BitConverter.GetBytes((long)data!)),
            RegistryValueKind.ExpandString => Hex("(2)", Encoding.Unicode.GetBytes((string)data! + "\0")),
            RegistryValueKind.MultiString => Hex("(7)", Encoding.Unicode.GetBytes(string.Concat(((string[])data!).Select(s => s + "\0")) + "\0")),
            RegistryValueKind.Binary => Hex("", (byte[])data!),
            _ => Hex("(0)", data as byte[] ?? []),
        };
    }

    // ---- scheduled tasks ----

    private static string RemoveTask(string path, string backupDir)
    {
        // The Task Scheduler is reached through late binding, as LeftoverScan reaches it.
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        service.Connect();
        int cut = path.LastIndexOf('\\');
        // Task paths start with a backslash. "\Vendor\Update" gives folder "\Vendor" and task
        // "Update"; a task at the root, "\Update", gives folder "\".
        dynamic folder = service.GetFolder(cut == 0 ? "\\" : path[..cut]);
        dynamic task = folder.GetTask(path[(cut + 1)..]);
        Directory.CreateDirectory(backupDir);
        // The task's XML is saved before DeleteTask, with a fresh GUID in the name so backups
        // never overwrite each other. Admin records which side saved it, so that restoring puts it
        // back from the same side.
        File.WriteAllText(Path.Combine(backupDir, $"task-{Guid.NewGuid():N}.json"),
            JsonSerializer.Serialize(new SavedTask(path, Native.IsAdmin, (string)task.Xml)));
        folder.DeleteTask(path[(cut + 1)..], 0);
        return "Removed. A copy is in the backup folder.";
    }

    /// <summary>
    /// An empty or missing backup folder yields no tasks.
    /// </summary>
    public static List<SavedTask> SavedTasks(string backupDir) =>
        backupDir == "" || !Directory.Exists(backupDir) ? []
            : Directory.EnumerateFiles(backupDir, "task-*.json")
                .Select(f => JsonSerializer.Deserialize<SavedTask>(File.ReadAllText(f))!).ToList();

    // ---- putting it back ----

    /// <summary>What a backup holds: the user's registry part, the administrator's, and the saved tasks.</summary>
    public static (bool User, bool Admin, int Tasks) Holds(string backupDir) => backupDir == ""
        ? (false, false, 0)
        : (File.Exists(Path.Combine(backupDir, "user.reg")), File.Exists(Path.Combine(backupDir, "admin.reg")), SavedTasks(backupDir).Count);

    /// <summary>Puts back one part of a backup: with <paramref name="admin"/> false what the user's own
    /// process saved, with it true what an administrator saved. The Message is "" where there was nothing.</summary>
    public static ActionResult RestoreLocal(string backupDir, bool admin)
    {
        var said = new List<string>();
        // Stays true when there is nothing to restore. Only a failed import or a failed task
        // creation clears it.
        bool ok = true;
        var reg = Path.Combine(backupDir, admin ? "admin.reg" : "user.reg");
        if (File.Exists(reg))
        {
            // /reg:64 imports into the 64-bit registry view.
            var (code, output) = Run("reg.exe", $"import \"{reg}\" /reg:64");
            ok &= code == 0;
            said.Add(code == 0 ? (admin ? "The machine-wide registry backup was written back." : "The registry backup was written back.")
                               : "The registry backup could not be written back: " + output);
        }

        // Only tasks saved by the same side as this call, administrator or not.
        var tasks = SavedTasks(backupDir).Where(t => t.Admin == admin).ToList();
        int back = 0;
        foreach (var task in tasks)
        {
            var xml = Path.Combine(Path.GetTempPath(), $"sweep-task-{Guid.NewGuid():N}.xml");
            // schtasks reads the task from a file, so the XML goes to a temporary file that is
            // deleted straight after, whatever the result.
            File.WriteAllText(xml, task.Xml, Encoding.Unicode);
            var (code, output) = Run("schtasks.exe", $"/Create /TN \"{task.Path}\" /XML \"{xml}\" /F");
            File.Delete(xml);
            if (code == 0) back++;
            else { ok = false; said.Add($"The scheduled task {task.Path} could not be put back: {output}"); }
        }
        // Only tasks that were created are counted. Failures were reported one by one above.
        if (back > 0) said.Add(Fmt.Count(back, "scheduled task was", "scheduled tasks were") + " put back.");
        return new ActionResult(ok, string.Join(" ", said));
    }

    private static (int Code, string Output) Run(string program, string arguments)
    {
        // Started by full path from the Windows system folder rather than looked up on PATH.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, program), arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        // Error text comes first, so a failure message leads the combined output.
        var output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    /// <summary>A System Restore point. Job.Remove reads the start of a successful Message.</summary>
    public static ActionResult RestorePoint(string description)
    {
        int code = Native.RestorePoint(description);
        // Job.Remove reads the start of the success Message, so keep its opening words as they
        // are. Code 1058 is reported as System Protection being off.
        return code switch
        {
            0 => ActionResult.Done("System Restore point created: " + description + "."),
            1058 => ActionResult.Fail("No restore point was made: System Protection is off for the Windows drive."),
            _ => ActionResult.Fail($"No restore point was made (Windows error {code}). Windows makes at most one a day by default."),
        };
    }
}
