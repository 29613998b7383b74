using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Sweep.Core;

public static class Uninstaller
{
    public sealed record Plan(string CommandLine, bool Silent, string WorkDir);

    // Puts quotes around a path unless it already starts with one.
    static string Quote(string exe) => exe.StartsWith('"') ? exe : "\"" + exe + "\"";

    // An NSIS uninstaller is recognised by the signature every build carries.
    static bool IsNsis(string exe)
    {
        try
        {
            using var stream = File.OpenRead(exe);
            // At most the first 3,000,000 bytes are read. Only the bytes one Read call returns are
            // decoded.
            var bytes = new byte[(int)Math.Min(stream.Length, 3_000_000)];
            int read = stream.Read(bytes, 0, bytes.Length);
            // Latin1 maps each byte to one character, so the ASCII signature survives among binary
            // bytes.
            string text = Encoding.Latin1.GetString(bytes, 0, read);
            return text.Contains("NullsoftInst") || text.Contains("Nullsoft.NSIS");
        }
        catch
        {
            // A file that cannot be opened counts as not NSIS, so no silent plan is made from a
            // guess.
            return false;
        }
    }

    // The program's own silent instruction is always preferred. A type keyword alone never makes a silent
    // command: an Inno uninstaller needs /VERYSILENT, and an NSIS uninstaller ignores /verysilent and runs
    // with its window, so /S goes only to one that is confirmed to be NSIS. A silent run that fails to
    // remove the program is followed by a normal run in RunLocal.
    public static Plan? Make(InstalledApp app, bool silent)
    {
        if (app.Msi && app.ProductCode != "")
        {
            // msiexec is named by its full path in the system directory rather than looked up on
            // PATH.
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            return new Plan($"\"{msiexec}\" /x {app.ProductCode}" + (silent ? " /qn /norestart" : ""), silent, "");
        }
        if (silent && app.QuietUninstallString != "")
        {
            // The quiet instruction is used as Windows stores it, apart from environment
            // variables. It is not resolved or re-quoted.
            string line = Environment.ExpandEnvironmentVariables(app.QuietUninstallString);
            return new Plan(line, true, Dir(Cmd.Split(line).Program));
        }

        var (exe, arg) = Cmd.Split(app.UninstallString);
        // When Resolve finds nothing, the path is used as written.
        string full = Cmd.Resolve(exe) ?? exe;
        string fullLine = (Quote(full) + " " + arg).Trim();

        if (!silent) return new Plan(fullLine, false, Dir(full));

        if (app.Inno)
            return new Plan((Quote(full) + " " + arg + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART").Replace("  ", " "), true, Dir(full));
        if (IsNsis(full))
            return new Plan((Quote(full) + " /S " + arg).Trim(), true, Dir(full));

        // We do not know this one's silent switches, so we do not guess.
        return null;
    }

    static string Dir(string exe)
    {
        // A relative or bare program name gives "", so no working directory is set.
        try { return Path.IsPathRooted(exe) ? Path.GetDirectoryName(exe) ?? "" : ""; }
        catch { return ""; }
    }

    // Some uninstallers hand their work to a copy of themselves, so the registry is watched
    // for a few seconds after the process ends, four checks a second. Callers pass 0 when
    // they stopped waiting, so only one check is made.
    static bool GoneSoon(InstalledApp app, int seconds)
    {
        // With 4 seconds there are up to 16 checks 250 ms apart, then one final check.
        for (int i = 0; i < seconds * 4; i++)
        {
            if (!Inventory.StillInstalled(app)) return true;
            Thread.Sleep(250);
        }
        return !Inventory.StillInstalled(app);
    }

    // Returns the result and whether the program's own uninstaller demands elevation, which
    // the caller then hands to the elevated helper.
    public static (ActionResult result, bool needsAdmin) RunLocal(InstalledApp app, bool silent, CancellationToken stop)
    {
        if (app.Self) return (ActionResult.Fail("Sweep does not uninstall itself. Use Windows' Installed apps for that."), false);
        if (app.Kind == AppKind.Store) return (StoreApps.Remove(app.PackageFullName), false);
        if (app.UninstallerMissing)
            return (ActionResult.Fail("Its uninstaller is missing. Use forced removal instead."), false);

        // When the silent instruction fails, the normal one is tried once, so this loop never
        // runs twice with the same command line. A silent run is waited on for at most 20
        // minutes; a normal run, with its own window, is waited on until it ends.
        var plan = (silent ? Make(app, true) : null) ?? Make(app, false);
        // run is declared outside the loop so the final message can report the last exit code.
        Native.RunResult run;
        while (true)
        {
            try
            {
                Log.Write($"Uninstall {app.Name}: running {(plan.Silent ? "silently" : "with its own window")}: {plan.CommandLine}");
                run = Native.RunAndWait(plan.CommandLine, plan.WorkDir, () => !Inventory.StillInstalled(app), stop,
                    plan.Silent ? TimeSpan.FromMinutes(20) : null);
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 740)
            {
                // Win32 error 740 means elevation is required. The true flag makes Run retry
                // through the elevated helper.
                return (ActionResult.Fail("Its uninstaller needs an administrator."), true);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                return (ActionResult.Fail("Its uninstaller could not be started: " + e.Message), false);
            }

            if (GoneSoon(app, run.StoppedWaiting ? 0 : 4))
                return (ActionResult.Done(plan.Silent ? "Uninstalled silently by its own uninstaller." : "Uninstalled by its own uninstaller."), false);

            // A user who presses Stop waiting means no more; the process may still be uninstalling
            // behind that. The 20 minute cap ends the wait the same way, and the message is
            // worded around what may still be happening.
            if (run.StoppedWaiting)
                return (ActionResult.Fail(stop.IsCancellationRequested
                    ? "You stopped waiting for its uninstaller. The program is still registered, so nothing else was touched."
                    : "Its uninstaller did not finish in 20 minutes. The program is still registered, so nothing else was touched.", true), false);

            // A silent uninstaller that did not remove the program gets one more, ordinary run before Sweep gives up, since what Windows
            // offered as the quiet instruction was wrong for this one.
            if (!plan.Silent) break;
            var retry = Make(app, false);
            // An MSI plan retries without /qn /norestart. A retry identical to the silent run is
            // not repeated.
            if (retry == null || retry.CommandLine == plan.CommandLine) break;
            Log.Write($"Uninstall {app.Name}: the silent run ended with code {run.ExitCode} and the program is still registered; running it normally.");
            plan = retry;
        }

        return (ActionResult.Fail($"Its uninstaller ended (code {run.ExitCode}) but the program is still registered: it was cancelled or did not finish. Nothing else was touched."), false);
    }

    public static ActionResult Run(InstalledApp app, bool silent, CancellationToken stop)
    {
        // A desktop app under HKLM goes straight to the helper when Sweep is not elevated. Every
        // other case runs locally and reaches the helper only when that run asks for elevation.
        if (app.Kind != AppKind.Desktop || app.Hive != "HKLM" || Native.IsAdmin || app.UninstallerMissing || app.Self)
        {
            var (r, needsAdmin) = RunLocal(app, silent, stop);
            if (!needsAdmin) return r;
        }

        // A fresh name for each call means concurrent uninstalls never share a stop signal. Manual
        // reset keeps the event set once it is signalled.
        string eventName = @"Local\Sweep-stop-" + Guid.NewGuid().ToString("N");
        using var go = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
        var link = stop.Register(() => { try { go.Set(); } catch { } });
        try
        {
            var r = Elevation.Call(new HelperRequest
            {
                Cmd = "uninstall",
                Hive = app.Hive,
                Wow = app.Wow,
                KeyName = app.KeyName,
                Silent = silent,
                StopEvent = eventName
            });
            return new ActionResult(r.Ok, r.Message, r.Cancelled);
        }
        finally
        {
            // The registration is disposed here, before the using declaration releases go when the
            // method returns.
            link.Dispose();
        }
    }
}
