using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace Sweep.Core;

/// <summary>
/// Carries out a removal that needs to write where an administrator can.
///
/// The first such removal starts one helper with administrator permission
/// and keeps its pipe open for as long as it is needed. Every removal after
/// that writes to the pipe and waits: there is no second permission prompt
/// and no second helper. Closing the pipe tells the helper it is done.
///
/// `Allowed` is what the user said about asking for that permission. Under
/// --no-admin it is false and an operation that needs it fails instead.
/// </summary>
public static class Elevation
{
	private static readonly object Gate = new();
	public static bool Allowed { get; set; } = true;
	private static NamedPipeServerStream? _pipe;
	private static StreamReader? _reader;
	private static StreamWriter? _writer;
	private static Process? _helper;
	public static bool Connected => _pipe is { IsConnected: true };

	/// <summary>Starts the helper if there is none, asking once.</summary>
	public static ActionResult Ensure()
	{
		lock (Gate)
		{
			if (Connected) return ActionResult.Done("");
			if (!Allowed) return ActionResult.Fail("It needs an administrator, and this run was told not to ask for one (--no-admin).");
			Close();
			var name = "Sweep-" + Guid.NewGuid().ToString("N");
			try
			{
				// A fresh name for each start, and one instance only, so only the helper started
				// for this pipe can connect.
				_pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				try
				{
					// `--elevated` is what makes the new copy stay open and
					// serve; `--data` points it at this run's data folder.
					var start = new ProcessStartInfo(Environment.ProcessPath!, $"--elevated {name} --data \"{Paths.DataDir.TrimEnd('\\')}\"")
					{
						UseShellExecute = true, Verb = "runas",
					};
					_helper = Process.Start(start) ?? throw new InvalidOperationException("the helper did not start");
				}
				catch (Win32Exception e) when (e.NativeErrorCode == 1223)
				{
					Close();
					return ActionResult.Fail("The administrator prompt was declined, so nothing was changed.", true);
				}
				// The helper gives up after 15 seconds of trying to connect. Without this limit, a
				// helper that never connects would hold Gate indefinitely.
				if (!_pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(30)))
				{
					Close();
					return ActionResult.Fail("The administrator helper did not respond. Nothing was changed.");
				}
				_reader = new StreamReader(_pipe, leaveOpen: true);
				_writer = new StreamWriter(_pipe, leaveOpen: true) { AutoFlush = true };
				return ActionResult.Done("");
			}
			catch (Exception e)
			{
				Log.Write("Elevation: " + e);
				Close();
				return ActionResult.Fail("The administrator helper could not be started: " + e.Message);
			}
		}
	}

	/// <summary>Sends one request and returns its answer. Starts the helper if
	/// there is not one already.</summary>
	public static HelperReply Call(HelperRequest request)
	{
		lock (Gate)
		{
			// Monitor locks are re-entrant, so holding Gate while Ensure and Close take it again
			// does not deadlock.
			var up = Ensure();
			if (!up.Ok) return new HelperReply { Message = up.Message, Cancelled = up.Cancelled };
			try
			{
				_writer!.WriteLine(JsonSerializer.Serialize(request));
				// The protocol is one line each way. JsonSerializer writes unindented output and
				// escapes newlines inside strings, so a message never spans lines.
				var line = _reader!.ReadLine();
				if (line == null)
				{
					// The helper ended after reading the request, so it may have carried out part
					// or all of it.
					Close();
					return new HelperReply { Message = "The administrator helper stopped without answering. Check the result before trying again." };
				}
				return JsonSerializer.Deserialize<HelperReply>(line) ?? new HelperReply { Message = "The administrator helper gave an unreadable answer." };
			}
			catch (Exception e)
			{
				Log.Write("Elevation call: " + e);
				Close();
				return new HelperReply { Message = "The administrator helper failed: " + e.Message };
			}
		}
	}

	/// <summary>Hangs up, which the helper reads as "done" and exits. Safe to
	/// call when nothing was ever opened.</summary>
	public static void Close()
	{
		lock (Gate)
		{
			// The writer is disposed before the pipe so its flush still has somewhere to go. Each
			// step has its own try so one failure does not skip the rest.
			try { _writer?.Dispose(); } catch { }
			try { _reader?.Dispose(); } catch { }
			try { _pipe?.Dispose(); } catch { }
			// This releases the process handle without ending the helper; closing the pipe does
			// that.
			try { _helper?.Dispose(); } catch { }
			_writer = null;
			_reader = null;
			_pipe = null;
			_helper = null;
		}
	}

	// ---- the helper, in the second copy of this program ----

	public static int RunHelper(string pipeName)
	{
		try
		{
			using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
			pipe.Connect(15000);
			using var reader = new StreamReader(pipe, leaveOpen: true);
			using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
			// ReadLine returns null only when the caller closes its end. That is the normal way
			// out.
			for (string? line; (line = reader.ReadLine()) != null;)
			{
				HelperReply reply;
				try
				{
					var request = JsonSerializer.Deserialize<HelperRequest>(line) ?? new HelperRequest();
					reply = Native.IsAdmin ? Serve(request) : new HelperReply { Message = "The helper is not running as an administrator." };
				}
				catch (Exception e) { reply = new HelperReply { Message = e.Message }; }
				writer.WriteLine(JsonSerializer.Serialize(reply));
			}
			return 0;
		}
		catch (Exception e)
		{
			Log.Write("Helper: " + e.Message);
			return 1;
		}
	}

	/// <summary>What the helper does for one request. What it touches is
	/// checked again here: the helper must not do more because it is an
	/// administrator than because it was asked to.</summary>
	private static HelperReply Serve(HelperRequest r)
	{
		switch (r.Cmd)
		{
			case "uninstall":
				var app = Inventory.ReadOne(r.Hive, r.Wow, r.KeyName);
				if (app == null) return new HelperReply { Message = "That program is no longer registered." };
				if (app.Self) return new HelperReply { Message = "Sweep does not uninstall itself." };
				using (var stop = new CancellationTokenSource())
				{
					EventWaitHandle? handle = null;
					RegisteredWaitHandle? wait = null;
					try
					{
						// The user's Stop reaches the helper through a named event.
						if (r.StopEvent != "" && EventWaitHandle.TryOpenExisting(r.StopEvent, out handle))
							wait = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) => { try { stop.Cancel(); } catch { } }, null, -1, true);
						var one = Uninstaller.RunLocal(app, r.Silent, stop.Token).result;
						return new HelperReply { Ok = one.Ok, Message = one.Message, Cancelled = one.Cancelled };
					}
					finally
					{
						// A Stop that never came leaves the wait registered until it is taken back.
						wait?.Unregister(null);
						handle?.Dispose();
					}
				}
			case "remove":
				if (!InBackups(r.BackupDir)) return new HelperReply { Message = "That is not one of Sweep's backup folders." };
				Remover.Remove(r.Items, r.BackupDir, "admin.reg");
				return new HelperReply { Ok = true, Items = r.Items };
			case "restore":
				if (!InBackups(r.BackupDir)) return new HelperReply { Message = "That is not one of Sweep's backup folders." };
				var back = Remover.RestoreLocal(r.BackupDir, admin: true);
				return new HelperReply { Ok = back.Ok, Message = back.Message };
			case "restorepoint":
				var point = Remover.RestorePoint(r.Text);
				return new HelperReply { Ok = point.Ok, Message = point.Message };
			default:
				return new HelperReply { Message = "The helper does not know \"" + r.Cmd + "\"." };
		}
	}

	/// <summary>
	/// The folder must be strictly below the backup root. The root itself and an empty path are
	/// refused.
	/// </summary>
	private static bool InBackups(string dir) => dir != ""
		&& Paths.Inside(Paths.Norm(dir), Paths.Norm(Paths.BackupDir))
		&& !Paths.Norm(dir).Equals(Paths.Norm(Paths.BackupDir), StringComparison.OrdinalIgnoreCase);
}
