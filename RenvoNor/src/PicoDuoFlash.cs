/*
 * Checks and prepares a pinned repair for the Duo's Library B, then checks the device state after
 * the repair. PicoDuoPeerRepairRecipe.Load reads a manifest whose size and SHA-256 are fixed, then
 * checks its firmware and both tool entries. PicoDuoPeerRepairTools.EnsureAsync downloads the tool
 * archive for the current runtime into an owned cache, if needed, and unpacks it there, checking
 * each file against its pins. After the repair, PicoDuoPeerRepairPostState.Verify compares a live
 * firmware report and a storage report against fixed expected values, and throws if the device is
 * not yet in the repaired state.
 */
namespace RenvoNor;

sealed class PicoDuoPeerRepairRecipe
{
    internal const string ManifestSha256 = "963102c4be53a20c8f2f3365464b0a1d18b09136018fd81569fc72ea28cfcaed";
    public string Format { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string RequiredA { get; set; } = null!;
    public string LegacyB { get; set; } = null!;
    public string TargetB { get; set; } = null!;
    public PicoDuoPeerRepairFirmware Firmware { get; set; } = null!;
    public List<PicoDuoPeerRepairToolRecipe> Tools { get; set; } = null!;
    /// <summary>
    /// The manifest must match its pinned length and hash before it is parsed. Format, Version, the
    /// firmware path and a count of exactly two tools are then checked, and each tool is validated.
    /// FirmwareBytes is called and its result discarded, so a missing or changed firmware file
    /// fails the load rather than failing later at send time.
    /// </summary>
    internal static PicoDuoPeerRepairRecipe Load(string payload)
    {
        var path = FileIntegrity.ChildPath(payload, "BootselRepair/manifest.json");
        if (!File.Exists(path) || new FileInfo(path).Length != 2246 || FileIntegrity.Sha256(path) != ManifestSha256)
            throw new InvalidDataException("This application does not contain the qualified preserving Library B repair. Use the latest complete Power Engine application or contact support. No firmware was sent.");
        var recipe = System.Text.Json.JsonSerializer.Deserialize<PicoDuoPeerRepairRecipe>(File.ReadAllText(path));
        if (recipe == null || recipe.Format != "mpe-duo-peer-repair-1" || recipe.Version != "1.6.65" ||
            recipe.Firmware?.Path != "B65.uf2" || recipe.Tools?.Count != 2)
            throw new InvalidDataException("The Library B repair recipe is incomplete.");
        foreach (var tool in recipe.Tools) PicoDuoPeerRepairTools.ValidateRecipe(tool);
        recipe.FirmwareBytes(payload);
        return recipe;
    }
    /// <summary>
    /// Size and hash come from the manifest's Firmware entry, so this is only as strong as the
    /// pinned manifest check in Load. The bytes then pass through
    /// PicoDuoPeerRepairGuard.ValidateFirmware before they are returned.
    /// </summary>
    internal byte[] FirmwareBytes(string payload)
    {
        var path = FileIntegrity.ChildPath(payload, "BootselRepair/" + Firmware.Path);
        if (!File.Exists(path) || new FileInfo(path).Length != Firmware.Bytes || FileIntegrity.Sha256(path) != Firmware.Sha256)
            throw new InvalidDataException("The preserving Library B firmware is missing or changed. No firmware was sent.");
        return PicoDuoPeerRepairGuard.ValidateFirmware(File.ReadAllBytes(path));
    }
    /// <summary>
    /// Any platform other than Windows x64, or macOS on x64 or Arm64, maps to an empty runtime
    /// string that matches no tool, which gives PlatformNotSupportedException. SingleOrDefault
    /// throws instead if two tools share the runtime.
    /// </summary>
    internal PicoDuoPeerRepairToolRecipe CurrentTool()
    {
        var runtime = OperatingSystem.IsWindows() &&
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64 ? "win-x64" :
            OperatingSystem.IsMacOS() && (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64 ||
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64) ? "osx-universal" : "";
        return Tools.SingleOrDefault(tool => tool.Runtime == runtime) ?? throw new PlatformNotSupportedException("Library B repair supports the Windows x64 and Mac versions of Power Engine.");
    }
}

internal static class PicoDuoPeerRepairTools
{
    const string Owner = "JalveTo Power Engine / preserving Duo Library B repair / picotool 2.3.1-0";
    /// <summary>
    /// Trailing slashes are trimmed, so a directory entry such as "bin/tools/" is checked as
    /// "bin/tools". Backslashes, a leading slash, colons, empty segments ("a//b"), "." or ".."
    /// segments, and segments ending in a dot or a space are all rejected, as in "a/../b".
    /// </summary>
    internal static void ValidateArchivePath(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new InvalidDataException("The repair tool archive path is empty.");
        var canonical = name.TrimEnd('/');
        if (canonical.Length == 0 || name.Contains('\\') || canonical.StartsWith('/') || canonical.Contains(':') ||
            canonical.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." ||
                                            part.EndsWith('.') || part.EndsWith(' ')))
            throw new InvalidDataException("The repair tool archive contains an unsafe path.");
    }
    /// <summary>
    /// The Windows tool must list one member and the Mac tool two. The archive may be at most 3 MiB
    /// and each member at most 8 MiB. Hashes must be 64 lowercase hex characters, and the URL must
    /// equal the fixed release URL for that runtime. Member paths must be unique, compared
    /// case-insensitively. The executable must match a member path exactly, since that check is
    /// case-sensitive.
    /// </summary>
    internal static void ValidateRecipe(PicoDuoPeerRepairToolRecipe tool)
    {
        if (tool == null || tool.Runtime is not ("win-x64" or "osx-universal") ||
            tool.ZipBytes is <= 0 or > 3145728 ||
            !System.Text.RegularExpressions.Regex.IsMatch(tool.ZipSha256 ?? "", "^[0-9a-f]{64}$") ||
            tool.Members == null || tool.Members.Count != (tool.Runtime == "win-x64" ? 1 : 2) || tool.Url !=
            "https://github.com/raspberrypi/pico-sdk-tools/releases/download/v2.3.1-0/" +
            (tool.Runtime == "win-x64" ? "picotool-2.3.1-x64-win.zip" : "picotool-2.3.1-mac.zip"))
            throw new InvalidDataException("The repair tool is not the qualified official Raspberry Pi download.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in tool.Members)
        {
            ValidateArchivePath(member.Path);
            if (!seen.Add(member.Path) || member.Bytes is <= 0 or > 8388608 ||
                !System.Text.RegularExpressions.Regex.IsMatch(member.Sha256 ?? "", "^[0-9a-f]{64}$"))
                throw new InvalidDataException("The repair tool member pins are invalid.");
        }
        if (!tool.Members.Any(member => member.Path == tool.Executable))
            throw new InvalidDataException("The repair tool executable is missing.");
    }
    /// <summary>
    /// Links are rejected before the directory is created. A cache whose marker text differs is
    /// refused. An unmarked directory is claimed only if it is empty. FileMode.CreateNew makes a
    /// second process that claims the directory at the same moment fail instead of overwriting the
    /// marker.
    /// </summary>
    static void EnsureOwned(string root)
    {
        FileIntegrity.RejectLinks(root, root);
        Directory.CreateDirectory(root);
        var ownerMarker = FileIntegrity.ChildPath(root, "owner.txt");
        if (File.Exists(ownerMarker)) { if (File.ReadAllText(ownerMarker) != Owner) throw new IOException("The Library B repair tool cache belongs to another operation."); return; }
        if (Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("The Library B repair tool cache is not empty and cannot be claimed.");
        using var stream = new FileStream(ownerMarker, FileMode.CreateNew, FileAccess.Write, FileShare.Read); using var writer = new StreamWriter(stream); writer.Write(Owner);
    }
    /// <summary>
    /// Ready is true only when every member file exists with its pinned length and hash. A partly
    /// extracted cache therefore counts as not ready.
    /// </summary>
    static bool Ready(string root, PicoDuoPeerRepairToolRecipe tool) =>
        tool.Members.All(member => { var path = FileIntegrity.ChildPath(root, member.Path);
            return File.Exists(path) && new FileInfo(path).Length == member.Bytes && FileIntegrity.Sha256(path) == member.Sha256; });
    internal static async Task<PicoDuoPeerCheckedTool> EnsureAsync(PicoDuoPeerRepairToolRecipe tool, Action<string> status,
        CancellationToken cancel, string? cacheOverride = null, HttpMessageHandler? handler = null)
    {
        // Runs the whole path from here: the recipe is checked, the cache is claimed, and the
        // archive is downloaded only if it is missing or does not match its pins. Members are
        // extracted, the files are checked again, and the returned file list repeats the pinned
        // sizes and hashes so they can be checked later.
        ValidateRecipe(tool);
        var root = cacheOverride ?? FileIntegrity.ChildPath(SettingsStore.DirectoryPath, "RecoveryTools/picotool-2.3.1-0/" + tool.Runtime);
        EnsureOwned(root);
        if (!Ready(root, tool))
        {
            var archive = FileIntegrity.ChildPath(root, "official-tool.zip");
            if (!File.Exists(archive) || new FileInfo(archive).Length != tool.ZipBytes ||
                FileIntegrity.Sha256(archive) != tool.ZipSha256)
            {
                status?.Invoke("Downloading the verified Raspberry Pi repair reader…");
                // A unique partial name keeps concurrent attempts from sharing a file. The finally
                // block deletes it whenever the move did not happen.
                var partial = archive + ".partial-" + Guid.NewGuid().ToString("N");
                try
                {
                    // Passing false keeps a handler supplied by the caller alive after this client
                    // is disposed.
                    using var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
                    // The linked source adds a 60-second limit on top of the caller's token. The
                    // catch filter below turns only that timeout into an IOException. Cancellation
                    // by the caller still propagates as OperationCanceledException.
                    using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    bound.CancelAfter(TimeSpan.FromSeconds(60));
                    using var response = await client.GetAsync(tool.Url, HttpCompletionOption.ResponseHeadersRead, bound.Token).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    // The Content-Length header is checked only when the server sends one.
                    // CopyBoundedAsync enforces the exact size in every case.
                    if (response.Content.Headers.ContentLength is long size && size != tool.ZipBytes)
                        throw new InvalidDataException("The repair reader download has the wrong size.");
                    await using var input = await response.Content.ReadAsStreamAsync(bound.Token).ConfigureAwait(false);
                    await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { await CopyBoundedAsync(input, output, tool.ZipBytes, bound.Token).ConfigureAwait(false); output.Flush(true); }
                    if (FileIntegrity.Sha256(partial) != tool.ZipSha256) throw new InvalidDataException("The repair reader download failed verification.");
                    FileIntegrity.RejectLinks(root, archive);
                    File.Move(partial, archive, true);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { throw new IOException("Downloading the Library B repair reader timed out. Connect to the internet and try repair again. No firmware was sent."); }
                catch (HttpRequestException error)
                { throw new IOException("The Library B repair reader could not be downloaded. Connect to the internet and try repair again. No firmware was sent.", error); }
                finally { if (File.Exists(partial)) File.Delete(partial); }
            }
            status?.Invoke("Checking the repair reader…");
            await ExtractAsync(archive, root, tool, cancel).ConfigureAwait(false);
        }
        if (!Ready(root, tool)) throw new InvalidDataException("The repair reader cache failed verification. No firmware was sent.");
        var executable = FileIntegrity.ChildPath(root, tool.Executable);
        // On macOS the extracted executable gets mode 755 so it can be run.
        if (OperatingSystem.IsMacOS()) File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        return new PicoDuoPeerCheckedTool { Executable = executable, Files = tool.Members.Select(member => new PicoDuoPeerToolFile
        { Path = FileIntegrity.ChildPath(root, member.Path), Bytes = member.Bytes, Sha256 = member.Sha256 }).ToArray() };
    }
    /// <summary>
    /// The archive is checked again here because this method is internal and can be called without
    /// EnsureAsync.
    /// </summary>
    internal static async Task ExtractAsync(string archive, string root, PicoDuoPeerRepairToolRecipe tool, CancellationToken cancel)
    {
        if (new FileInfo(archive).Length != tool.ZipBytes || FileIntegrity.Sha256(archive) != tool.ZipSha256)
            throw new InvalidDataException("The repair reader archive failed verification.");
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 256) throw new InvalidDataException("The repair reader archive has too many entries.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long aggregate = 0;
        // Every entry, not just the pinned members, must have a valid and unique path. A single
        // entry may be at most 16 MiB and all entries together at most 64 MiB, using sizes from
        // the zip headers. The checked addition turns overflow into an exception.
        foreach (var entry in zip.Entries) { ValidateArchivePath(entry.FullName); if (!names.Add(entry.FullName)) throw new InvalidDataException("The repair reader archive has duplicate entries."); aggregate = checked(aggregate + entry.Length); if (entry.Length > 16777216 || aggregate > 67108864) throw new InvalidDataException("The repair reader archive is too large."); }
        foreach (var member in tool.Members)
        {
            cancel.ThrowIfCancellationRequested();
            // Matching is exact and case-sensitive here, while the duplicate check above ignores
            // case.
            var entries = zip.Entries.Where(entry => entry.FullName == member.Path).ToArray();
            // The upper 16 bits of ExternalAttributes hold the Unix mode. A file type of 0xA000 is
            // a symbolic link, and such entries are refused.
            if (entries.Length != 1 || entries[0].Length != member.Bytes || ((entries[0].ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("The repair reader archive member is missing, changed or linked.");
            var target = FileIntegrity.ChildPath(root, member.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var partial = target + ".partial-" + Guid.NewGuid().ToString("N");
            try
            {
                await using (var input = entries[0].Open()) await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { await CopyBoundedAsync(input, output, member.Bytes, cancel).ConfigureAwait(false); output.Flush(true); }
                if (FileIntegrity.Sha256(partial) != member.Sha256) throw new InvalidDataException("The repair reader member failed verification.");
                FileIntegrity.RejectLinks(root, target); File.Move(partial, target, true);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }
    /// <summary>
    /// Each chunk is counted before it is written. With expected = 100, a first read of 101 bytes
    /// throws and writes nothing. A stream that ends at 99 bytes fails the final equality check.
    /// </summary>
    static async Task CopyBoundedAsync(Stream input, Stream output, long expected, CancellationToken cancel)
    {
        var buffer = new byte[65536]; long copied = 0;
        while (true) { var n = await input.ReadAsync(buffer, cancel).ConfigureAwait(false); if (n == 0) break; copied = checked(copied + n); if (copied > expected) throw new InvalidDataException("The repair reader data exceeds its pinned size."); await output.WriteAsync(buffer.AsMemory(0, n), cancel).ConfigureAwait(false); }
        if (copied != expected) throw new InvalidDataException("The repair reader data is truncated.");
    }
}

static class PicoDuoPeerRepairPostState
{
    /// <summary>
    /// Every identity field, including both build hashes and both versions at 1.6.65, must match
    /// exactly. DeviceId is compared without regard to case. PeerStateNumber may be only "0" or
    /// "6". The storage report is parsed only after these checks pass.
    /// </summary>
    internal static void Verify(PicoDuoPeerRepairNormalProof before, FirmwareReport? after, string? media)
    {
        if (before == null || after == null || !after.Live || !after.HasFirmwareIdentity ||
            after.Get("Platform") != "a8duo" || !string.Equals(after.Get("DeviceId"), before.DeviceId, StringComparison.OrdinalIgnoreCase) ||
            after.Get("FirmwareBuild") != "f9d5a54ceb1bf3e718711e64c365b5d92f22da2dbc0b1264eab000a684219b2b" ||
            after.Get("PeerBuild") != "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f" ||
            after.Get("FirmwareVersion") != "1.6.65" || after.Get("PeerVersion") != "1.6.65" ||
            after.Get("RecoveryState") != "ready" || after.Get("PeerState") != "ready" ||
            after.Get("PeerStateNumber") is not ("0" or "6"))
            throw new IOException("Library B repair is not yet verified. Reconnect normal USB through U1 / Library A and refresh. Both running firmware images must match the repair.");
        if (media == null || media.Length > 4096) throw new IOException("Normal cartridge storage could not be verified after repair.");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Carriage returns are removed, so CRLF input parses the same as LF. Lines without '=', or
        // starting with it, are skipped. For "Schema=1", the key is "Schema" and the value is "1".
        // A key that appears twice throws.
        foreach (var line in media.Replace("\r", "").Split('\n')) { var index = line.IndexOf('='); if (index > 0 && !fields.TryAdd(line[..index], line[(index + 1)..])) throw new IOException("The cartridge returned duplicate storage fields."); }
        if (fields.GetValueOrDefault("Schema") != "1") throw new IOException("The cartridge storage report has an unsupported format.");
        // A missing key reads as null, which fails both the "1" checks and the "0" checks below.
        foreach (var key in new[] { "StorageMounted", "RemoteReady", "LunReady", "PeerProbeAvailable", "RemoteReadyAfterProbe" })
            if (fields.GetValueOrDefault(key) != "1") throw new IOException("Normal cartridge storage is not ready after repair. Reconnect USB and refresh.");
        foreach (var key in new[] { "Ejected", "PendingSync", "UpdateLocked", "UsbStorageFault", "BackendFault" })
            if (fields.GetValueOrDefault(key) != "0") throw new IOException("The cartridge is still busy or reports a storage fault. Keep its files and reconnect normal USB before continuing.");
    }
}
