/*
 * Runs a self-contained suite of checks against the peer repair tool cache, archive extraction,
 * recipe validation and post-repair verification, and returns how many checks ran. RunAsync first
 * confirms the staged recipe's pinned hashes. It then drives the tool cache through an in-memory
 * HTTP handler (Download, which serves a Body) for cold, warm and restore paths on both runtimes,
 * followed by damaged downloads, cancellation, foreign or linked caches, unsafe paths, crafted
 * ZIPs from Zip and recipes altered on copies made by Clone. It ends by checking Before/After
 * firmware reports and Media text, changing one field per case. Any unmet expectation throws
 * InvalidDataException, so a count comes back only when every check held.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenvoNor;

internal static class PicoDuoPeerRepairToolChecks
{
    /// <summary>
    /// Healthy MEDIA report: readiness keys are 1 and busy or fault keys are 0, so later loops
    /// build each bad report by flipping exactly one key with string Replace; "RemoteReady=1" does
    /// not match inside "RemoteReadyAfterProbe=1" because that key is followed by "AfterProbe"
    /// rather than "=".
    /// </summary>
    private const string Media = "Schema=1\nStorageMounted=1\nRemoteReady=1\nLunReady=1\nPeerProbeAvailable=1\nRemoteReadyAfterProbe=1\nPeerProbeSectors=30464\nEjected=0\nPendingSync=0\nUpdateLocked=0\nUsbStorageFault=0\nBackendFault=0\n";

    /// <summary>
    /// A JSON round trip yields new recipe objects, so a negative case can edit Url, Members or
    /// pins without changing the tool held by the loaded cohort that later cases reuse.
    /// </summary>
    private static PicoDuoPeerRepairToolRecipe Clone(PicoDuoPeerRepairToolRecipe tool)
    {
        return JsonSerializer.Deserialize<PicoDuoPeerRepairToolRecipe>(
            JsonSerializer.Serialize(tool))!;
    }

    /// <summary>
    /// Fixed ready report whose FirmwareBuild and PeerBuild equal the RequiredA and LegacyB strings
    /// checked in RunAsync, i.e. the state before the peer is repaired.
    /// </summary>
    private static FirmwareReport Before()
    {
        return FirmwareReport.Parse(
            "Schema=1\nPlatform=a8duo\nFirmwareVersion=1.6.65\nFirmwareBuild=" +
            "f9d5a54ceb1bf3e718711e64c365b5d92f22da2dbc0b1264eab000a684219b2b" +
            "\nPeerVersion=1.6.65\nPeerBuild=08e7499d9d5ac8db56ed01433e7634c9f542da0b42be19ad18470f788d3cad58" +
            "\nBootloaderAbi=1\nRecoveryState=ready\nPeerState=ready\nPeerStateNumber=0" +
            "\nDeviceId=0011223344556677\n", true);
    }

    /// <summary>
    /// Starts from a fresh Before() on every call, so one mutation case never leaks into another,
    /// then swaps PeerBuild to the TargetB string to model a completed repair.
    /// </summary>
    private static FirmwareReport After()
    {
        var report = Before();
        report.Values["PeerBuild"] =
            "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f";
        return report;
    }

    /// <summary>
    /// Builds an in-memory archive from (name, data, link) tuples, used to craft hostile ZIPs that
    /// official downloads would never contain.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Data, bool Link)[] entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives disposal of the archive; disposing the
        // archive is what finishes writing it, which is why ToArray runs after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var item in entries)
            {
                var entry = zip.CreateEntry(
                    item.Name, CompressionLevel.Fastest);
                // Only entries flagged Link get these external attributes; all others keep the
                // defaults from CreateEntry.
                if (item.Link)
                    entry.ExternalAttributes = unchecked((int)0xa1ff0000);
                using var output = entry.Open();
                output.Write(item.Data);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// filesystemLink is optional; when null the linked-cache-root case is skipped and the count is
    /// lower.
    /// </summary>
    internal static async Task<int> RunAsync(
        string freshWorkspace,
        string qualifiedPayload,
        byte[] windowsZip,
        byte[] macZip,
        string? filesystemLink = null)
    {
        var checks = 0;
        // Counts every call, including Check(true, ...) lines that only record that the call
        // before them returned without throwing.
        void Check(bool value, string reason)
        {
            checks++;
            if (!value) throw new InvalidDataException(reason);
        }
        // Passes only if the action throws IOException or InvalidDataException; any other
        // exception escapes and fails the run, and a normal return is itself a failure.
        void Reject(
            Action action,
            string reason)
        {
            checks++;
            try { action(); }
            catch (Exception error) when (error is IOException or
                InvalidDataException)
            {
                return;
            }
            throw new InvalidDataException(reason);
        }
        async Task RejectAsync(
            Func<Task> action,
            string reason)
        {
            checks++;
            try { await action(); }
            catch (Exception error) when (error is IOException or
                InvalidDataException)
            {
                return;
            }
            throw new InvalidDataException(reason);
        }
        // The workspace must not exist yet, so every cache folder under it starts empty and the
        // cold-cache expectations (one download, full extraction) can hold.
        if (Directory.Exists(freshWorkspace) || File.Exists(freshWorkspace))
            throw new IOException("Tool checks require a fresh workspace.");
        Directory.CreateDirectory(freshWorkspace);

        var repairCohort = PicoDuoPeerRepairRecipe.Load(qualifiedPayload);
        Check(repairCohort.RequiredA ==
              "f9d5a54ceb1bf3e718711e64c365b5d92f22da2dbc0b1264eab000a684219b2b" &&
              repairCohort.LegacyB ==
              "08e7499d9d5ac8db56ed01433e7634c9f542da0b42be19ad18470f788d3cad58" &&
              repairCohort.TargetB ==
              "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f",
            "The exact staged repair manifest preserves its checked cohort.");
        // Besides the cohort strings, the firmware bytes read from the staged payload must hash to
        // a fixed digest.
        Check(PicoDuoPeerRepairGuard.Digest(repairCohort.FirmwareBytes(qualifiedPayload)) ==
              "94e7820a504ffebb4935f236d8b134d47b9f681ce636b617b5aea2bc63cd72df",
            "The real preserving B65 UF2 is validated from the staged payload.");

        foreach (var runtime in new[] { "win-x64", "osx-universal" })
        {
            // Single throws unless the recipe has exactly one tool for this runtime.
            var tool = repairCohort.Tools.Single(t => t.Runtime == runtime);
            var zip = runtime == "win-x64" ? windowsZip : macZip;
            // The supplied ZIP must match the recipe's length and SHA-256 before it is served, so
            // later outcomes reflect the tool code rather than a bad fixture.
            Check(zip.Length == tool.ZipBytes &&
                  PicoDuoPeerRepairGuard.Digest(zip) == tool.ZipSha256,
                "The actual official ZIP matches its immutable pins: " + runtime);
            var download = new Download { Bytes = zip, Url = tool.Url };
            var cache = Path.Combine(freshWorkspace, runtime);
            var messages = new List<string>();
            var first = await PicoDuoPeerRepairTools.EnsureAsync(
                tool, messages.Add, CancellationToken.None, cache, download);
            // A cold cache must make exactly one request, extract every member and report at least
            // two progress messages.
            Check(download.Calls == 1 && first.Files.Count == tool.Members.Count &&
                  messages.Count >= 2,
                "Cold cache downloads and extracts the official members once: " + runtime);
            foreach (var file in first.Files)
                Check(
                    new FileInfo(file.Path).Length == file.Bytes &&
                    FileIntegrity.Sha256(file.Path) == file.Sha256,
                    "Extracted member hash/length is exact: " + runtime);
            // Each lock returned for the extracted tool is disposed at once; reaching the next
            // line means locking every member did not throw.
            foreach (var locked in PicoDuoPeerRepairGuard.LockTool(first))
                locked.Dispose();
            Check(true, "Native reader accepts every pinned extracted tool member.");
            // Forbidden makes the handler throw on any request, and the callback throws if
            // anything is reported, so the warm path must stay fully offline.
            var warm = new Download { Forbidden = true };
            var second = await PicoDuoPeerRepairTools.EnsureAsync(
                tool, _ => throw new InvalidDataException("Warm cache reported a download."),
                CancellationToken.None, cache, warm);
            Check(warm.Calls == 0 && second.Executable == first.Executable,
                "Warm verified cache is completely offline: " + runtime);
            // With the executable deleted, restoring under the still-forbidden handler shows the
            // member is rebuilt from the retained ZIP, not downloaded.
            File.Delete(first.Executable);
            var restored = await PicoDuoPeerRepairTools.EnsureAsync(
                tool, null, CancellationToken.None, cache, warm);
            Check(warm.Calls == 0 && FileIntegrity.Sha256(restored.Executable) ==
                  tool.Members.Single(m => m.Path == tool.Executable).Sha256,
                "A retained verified ZIP can restore a missing member without network: " + runtime);
        }

        var win = repairCohort.Tools.Single(t => t.Runtime == "win-x64");
        foreach (var mode in new[]
        {
            "truncated", "oversize", "wrong checksum", "HTTP error",
            "wrong member pin"
        })
        {
            var tool = Clone(win);
            // "truncated" drops the last byte and "oversize" appends one zero byte; the other
            // modes copy the array so flipping byte 100 never corrupts windowsZip, which the
            // cancellation case still serves.
            var zip = mode == "truncated" ? windowsZip[..^1] :
                mode == "oversize" ? windowsZip.Concat(new byte[1]).ToArray() :
                (byte[])windowsZip.Clone();
            if (mode == "wrong checksum") zip[100] ^= 1;
            // The ZIP still matches its own pins here; only the first member's pin changes, so
            // rejection has to come from the member hash check.
            if (mode == "wrong member pin") tool.Members[0].Sha256 = new string('0', 64);
            var download = new Download
            {
                Bytes = zip, Url = tool.Url,
                UnknownLength = mode is "truncated" or "oversize",
                Failure = mode == "HTTP error" ?
                    new HttpRequestException("fixture offline") : null
            };
            var cache = Path.Combine(freshWorkspace, "download-" + mode.Replace(' ', '-'));
            await RejectAsync(async () => await PicoDuoPeerRepairTools.EnsureAsync(
                    tool, null, CancellationToken.None, cache, download),
                "A damaged/failed official download was accepted: " + mode);
            // Calls == 1 shows the failure caused no retry, and the partial-file scan shows no
            // temporary output was left in the cache.
            Check(download.Calls == 1 && !Directory
                .EnumerateFiles(cache, "*.partial-*", SearchOption.AllDirectories)
                .Any(), "Failed downloads/extractions do not retry or leave partial files: " + mode);
        }
        using (var cancel = new CancellationTokenSource())
        {
            var cancelled = new Download
            {
                Bytes = windowsZip, Url = win.Url,
                OnRequest = cancel.Cancel
            };
            var cache = Path.Combine(freshWorkspace, "cancelled-http");
            bool stopped = false;
            try
            {
                await PicoDuoPeerRepairTools.EnsureAsync(
                    win, null, cancel.Token, cache, cancelled);
            }
            catch (OperationCanceledException) { stopped = true; }
            Check(stopped && cancelled.Calls == 1 && !Directory
                .EnumerateFiles(cache, "*.partial-*", SearchOption.AllDirectories).Any(),
                "Cancellation during the modeled HTTP exchange propagates without retry or partial files.");
        }

        // Each case seeds the cache with a file from another operation; "owner.txt" is the marker
        // name checked in the linked-root case, while "foreign.txt" is just unexpected content.
        foreach (var mode in new[] { "foreign marker", "foreign contents" })
        {
            var cache = Path.Combine(freshWorkspace, mode.Replace(' ', '-'));
            Directory.CreateDirectory(cache);
            var marker = Path.Combine(cache, mode == "foreign marker" ?
                "owner.txt" : "foreign.txt");
            File.WriteAllText(marker, "another operation");
            var download = new Download { Forbidden = true };
            await RejectAsync(async () => await PicoDuoPeerRepairTools.EnsureAsync(
                    win, null, CancellationToken.None, cache, download),
                "A foreign cache was claimed.");
            // Because the handler's own InvalidDataException would also satisfy RejectAsync, Calls
            // == 0 is needed to prove the cache was refused before any fetch.
            Check(download.Calls == 0 && File.ReadAllText(marker) == "another operation",
                "Foreign ownership is preserved without fetching or changing files.");
        }
        if (filesystemLink is not null)
        {
            // Guards the negative case itself: the supplied path must be a reparse point, not an
            // ordinary folder.
            Check((File.GetAttributes(filesystemLink) & FileAttributes.ReparsePoint) != 0,
                "The filesystem-link negative uses an actual link.");
            var download = new Download { Forbidden = true };
            await RejectAsync(async () => await PicoDuoPeerRepairTools.EnsureAsync(
                    win, null, CancellationToken.None, filesystemLink, download),
                "A linked cache root was accepted.");
            Check(download.Calls == 0 && !File.Exists(Path.Combine(
                filesystemLink, "owner.txt")),
                "A linked cache root is rejected before claiming or downloading.");
        }

        foreach (var name in new[]
        {
            "", "/", "../escape", "picotool/../escape", "/absolute",
            "C:/absolute", @"a\b", "a//b", "./tool", "picotool/bad.", "picotool/bad "
        })
            Reject(() => PicoDuoPeerRepairTools.ValidateArchivePath(name),
                "Unsafe archive path accepted: " + name);
        // A trailing slash marks a directory entry, and that form must still pass.
        PicoDuoPeerRepairTools.ValidateArchivePath("picotool/");
        Check(true, "A normal official ZIP directory remains valid.");
        // In order: a traversal name, a link entry, two names differing only in case, one entry of
        // 16,777,217 bytes (16 MiB plus one) and 257 empty entries.
        List<byte[]> maliciousZips = new()
        {
            Zip(("../escape", new byte[] { 1 }, false)),
            Zip((win.Members[0].Path, Encoding.ASCII.GetBytes("target"), true)),
            Zip((win.Members[0].Path, new byte[] { 1 }, false),
                (win.Members[0].Path.ToUpperInvariant(), new byte[] { 1 }, false)),
            Zip(("oversize", new byte[16 * 1024 * 1024 + 1], false)),
            Zip(Enumerable.Range(0, 257).Select(i => ("entry" + i, Array.Empty<byte>(), false)).ToArray())
        };
        for (var i = 0; i < maliciousZips.Count; i++)
        {
            var file = Path.Combine(freshWorkspace, "malicious-" + i + ".zip");
            File.WriteAllBytes(file, maliciousZips[i]);
            var tool = Clone(win);
            // The pins are rewritten to the crafted archive so its digest matches, and rejection
            // has to come from inspecting its entries.
            tool.ZipBytes = maliciousZips[i].Length;
            tool.ZipSha256 = PicoDuoPeerRepairGuard.Digest(maliciousZips[i]);
            // For the link archive the first member's pins match its six "target" bytes, so only
            // the link attribute sets it apart from a valid member.
            if (i == 1)
            {
                tool.Members[0].Bytes = "target".Length;
                tool.Members[0].Sha256 =
                    PicoDuoPeerRepairGuard.Digest(Encoding.ASCII.GetBytes("target"));
            }
            var target = Path.Combine(freshWorkspace, "extract-" + i);
            await RejectAsync(async () => await PicoDuoPeerRepairTools.ExtractAsync(
                    file, target, tool, CancellationToken.None),
                "Unsafe linked/duplicate/traversal/expanded ZIP was accepted.");
            // Extraction goes to freshWorkspace/extract-i, so a "../escape" entry written outside
            // it would appear as freshWorkspace/escape.
            Check(!File.Exists(Path.Combine(freshWorkspace, "escape")) &&
                  (!Directory.Exists(target) || !Directory.EnumerateFiles(
                      target, "*.partial-*", SearchOption.AllDirectories).Any()),
                "Rejected archives never escape or leave partial output.");
        }

        foreach (var mode in new[] { "URL", "member traversal", "duplicate member",
            "missing executable", "ZIP limit" })
        {
            var tool = Clone(win);
            if (mode == "URL") tool.Url = "https://example.invalid/picotool.zip";
            if (mode == "member traversal") tool.Members[0].Path = "../tool.exe";
            if (mode == "duplicate member")
            {
                // The duplicate case moves to the macOS runtime with that runtime's URL so the URL
                // check cannot be what rejects it; only the repeated member differs.
                tool.Runtime = "osx-universal";
                tool.Url = repairCohort.Tools.Single(t => t.Runtime == "osx-universal").Url;
                tool.Members.Add(tool.Members[0]);
            }
            if (mode == "missing executable") tool.Executable = "picotool/other.exe";
            // One byte over 3 MiB: 3 * 1024 * 1024 + 1 = 3,145,729.
            if (mode == "ZIP limit") tool.ZipBytes = 3L * 1024 * 1024 + 1;
            Reject(() => PicoDuoPeerRepairTools.ValidateRecipe(tool),
                "An unqualified tool recipe was accepted: " + mode);
        }

        // The before report must pass normal validation first; the accepted post-state is then the
        // After report plus healthy Media.
        var before = PicoDuoPeerRepairGuard.ValidateNormal(Before());
        PicoDuoPeerRepairPostState.Verify(before, After(), Media);
        Check(true, "Exact post-repair A65/B65 identity and healthy MEDIA verify.");
        // Each tuple changes one field of an otherwise valid After report; restoring PeerBuild to
        // the legacy build models a repair that never took effect.
        foreach (var mutation in new[]
        {
            ("DeviceId", "8899aabbccddeeff"), ("FirmwareBuild", new string('a', 64)),
            ("PeerBuild", "08e7499d9d5ac8db56ed01433e7634c9f542da0b42be19ad18470f788d3cad58"),
            ("FirmwareVersion", "1.6.66"), ("PeerVersion", "1.6.58"),
            ("RecoveryState", "pending"), ("PeerState", "pending"),
            ("PeerStateNumber", "1"), ("Schema", "2"), ("Platform", "a8pico")
        })
        {
            Reject(() =>
            {
                var after = After();
                after.Values[mutation.Item1] = mutation.Item2;
                PicoDuoPeerRepairPostState.Verify(before, after, Media);
            }, "Wrong post-repair identity/state was accepted: " + mutation.Item1);
        }
        var copied = After();
        // Same values as a good report, but with Live cleared it must still be refused.
        copied.Live = false;
        Reject(() => PicoDuoPeerRepairPostState.Verify(before, copied, Media),
            "Disk metadata cannot verify physical repair.");
        foreach (var key in new[]
        {
            "StorageMounted", "RemoteReady", "LunReady",
            "PeerProbeAvailable", "RemoteReadyAfterProbe"
        })
        {
            Reject(() => PicoDuoPeerRepairPostState.Verify(
                before, After(), Media.Replace(key + "=1", key + "=0")),
                "Unready post-repair MEDIA accepted: " + key);
        }
        foreach (var key in new[]
        {
            "Ejected", "PendingSync", "UpdateLocked", "UsbStorageFault", "BackendFault"
        })
        {
            Reject(() => PicoDuoPeerRepairPostState.Verify(
                before, After(), Media.Replace(key + "=0", key + "=1")),
                "Busy/faulted post-repair MEDIA accepted: " + key);
        }
        // Null, empty, missing Schema, Schema=2, a duplicated BackendFault key and a
        // 4,097-character string must each be refused; the null-forgiving operator only lets null
        // be passed on purpose.
        foreach (var media in new[]
        {
            null, "", Media.Replace("Schema=1\n", ""),
            Media.Replace("Schema=1", "Schema=2"),
            Media + "BackendFault=0\n", new string('x', 4097)
        })
        {
            Reject(() => PicoDuoPeerRepairPostState.Verify(before, After(), media!),
                "Missing, duplicate or wrong-schema MEDIA accepted.");
        }
        return checks;
    }

    /// <summary>
    /// Fixed-byte response body; when unknownLength is set, TryComputeLength returns false so the
    /// response has no declared length.
    /// </summary>
    private sealed class Body : HttpContent
    {
        private readonly byte[] bytes;
        private readonly bool unknownLength;
        internal Body(byte[] bytes, bool unknownLength)
        {
            this.bytes = bytes;
            this.unknownLength = unknownLength;
        }
        protected override bool TryComputeLength(out long length)
        {
            length = bytes.Length;
            return !unknownLength;
        }
        protected override Task SerializeToStreamAsync(Stream stream,
            TransportContext? context)
            => stream.WriteAsync(bytes).AsTask();
    }

    /// <summary>
    /// Fake HTTP handler: the fields set what it serves or throws, and Calls counts the requests
    /// that got past the first cancellation check.
    /// </summary>
    private sealed class Download : HttpMessageHandler
    {
        internal byte[] Bytes = [];
        internal string Url = "";
        internal bool UnknownLength;
        internal bool Forbidden;
        internal Exception? Failure;
        internal Action? OnRequest;
        internal int Calls;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancel)
        {
            // Checked before counting, so a token cancelled beforehand leaves Calls unchanged.
            cancel.ThrowIfCancellationRequested();
            Calls++;
            // Forbidden mode, any non-GET method or any URL other than the pinned one throws, so
            // unexpected network use cannot slip through as a download.
            if (Forbidden || request.Method != HttpMethod.Get ||
                request.RequestUri?.AbsoluteUri != Url)
                throw new InvalidDataException("Unexpected network request in checks.");
            OnRequest?.Invoke();
            cancel.ThrowIfCancellationRequested();
            if (Failure is not null) throw Failure;
            // Every allowed request gets 200 OK with the configured bytes; damage is modeled only
            // through those bytes and UnknownLength.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new Body(Bytes, UnknownLength) });
        }
    }
}
