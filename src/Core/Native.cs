using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sweep.Core;

/// <summary>
/// Windows surface we call directly.
/// </summary>
public static partial class Native
{
    public static bool IsAdmin
    {
        get
        {
            using WindowsIdentity id = WindowsIdentity.GetCurrent();
            // An unelevated administrator's token reports false here under UAC.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    [DllImport("shell32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    static extern uint ExtractIconExW(string file, int index, IntPtr[]? large, IntPtr[]? small, uint count);

    [DllImport("user32.dll", SetLastError = false)] static extern bool DestroyIcon(IntPtr icon);

    /// <summary>Icon for a program, or null when the file has none (a lot of things don't).</summary>
    public static ImageSource? Icon(string file, int index = 0)
    {
        try
        {
            if (!File.Exists(file)) return null;
            IntPtr[] large = new IntPtr[1];
            if (ExtractIconExW(file, index, large, null, 1) == 0 || large[0] == IntPtr.Zero)
            {
                // When the requested index has no icon, index 0 is tried once. A request for 0 is
                // not retried.
                if (index == 0 || ExtractIconExW(file, 0, large, null, 1) == 0 || large[0] == IntPtr.Zero) return null;
            }
            // The icon handle is destroyed whether or not the conversion succeeded.
            try
            {
                BitmapSource src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    large[0], System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen so the image can be used from a thread other than the one that made it.
                src.Freeze();
                return src;
            }
            finally { DestroyIcon(large[0]); }
        }
        catch { return null; }
    }

    /// <summary>Image from a file; null when the file isn't an image a runtime codec can read.  Decoded at
    /// icon size — 48 pixels wide is all it's shown at.</summary>
    public static ImageSource? Picture(string file)
    {
        try
        {
            BitmapImage img = new();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // With only the width set, the height follows the aspect ratio.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 48;
            // A relative path throws here and ends in null.
            img.UriSource = new Uri(file);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only GetPath is declared, and it is the first method after IUnknown. Any method added here
    /// must keep the native vtable order, or calls land on the wrong slot.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, uint flags);
    }

    /// <summary>The shell's own shortcut object, which reads a .lnk through IShellLinkW and IPersistFile.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// <summary>The path a .lnk file launches, or null when it cannot be read.</summary>
    public static string? ShortcutTarget(string lnk)
    {
        object? shell = null;
        try
        {
            shell = new ShellLink();
            ((IPersistFile)shell).Load(lnk, 0);
            StringBuilder path = new(1024);
            ((IShellLinkW)shell).GetPath(path, path.Capacity, IntPtr.Zero, 0x4 /*SLGP_RAWPATH*/);
            return Environment.ExpandEnvironmentVariables(path.ToString());
        }
        catch { return null; }
        finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }

    [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>A known folder by GUID.</summary>
    public static string? KnownFolder(Guid id)
    {
        if (SHGetKnownFolderPath(ref id, 0x4000, IntPtr.Zero, out IntPtr p) != 0) return null;
        // The shell allocates the string with CoTaskMem, so it is freed here once copied.
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>
    /// Empty when the folder cannot be resolved, so callers get "" rather than null.
    /// </summary>
    public static string LocalLow => KnownFolder(new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16")) ?? "";
    public static string PublicDesktop => KnownFolder(new Guid("C4AA340D-F20F-4863-AFEF-F87EF2E6BA25")) ?? "";

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Winapi)]
    static extern int RegQueryInfoKeyW(SafeRegistryHandle key,
        IntPtr cls, IntPtr clsLen, IntPtr reserved, IntPtr subKeys, IntPtr maxSubKey, IntPtr maxClass,
        IntPtr values, IntPtr maxValueName, IntPtr maxValue, IntPtr security, out long lastWrite);

    /// <summary>When the key was last written, where Windows records it.</summary>
    public static DateTime? LastWrite(RegistryKey key)
    {
        try
        {
            // A zero write time is treated as unknown. FromFileTime gives local time.
            return RegQueryInfoKeyW(key.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long ft) == 0 && ft > 0
                    ? DateTime.FromFileTime(ft) : null;
        }
        catch { return null; }
    }

    /// <summary>An indirect registry string ("@..."), resolved from the resources that own it; empty when
    /// it cannot be resolved.</summary>
    public static string Indirect(string text)
    {
        if (!text.StartsWith('@')) return text;
        StringBuilder sb = new(1024);
        try { return SHLoadIndirectString(text, sb, sb.Capacity, IntPtr.Zero) == 0 ? sb.ToString() : ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Counting stops at limit and reports hitLimit: 25,000 files under the default limit give
    /// (20000, true). Reparse points are skipped so junctions are not followed. Any failure gives
    /// (0, false), the same as an empty folder.
    /// </summary>
    public static (int count, bool hitLimit) CountFiles(string folder, int limit = 20_000)
    {
        try
        {
            EnumerationOptions opt = new() { IgnoreInaccessible = true, RecurseSubdirectories = true,
                                             AttributesToSkip = FileAttributes.ReparsePoint };
            int n = 0;
            // Lazy on purpose: GetFiles would collect every name into an array first.  One enumerated name
            // lives only as long as its own iteration.
            foreach (string _ in Directory.EnumerateFiles(folder, "*", opt))
                if (++n >= limit) return (n, true);
            return (n, false);
        }
        catch { return (0, false); }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] static extern int SHLoadIndirectString(string source, StringBuilder result, int max, IntPtr reserved);

    /// <summary>Bytes under a file or folder, or -1 when nothing is there.</summary>
    public static long FolderSize(string folder)
    {
        try
        {
            // A file gives its own length, an empty folder 0, and a missing path -1. Files whose
            // length cannot be read are skipped, so the total can come out low.
            if (File.Exists(folder)) return new FileInfo(folder).Length;
            if (!Directory.Exists(folder)) return -1;
            long n = 0;
            EnumerationOptions opt = new() { IgnoreInaccessible = true, RecurseSubdirectories = true,
                                             AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (FileInfo f in new DirectoryInfo(folder).EnumerateFiles("*", opt))
                try { n += f.Length; } catch { }
            return n;
        }
        catch { return -1; }
    }

    /// <summary>Whether the current user can delete a path — an open asking for DELETE rights on it, or
    /// failing that for the right to delete children of its parent folder.</summary>
    public static bool CanDelete(string path)
    {
        try
        {
            using SafeFileHandle h = CreateFileW(path, 0x10000 /*DELETE*/, 7, IntPtr.Zero, 3, 0x2000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero);
            if (!h.IsInvalid) return true;
            string? dir = Path.GetDirectoryName(path);
            if (dir == null || !Directory.Exists(dir)) return false;
            using SafeFileHandle p = CreateFileW(dir, 0x40 /*FILE_DELETE_CHILD*/, 7, IntPtr.Zero, 3, 0x2000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero);
            return !p.IsInvalid;
        }
        catch { return false; }
    }

    /// <summary>A command resolved against PATH, or null when it is not found.</summary>
    public static string? SearchPath(string name)
    {
        StringBuilder sb = new(1024);
        // ".exe" is appended only to a name without a dot, so "git" is looked up as "git.exe".
        uint n = SearchPathW(null, name, name.Contains('.') ? null : ".exe", sb.Capacity, sb, IntPtr.Zero);
        return n == 0 ? null : sb.ToString();
    }

    /// <summary>Whether MSI holds the product as advertised or installed.</summary>
    public static bool MsiKnows(string productCode)
    {
        // A failing call counts as known, so the product is not treated as gone. Any other state
        // is false.
        try { int s = MsiQueryProductStateW(productCode); return s == 1 || s == 5; } // advertised | fully installed
        catch { return true; }
    }

    public sealed record RunResult(int ExitCode, bool StoppedWaiting);

    /// <summary>Create a suspended process, put it in a JOB, then wait for it to exit.  Once it has exited,
    /// the wait goes on while the JOB still has active processes; after <paramref name="finished"/> reports
    /// true, at most five more seconds are given.  Cancellation or <paramref name="limit"/> stops the wait.
    /// Throws when the process cannot be created.
    /// </summary>
    public static RunResult RunAndWait(string commandLine, string? workDir, Func<bool> finished,
                                        CancellationToken stop, TimeSpan? limit = null)
    {
        STARTUPINFO si = new() { cb = Marshal.SizeOf<STARTUPINFO>() };
        // CreateProcessW may write into the command line, so it gets a writable buffer. A missing
        // working folder falls back to this process's own.
        if (!CreateProcessW(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                            0x4 /*CREATE_SUSPENDED*/, IntPtr.Zero,
                            workDir is { Length: > 0 } && Directory.Exists(workDir) ? workDir : null, ref si, out PROCESS_INFORMATION pi))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        // The process was created suspended so that it joins the JOB before it can start children.
        // If the JOB cannot be made or joined, only the root process is waited on.
        IntPtr job = CreateJobObjectW(IntPtr.Zero, null);
        bool inJob = job != IntPtr.Zero && AssignProcessToJobObject(job, pi.hProcess);
        ResumeThread(pi.hThread);
        CloseHandle(pi.hThread);

        DateTime started = DateTime.UtcNow;
        bool Over() => stop.IsCancellationRequested || limit != null && DateTime.UtcNow - started > limit.Value;
        try
        {
            // Polling every 300 ms lets cancellation and the limit be checked. Stopping here
            // returns exit code -1, and nothing here ends the process.
            while (WaitForSingleObject(pi.hProcess, 300) != 0)
                if (Over()) return new RunResult(-1, true);
            // The root has exited; processes it started may still be running in the JOB.
            GetExitCodeProcess(pi.hProcess, out uint root);
            DateTime? rootExited = null;
            while (inJob && QueryInformationJobObject(job, 1, out JOB_ACCOUNTING acct,
                              Marshal.SizeOf<JOB_ACCOUNTING>(), IntPtr.Zero) && acct.ActiveProcesses > 0)
            {
                if (Over()) return new RunResult((int)root, true);
                // finished is asked only until it first says true; from then the five-second grace
                // runs. A failed query ends the wait as if the JOB were empty.
                if (rootExited == null && finished()) rootExited = DateTime.UtcNow;
                if (rootExited != null && DateTime.UtcNow - rootExited.Value > TimeSpan.FromSeconds(5)) break;
                Thread.Sleep(300);
            }
            return new RunResult((int)root, false);
        }
        finally
        {
            CloseHandle(pi.hProcess);
            if (job != IntPtr.Zero) CloseHandle(job);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateJobObjectW(IntPtr attrs, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool QueryInformationJobObject(IntPtr job, int infoClass, out JOB_ACCOUNTING info, int length, IntPtr returned);
    /// <summary>
    /// Field order and sizes must match the native structure that info class 1 fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct JOB_ACCOUNTING
    {
        public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    }
    [DllImport("kernel32.dll", SetLastError = true)] static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    /// <summary>Stop a service and mark it for deletion.  SERVICE_CONTROL_STOP = 1.</summary>
    public static void RemoveService(string name)
    {
        // Connect rights suffice here; the rights that matter are asked for on the service handle.
        IntPtr scm = OpenSCManagerW(null, null, 0x1); // SC_MANAGER_CONNECT
        if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            IntPtr svc = OpenServiceW(scm, name, 0x10000 /*DELETE*/ | 0x0020 /*STOP*/ | 0x0004 /*QUERY_STATUS*/);
            if (svc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // The stop result is ignored, so a service that isn't running is still deleted.
                // Deletion takes effect once every handle to the service is closed.
                ControlService(svc, 1, new byte[0x40]);
                // DELETE is a mark, not an erasure: a service already marked reports 1072, which is not a failure.
                if (!DeleteService(svc) && Marshal.GetLastWin32Error() != 1072) // MARKED_FOR_DELETE
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenSCManagerW(string? machine, string? db, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);
    [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool DeleteService(IntPtr svc);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool ControlService(IntPtr svc, uint ctrl, byte[] status);

    /// <summary>Moves a file or folder to the Recycle Bin with no dialog of any kind; 0 when it went.</summary>
    public static int Recycle(string path)
    {
        SHFILEOPSTRUCTW op = new()
        {
            wFunc = 3, // FO_DELETE
            pFrom = path + "\0\0",
            fFlags = 0x40 | 0x10 | 0x4 | 0x400, // ALLOWUNDO | NOCONFIRMATION | SILENT | NOERRORUI
        };
        int result = SHFileOperationW(ref op);
        // An operation that reports success but was aborted is returned as cancelled.
        return result == 0 && op.fAnyOperationsAborted ? 1223 /*ERROR_CANCELLED*/ : result;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCTW
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// A C# bool marshals as the 4-byte Win32 BOOL this field is.
        /// </summary>
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperationW(ref SHFILEOPSTRUCTW op);

    /// <summary>Asks System Restore for a restore point before an uninstall; 0 when one was made, else
    /// the Windows error (1058 when System Protection is off).</summary>
    public static int RestorePoint(string description)
    {
        RESTOREPOINTINFOW info = new() { dwEventType = 100 /*BEGIN_SYSTEM_CHANGE*/, dwRestorePtType = 1 /*APPLICATION_UNINSTALL*/, szDescription = description };
        // Failure never returns 0: a zero status becomes -1.
        if (!SRSetRestorePointW(ref info, out STATEMGRSTATUS status)) return status.nStatus == 0 ? -1 : (int)status.nStatus;
        // The end call closes the change opened above by its sequence number; its result is
        // ignored.
        info = new() { dwEventType = 101 /*END_SYSTEM_CHANGE*/, llSequenceNumber = status.llSequenceNumber, szDescription = description };
        SRSetRestorePointW(ref info, out _);
        return 0;
    }

    /// <summary>
    /// Pack = 1 matches the packed native layout of both structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    struct RESTOREPOINTINFOW
    {
        public int dwEventType, dwRestorePtType;
        public long llSequenceNumber;
        /// <summary>
        /// Descriptions longer than 256 characters are cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szDescription;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct STATEMGRSTATUS { public uint nStatus; public long llSequenceNumber; }
    [DllImport("srclient.dll", CharSet = CharSet.Unicode)] static extern bool SRSetRestorePointW(ref RESTOREPOINTINFOW info, out STATEMGRSTATUS status);

    [DllImport("msi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    static extern int MsiQueryProductStateW(string product);

    [DllImport("kernel32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    static extern uint SearchPathW(string? path, string file, string? extension, int max, StringBuilder result, IntPtr filePart);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessW(string? app, StringBuilder command, IntPtr processAttrs, IntPtr threadAttrs,
        bool inherit, uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);
}
