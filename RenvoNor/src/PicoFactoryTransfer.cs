/*
 * Copies a UF2 image to a BOOTSEL volume on a background task and polls whether the volume is
 * still present. Once the copy ends, it keeps polling until the drive disappears or the
 * observation budget runs out. Each presence check goes through ObserveAsync, so a hung check
 * becomes a TimeoutException instead of a stall. The A5200 path, used only on Windows with the
 * native host, may fail on its final block as the board reboots. The transfer then counts as
 * VerifyRunningFirmware, but only if the drive is afterwards seen to vanish. Every other
 * unconfirmed outcome surfaces as an IOException.
 */
namespace RenvoNor;

internal static class PicoFactoryTransfer
{
    internal static readonly TimeSpan ObservationTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// On timeout the observe task keeps running. The continuation reads its Exception so a later
    /// fault is observed, and the TimeoutException is rethrown with the operation named.
    /// </summary>
    internal static async Task<T> ObserveAsync<T>(Func<T> observe, string operation, TimeSpan timeout)
    {
        var pending = Task.Run(observe);
        try { return await pending.WaitAsync(timeout).ConfigureAwait(false); }
        catch (TimeoutException exception)
        {
            _ = pending.ContinueWith(static completed => _ = completed.Exception, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            throw new TimeoutException("Timed out " + operation + ". The BOOTSEL drive could not be verified.", exception);
        }
    }

    internal static async Task<PicoFactoryTransferResult> SendAsync(IPicoBootselHost host,
        PicoBootselVolume volume, byte[] bytes, string destination, TimeSpan? observationTimeout = null,
        bool verifyA5200Reboot = false)
    {
        var timeout = observationTimeout ?? ObservationTimeout;
        var sending = Task.Run(() =>
        {
            if (verifyA5200Reboot && OperatingSystem.IsWindows() && host is NativePicoBootselHost native)
                native.CopyA5200FactoryFirmware(volume, bytes, destination);
            else host.Copy(volume, bytes, destination);
        });
        var absent = false;
        Exception? observationError = null;
        // This loop checks presence while the copy is still running. After the first failed check
        // it stops checking but records the error. Each pass then waits 150 ms or until the copy
        // finishes.
        while (!sending.IsCompleted)
        {
            if (observationError is null)
            {
                try { if (!await ObserveAsync(() => host.Present(volume), "checking the BOOTSEL disconnect", timeout).ConfigureAwait(false)) absent = true; }
                catch (Exception exception) { observationError = exception; }
            }
            await Task.WhenAny(sending, Task.Delay(150)).ConfigureAwait(false);
        }
        PicoBootselFinalWriteUnconfirmedException? finalWrite = null;
        try { await sending.ConfigureAwait(false); }
        catch (PicoBootselFinalWriteUnconfirmedException exception) when (verifyA5200Reboot && observationError is null)
        { finalWrite = exception; absent = false; }
        catch (Exception exception) when (observationError is not null)
        { throw new IOException("The UF2 write and BOOTSEL monitoring failed. Check the board before restarting setup.", new AggregateException(exception, observationError)); }
        if (observationError is not null)
            throw new IOException("The UF2 write finished, but its BOOTSEL transition could not be confirmed. Check the board before restarting setup.", observationError);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (!absent)
            {
                // The wait uses only the remaining budget. For example, with 20 s and 5 s elapsed,
                // the check gets 15 s. If the drive vanished during the copy, this loop is
                // skipped.
                var remaining = timeout - watch.Elapsed;
                if (remaining <= TimeSpan.Zero) break;
                absent = !await ObserveAsync(() => host.Present(volume), "checking the BOOTSEL disconnect", remaining).ConfigureAwait(false);
                if (!absent) await Task.Delay(200).ConfigureAwait(false);
            }
        }
        catch (TimeoutException exception)
        {
            if (finalWrite is not null) throw new IOException("Windows lost the A5200Pico file handle and BOOTSEL removal could not be confirmed.", new AggregateException(finalWrite, exception));
            throw new IOException("The UF2 write finished, but its BOOTSEL transition could not be confirmed. Check the board before restarting setup.", exception);
        }
        // A loop that ended by budget exhaustion leaves absent false. That becomes an error here,
        // worded differently for the A5200 final-write case.
        if (!absent && finalWrite is not null) throw new IOException("The A5200Pico is still in BOOTSEL after the final write failed. The firmware transfer is unconfirmed.", finalWrite);
        if (!absent) throw new IOException("BOOTSEL did not disconnect after the file was sent. This step is unconfirmed. Check the board and restart setup.");
        return finalWrite is null ? PicoFactoryTransferResult.Sent : PicoFactoryTransferResult.VerifyRunningFirmware;
    }
}

/// <summary>
/// Sent: the UF2 was written and the BOOTSEL drive was seen to disappear. VerifyRunningFirmware:
/// the A5200Pico's final block failed as the board rebooted, then the drive disappeared, so only
/// the running firmware on normal storage can tell whether the image was taken.
/// </summary>
internal enum PicoFactoryTransferResult
{
    Sent,
    VerifyRunningFirmware
}
