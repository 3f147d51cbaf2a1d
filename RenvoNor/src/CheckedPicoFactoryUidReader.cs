namespace RenvoNor;

/// <summary>
/// Binds one selected BOOTSEL drive to the flash identity read from the board, checking before and
/// after the query that it is still the only board connected.
/// </summary>
internal sealed class CheckedPicoFactoryUidReader : IPicoFactoryUidReader
{
    readonly Func<CancellationToken, Task<PicoDuoPeerCheckedTool>> getTool;
    readonly IPicoFactoryUidToolRunner runner;
    PicoDuoPeerCheckedTool? tool;
    int reading;

    internal CheckedPicoFactoryUidReader(
        string payload,
        Action<string>? status = null,
        IPicoFactoryUidToolRunner? runner = null,
        Func<CancellationToken, Task<PicoDuoPeerCheckedTool>>? getTool = null)
    {
        this.runner = runner ?? new NativePicoFactoryUidToolRunner();
        this.getTool = getTool ?? (async cancel =>
            await PicoDuoPeerRepairTools.EnsureAsync(
                PicoDuoPeerRepairRecipe.Load(payload).CurrentTool(),
                status,
                cancel).ConfigureAwait(false));
    }

    static PicoBootselVolume BindSole(IPicoBootselHost host, PicoBootselVolume selected)
    {
        try
        {
            return PicoDuoPeerRepairGuard.BindSole(host, selected);
        }
        catch (IOException exception)
        {
            throw new IOException(
                "Connect only the selected factory BOOTSEL board. Its drive identity could not be bound; nothing further was sent.",
                exception);
        }
    }

    public async Task<PicoBootselVolume> BindAsync(
        IPicoBootselHost host,
        PicoBootselVolume selected,
        CancellationToken cancel = default)
    {
        // Only one query may run per reader; a second concurrent call fails instead of waiting.
        if (Interlocked.Exchange(ref reading, 1) != 0)
            throw new IOException("A board identity query is already active.");
        try
        {
            cancel.ThrowIfCancellationRequested();
            var board = BindSole(host, selected);
            // The tool is resolved once and cached; later calls reuse the copy.
            if (tool == null)
            {
                var checkedTool = await getTool(cancel).ConfigureAwait(false);
                if (checkedTool?.Files == null || string.IsNullOrEmpty(checkedTool.Executable))
                    throw new IOException(
                        "The checked read-only board identity tool is unavailable. Nothing further was sent.");
                // Keeps its own copy of the executable and file list rather than the instance
                // returned by getTool.
                tool = new PicoDuoPeerCheckedTool
                {
                    Executable = checkedTool.Executable,
                    Files = checkedTool.Files.Select(f => new PicoDuoPeerToolFile
                    {
                        Path = f.Path,
                        Bytes = f.Bytes,
                        Sha256 = f.Sha256
                    }).ToArray()
                };
            }
            cancel.ThrowIfCancellationRequested();
            // The sole board is checked again right before and right after the query, so the
            // identity read cannot belong to a board swapped in while the tool was fetched or
            // running.
            BindSole(host, board);
            var uid = await runner.ReadUidAsync(tool, cancel).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            BindSole(host, board);
            // Drive fields come from the first binding; only PhysicalIdentity is new.
            return new PicoBootselVolume
            {
                Root = board.Root,
                Identity = board.Identity,
                BoardId = board.BoardId,
                PhysicalIdentity = PicoFactoryFlashIdentity.Parse(uid)
            };
        }
        finally
        {
            Volatile.Write(ref reading, 0);
        }
    }
}

internal static class PicoFactoryIdentityFlow
{
    /// <summary>
    /// Only Duo sessions need a wrapping host; other devices copy through the host unchanged.
    /// </summary>
    internal static IPicoBootselHost TransferHost(
        PicoFactorySession session,
        IPicoBootselHost host,
        IPicoFactoryUidReader reader)
    {
        if (!session.RequiresPhysicalIdentity)
            return host;
        // Binds the identity and step at creation time, so it must be created after the session
        // has reached Erasing or Installing for the current board.
        return new BoundUidCopyHost(session, host, reader);
    }

    static Task<PicoBootselVolume> Bind(
        PicoFactorySession session,
        IPicoBootselHost host,
        IPicoFactoryUidReader? reader,
        PicoBootselVolume selected,
        CancellationToken cancel)
    {
        // Without physical identity the selected volume is used as is and no reader is needed.
        if (!session.RequiresPhysicalIdentity)
            return Task.FromResult(selected);
        return (reader ?? throw new InvalidOperationException(
            "A checked Duo flash identity reader is required.")).BindAsync(host, selected, cancel);
    }

    internal static async Task<PicoBootselVolume> BeginEraseAsync(
        PicoFactorySession session,
        IPicoBootselHost host,
        IPicoFactoryUidReader? reader,
        PicoBootselVolume selected,
        bool consent,
        CancellationToken cancel = default)
    {
        if (session.Step != PicoFactoryStep.ChooseBoard || !consent)
            throw new InvalidOperationException("Confirm the erase warning and select the correct BOOTSEL board first.");
        var bound = await Bind(session, host, reader, selected, cancel).ConfigureAwait(false);
        session.BeginErase(bound, consent);
        return bound;
    }

    internal static async Task<PicoBootselVolume> ConfirmReturnAsync(
        PicoFactorySession session,
        IPicoBootselHost host,
        IPicoFactoryUidReader? reader,
        PicoBootselVolume selected,
        CancellationToken cancel = default)
    {
        if (session.Step != PicoFactoryStep.Erasing)
            throw new InvalidOperationException("The eraser has not started.");
        var bound = await Bind(session, host, reader, selected, cancel).ConfigureAwait(false);
        session.EraserReturned(bound);
        return bound;
    }

    internal static async Task<PicoBootselVolume> BeginFirmwareAsync(
        PicoFactorySession session,
        IPicoBootselHost host,
        IPicoFactoryUidReader? reader,
        PicoBootselVolume selected,
        CancellationToken cancel = default)
    {
        if (session.Step != PicoFactoryStep.ChooseErasedBoard)
            throw new InvalidOperationException("Wait for the verified erase to finish first.");
        var bound = await Bind(session, host, reader, selected, cancel).ConfigureAwait(false);
        session.BeginFirmware(bound);
        return bound;
    }

    internal static async Task<PicoBootselVolume> BeforeCopyAsync(
        PicoFactorySession session,
        IPicoBootselHost host,
        IPicoFactoryUidReader? reader,
        PicoBootselVolume selected,
        CancellationToken cancel = default)
    {
        // Valid for both the eraser copy (Erasing) and the firmware copy (Installing).
        if (session.Step != PicoFactoryStep.Erasing && session.Step != PicoFactoryStep.Installing)
            throw new InvalidOperationException("No factory write is active.");
        var bound = await Bind(session, host, reader, selected, cancel).ConfigureAwait(false);
        session.RequireCurrentBoard(bound);
        return bound;
    }

    sealed class BoundUidCopyHost : IPicoBootselHost
    {
        readonly PicoFactorySession session;
        readonly IPicoBootselHost host;
        readonly IPicoFactoryUidReader reader;
        readonly string expectedIdentity;
        readonly PicoFactoryStep expectedStep;

        internal BoundUidCopyHost(PicoFactorySession session, IPicoBootselHost host,
            IPicoFactoryUidReader reader)
        {
            this.session = session;
            this.host = host;
            this.reader = reader;
            expectedIdentity = PicoFactoryFlashIdentity.Require(session.CurrentIdentity);
            expectedStep = session.Step;
        }

        /// <summary>
        /// The lease lasts only while the session stays in the same write step with the same board
        /// identity; a step advance or board change ends it.
        /// </summary>
        void RequireLease()
        {
            if (expectedStep != PicoFactoryStep.Erasing && expectedStep != PicoFactoryStep.Installing
                || session.Step != expectedStep
                || session.CurrentIdentity != expectedIdentity)
                throw new InvalidOperationException(
                    "The factory write no longer owns this board. Nothing further was sent.");
        }

        public IReadOnlyList<PicoBootselVolume> List() => host.List();
        public PicoBootselVolume Inspect(string root) => host.Inspect(root);
        public bool Present(PicoBootselVolume volume) => host.Present(volume);
        /// <summary>
        /// Copying needs a host that can run a check against the open output; other hosts are
        /// refused before any byte is written.
        /// </summary>
        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination)
        {
            RequireLease();
            if (host is not IPicoBootselBoundCopyHost bound)
                throw new IOException(
                    "This host cannot bind the Duo's unique identity to its open BOOTSEL output. Nothing was sent; use manual support.");
            // The callback runs inside the bound copy. It reads the flash identity again and fails
            // unless it still matches the current board. It blocks on the async read because the
            // callback is synchronous.
            bound.CopyBound(volume, bytes, destination, () =>
            {
                RequireLease();
                var read = reader.BindAsync(host, volume, CancellationToken.None).GetAwaiter().GetResult();
                RequireLease();
                session.RequireCurrentBoard(read);
            });
        }
    }
}

sealed class PicoFactoryAsset
{
    public string? Source { get; set; }
    public long Bytes { get; set; }
    public string? Sha256 { get; set; }

    internal string CheckedPath(string payload)
    {
        // Sources must sit under BootselInstaller/, have a positive size and a 64-character
        // lowercase hex SHA-256.
        if (Source == null || !Source.StartsWith("BootselInstaller/", StringComparison.Ordinal) || Bytes <= 0
            || !System.Text.RegularExpressions.Regex.IsMatch(Sha256 ?? "", "^[0-9a-f]{64}$"))
            throw new InvalidDataException("The factory installation files are incomplete.");
        var path = FileIntegrity.ChildPath(payload, Source);
        if (!File.Exists(path) || new FileInfo(path).Length != Bytes
            || FileIntegrity.Sha256(path) != Sha256)
            throw new InvalidDataException("The factory installation file is missing or changed: " + Source);
        return path;
    }

    internal byte[] CheckedBytes(string payload)
    {
        // The file is checked on disk and then hashed again from the bytes actually read, so a
        // change between the two reads is caught.
        var bytes = File.ReadAllBytes(CheckedPath(payload));
        using var stream = new MemoryStream(bytes, false);
        if (bytes.Length != Bytes || FileIntegrity.Sha256(stream) != Sha256)
            throw new InvalidDataException("The factory installation file changed before copying: " + Source);
        return bytes;
    }
}

sealed class PicoFactoryBoard
{
    public string? Role { get; set; }
    public string? Label { get; set; }
    public PicoFactoryAsset? Firmware { get; set; }
}

sealed class PicoFactoryRecipe
{
    public string? Device { get; set; }
    public string? FirmwareId { get; set; }
    public string? Version { get; set; }
    public string? FirmwareBuild { get; set; }
    public string? PeerBuild { get; set; }
    public PicoFactoryAsset? Eraser { get; set; }
    public List<PicoFactoryBoard>? Boards { get; set; }
    public List<DesktopMember>? Desktop { get; set; }

    internal static PicoFactoryRecipe Load(string payload, string device, FirmwareOption option)
    {
        var path = FileIntegrity.ChildPath(payload, "BootselInstaller/manifest.json");
        // Manifests over 131072 bytes are rejected before parsing.
        if (!File.Exists(path) || new FileInfo(path).Length > 131_072)
            throw new InvalidDataException(
                "This application does not contain the matching factory installer. Use the latest complete Power Engine application.");
        var root = System.Text.Json.JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path),
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (root?.Format != "mpe-pico-factory-1" || root.Devices == null || option == null || option.Target != device)
            throw new InvalidDataException("Choose matching Pico firmware first.");
        // Exactly one manifest entry may match device and firmware id; duplicates are rejected
        // like a missing entry.
        var matches = root.Devices.Where(row => row.Device == device && row.FirmwareId == option.Id).ToArray();
        if (matches.Length != 1)
            throw new InvalidDataException("A qualified factory installer for this device is not included in this application.");
        var recipe = matches[0];
        if (recipe.Version != option.FirmwareVersion || recipe.FirmwareBuild != option.FirmwareBuild
            || (recipe.PeerBuild ?? "") != (option.PeerBuild ?? ""))
            throw new InvalidDataException("The factory installer does not match the selected firmware.");
        if (AppController.HasMatchedAtariDesktop(option))
        {
            // Both desktop lists are sorted ordinally by destination, so manifest order does not
            // matter; destination, size and hash must all match.
            var expectedDesktop = option.Files.Where(file => file.DesktopOnly
                    && option.AtariArchiveMember(file) != null)
                .Select(file => (file.Destination, file.Bytes, file.Sha256))
                .OrderBy(file => file.Destination, StringComparer.Ordinal)
                .ToArray();
            var actualDesktop = recipe.Desktop?
                .Select(file => (file.Destination, file.Bytes, file.Sha256))
                .OrderBy(file => file.Destination, StringComparer.Ordinal)
                .ToArray();
            if (actualDesktop is null || !actualDesktop.SequenceEqual(expectedDesktop))
                throw new InvalidDataException(
                    "The factory installer does not include the matching HamsterOS and apps.");
        }
        // Board roles must appear in exactly this order, because BoardIndex walks the boards in
        // manifest order. An unknown device yields no roles and is rejected.
        var expectedRoles = device == "a8pico" ? new[] { "Solo" }
            : device == "a8duo" ? new[] { "DuoA", "DuoB" }
            : device == "ti99" ? new[] { "PicoPEB" }
            : device == "picoleco" ? new[] { "PiCOLECO" }
            : device == "a5200pico" ? new[] { "A5200Pico" }
            : Array.Empty<string>();
        if (expectedRoles.Length == 0 || recipe.Eraser == null || recipe.Boards == null
            || !recipe.Boards.Select(board => board.Role).SequenceEqual(expectedRoles)
            || recipe.Boards.Any(board => board.Firmware == null || string.IsNullOrWhiteSpace(board.Label)))
            throw new InvalidDataException("The factory installer has an incomplete board set.");
        // Only the paths are verified here; the bytes are checked again when they are copied.
        recipe.Eraser.CheckedPath(payload);
        foreach (var board in recipe.Boards)
            board.Firmware!.CheckedPath(payload);
        return recipe;
    }

    internal sealed class DesktopMember
    {
        public string? Destination { get; set; }
        public long Bytes { get; set; }
        public string? Sha256 { get; set; }
    }

    internal sealed class Manifest
    {
        public string? Format { get; set; }
        public List<PicoFactoryRecipe>? Devices { get; set; }
    }
}

// PicoFactory.cs holds the session the wizard and its checks build on; this copy stays out of the build.
#if DUPLICATE_PICO_FACTORY_SESSION
sealed class PicoFactorySession
{
    internal readonly PicoFactoryRecipe Recipe;
    /// <summary>
    /// Identities are compared without regard to case.
    /// </summary>
    internal readonly HashSet<string> CompletedBoards = new(StringComparer.OrdinalIgnoreCase);
    bool eraseDisconnected;
    internal PicoFactoryStep Step { get; private set; }
    internal int BoardIndex { get; private set; }
    internal PicoFactoryBoard Board => Recipe.Boards![BoardIndex];
    internal string? CurrentIdentity { get; private set; }
    /// <summary>
    /// Only the Duo uses flash identities; other devices use the drive Identity.
    /// </summary>
    internal bool RequiresPhysicalIdentity => Recipe.Device == "a8duo";

    internal PicoFactorySession(PicoFactoryRecipe recipe) { Recipe = recipe; }

    internal string BoardIdentity(PicoBootselVolume volume)
    {
        if (volume == null || string.IsNullOrWhiteSpace(volume.Identity))
            throw new InvalidOperationException("Select the intended BOOTSEL board first.");
        if (!RequiresPhysicalIdentity)
            return volume.Identity;
        // For the Duo, a volume without a parsed flash identity cannot be used, even when its
        // drive Identity is set.
        return PicoFactoryFlashIdentity.Require(volume.PhysicalIdentity);
    }

    internal void RequireCurrentBoard(PicoBootselVolume volume)
    {
        if (BoardIdentity(volume) != CurrentIdentity)
            throw new InvalidOperationException("The board changed. Select the same erased board; nothing further was sent.");
    }

    internal void BeginErase(PicoBootselVolume volume, bool consent)
    {
        if (Step != PicoFactoryStep.ChooseBoard || !consent || volume == null || string.IsNullOrWhiteSpace(volume.Identity))
            throw new InvalidOperationException("Confirm the erase warning and select the correct BOOTSEL board first.");
        var identity = BoardIdentity(volume);
        // Stops the same board from being installed twice. On the Duo, two boards reporting one
        // identity also end up here.
        if (CompletedBoards.Contains(identity))
            throw new InvalidOperationException(RequiresPhysicalIdentity
                ? "This flash identity was already installed. Connect the other Duo board. If both boards report the same identity, stop and use manual support."
                : "This board is already installed. Connect the other Duo board.");
        CurrentIdentity = identity;
        // Reset per board so that a return seen only after a disconnect counts.
        eraseDisconnected = false;
        Step = PicoFactoryStep.Erasing;
    }

    internal void EraserDisconnected()
    {
        if (Step != PicoFactoryStep.Erasing) throw new InvalidOperationException("The eraser has not started.");
        eraseDisconnected = true;
    }

    internal void EraserReturned(PicoBootselVolume volume)
    {
        // The board has to disconnect after erasing and come back as the same board before
        // firmware can be chosen.
        if (Step != PicoFactoryStep.Erasing || !eraseDisconnected)
            throw new InvalidOperationException("Wait for the same board to return after erasing. Keep USB connected.");
        RequireCurrentBoard(volume);
        Step = PicoFactoryStep.ChooseErasedBoard;
    }

    internal void BeginFirmware(PicoBootselVolume volume)
    {
        if (Step != PicoFactoryStep.ChooseErasedBoard)
            throw new InvalidOperationException("Select the same erased board's RPI-RP2 drive again.");
        RequireCurrentBoard(volume);
        Step = PicoFactoryStep.Installing;
    }

    internal void FirmwareDisconnected()
    {
        if (Step != PicoFactoryStep.Installing) throw new InvalidOperationException("The firmware has not been sent.");
        // The board counts as done only once its firmware drive has disconnected.
        CompletedBoards.Add(CurrentIdentity!);
        // The last board completes the session. Otherwise the next board starts with no current
        // identity until BeginErase sets one.
        if (BoardIndex + 1 == Recipe.Boards!.Count) Step = PicoFactoryStep.Complete;
        else { BoardIndex++; CurrentIdentity = null; Step = PicoFactoryStep.ChooseBoard; }
    }
}
#endif
