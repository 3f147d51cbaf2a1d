/*
 * Copies bytes to the drive on a worker task and polls Present while the copy runs, remembering
 * any moment the drive is gone. A failed presence query stops further polling but not the wait for
 * the copy. That failure then turns the whole call into an IOException, even if the copy itself
 * succeeded. Without such a failure, if no disconnect was seen during the copy, polling continues
 * every 200 ms for up to 20 seconds before it throws.
 */
using System.Diagnostics;

namespace RenvoNor;

// Copies a UF2 and waits until the selected drive completes BOOTSEL's reset.
internal static class PicoFactoryTransfer
{
    internal static async Task SendAsync(
        IPicoBootselHost host, PicoBootselVolume volume, byte[] bytes, string destination)
    {
        Task sending = Task.Run(() => host.Copy(volume, bytes, destination));
        bool absent = false;
        Exception? observationError = null;
        while (!sending.IsCompleted)
        {
            if (observationError is null)
            {
                try
                {
                    // Once absent is set it stays true; a disconnect seen mid-copy skips the
                    // polling loop that follows.
                    if (!await Task.Run(() => host.Present(volume)).ConfigureAwait(false))
                        absent = true;
                }
                catch (Exception error)
                {
                    // Native enumeration can fail while the volume is briefly busy.
                    observationError = error;
                }
            }
            // Waits at most 150 ms between presence queries and wakes at once when the copy
            // finishes.
            await Task.WhenAny(sending, Task.Delay(150)).ConfigureAwait(false);
        }
        try
        {
            // With no monitoring error, a copy failure propagates unchanged.
            await sending.ConfigureAwait(false);
        }
        catch (Exception error) when (observationError is not null)
        {
            throw new IOException("The UF2 write and BOOTSEL monitoring failed. " +
                "Check the board before restarting setup.",
                new AggregateException(error, observationError));
        }
        if (observationError is not null)
        {
            throw new IOException("The UF2 write finished, but its BOOTSEL " +
                "transition could not be confirmed. Check the board before restarting setup.",
                observationError);
        }
        Stopwatch watch = Stopwatch.StartNew();
        // For example, a drive that still reports present after 20 seconds of polling leaves
        // absent false and reaches the throw below.
        while (!absent && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            absent = !await Task.Run(() => host.Present(volume)).ConfigureAwait(false);
            if (!absent) await Task.Delay(200).ConfigureAwait(false);
        }
        if (!absent)
        {
            throw new IOException("BOOTSEL did not disconnect after the file was sent. " +
                "This step is unconfirmed. Check the board and restart setup.");
        }
    }
}
