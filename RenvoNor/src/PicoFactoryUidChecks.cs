/*
 * Self-check harness for the factory flash-UID path. It feeds synthetic device-information text to
 * the UID parser, then drives factory sessions through erase, return, firmware and copy using
 * in-memory fake hosts and tool runners. Each assertion helper increments a shared counter and
 * throws InvalidDataException on failure, so Run returns the number of checks reached or
 * propagates the first failure. Scenarios cover UID normalization and rejection, one-time tool
 * fetch, duplicate boards, endpoint swaps around the opened write handle, ambiguous or stale
 * volumes, reader failure, cancellation, overlapping binds, and non-Duo devices that must bypass
 * the UID reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoNor;

internal static class PicoFactoryUidChecks
{
    /// <summary>
    /// Two distinct lowercase UIDs that the parser accepts; later scenarios switch the runner from
    /// one to the other to simulate a board being swapped.
    /// </summary>
    const string A = "50436360607d561c";
    const string B = "1023456789abcdef";
    /// <summary>
    /// ROM identity shared by default volumes; non-Duo sessions finish keyed by this value rather
    /// than by a flash UID.
    /// </summary>
    const string Rom = "RP2040:E0C9125B0D9B";

    /// <summary>
    /// Builds a well-formed reply with CRLF endings and a 0x prefix on the flash id; tests mutate
    /// this text to produce rejected variants.
    /// </summary>
    static string Output(string uid) => "Device Information\r\n type: RP2040\r\n flash size: 16384K\r\n flash id: 0x" + uid + "\r\n";

    /// <summary>
    /// By default the volume carries no PhysicalIdentity, so any UID has to come from the reader's
    /// bind.
    /// </summary>
    static PicoBootselVolume Volume(string root = "board", string rom = Rom, string? uid = null) => new() { Root = root, Identity = rom, BoardId = "RPI-RP2", PhysicalIdentity = uid };

    /// <summary>
    /// Only "a8duo" gets two boards (DuoA, DuoB); every other device gets one board, which the
    /// non-Duo loop at the end relies on to complete after a single pass.
    /// </summary>
    static PicoFactorySession Session(string device = "a8duo") => new(new PicoFactoryRecipe { Device = device, Boards = device == "a8duo" ? [new PicoFactoryBoard { Role = "DuoA" }, new PicoFactoryBoard { Role = "DuoB" }] : [new PicoFactoryBoard { Role = "Only" }] });

    /// <summary>
    /// Task.Run moves the async body onto the thread pool, so blocking with GetResult does not wait
    /// on a caller's synchronization context.
    /// </summary>
    internal static int Run() => Task.Run(RunAsync).GetAwaiter().GetResult();

    static async Task<int> RunAsync()
    {
        int checks = 0;
        // Each helper bumps checks before testing, so the returned count equals the number of
        // helper calls reached.
        void True(bool value, string message)
        {
            checks++;
            if (!value) throw new InvalidDataException(message);
        }
        // Only the four listed exception types count as the expected refusal; any other exception
        // escapes unchanged, and a normal return is itself turned into a failure.
        async Task FailAsync(Func<Task> action, string message)
        {
            checks++;
            try { await action(); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or InvalidDataException or OperationCanceledException) { return; }
            throw new InvalidDataException(message);
        }
        // Parse must reject the text specifically with InvalidDataException; other exception types
        // propagate out of the run.
        void BadUid(string text, string message)
        {
            checks++;
            try { PicoFactoryFlashIdentity.Parse(text); }
            catch (InvalidDataException) { return; }
            throw new InvalidDataException(message);
        }

        // Upper-cased input has to come back equal to lowercase A, proving case is normalized.
        True(PicoFactoryFlashIdentity.Parse(Output(A.ToUpperInvariant())) == A, "Flash UID case was not normalized.");
        // LF endings, tab separators and a flash id without a 0x prefix must all still parse.
        True(PicoFactoryFlashIdentity.Parse("Device Information\n\ttype:\tRP2040\n flash id: 1023456789abcdef\n") == B, "The checked tool's whitespace/optional0x form was rejected.");
        // Covers all-zero and all-one values in both cases, 3, 15 and 17 digit lengths, a non-hex
        // digit, and a value carrying its own 0x so the full field reads with a doubled prefix.
        foreach (var bad in new[] { "0000000000000000", "ffffffffffffffff", "FFFFFFFFFFFFFFFF", "123", "123456789012345", "12345678901234567", "1234567890ABCDEG", "0x50436360607d561c" })
            BadUid(Output(bad), "An unusable flash UID was accepted: " + bad);
        // Two concatenated replies must be refused even though each one alone is valid.
        BadUid(Output(A) + Output(B), "Two device replies were treated as one board.");
        // A repeated flash id line is refused even when both copies agree.
        BadUid(Output(A) + "flash id: 0x50436360607d561c\n", "Duplicate identical UID fields were accepted.");
        BadUid(Output(A).Replace("RP2040", "RP2350"), "A different chip family was accepted.");
        BadUid(Output(A).Replace("Device Information", "Program Information"), "A non-device identity was accepted.");
        // One character past 64 KiB must be rejected regardless of content.
        BadUid(new string('x', 64 * 1024 + 1), "Oversized identity output was accepted.");
        True(PicoFactoryFlashIdentity.InfoArguments().SequenceEqual(["info", "-d", "--vid", "0x2e8a", "--pid", "0x0003"]), "The factory reader command is not fixed/read-only.");
        True(!PicoFactoryFlashIdentity.InfoArguments().Contains("--ser"), "ROM serial was used as the picotool flash-ID namespace.");

        // The host reads its current UID through the runner, so changing runner.Uid changes what
        // the fake device reports at write time.
        var host = new FakeHost();
        var runner = new FakeRunner { Uid = A };
        int toolCalls = 0;
        host.Uid = () => runner.Uid;
        // The tool factory counts its invocations; the returned executable path is never run
        // because the fake runner ignores it.
        var reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ =>
        {
            toolCalls++;
            return Task.FromResult(new PicoDuoPeerCheckedTool { Executable = Path.Combine(Path.GetTempPath(), "not-executed-picotool.exe"), Files = [] });
        });
        var session = Session();
        True(toolCalls == 0 && runner.Calls == 0 && host.Queries == 0, "Constructing factory setup queried/downloaded a tool.");
        // With consent false, BeginEraseAsync must throw before touching the tool factory, runner
        // or host.
        await FailAsync(() => PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, consent: false), "Consent was bypassed.");
        True(toolCalls == 0 && runner.Calls == 0 && host.Queries == 0 && host.Copies == 0, "Declined erase still accessed the reader/device.");

        // One full board cycle in which each step receives the volume returned by the previous
        // one: erase bind, pre-copy recheck, bound ERASE copy, disconnect, remount, return
        // confirmation, firmware bind and recheck, bound FIRMWARE copy, disconnect.
        async Task First()
        {
            var erase = await PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true);
            erase = await PicoFactoryIdentityFlow.BeforeCopyAsync(session, host, reader, erase);
            PicoFactoryIdentityFlow.TransferHost(session, host, reader).Copy(erase, new byte[512], "ERASE.uf2");
            session.EraserDisconnected();
            // The remount uses a new root, so the return has to be matched by flash UID rather
            // than by path.
            host.Current = Volume("remount");
            await PicoFactoryIdentityFlow.ConfirmReturnAsync(session, host, reader, host.Current);
            var firmware = await PicoFactoryIdentityFlow.BeginFirmwareAsync(session, host, reader, host.Current);
            firmware = await PicoFactoryIdentityFlow.BeforeCopyAsync(session, host, reader, firmware);
            PicoFactoryIdentityFlow.TransferHost(session, host, reader).Copy(firmware, new byte[512], "FIRMWARE.uf2");
            session.FirmwareDisconnected();
        }
        await First();
        // After one cycle the completed set holds exactly A and the index has moved to the second
        // board.
        True(session.CompletedBoards.SetEquals([A]) && session.BoardIndex == 1, "The first completion was not keyed by actual flash UID.");
        int copies = host.Copies;
        // The same flash UID under a different ROM identity must still be refused as already
        // completed.
        host.Current = Volume(rom: "RP2040:DIFFERENTROM");
        await FailAsync(() => PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true), "The same flash UID was admitted again under a changed ROM identity.");
        // The copy count snapshot proves no write happened and the session stayed at board
        // selection.
        True(host.Copies == copies && session.Step == PicoFactoryStep.ChooseBoard, "Duplicate UID admission advanced or erased a completed board.");
        // Restores the original ROM identity; with UID B the second board must now be admitted.
        host.Current = Volume();
        runner.Uid = B;
        await First();
        True(session.Step == PicoFactoryStep.Complete && session.CompletedBoards.SetEquals([A, B]), "The same ROM serial with a different flash UID could not finish Duo setup.");
        // Two cycles make four copies (erase and firmware each), while the tool factory ran once,
        // so the checked tool is reused across binds.
        True(toolCalls == 1 && host.Copies == 4, "The checked tool cache was not reused, or factory files were replayed.");
        // The fake host records the UID sampled at open time, so A, A, B, B shows every copy
        // reached the board it was bound to.
        True(host.WrittenUids.SequenceEqual([A, A, B, B]), "The opened factory endpoint did not match each expected flash UID.");

        // Swaps the board before the handle opens, after it opens but before the guard, and after
        // the guard; the last case is caught by the host's own final UID comparison.
        foreach (string interval in new[] { "before-open", "after-open", "after-check-disappearance" })
        {
            host = new FakeHost();
            runner = new FakeRunner { Uid = A };
            host.Uid = () => runner.Uid;
            session = Session();
            reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => Task.FromResult(FakeTool()));
            await PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true);
            session.EraserDisconnected();
            await PicoFactoryIdentityFlow.ConfirmReturnAsync(session, host, reader, host.Current);
            await PicoFactoryIdentityFlow.BeginFirmwareAsync(session, host, reader, host.Current);
            var prechecked = await PicoFactoryIdentityFlow.BeforeCopyAsync(session, host, reader, host.Current);
            if (interval == "before-open") host.BeforeOpen = () => runner.Uid = B;
            if (interval == "after-open") host.AfterOpen = () => runner.Uid = B;
            if (interval == "after-check-disappearance") host.AfterCheck = () => runner.Uid = B;
            var transfer = PicoFactoryIdentityFlow.TransferHost(session, host, reader);
            await FailAsync(() => Task.Run(() => transfer.Copy(prechecked, new byte[512], "FIRMWARE.uf2")), "A swapped/disappeared endpoint received UF2 data: " + interval);
            // OutputOpen being false shows the finally block closed the handle on the failing
            // path.
            True(host.Copies == 0 && host.WrittenUids.Count == 0 && !host.OutputOpen, "A failed opened-handle guard wrote bytes or leaked its handle: " + interval);
            // The session stays in Installing with nothing completed.
            True(session.CompletedBoards.Count == 0 && session.Step == PicoFactoryStep.Installing, "A failed write advanced factory completion.");
        }

        // Old/unsupported hosts use the generic API and cannot bind the opened
        // output handle; a Duo-aware factory must refuse to write instead.
        host = new FakeHost { Uid = () => runner.Uid, BeforeOpen = () => runner.Uid = B };
        // The host's lambdas capture the runner variable, not an instance, so they see the runner
        // assigned here.
        runner = new FakeRunner { Uid = A };
        // Plain Copy passes no guard, so the BeforeOpen swap goes unnoticed and B is written; this
        // control shows the gap the bound copy closes.
        host.Copy(Volume(uid: A), new byte[512], "OLD-UNBOUND-CONTROL.uf2");
        True(host.WrittenUids.SequenceEqual([B]), "The old generic-copy control did not reproduce the final binding gap.");
        session = Session();
        // Synchronous BeginErase on a volume already carrying UID A puts the session in a state
        // where TransferHost wraps the host.
        session.BeginErase(Volume(uid: A), true);
        var unsupported = new UnboundHost();
        // UnboundHost does not implement IPicoBootselBoundCopyHost, so the wrapper cannot bind the
        // handle and must throw instead of falling back to plain Copy.
        await FailAsync(() => Task.Run(() => PicoFactoryIdentityFlow.TransferHost(session, unsupported, reader).Copy(Volume(uid: A), new byte[512], "ERASE.uf2")), "An unsupported host silently bypassed opened-handle UID binding.");
        True(unsupported.Copies == 0, "An unsupported host received UF2 bytes.");

        // false swaps the board before the firmware bind; true swaps it after that bind but before
        // the pre-copy recheck.
        foreach (bool lateSwap in new[] { false, true })
        {
            host = new FakeHost();
            runner = new FakeRunner { Uid = A };
            reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => Task.FromResult(FakeTool()));
            session = Session();
            await PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true);
            session.EraserDisconnected();
            await PicoFactoryIdentityFlow.ConfirmReturnAsync(session, host, reader, host.Current);
            if (lateSwap) await PicoFactoryIdentityFlow.BeginFirmwareAsync(session, host, reader, host.Current);
            runner.Uid = B;
            await FailAsync(() => lateSwap ? PicoFactoryIdentityFlow.BeforeCopyAsync(session, host, reader, host.Current) : PicoFactoryIdentityFlow.BeginFirmwareAsync(session, host, reader, host.Current), "A swapped board was admitted after erase/before firmware copy.");
            True(host.Copies == 0 && session.CompletedBoards.Count == 0, "A swapped board received a factory write.");
        }

        host = new FakeHost(); runner = new FakeRunner { Uid = A };
        reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => Task.FromResult(FakeTool()));
        session = Session();
        await PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true);
        // The swap lands between the eraser disconnect and the return confirmation.
        session.EraserDisconnected(); runner.Uid = B;
        await FailAsync(() => PicoFactoryIdentityFlow.ConfirmReturnAsync(session, host, reader, host.Current), "A different flash UID completed another board's erase.");
        True(session.Step == PicoFactoryStep.Erasing, "An unproven erase completion advanced setup.");

        // Invalid UIDs from the tool, including an unparsable one, must stop the flow before any
        // copy.
        foreach (string uid in new[] { "0000000000000000", "ffffffffffffffff", "bad" })
        {
            host = new FakeHost(); runner = new FakeRunner { Uid = uid };
            session = Session();
            reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => Task.FromResult(FakeTool()));
            await FailAsync(() => PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true), "An invalid UID started erasing.");
            True(session.Step == PicoFactoryStep.ChooseBoard && host.Copies == 0, "An invalid UID advanced setup.");
        }
        // Two listed volumes make the selection ambiguous; the bind must fail before the tool is
        // fetched or run.
        host = new FakeHost { Multiple = true }; runner = new FakeRunner { Uid = A }; toolCalls = 0;
        reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => { toolCalls++; return Task.FromResult(FakeTool()); });
        await FailAsync(() => reader.BindAsync(host, host.Current), "Ambiguous BOOTSEL devices were queried as one.");
        True(toolCalls == 0 && runner.Calls == 0, "Ambiguous devices reached the reader/tool fetch.");
        // Inspect reports a different root than the one selected; the reader is kept, so toolCalls
        // still counts from the reset above.
        host = new FakeHost { InspectChanged = true };
        await FailAsync(() => reader.BindAsync(host, host.Current), "A root reassignment reached the reader.");
        True(toolCalls == 0 && runner.Calls == 0, "A stale root reached the reader/tool fetch.");

        // The runner throws IOException, which FailAsync accepts as a refusal.
        host = new FakeHost(); runner = new FakeRunner { Uid = A, Fail = true };
        reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => Task.FromResult(FakeTool()));
        session = Session();
        await FailAsync(() => PicoFactoryIdentityFlow.BeginEraseAsync(session, host, reader, host.Current, true), "A failed identity query started erasing.");
        True(host.Copies == 0 && session.Step == PicoFactoryStep.ChooseBoard, "A failed reader advanced factory state.");

        // The token is already canceled, so the bind must throw before the host's List or Inspect
        // runs.
        using (var canceled = new CancellationTokenSource())
        {
            canceled.Cancel(); host = new FakeHost();
            await FailAsync(() => reader.BindAsync(host, host.Current, canceled.Token), "A canceled identity query continued.");
            True(host.Queries == 0, "Cancellation did not precede device inspection.");
        }
        host = new FakeHost();
        // Pending keeps the first bind's runner call unfinished; RunContinuationsAsynchronously
        // stops SetResult from running the continuation inline on this thread.
        runner = new FakeRunner { Uid = A, Pending = new(TaskCreationOptions.RunContinuationsAsynchronously) };
        reader = new CheckedPicoFactoryUidReader("unused", null, runner, _ => Task.FromResult(FakeTool()));
        var active = reader.BindAsync(host, host.Current);
        // A second bind while the first is outstanding must throw rather than replace it.
        await FailAsync(() => reader.BindAsync(host, host.Current), "A nested identity query replaced an active one.");
        runner.Pending.SetResult(Output(A));
        var bound = await active;
        // Only one runner call happened and the first bind still yields UID A.
        True(bound.PhysicalIdentity == A && runner.Calls == 1, "The original identity query lost ownership.");

        // Non-Duo devices must run the whole flow without the UID reader: ForbiddenReader throws
        // if bound, and TransferHost must hand back the same host unwrapped.
        foreach (string device in new[] { "a8pico", "ti99", "picoleco", "a5200pico" })
        {
            var other = Session(device);
            var otherVolume = Volume();
            var forbidden = new ForbiddenReader();
            var otherHost = new FakeHost();
            True(PicoFactoryIdentityFlow.TransferHost(other, otherHost, forbidden) == otherHost, "A non-Duo copy was wrapped by the new identity flow.");
            await PicoFactoryIdentityFlow.BeginEraseAsync(other, otherHost, forbidden, otherVolume, true);
            await PicoFactoryIdentityFlow.BeforeCopyAsync(other, otherHost, forbidden, otherVolume);
            other.EraserDisconnected();
            await PicoFactoryIdentityFlow.ConfirmReturnAsync(other, otherHost, forbidden, otherVolume);
            await PicoFactoryIdentityFlow.BeginFirmwareAsync(other, otherHost, forbidden, otherVolume);
            await PicoFactoryIdentityFlow.BeforeCopyAsync(other, otherHost, forbidden, otherVolume);
            other.FirmwareDisconnected();
            // For these devices completion is keyed by the ROM identity.
            True(other.Step == PicoFactoryStep.Complete && other.CompletedBoards.Contains(Rom), "A non-Duo factory changed its existing identity flow.");
            True(otherHost.Queries == 0, "A non-Duo factory accessed the new UID reader.");
        }
        return checks;
    }

    /// <summary>
    /// The executable under the temp directory is never started; FakeRunner ignores the tool it
    /// receives.
    /// </summary>
    static PicoDuoPeerCheckedTool FakeTool() => new()
    {
        Executable = Path.Combine(Path.GetTempPath(), "not-executed-picotool.exe"),
        Files = []
    };

    /// <summary>
    /// Stands in for the tool process: throws when Fail is set, returns Pending's task when
    /// present, and otherwise returns a formatted reply for the current Uid.
    /// </summary>
    sealed class FakeRunner : IPicoFactoryUidToolRunner
    {
        public string? Uid;
        public bool Fail;
        public int Calls;
        public TaskCompletionSource<string>? Pending;
        public Task<string> ReadUidAsync(PicoDuoPeerCheckedTool tool, CancellationToken cancel)
        {
            Calls++;
            if (Fail) throw new IOException("Synthetic reader failure");
            // Uid! relies on Uid being set whenever Pending is null.
            return Pending?.Task ?? Task.FromResult(Output(Uid!));
        }
    }

    sealed class ForbiddenReader : IPicoFactoryUidReader
    {
        public Task<PicoBootselVolume> BindAsync(IPicoBootselHost host, PicoBootselVolume selected, CancellationToken cancel) => throw new InvalidDataException("The Duo-only reader was used for another device.");
    }

    /// <summary>
    /// In-memory host that counts List and Inspect calls as queries, counts copies, and records the
    /// UID seen at each write; plain Copy goes through CopyBound with no guard.
    /// </summary>
    sealed class FakeHost : IPicoBootselHost, IPicoBootselBoundCopyHost
    {
        public PicoBootselVolume Current = Volume();
        public readonly List<string> WrittenUids = [];
        public int Queries, Copies;
        public bool Multiple, InspectChanged;
        public Func<string?>? Uid;
        public Action? BeforeOpen, AfterOpen, AfterCheck;
        public bool OutputOpen;
        public IReadOnlyList<PicoBootselVolume> List() { Queries++; return Multiple ? [Current, Volume("other")] : [Current]; }
        public PicoBootselVolume Inspect(string root) { Queries++; return InspectChanged ? Volume("changed") : Current; }
        public bool Present(PicoBootselVolume volume) => true;
        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) => CopyBound(volume, bytes, destination, null);
        /// <summary>
        /// Hook order is BeforeOpen, first UID sample and open, AfterOpen, guard, AfterCheck,
        /// second sample; a mismatch throws IOException before the copy is counted, and finally
        /// always clears OutputOpen.
        /// </summary>
        public void CopyBound(PicoBootselVolume volume, byte[] bytes, string destination, Action? beforeFirstByte)
        {
            BeforeOpen?.Invoke();
            var before = Uid?.Invoke(); OutputOpen = true;
            try { AfterOpen?.Invoke(); beforeFirstByte?.Invoke(); AfterCheck?.Invoke(); if (Uid?.Invoke() != before) throw new IOException("Opened endpoint disappeared"); Copies++; WrittenUids.Add(before!); }
            finally { OutputOpen = false; }
        }
    }

    /// <summary>
    /// Implements only the generic host interface, so no bound copy is offered; Copy just counts
    /// calls.
    /// </summary>
    sealed class UnboundHost : IPicoBootselHost
    {
        public int Copies;
        public IReadOnlyList<PicoBootselVolume> List() => [Volume()];
        public PicoBootselVolume Inspect(string root) => Volume();
        public bool Present(PicoBootselVolume volume) => true;
        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) => Copies++;
    }
}
