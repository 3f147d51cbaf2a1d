/*
 * Wraps a process so that disposing the wrapper kills its whole process tree, ignoring
 * InvalidOperationException when the process is no longer available.
 */
using System;
using System.Diagnostics;

namespace RenvoNor;

internal sealed class ProcessJob : IDisposable {
    private readonly Process process;
    public ProcessJob(Process process) { this.process = process; }
    internal void Cancel() {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }
    public void Dispose() => Cancel();
}
