/*
 * Runs self-checks against the B repair guard, the repair coordinator and the native readback
 * adapter. Each passed assertion is counted, and the first failure throws InvalidDataException.
 * RunAsync first exercises the static guards (normal report, readback, firmware, argument vector).
 * It then drives PicoDuoPeerRepairCoordinator with scripted Host, Reader and Runner objects whose
 * counters show whether reads, bound opens or copies happened. Those objects share state through
 * mutable fields and callbacks that each scenario sets before calling RepairAsync, which is why
 * most scenarios build a fresh Host. The last section writes tool files to disk whose recorded
 * length and digest must still match at every launch.
 */
using System.Buffers.Binary;

namespace RenvoNor;

// Checks for the preserving B repair coordinator.
internal static class PicoDuoPeerRepairChecks
{
    /// <summary>
    /// Parses the same text on every call, so each key mutation below starts from its own freshly
    /// parsed report rather than one shared instance.
    /// </summary>
    static FirmwareReport Normal() => FirmwareReport.Parse(
"""
Schema=1
Platform=a8duo
FirmwareVersion=1.6.65
FirmwareBuild=f9d5a54ceb1bf3e718711e64c365b5d92f22da2dbc0b1264eab000a684219b2b
PeerVersion=1.6.65
PeerBuild=08e7499d9d5ac8db56ed01433e7634c9f542da0b42be19ad18470f788d3cad58
BootloaderAbi=1
RecoveryState=ready
PeerState=ready
PeerStateNumber=0
DeviceId=0011223344556677

""", true);

    /// <summary>
    /// Builds a readback variant in which both 4096-byte blocks at 0x6000 and 0x7000 get the same
    /// edit. The uint32 at block offset 52 is then re-sealed with the CRC32 of the edited block, so
    /// the validator has to reject the variant on content, not on a stale checksum. For example, an
    /// edit at offset 12 lands on 0x600C and 0x700C, and the new checksums land on 0x6034 and
    /// 0x7034.
    /// </summary>
    static byte[] ChangeJournals(byte[] original, Action<byte[], int> edit)
    {
        // The clone keeps the caller's readback untouched, because later mutants are built from
        // the same source.
        byte[] bytes = (byte[])original.Clone();
        foreach (int offset in new[] { 0x6000, 0x7000 })
        {
            edit(bytes, offset);
            // The checksum field is zeroed first, so the CRC covers the block with a zero field
            // instead of its previous checksum.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + 52), 0);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + 52), PicoDuoPeerRepairGuard.Crc32(bytes.AsSpan(offset, 4096), true));
        }
        return bytes;
    }

    // Authored readbacks and a real UF2 are exercised without trusting member-chosen success.
    internal static async Task<int> RunAsync(string freshWorkspace, byte[] legacyBReadback, byte[] targetB65Uf2, byte[] actualAReadback, byte[]? alternateAllowedBReadback = null)
    {
        // A pre-existing file or directory is refused, because later steps create subdirectories
        // and output files under this path and must not collide with earlier contents.
        if (Directory.Exists(freshWorkspace) || File.Exists(freshWorkspace)) throw new IOException("Checks require a fresh workspace.");
        Directory.CreateDirectory(freshWorkspace);
        int checks = 0;
        // Every Check call adds to the count that RunAsync returns, including the Check(true, ...)
        // calls that only record a step that already passed by not throwing.
        void Check(bool value, string reason) { ++checks; if (!value) throw new InvalidDataException(reason); }
        // Only IOException counts as the expected rejection. Any other exception type propagates
        // and aborts the whole run, and a normal return is itself a failure.
        void Rejects(Action action, string reason) { ++checks; try { action(); } catch (IOException) { return; } throw new InvalidDataException(reason); }
        // Awaits the action so that exceptions raised after an await inside the coordinator are
        // caught too. OperationCanceledException is not an IOException, so the cancellation
        // scenarios use their own try/catch instead.
        async Task RejectsAsync(Func<Task> action, string reason)
        {
            ++checks;
            try { await action(); }
            catch (IOException) { return; }
            throw new InvalidDataException(reason);
        }
        // Every scenario gets a Host with zeroed counters and cleared flags but the same root,
        // identity and board id, so counter checks only see that scenario's calls.
        static PicoDuoPeerRepairChecks.Host Host(string freshWorkspace) => new()
        {
            Volume = new PicoBootselVolume { Root = Path.Combine(freshWorkspace, "rom-volume"), Identity = "RP2040:0123456789ABCDEF", BoardId = "RPI-RP2" }
        };

        // Both remembered proof fields and the live A/B pair are exact; copied metadata values cannot authorize.
        FirmwareReport normal = Normal();
        // The proof built from the unmodified report is reused by every coordinator scenario
        // below.
        PicoDuoPeerRepairNormalProof proof = PicoDuoPeerRepairGuard.ValidateNormal(normal);
        Check(proof.DeviceId == "0011223344556677" && proof.FirmwareBuild == "f9d5a54ceb1bf3e718711e64c365b5d92f22da2dbc0b1264eab000a684219b2b",
            "Only the exact normal A65/legacyB65-label pair yields a normal proof.");
        // Each tuple replaces exactly one key in a fresh report, and ValidateNormal must reject
        // every one on its own. This shows that no single field is ignored.
        foreach ((string key, string value) in new[]
        {
            ("Schema", "2"), ("Platform", "a8pico"), ("FirmwareVersion", "1.6.66"), ("PeerVersion", "1.6.58"),
            ("FirmwareBuild", new string('a', 64)), ("PeerBuild", "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f"),
            ("BootloaderAbi", "2"), ("RecoveryState", "pending"), ("PeerState", "pending"), ("PeerStateNumber", "1"), ("DeviceId", "0000000000000000")
        })
        {
            FirmwareReport bad = Normal();
            bad.Values[key] = value;
            Rejects(() => PicoDuoPeerRepairGuard.ValidateNormal(bad), "Unexpected normal identity admitted: " + key);
        }
        // The values stay unchanged and only Live is cleared, so this rejection depends on
        // liveness alone.
        normal.Live = false;
        Rejects(() => PicoDuoPeerRepairGuard.ValidateNormal(normal), "Copied metadata cannot replace live normal status.");

        // Called without a wrapper, so a rejection of the genuine readback aborts the run.
        PicoDuoPeerRepairGuard.ValidateReadback(legacyBReadback);
        Check(true, "Actual legacy B readback passes exact application/prefix/journal checks.");
        if (alternateAllowedBReadback != null)
        {
            PicoDuoPeerRepairGuard.ValidateReadback(alternateAllowedBReadback);
            Check(true, "The second explicitly allowed protected B prefix passes.");
        }
        // The first mutants are an empty buffer, the genuine readback one byte short, and the A
        // readback.
        var readbackMutants = new List<byte[]> { Array.Empty<byte>(), legacyBReadback[..^1], actualAReadback };
        var foreignUserData = (byte[])legacyBReadback.Clone();
        // Flipping the lowest bit of byte 0 changes only the first byte of the readback.
        foreignUserData[0] ^= 1;
        readbackMutants.Add(foreignUserData);
        var altA = (byte[])legacyBReadback.Clone();
        // A single bit flip at 0x8100, leaving every other byte identical to the accepted
        // readback.
        altA[0x8100] ^= 1;
        readbackMutants.Add(altA);
        // Each of these rewrites one uint32 field at the same offset in both blocks and re-seals
        // the checksums, so the copies agree with each other and still fail on content.
        readbackMutants.Add(ChangeJournals(legacyBReadback, (b, p) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p), 0)));
        readbackMutants.Add(ChangeJournals(legacyBReadback, (b, p) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 12), 1)));
        readbackMutants.Add(ChangeJournals(legacyBReadback, (b, p) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 12), 3)));
        readbackMutants.Add(ChangeJournals(legacyBReadback, (b, p) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 16), 1)));
        readbackMutants.Add(ChangeJournals(legacyBReadback, (b, p) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 24), 0x00061F00)));
        readbackMutants.Add(ChangeJournals(legacyBReadback, (b, p) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 28), 123)));
        var corruptSlot = (byte[])legacyBReadback.Clone();
        // Flipping a bit in the stored checksum of both blocks (0x6000 + 52 and 0x7000 + 52)
        // leaves the content valid but the seals wrong.
        corruptSlot[0x6034] ^= 1;
        corruptSlot[0x7034] ^= 1;
        readbackMutants.Add(corruptSlot);
        // Every mutant, including the re-sealed field edits, must be rejected with an IOException.
        foreach (byte[] mutant in readbackMutants) Rejects(() => PicoDuoPeerRepairGuard.ValidateReadback(mutant), "A, foreign, malformed or pending journal readback admitted.");
        // A counterpart to the mutants: this combination of four field writes, re-sealed in both
        // blocks, must pass validation. That keeps the rejections above from being explained by a
        // validator that refuses every edited block.
        PicoDuoPeerRepairGuard.ValidateReadback(ChangeJournals(legacyBReadback, (b, p) =>
        {
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 16), 6);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 20), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 32), 0x00062000);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p + 36), 0x7C4A8933);
        }));
        Check(true, "Valid committed B58 is accepted without permitting pending state.");

        // ValidateFirmware must return equal contents in a different array, so later edits to the
        // caller's buffer cannot change what gets submitted.
        byte[] exactFirmware = PicoDuoPeerRepairGuard.ValidateFirmware(targetB65Uf2);
        Check(exactFirmware.SequenceEqual(targetB65Uf2) && exactFirmware != targetB65Uf2,
            "Validated exact preserving UF2 is copied into an independent buffer.");
        // The fourth entry is a clone of the target, so it passes the length comparison below and
        // differs only at byte 32.
        byte[][] firmwareMutants = [Array.Empty<byte>(), targetB65Uf2[..^1], actualAReadback, (byte[])targetB65Uf2.Clone()];
        for (int i = 0; i < firmwareMutants.Length; i++)
        {
            byte[] mutant = firmwareMutants[i];
            // Byte 32 is flipped only in mutants whose length equals the target's, which leaves
            // the empty and shortened buffers as they are.
            if (mutant.Length == targetB65Uf2.Length) mutant[32] ^= 1;
            Rejects(() => PicoDuoPeerRepairGuard.ValidateFirmware(mutant), "Wrong/full A/changed UF2 was admitted.");
        }

        string outputFile = Path.Combine(freshWorkspace, "fixture-output.bin");
        // SequenceEqual also checks order, so a reordered vector with the same tokens would fail.
        IReadOnlyList<string> arguments = PicoDuoPeerRepairGuard.ReadArguments(outputFile);
        Check(arguments.SequenceEqual(new[] { "save", "-r", "0x10000000", "0x1006a000", outputFile, "-t", "bin", "--vid", "0x2e8a", "--pid", "0x0003" }),
            "Only the qualified read-only Picoboot argument vector exists.");
        Check(!arguments.Any(a => a is "load" or "erase" or "reboot" or "--ser"),
            "No CLI write/reset/role-blind serial argument is available.");
        // An output path that starts like an option must be rejected instead of being placed into
        // the vector.
        Rejects(() => PicoDuoPeerRepairGuard.ReadArguments("-f"), "An option cannot replace the fixed save output path.");

        // Every wrong/empty/mixed/pending/uncommitted/foreign B role is rejected before the second read and Copy.
        foreach (byte[] mutant in readbackMutants)
        {
            // Reader returns the mutant on its first read, and because Second is unset a second
            // read would return it again. Reads == 1 therefore shows rejection right after the
            // first read.
            Host host = Host(freshWorkspace);
            Reader reader = new() { First = mutant };
            await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(host, reader).RepairAsync(proof, host.Volume, targetB65Uf2, true, CancellationToken.None), "Invalid first role proof reached Copy.");
            Check(host.Copies == 0 && reader.Reads == 1, "Rejected role readbacks never write or retry.");
        }

        // A role change before the immediate second read is not copied.
        Host swapped = Host(freshWorkspace);
        // The second read returns the A readback, and Reads == 2 shows that rejection came from
        // that second read.
        Reader swappedReader = new() { First = legacyBReadback, Second = actualAReadback };
        await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(swapped, swappedReader).RepairAsync(proof, swapped.Volume, targetB65Uf2, true, CancellationToken.None), "Role change before Copy was admitted.");
        Check(swapped.Copies == 0 && swappedReader.Reads == 2, "The immediate second read is required before copying.");

        // "declined" passes false for the boolean argument, while every other case passes true and
        // injects its failure through host or reader state.
        foreach (string failure in new[] { "declined", "ambiguous", "changed", "enumeration", "timeout" })
        {
            Host host = Host(freshWorkspace);
            Reader reader = new() { First = legacyBReadback };
            if (failure == "ambiguous") host.Ambiguous = true;
            // OnRead runs on the first read and flips Changed, so every later List and Inspect
            // reports a different identity.
            if (failure == "changed") reader.OnRead = n => host.Changed = true;
            if (failure == "enumeration") host.EnumerationFails = true;
            // Reader increments Reads before throwing Failure, so a timeout still leaves Reads at
            // 1.
            if (failure == "timeout") reader.Failure = new IOException("fixture read timeout");
            await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(host, reader).RepairAsync(proof, host.Volume, targetB65Uf2, failure != "declined", CancellationToken.None),
                "Unsafe repair entered Copy: " + failure);
            Check(host.Copies == 0 && reader.Reads <= 1, "Pre-copy failure cannot write or retry: " + failure);
        }

        // The host and reader are shared by the next three rejections, so their counters add up
        // across calls. Reads == 0 after each call shows that none of them reached a read.
        Host target = Host(freshWorkspace);
        Reader targetReader = new() { First = legacyBReadback };
        byte[] corruptTarget = (byte[])targetB65Uf2.Clone();
        corruptTarget[32] ^= 1;
        await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(target, targetReader).RepairAsync(proof, target.Volume, corruptTarget, true, CancellationToken.None), "Changed target firmware entered the coordinator.");
        Check(target.Copies == 0 && targetReader.Reads == 0, "Wrong firmware is rejected before even reading a board.");
        // Keeps the device id, peer build and version of the real proof but replaces the second
        // component with 64 'a' characters.
        var falseProof = new PicoDuoPeerRepairNormalProof(proof.DeviceId, new string('a', 64), proof.PeerBuild, proof.Version);
        await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(target, targetReader).RepairAsync(falseProof, target.Volume, targetB65Uf2, true, CancellationToken.None), "Mismatched normal proof entered the coordinator.");
        Check(target.Copies == 0 && targetReader.Reads == 0, "Mismatched A identity never reaches readback or Copy.");
        // Volume is the same object that is passed to RepairAsync, so this changes the identity
        // the coordinator receives.
        target.Volume.Identity = "RP2040:0000000000000000";
        await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(target, targetReader).RepairAsync(proof, target.Volume, targetB65Uf2, true, CancellationToken.None), "Unusable ROM identity was accepted.");
        Check(target.Copies == 0 && targetReader.Reads == 0, "An unusable ROM identity never reaches readback or Copy.");

        // Cancellation requested at the final handle-proven read prevents the bounded submission.
        using (var cancellation = new CancellationTokenSource())
        {
            Host plannedHost = Host(freshWorkspace);
            // The token is cancelled inside the first read. Reader checks the token before
            // counting, so any further read throws without raising Reads above 1.
            Reader planned = new() { First = legacyBReadback, OnRead = n => cancellation.Cancel() };
            bool cancelled = false;
            try { await new PicoDuoPeerRepairCoordinator(plannedHost, planned).RepairAsync(proof, plannedHost.Volume, targetB65Uf2, true, cancellation.Token); }
            catch (OperationCanceledException) { cancelled = true; }
            Check(cancelled && plannedHost.Copies == 0 && planned.Reads == 1, "Cancellation before Copy preserves the board.");
        }

        // A BOOTSEL disappearance is an unknown outcome. The same coordinator instance
        // still refuses automatic retry instead of treating a new poll as another attempt.
        using (var cancellation = new CancellationTokenSource())
        {
            Host host = Host(freshWorkspace);
            // OnCopy fires inside CopyBound after Copies is counted and the payload check has
            // passed, so the cancellation lands after the submission has started.
            host.OnCopy = cancellation.Cancel;
            Reader reader = new() { First = legacyBReadback };
            var coordinator = new PicoDuoPeerRepairCoordinator(host, reader);
            // Present returns false once Copies is non-zero, so after the copy the volume looks
            // gone to the coordinator.
            PicoDuoPeerRepairSubmission submission = await coordinator.RepairAsync(proof, host.Volume, targetB65Uf2, true, cancellation.Token);
            Check(host.Copies == 1 && host.BoundOpens == 1 && host.CallbackCalls == 1 && host.OrdinaryCopies == 0 && host.BytesWritten == targetB65Uf2.Length
                && reader.Reads == 3 && submission.Uf2Submitted && submission.BootselDisappearanceObserved && !submission.FirmwareVerified,
                "Only exact B firmware is submitted once after the final handle-bound third read; cancellation after Copy cannot imply verification.");
            // The same coordinator instance must throw on a second call, and Copies staying at 1
            // shows that nothing was resent.
            await RejectsAsync(async () => await coordinator.RepairAsync(proof, host.Volume, targetB65Uf2, true, CancellationToken.None), "A completed submission was replayed.");
            Check(host.Copies == 1, "The same coordinator never resends UF2.");
        }
        Host aborted = Host(freshWorkspace);
        // CopyFails throws after Copies is counted and before BytesWritten grows, which models a
        // write with an unknown outcome.
        aborted.CopyFails = true;
        Reader abortedReader = new() { First = legacyBReadback };
        var abortedCoordinator = new PicoDuoPeerRepairCoordinator(aborted, abortedReader);
        await RejectsAsync(async () => await abortedCoordinator.RepairAsync(proof, aborted.Volume, targetB65Uf2, true, CancellationToken.None), "Copy failure was treated as successful firmware verification.");
        // A copy/abort error stays an unknown outcome; the coordinator never turns it into another write.
        await RejectsAsync(async () => await abortedCoordinator.RepairAsync(proof, aborted.Volume, targetB65Uf2, true, CancellationToken.None), "An uncertain Copy was replayed.");
        // The replay rejected above must not have reached CopyBound again.
        Check(aborted.Copies == 1, "An uncertain write remains a single attempt.");

        // Change roles after two exact B reads.  The final bound read blocks
        // before any first UF2 byte; the rejected coordinator is never retried.
        foreach (bool early in new[] { true, false })
        {
            Host host = Host(freshWorkspace);
            Reader reader = new() { First = legacyBReadback };
            // Assigning Third makes every read from the third onward return the A readback.
            Action change = () => reader.Third = actualAReadback;
            if (early) host.BeforeBoundOpen = change; else host.AfterBoundOpen = change;
            var coordinator = new PicoDuoPeerRepairCoordinator(host, reader);
            await RejectsAsync(async () => await coordinator.RepairAsync(proof, host.Volume, targetB65Uf2, true, CancellationToken.None), "A same-ROM role swap after the early reads reached UF2 data.");
            Check(host.Copies == 0 && host.BytesWritten == 0 && host.BoundOpens == 1 && host.OrdinaryCopies == 0 && reader.Reads == 3,
                "The final handle-bound read must reject A before the first byte, on both sides of output open.");
            await RejectsAsync(async () => await coordinator.RepairAsync(proof, host.Volume, targetB65Uf2, true, CancellationToken.None), "A failed handle-bound attempt was replayed.");
            // The replay must not open output again, so BoundOpens stays at 1.
            Check(host.BoundOpens == 1 && host.BytesWritten == 0, "No automatic or same-coordinator replay follows final-proof failure.");
        }
        Host callbackFailure = Host(freshWorkspace);
        // Reads is incremented before OnRead runs, so the throw on read 3 still leaves Reads at 3
        // while no byte is written.
        Reader callbackReader = new() { First = legacyBReadback, OnRead = n => { if (n == 3) throw new IOException("fixture final callback read failure"); } };
        await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(callbackFailure, callbackReader).RepairAsync(proof, callbackFailure.Volume, targetB65Uf2, true, CancellationToken.None), "A final callback failure reached UF2 bytes.");
        Check(callbackFailure.BoundOpens == 1 && callbackFailure.Copies == 0 && callbackFailure.BytesWritten == 0 && callbackReader.Reads == 3,
            "Callback exceptions propagate without writing any UF2 byte.");
        Host noBindSupport = Host(freshWorkspace);
        Reader noBindReader = new() { First = legacyBReadback };
        // UnboundHost exposes only IPicoBootselHost, so the coordinator must refuse before any
        // read instead of using the ordinary Copy.
        await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(new UnboundHost(noBindSupport), noBindReader).RepairAsync(proof, noBindSupport.Volume, targetB65Uf2, true, CancellationToken.None), "A host without the bound-copy contract was allowed to fall back.");
        Check(noBindSupport.OrdinaryCopies == 0 && noBindSupport.BoundOpens == 0 && noBindSupport.BytesWritten == 0 && noBindReader.Reads == 0,
            "An unsupported host is rejected before role reads or any output open/write.");
        using (var cancellation = new CancellationTokenSource())
        {
            Host stopped = Host(freshWorkspace);
            Reader stoppedReader = new() { First = legacyBReadback };
            // Cancelling after the bound open makes the third read throw before it is counted,
            // which is why Reads is expected to stay at 2.
            stopped.AfterBoundOpen = cancellation.Cancel;
            bool cancelled = false;
            try { await new PicoDuoPeerRepairCoordinator(stopped, stoppedReader).RepairAsync(proof, stopped.Volume, targetB65Uf2, true, cancellation.Token); }
            catch (OperationCanceledException) { cancelled = true; }
            Check(cancelled && stopped.BoundOpens == 1 && stopped.Copies == 0 && stopped.BytesWritten == 0 && stoppedReader.Reads == 2,
                "Cancellation while the output is held still stops before the first UF2 byte.");
        }

        // No connected board is necessary: authored sibling files stand in for the read-only tool.
        string toolDir = Path.Combine(freshWorkspace, "tool");
        Directory.CreateDirectory(toolDir);
        string executable = Path.Combine(toolDir, "picotool.mock");
        string dependency = Path.Combine(toolDir, "libusb.mock");
        File.WriteAllText(executable, "authored fixture, never execute");
        File.WriteAllText(dependency, "authored dependency fixture");
        // ToolFile records each file's length and digest as they are now, and every later launch
        // is compared against these values.
        var tool = new PicoDuoPeerCheckedTool { Executable = executable, Files = [ToolFile(executable), ToolFile(dependency)] };
        // This uses the real runner, which must reject "-f" as an output file before it starts any
        // process.
        await RejectsAsync(async () => await new NativePicoDuoPeerToolRunner().RunReadAsync(tool, "-f", CancellationToken.None), "The native runner accepted an option as its output file.");
        // Opens the executable for writing, which must succeed after the rejected run.
        File.AppendAllText(executable, string.Empty);
        Check(true, "Rejected arguments release tool file handles before any process can start.");
        var boundHost = new Host();
        boundHost.Volume = new PicoBootselVolume { Root = Path.Combine(freshWorkspace, "rom-volume"), Identity = "RP2040:0123456789ABCDEF", BoardId = "RPI-RP2" };
        var nativeRunner = new Runner { Readback = legacyBReadback };
        // Runner writes its Readback bytes to the output path that the adapter hands it.
        var nativeAdapter = new NativePicoDuoPeerReadback(boundHost, tool, Path.Combine(freshWorkspace, "native-good"), nativeRunner);
        byte[] adapted = await nativeAdapter.ReadAsync(boundHost.Volume, CancellationToken.None);
        // Lists == 2 shows one ROM listing before the save and one after, with a single runner
        // call and no copy.
        Check(adapted.SequenceEqual(legacyBReadback) && nativeRunner.Calls == 1 && boundHost.Copies == 0 && boundHost.Lists == 2,
            "Native adapter performs one read-only save with unique ROM checks before and after.");
        // Appending changes the dependency's length and digest, so the recorded ToolFile entry no
        // longer matches.
        File.AppendAllText(dependency, "changed");
        await RejectsAsync(async () => await nativeAdapter.ReadAsync(boundHost.Volume, CancellationToken.None), "A changed tool dependency reached a second process launch.");
        Check(nativeRunner.Calls == 1 && boundHost.Copies == 0, "Every dependency is checked again before launching.");
        // Rewriting the original text restores the length and digest recorded earlier, so later
        // launches match again.
        File.WriteAllText(dependency, "authored dependency fixture");
        foreach (string failure in new[] { "changed tool", "missing member", "board changed", "timeout", "short read", "A read" })
        {
            Host host = Host(freshWorkspace);
            // "short read" drops the last byte and "A read" returns the A readback, so both must
            // fail the readback checks after the save.
            var runner = new Runner { Readback = failure == "short read" ? legacyBReadback[..^1] : failure == "A read" ? actualAReadback : legacyBReadback };
            // "missing member" builds a tool whose file list contains only the dependency and not
            // the executable.
            PicoDuoPeerCheckedTool subject = failure == "missing member" ? new PicoDuoPeerCheckedTool { Executable = executable, Files = [ToolFile(dependency)] } : tool;
            if (failure == "changed tool") File.AppendAllText(executable, "changed");
            // The board change happens during the save, so the listing after the run reports a
            // different identity.
            if (failure == "board changed") runner.OnRead = () => host.Changed = true;
            if (failure == "timeout") runner.Failure = new IOException("fixture tool timeout");
            var adapter = new NativePicoDuoPeerReadback(host, subject, Path.Combine(freshWorkspace, "native-" + failure.Replace(' ', '-')), runner);
            await RejectsAsync(async () => await new PicoDuoPeerRepairCoordinator(host, adapter).RepairAsync(proof, host.Volume, targetB65Uf2, true, CancellationToken.None), "Native read-only adapter/coordinator accepted " + failure);
            Check(host.Copies == 0 && runner.Calls <= 1, "Native adapter cannot Copy or retry after " + failure);
            // Restores the executable's recorded content so later checks start from matching tool
            // files.
            if (failure == "changed tool") File.WriteAllText(executable, "authored fixture, never execute");
        }

        // The total counts every Check, Rejects and RejectsAsync call that passed.
        return checks;
    }

    /// <summary>
    /// Captures path, length and digest at call time. Any later edit to the file makes the recorded
    /// entry differ from the file on disk.
    /// </summary>
    internal static PicoDuoPeerToolFile ToolFile(string name) => new()
    {
        Path = name,
        Bytes = new FileInfo(name).Length,
        Sha256 = PicoDuoPeerRepairGuard.Digest(System.IO.File.ReadAllBytes(name))
    };

    /// <summary>
    /// Scripted host that implements both the plain and the bound-copy contract. Its counters
    /// record every listing, inspection, output open and copy, and its flags and callbacks are set
    /// by each scenario.
    /// </summary>
    sealed class Host : IPicoBootselHost, IPicoBootselBoundCopyHost
    {
        internal PicoBootselVolume Volume = null!;
        /// <summary>
        /// Ambiguous and Changed alter what List and Inspect report, EnumerationFails makes List
        /// throw, and CopyFails makes CopyBound throw after counting.
        /// </summary>
        internal bool Ambiguous, Changed, EnumerationFails, CopyFails;
        internal int Copies, Lists, Inspects, BoundOpens, CallbackCalls, OrdinaryCopies;
        internal long BytesWritten;
        internal Action? OnCopy;
        internal Action? BeforeBoundOpen;
        internal Action? AfterBoundOpen;
        /// <summary>
        /// Ambiguous returns the expected volume plus one with the same root and board id but a
        /// different identity. Changed returns only that other volume.
        /// </summary>
        public IReadOnlyList<PicoBootselVolume> List()
        {
            ++Lists;
            if (EnumerationFails) throw new IOException("fixture enumeration failure");
            var similar = new PicoBootselVolume { Root = Volume.Root, Identity = "RP2040:9999999999999999", BoardId = "RPI-RP2" };
            return Ambiguous ? new[] { Volume, similar } : new[] { Changed ? similar : Volume };
        }
        public PicoBootselVolume Inspect(string root)
        {
            ++Inspects;
            return Changed ? new PicoBootselVolume { Root = root, Identity = "RP2040:9999999999999999", BoardId = "RPI-RP2" } : Volume;
        }
        /// <summary>
        /// Returns true only until a copy has been counted, so the volume appears to vanish after
        /// any CopyBound that gets past the callback.
        /// </summary>
        public bool Present(PicoBootselVolume volume) => Copies == 0;
        /// <summary>
        /// Every ordinary copy is counted and then refused, so OrdinaryCopies &gt; 0 would show a
        /// fall-back from the bound path.
        /// </summary>
        public void Copy(PicoBootselVolume volume, byte[] uf2, string destination) { ++OrdinaryCopies; throw new IOException("Unbound repair copy is forbidden."); }
        /// <summary>
        /// Order matters: BeforeBoundOpen, the open count, AfterBoundOpen, then the coordinator's
        /// callback. Copies and CallbackCalls are counted only if the callback returns.
        /// </summary>
        public void CopyBound(PicoBootselVolume volume, byte[] uf2, string destination, Action beforeFirstByte)
        {
            BeforeBoundOpen?.Invoke();
            ++BoundOpens;
            AfterBoundOpen?.Invoke();
            beforeFirstByte();
            ++CallbackCalls;
            ++Copies;
            // Any other volume identity, destination name or payload digest throws after Copies
            // was counted, so a wrong payload still fails the scenario.
            if (volume.Identity != Volume.Identity || destination != "B65-REPAIR.uf2" || PicoDuoPeerRepairGuard.Digest(uf2) != "94e7820a504ffebb4935f236d8b134d47b9f681ce636b617b5aea2bc63cd72df") throw new IOException("Unexpected copy");
            OnCopy?.Invoke();
            if (CopyFails) throw new IOException("fixture copy failure");
            // BytesWritten grows only when nothing above has thrown.
            BytesWritten += uf2.Length;
        }
    }
    /// <summary>
    /// Forwards the four plain host members to the wrapped Host, so its counters still record any
    /// call while the bound-copy interface is absent.
    /// </summary>
    sealed class UnboundHost(Host inner) : IPicoBootselHost
    {
        public IReadOnlyList<PicoBootselVolume> List() => inner.List();
        public PicoBootselVolume Inspect(string root) => inner.Inspect(root);
        public bool Present(PicoBootselVolume volume) => inner.Present(volume);
        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) => inner.Copy(volume, bytes, destination);
    }
    sealed class Reader : IPicoDuoPeerReadback
    {
        /// <summary>
        /// First serves read 1, Second serves read 2, and Third serves reads 3 and later. Any unset
        /// slot falls back to the earlier one.
        /// </summary>
        internal byte[] First = null!, Second = null!, Third = null!;
        internal int Reads;
        internal Action<int>? OnRead;
        internal Exception? Failure;
        public Task<byte[]> ReadAsync(PicoBootselVolume selected, CancellationToken cancel)
        {
            // The token is checked before counting, so a read cancelled up front never increments
            // Reads.
            cancel.ThrowIfCancellationRequested();
            ++Reads;
            OnRead?.Invoke(Reads);
            if (Failure != null) throw Failure;
            // Example: with only First set, all three reads return copies of First. With Third set
            // on read 3, the A bytes are returned. A clone is returned each time, so callers
            // cannot alter the configured arrays.
            return Task.FromResult((byte[])(Reads == 1 ? First : Reads == 2 ? Second ?? First : Third ?? Second ?? First).Clone());
        }
    }
    sealed class Runner : IPicoDuoPeerToolRunner
    {
        internal byte[] Readback = null!;
        internal int Calls;
        internal Action? OnRead;
        internal Exception? Failure;
        /// <summary>
        /// Counts a launch, runs OnRead, optionally throws, and otherwise writes Readback to the
        /// output file so the adapter reads it back from disk.
        /// </summary>
        public Task RunReadAsync(PicoDuoPeerCheckedTool tool, string outputFile, CancellationToken cancel)
        {
            // A cancelled token throws before Calls increments, so a cancelled launch is not
            // counted.
            cancel.ThrowIfCancellationRequested();
            ++Calls;
            OnRead?.Invoke();
            if (Failure != null) throw Failure;
            File.WriteAllBytes(outputFile, Readback);
            return Task.CompletedTask;
        }
    }
}
