/*
 * Runs the checked tool as a child process with the arguments from
 * PicoFactoryFlashIdentity.InfoArguments and returns its trimmed standard output as the identity
 * text. The handles from LockTool are held for the whole run and disposed in the outer finally.
 * Both output streams are drained at the same time as the exit wait, under a token linked to the
 * caller's that also fires after ten seconds. Any failure kills the process tree before the
 * exception leaves the method.
 */
using System.Diagnostics;
using System.Text;

namespace RenvoNor;

// Performs the checked read-only flash identity query with the locked Duo repair tool.
// No firmware or flash write operation.
internal sealed class NativePicoFactoryUidToolRunner : IPicoFactoryUidToolRunner
{
    internal const int TimeoutMilliseconds = 10000;

    static async Task<string> DrainAsync(StreamReader reader, CancellationToken cancel)
    {
        var text = new StringBuilder();
        var buffer = new char[2048];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), cancel).ConfigureAwait(false)) != 0)
        {
            // Each stream may total at most 65536 characters; for example, 65000 already read plus
            // a 2048-character chunk throws.
            if (text.Length + read > 65536)
                throw new IOException("The read-only board identity query returned excessive output.");
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }

    public async Task<string> ReadUidAsync(PicoDuoPeerCheckedTool tool, CancellationToken cancel)
    {
        var locks = PicoDuoPeerRepairGuard.LockTool(tool);
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timeout.CancelAfter(TimeoutMilliseconds);
                var start = new ProcessStartInfo(tool.Executable)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(tool.Executable) ?? ""
                };
                foreach (var arg in PicoFactoryFlashIdentity.InfoArguments())
                    start.ArgumentList.Add(arg);
                // On macOS the tool's own directory is put on the dynamic library search path, so
                // libraries placed beside the executable can be found.
                if (OperatingSystem.IsMacOS())
                    start.Environment["DYLD_LIBRARY_PATH"] = start.WorkingDirectory;
                using (var process = new Process { StartInfo = start })
                {
                    Exception? failure = null;
                    try
                    {
                        timeout.Token.ThrowIfCancellationRequested();
                        if (!process.Start())
                            throw new IOException("The read-only board identity query could not start.");
                        // Both streams are read while the exit is awaited; reading them only after
                        // exit could stall a child whose pipe buffer fills.
                        var standardOutput = DrainAsync(process.StandardOutput, timeout.Token);
                        var standardError = DrainAsync(process.StandardError, timeout.Token);
                        await Task.WhenAll(
                            process.WaitForExitAsync(timeout.Token),
                            standardOutput,
                            standardError)
                            .ConfigureAwait(false);
                        if (process.ExitCode != 0)
                            throw new IOException(
                                "The board's unique flash identity could not be read. Nothing further was sent.");
                        return (await standardOutput.ConfigureAwait(false)).Trim();
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // Only the timer, not the caller's token, leads here. Caller cancellation
                        // goes to the general catch and is rethrown unchanged after cleanup.
                        throw new IOException(
                            "Reading the board's unique flash identity timed out. Nothing further was sent.");
                    }
                    catch (Exception exception)
                    {
                        // The exception is held so that the kill in finally completes before the
                        // rethrow below, which keeps the original stack trace.
                        failure = exception;
                    }
                    finally
                    {
                        try
                        {
                            // process.Id throws InvalidOperationException when no process was
                            // started; the catch below absorbs that case. Kill(true) ends the
                            // whole process tree.
                            if (process.Id != 0 && !process.HasExited)
                            {
                                process.Kill(true);
                                await process.WaitForExitAsync().ConfigureAwait(false);
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // Already tree-terminated or exited.
                        }
                    }
                    if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                    // Every path in the try returns or throws, so this line only closes the
                    // method's control flow.
                    throw new InvalidOperationException();
                }
            }
        }
        finally
        {
            // The locks are released only after any started process has been killed and awaited.
            foreach (var guarded in locks) guarded.Dispose();
        }
    }
}
