/*
 * Saves a fixed flash range from the one selected BOOTSEL board with a hash-checked external tool,
 * and allows a UF2 submission only after repeated validated readbacks. The coordinator binds the
 * board and takes two readbacks. It then hands the firmware to the generic transfer, passing a
 * callback that reads once more. Each readback locks and rehashes the tool, runs it into a fresh
 * file, rebinds the board and validates the saved image. Every guard failure surfaces as
 * IOException.
 */
using System.Diagnostics;
using System.Globalization;

namespace RenvoNor;

/// <summary>Runs only the checked read-only tool and drains its two pipes with a bounded total, so waiting for its exit cannot deadlock on full pipes.</summary>
internal sealed class NativePicoDuoPeerToolRunner : IPicoDuoPeerToolRunner
{
	/// <summary>
	/// Added on top of the caller's token; when it fires first, the run is reported as a timeout
	/// rather than a cancellation.
	/// </summary>
	internal const int TimeoutMilliseconds = 30_000;
	/// <summary>
	/// Reads a pipe to its end and discards the text; the count is per pipe, so stdout and stderr
	/// may each carry up to 65,536 chars.
	/// </summary>
	private static async Task DrainAsync(System.IO.StreamReader reader, CancellationToken cancel)
	{
		var buffer = new char[2048];
		int total = 0, read;
		while ((read = await reader.ReadAsync(buffer.AsMemory(), cancel).ConfigureAwait(false)) != 0)
		{
			total += read;
			if (total > 65_536) throw new IOException("The read-only repair tool returned excessive output.");
		}
	}
	public async Task RunReadAsync(PicoDuoPeerCheckedTool tool, string outputFile, CancellationToken cancel)
	{
		// The tool files stay open and just rehashed for the whole run; the outer finally closes
		// them even if Start fails.
		var locks = PicoDuoPeerRepairGuard.LockTool(tool);
		try
		{
			// Cancels when the caller cancels or 30 seconds pass; the catch below tells these
			// apart by asking only the caller's token.
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel); deadline.CancelAfter(TimeoutMilliseconds);
			var start = new ProcessStartInfo(tool!.Executable!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(tool.Executable!) };
			foreach (var argument in PicoDuoPeerRepairGuard.ReadArguments(outputFile)) start.ArgumentList.Add(argument);
			// Points the macOS loader at the executable's folder, which LockTool requires every
			// inventory file to share, so libraries resolve to the checked copies.
			if (OperatingSystem.IsMacOS()) start.Environment["DYLD_LIBRARY_PATH"] = start.WorkingDirectory;
			using var process = new Process { StartInfo = start };
			try
			{
				cancel.ThrowIfCancellationRequested();
				if (!process.Start()) throw new IOException("The read-only repair tool could not start.");
				var stdout = DrainAsync(process.StandardOutput, deadline.Token);
				var stderr = DrainAsync(process.StandardError, deadline.Token);
				// Pipes are drained alongside the exit wait, since a tool blocked on a full,
				// unread pipe would never exit.
				await Task.WhenAll(process.WaitForExitAsync(deadline.Token), stdout, stderr).ConfigureAwait(false);
				if (process.ExitCode != 0) throw new IOException("The read-only board save did not complete. Nothing was sent.");
			}
			catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw new IOException("The read-only board save timed out. Nothing was sent."); }
			finally
			{
				// If Start never ran, reading Id throws InvalidOperationException, swallowed so
				// the original error surfaces; a still-running tool, e.g. after a timeout, is
				// killed with its children and awaited before the locks are released.
				try { if (process.Id != 0 && !process.HasExited) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync().ConfigureAwait(false); } }
				catch (InvalidOperationException) { }
			}
		}
		finally { foreach (var stream in locks) stream.Dispose(); }
	}
}

/// <summary>Copies and immediately revalidates exactly one checked executable/library inventory before opening a process for read-only save.  Only one read runs at a time.</summary>
internal sealed class NativePicoDuoPeerReadback : IPicoDuoPeerReadback
{
	private readonly IPicoBootselHost host;
	private readonly PicoDuoPeerCheckedTool tool;
	private readonly string scratch;
	private readonly IPicoDuoPeerToolRunner runner;
	/// <summary>
	/// reading is 1 while a call is active; sequence gives each output file of this instance a new
	/// name.
	/// </summary>
	private int reading, sequence;
	internal NativePicoDuoPeerReadback(IPicoBootselHost host, PicoDuoPeerCheckedTool? tool, string? scratchDirectory, IPicoDuoPeerToolRunner? runner = null)
	{
		this.host = host ?? throw new ArgumentNullException(nameof(host));
		if (tool == null || tool.Files == null) throw new IOException("A checked read-only repair tool is required.");
		// A private copy of the inventory keeps later changes to the caller's objects out of
		// LockTool; null members stay null and fail there.
		this.tool = new PicoDuoPeerCheckedTool { Executable = tool.Executable, Files = tool.Files.Select(f => f == null ? null! : new PicoDuoPeerToolFile { Path = f.Path, Bytes = f.Bytes, Sha256 = f.Sha256 }).ToArray() };
		if (!Path.IsPathFullyQualified(scratchDirectory ?? "")) throw new IOException("A fresh repair readback directory is required.");
		scratch = Path.GetFullPath(scratchDirectory!);
		PicoDuoPeerRepairGuard.RejectLinks(scratch); if (File.Exists(scratch) || Directory.Exists(scratch)) throw new IOException("The repair readback directory must be fresh.");
		this.runner = runner ?? new NativePicoDuoPeerToolRunner();
	}
	public async Task<byte[]> ReadAsync(PicoBootselVolume selected, CancellationToken cancel)
	{
		cancel.ThrowIfCancellationRequested();
		// A concurrent call fails at once instead of waiting; the outer finally reopens the gate.
		if (Interlocked.CompareExchange(ref reading, 1, 0) != 0) throw new IOException("A read-only board save is already running.");
		try
		{
			var bound = PicoDuoPeerRepairGuard.BindSole(host, selected);
			var locks = PicoDuoPeerRepairGuard.LockTool(tool);
			try
			{
				PicoDuoPeerRepairGuard.RejectLinks(scratch); Directory.CreateDirectory(scratch);
				// D2 pads to two digits: the first read writes readback-01.bin, the hundredth
				// readback-100.bin.
				string output = Path.Combine(scratch, "readback-" + Interlocked.Increment(ref sequence).ToString("D2", CultureInfo.InvariantCulture) + ".bin");
				if (File.Exists(output) || Directory.Exists(output)) throw new IOException("The readback destination already exists.");
				await runner.RunReadAsync(tool, output, cancel).ConfigureAwait(false); cancel.ThrowIfCancellationRequested();
				// The same board must still be the only one listed after the tool exits, so the
				// image belongs to it.
				PicoDuoPeerRepairGuard.BindSole(host, bound);
				PicoDuoPeerRepairGuard.RejectLinks(output);
				// The length is checked before the file is read into memory.
				if (!File.Exists(output) || new FileInfo(output).Length != PicoDuoPeerRepairGuard.ReadbackBytes) throw new IOException("The read-only board save is missing or incomplete. Nothing was sent.");
				byte[] image = await File.ReadAllBytesAsync(output, cancel).ConfigureAwait(false); PicoDuoPeerRepairGuard.ValidateReadback(image); return image;
			}
			finally { foreach (var stream in locks) stream.Dispose(); }
		}
		finally { Volatile.Write(ref reading, 0); }
	}
}

/// <summary>The only submitting path: sole BOOTSEL, fresh reads, checked UF2, then the existing generic validated copy.</summary>
internal sealed class PicoDuoPeerRepairCoordinator
{
	private readonly IPicoBootselHost host;
	private readonly IPicoDuoPeerReadback reader;
	/// <summary>
	/// 0 idle, 1 running, 2 once the transfer was entered; 2 is never cleared, so one coordinator
	/// submits at most once.
	/// </summary>
	private int state;
	internal PicoDuoPeerRepairCoordinator(IPicoBootselHost host, IPicoDuoPeerReadback reader)
	{
		this.host = host ?? throw new ArgumentNullException(nameof(host));
		this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
	}
	internal async Task<PicoDuoPeerRepairSubmission> RepairAsync(PicoDuoPeerRepairNormalProof? normal, PicoBootselVolume? selected, byte[]? uf2, bool explicitU2Confirmation, CancellationToken cancel)
	{
		cancel.ThrowIfCancellationRequested();
		if (!explicitU2Confirmation) throw new IOException("Confirm that this is U2 / Library B before repairing it.");
		PicoDuoPeerRepairGuard.ValidateProof(normal); var firmware = PicoDuoPeerRepairGuard.ValidateFirmware(uf2);
		// All input checks run before the state is claimed, so a rejected call can be retried.
		if (host is not IPicoBootselBoundCopyHost) throw new IOException("This host cannot bind Library B proof to its open BOOTSEL output. Nothing was sent.");
		if (Interlocked.CompareExchange(ref state, 1, 0) != 0) throw new IOException("This repair is running or has already submitted firmware. Check the board before starting another repair.");
		bool copying = false;
		try
		{
			var bound = PicoDuoPeerRepairGuard.BindSole(host, selected);
			// The first readback is only validated; the second becomes final, with the board
			// rebound between steps.
			PicoDuoPeerRepairGuard.ValidateReadback(await reader.ReadAsync(bound, cancel).ConfigureAwait(false));
			cancel.ThrowIfCancellationRequested();
			PicoDuoPeerRepairGuard.BindSole(host, bound);
			byte[] final = await reader.ReadAsync(bound, cancel).ConfigureAwait(false);
			PicoDuoPeerRepairGuard.ValidateReadback(final);
			cancel.ThrowIfCancellationRequested();
			PicoDuoPeerRepairGuard.BindSole(host, bound);
			copying = true;
			// The callback blocks on a third readback, validates it, rebinds the board and
			// replaces final, so if it runs the returned digest covers the newest image.
			await PicoFactoryTransfer.SendAsync(new BoundTransferHost(host, () => { cancel.ThrowIfCancellationRequested(); var fresh = reader.ReadAsync(bound, cancel).ConfigureAwait(false).GetAwaiter().GetResult(); PicoDuoPeerRepairGuard.ValidateReadback(fresh); cancel.ThrowIfCancellationRequested(); PicoDuoPeerRepairGuard.BindSole(host, bound); final = fresh; }), bound, firmware, "B65-REPAIR.uf2").ConfigureAwait(false);
			return new PicoDuoPeerRepairSubmission { BootselIdentity = bound.Identity!, ReadbackSha256 = PicoDuoPeerRepairGuard.Digest(final) };
		}
		finally { Volatile.Write(ref state, copying ? 2 : 0); }
	}
	private sealed class BoundTransferHost : IPicoBootselHost
	{
		private readonly IPicoBootselHost host; private readonly Action beforeFirstByte;
		internal BoundTransferHost(IPicoBootselHost host, Action beforeFirstByte) { this.host = host; this.beforeFirstByte = beforeFirstByte; }
		public IReadOnlyList<PicoBootselVolume> List() => host.List();
		public PicoBootselVolume Inspect(string root) => host.Inspect(root);
		public bool Present(PicoBootselVolume volume) => host.Present(volume);
		public void Copy(PicoBootselVolume volume, byte[] bytes, string destination)
		{
			// Rechecked because the wrapper itself is typed only as IPicoBootselHost.
			if (host is not IPicoBootselBoundCopyHost bound) throw new IOException("This host cannot bind Library B proof to its open BOOTSEL output. Nothing was sent.");
			bound.CopyBound(volume, bytes, destination, beforeFirstByte);
		}
	}
}
