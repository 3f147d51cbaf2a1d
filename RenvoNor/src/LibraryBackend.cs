/*
 * Prepares library items for a device by running an external converter and caching its output per
 * content fingerprint. PrepareAsync takes a process-wide gate, reads any AGI media once, and
 * fingerprints the backend manifest, title, target and source. It returns a cached build folder
 * when the in-memory record still matches the files on disk. Otherwise it calls RunAsync, which
 * launches the converter with explicit arguments, reads JSON progress from stdout and checks the
 * result. PrepareAsync then records every output file's hash and moves the folder into the cache.
 * The Sidewinder path adds its own validation of the single converter output.
 */
using JalveTo.GameFiles;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RenvoNor;

internal sealed class BuildRecord
{
    public string Fingerprint;
    public List<InstalledFile> Files = [];
}

internal static class LibraryBackend
{
    /// <summary>
    /// Quotes one argument under the Windows command-line convention: backslashes count literally
    /// unless they precede a quote or the closing quote, where they are doubled. For example, a\"b
    /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\" so the final backslash does not escape the
    /// closing quote.
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        StringBuilder result = new("\"");
        int slashes = 0;
        foreach (char character in value)
        {
            if (character == '\\')
                slashes++;
            else if (character == '"')
            {
                // Each pending backslash is doubled, and one more escapes the quote itself.
                result.Append('\\', slashes * 2 + 1);
                result.Append('"');
                slashes = 0;
            }
            else
            {
                result.Append('\\', slashes);
                slashes = 0;
                result.Append(character);
            }
        }
        // Trailing backslashes are doubled because the closing quote follows them.
        result.Append('\\', slashes * 2);
        return result.Append('"').ToString();
    }

    /// <summary>
    /// Builds a string of the backend integrity manifest's hash, title id, target and source,
    /// extends it with branch-specific hashes, and returns the SHA-256 of its UTF-8 bytes. A change
    /// to the backend manifest therefore changes every fingerprint for that backend and forces a
    /// rebuild. Passing media lets PrepareAsync hash exactly the bytes it later hands to the
    /// converter.
    /// </summary>
    internal static string Fingerprint(string payload, TitleDefinition title, string target, string source, CancellationToken cancel,
        IReadOnlyDictionary<string, byte[]> media = null)
    {
        if (!string.IsNullOrWhiteSpace(source) && FileIntegrity.IsMacMetadataPath(source))
            throw new IOException("Choose the original game or ROM, not a macOS metadata file or folder.");
        // An Another World folder holding a direct `data` child passes that
        // child to the converter as its input.
        if (title.Id == "another-world" && !string.IsNullOrWhiteSpace(source) &&
            Directory.Exists(Path.Combine(source, "data")))
        {
            string directData = Path.Combine(source, "data");
            FileIntegrity.RejectLinks(source, directData);
            source = directData;
        }
        // A selected Wing Commander GAMEDAT folder, named in either case,
        // stands for the game folder that contains it.
        if (title.Id == "wing-commander" && !string.IsNullOrWhiteSpace(source) &&
            Directory.Exists(source) && Path.GetFileName(
                source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Equals("GAMEDAT", StringComparison.OrdinalIgnoreCase))
        {
            string gameRoot = Path.GetDirectoryName(
                source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            FileIntegrity.RejectLinks(gameRoot, source);
            source = gameRoot;
        }
        // The manifest hashed depends on the runtime: the shared cartridge manifest, the C128
        // runtime file, the native Monkey manifest, the kungfu runtime manifest, or the backend's
        // own library-integrity.json.
        string backend = DeviceBackends.Root(payload, title, target);
        string integrityPath = DeviceBackends.IsCartridgeRuntime(target) ?
            FileIntegrity.ChildPath(payload, "platforms/cartridges/library-integrity.json") :
            DeviceBackends.IsC128(target) ?
            FileIntegrity.ChildPath(backend, "c128-runtime.json") :
            MonkeyNativeSupport.IsTitle(title) ?
            FileIntegrity.ChildPath(backend, "native-monkey/library-integrity.json") :
            FileIntegrity.ChildPath(backend, title.BackendRoot == "platforms/kungfu" ?
            "runtime/manifest.json" : "library-integrity.json");
        StringBuilder identity = new(FileIntegrity.Sha256(integrityPath));
        identity.Append('|').Append(title.Id)
            .Append('|').Append(target).Append('|').Append(source);
        // Sidewinder returns early without hashing the source files themselves. The selected image
        // is only validated against the original rule, and the identity carries the converter's
        // hash, the single qualified original hash and the expected build hash instead. Single()
        // throws unless the rule lists exactly one qualified file.
        if (GameSearchCatalog.IsSidewinderConversion(title, target))
        {
            SourceRule original =
                GameSearchCatalog.SidewinderOriginalRule(title, target);
            if (!string.IsNullOrWhiteSpace(source))
                GameSourceSearch.ValidateSelectedPath(source, original, cancel);
            string converterPath =
                FileIntegrity.ChildPath(payload, SidewinderConverter);
            identity.Append('|')
                .Append(FileIntegrity.Sha256(converterPath)).Append('|')
                .Append(original.QualifiedFiles.Single().Hash).Append('|')
                .Append(title.BuildFor(target));
            string outputRelative =
                GameSearchCatalog.SidewinderOutputPath(title, target);
            // The default output path adds nothing, so only a non-default path changes the
            // identity.
            if (outputRelative != "Games/Sidewinder/SIDEWIND.MPE")
                identity.Append('|').Append(outputRelative);
            using MemoryStream sidewinderInput = new(
                Encoding.UTF8.GetBytes(identity.ToString()));
            return FileIntegrity.Sha256(sidewinderInput);
        }
        if (media == null)
            media = ReadAgiMedia(payload, title, target, source, cancel);
        if (media != null)
        {
            // Entries are sorted ordinally so dictionary order cannot change the hash; each adds
            // name:hex-SHA-256 of its bytes.
            foreach (var file in media.OrderBy(file => file.Key, StringComparer.Ordinal))
            {
                cancel.ThrowIfCancellationRequested();
                identity.Append('|').Append(file.Key).Append(':')
                    .Append(Convert.ToHexString(SHA256.HashData(file.Value)));
            }
            using MemoryStream stream = new(Encoding.UTF8.GetBytes(identity.ToString()));
            return FileIntegrity.Sha256(stream);
        }
        // Atari targets and the folder-based titles hash the whole source
        // tree; every other entry hashes the files directly in the folder.
        bool folder = DeviceBackends.IsAtari(target) ||
            title.Id == "wing-commander" || title.Id == "dosvm" ||
            title.Id == "apple2vm";
        // An empty source hashes no files, leaving the identity at manifest, title, target and
        // source. A single file source is hashed alone. Sorting case-insensitively makes the
        // result independent of enumeration order.
        IEnumerable<string> files = string.IsNullOrWhiteSpace(source) ? Array.Empty<string>() :
            File.Exists(source) ? [source] : folder ?
                FileIntegrity.Files(source).OrderBy(x => x, StringComparer.OrdinalIgnoreCase) :
                Directory.EnumerateFiles(source).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        // For the Atlantis BASIC entry only the matched originals count, and the expected build
        // and converter hash are added so a converter change invalidates the build.
        if (TeensyAtlantisBasic.IsEntry(title.Id, target))
        {
            if (!string.IsNullOrWhiteSpace(source))
                files = TeensyAtlantisBasic.MatchedOriginals(
                    source, cancel).Select(input => input.Path);
            identity.Append('|').Append(title.BuildFor(target))
                .Append('|').Append(FileIntegrity.Sha256(
                    DeviceBackends.Converter(payload, title, target)));
        }
        foreach (string file in files.Where(file => !FileIntegrity.IsMacMetadataPath(file)))
        {
            cancel.ThrowIfCancellationRequested();
            FileIntegrity.RejectLinks(Path.GetDirectoryName(file), file);
            // Folder entries are keyed by their path relative to the source, e.g. source
            // C:\Games\WC and file C:\Games\WC\GAMEDAT\A.DAT give GAMEDAT\A.DAT; other entries use
            // the bare file name.
            identity.Append('|').Append(folder && Directory.Exists(source) ?
                file[(source.TrimEnd('\\').Length + 1)..] : Path.GetFileName(file))
                .Append(':').Append(FileIntegrity.Sha256(file));
        }
        using MemoryStream ms = new(Encoding.UTF8.GetBytes(identity.ToString()));
        return FileIntegrity.Sha256(ms);
    }

    /// <summary>
    /// Returns null when there is no source or the entry is not an AGI disk source, which sends
    /// Fingerprint and RunAsync down their normal file paths. Otherwise it returns media verified
    /// against the first rule loaded for this title and target.
    /// </summary>
    private static IReadOnlyDictionary<string, byte[]> ReadAgiMedia(
        string root, TitleDefinition title, string target, string source,
        CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(source) || !LibraryAgiDiskSource.AppliesTo(
            DeviceBackends.EntryId(title, target)))
            return null;
        SourceRule original = GameSearchCatalog.Load(root, [title], target).FirstOrDefault();
        return GameSourceSearch.ReadVerifiedAgiMedia(source, original, cancel);
    }

    /// <summary>
    /// Kept in memory only, so a cache folder is reused only if this process built or recorded it.
    /// A folder left by an earlier run is rebuilt, even though its .build-record.json remains on
    /// disk.
    /// </summary>
    private static readonly Dictionary<string, BuildRecord> TrustedBuilds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows one preparation at a time, so two calls cannot move output into the same cache folder
    /// at once.
    /// </summary>
    private static readonly SemaphoreSlim buildGate = new(1, 1);

    internal static async Task<string> PrepareAsync(string root, TitleDefinition title, string target, string source,
        Action<string, int?> progress, CancellationToken cancel)
    {
        // Acquired before the try, so a cancelled wait throws without reaching the Release in
        // finally.
        await buildGate.WaitAsync(cancel);
        try
        {
            // Reading the media and fingerprinting the source block on disk,
            // so they run off the calling thread.
            Payload.Validate(root, cancel);
            IReadOnlyDictionary<string, byte[]> media = null;
            string fingerprint = await Task.Run(() =>
            {
                media = ReadAgiMedia(root, title, target, source, cancel);
                return Fingerprint(root, title, target, source, cancel, media);
            }, cancel);
            // The cache folder is keyed by target, title and fingerprint, so any input change
            // leads to a different folder.
            string cache = Path.Combine(SettingsStore.DirectoryPath, "builds", target, title.Id, fingerprint);
            string recordPath = Path.Combine(cache, ".build-record.json");
            if (TrustedBuilds.TryGetValue(cache, out var trusted) && File.Exists(recordPath))
            {
                try
                {
                    // Reuse requires every recorded file to exist with its recorded hash, and the
                    // folder's file count to equal the recorded count plus one. The extra one is
                    // .build-record.json, so any stray extra file forces a rebuild.
                    if (trusted is not null && trusted.Fingerprint == fingerprint && trusted.Files.Count > 0 &&
                        trusted.Files.All(file =>
                        {
                            string path = FileIntegrity.ChildPath(cache, file.Path);
                            return File.Exists(path) && FileIntegrity.Sha256(path) == file.Sha256;
                        }) && FileIntegrity.Files(cache).Count() == trusted.Files.Count + 1)
                    {
                        progress?.Invoke("Using verified prepared files", 100);
                        return cache;
                    }
                }
                catch (IOException) { }
                catch (ArgumentException) { }
            }
            // Each build gets its own GUID-named work folder; the converter writes into its SD
            // child.
            string workRoot = Path.Combine(
                SettingsStore.DirectoryPath, "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workRoot);
            string output = Path.Combine(workRoot, "SD");
            await RunAsync(root, title.Id, target, source, output, progress, cancel,
                media);
            BuildRecord record = new() { Fingerprint = fingerprint };
            foreach (string path in FileIntegrity.Files(output))
            {
                // Paths are stored relative to the output with forward slashes, e.g.
                // ...\SD\Games\X\A.BIN becomes Games/X/A.BIN. The list is collected before the
                // record file is written, so the record never lists itself.
                record.Files.Add(new InstalledFile
                {
                    Path = path[(output.Length + 1)..].Replace('\\', '/'),
                    Sha256 = FileIntegrity.Sha256(path), EntryId = title.Id
                });
            }
            // An empty build is refused; a record with no files would also never pass the reuse
            // check, which requires at least one file.
            if (record.Files.Count == 0)
                throw new InvalidDataException("No files were prepared for this library item.");
            File.WriteAllText(Path.Combine(output, ".build-record.json"),
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(record));
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            // A finalized build is immutable: replacing a prior, corrupt
            // entry keeps the previous tree intact rather than merging
            // changed files with stale ones.
            if (Directory.Exists(cache))
                Directory.Move(cache, cache + ".previous-" + Guid.NewGuid().ToString("N"));
            Directory.Move(output, cache);
            // The build becomes trusted only after the move succeeds, so a failed move leaves no
            // record pointing at a missing folder.
            TrustedBuilds[cache] = record;
            return cache;
        }
        finally { buildGate.Release(); }
    }

    private const string SidewinderConverter = "platforms/sidewinder/MPE-Sidewinder-Converter.exe";

    /// <summary>
    /// Accepts the converter output only if the folder holds exactly one file, at
    /// Games/Sidewinder/SIDEWIND.MPE. That file must have the title's installed size for the
    /// target, carry the expected four-byte ASCII signature at the target's offset, and hash to the
    /// qualified build. Only then is it moved to the target's output path if that differs.
    /// </summary>
    internal static void FinishSidewinderOutput(
        TitleDefinition title, string target, string output)
    {
        string converterOutput = Path.GetFullPath(output);
        string outputPath =
            GameSearchCatalog.SidewinderOutputPath(title, target);
        string converted = FileIntegrity.ChildPath(
            converterOutput,
            "Games/Sidewinder/SIDEWIND.MPE");
        // Exactly one direct payload is the only converter output form we
        // accept; no log, copied source image, or unrelated sibling may
        // enter the package or the card's installation state.
        string[] outputs = FileIntegrity.AllFiles(converterOutput).Take(2).ToArray();
        if (outputs.Length != 1 || !string.Equals(
                outputs[0], converted, FileIntegrity.PathComparison))
            throw new InvalidDataException(
                "The Sidewinder converter did not produce the expected package.");
        using (FileStream stream = File.OpenRead(converted))
        using (BinaryReader signature = new(stream))
        {
            stream.Position = target == "rad" ? 0 : 16496;
            string expectedSignature = target == "rad" ? "RMP1" : "MGC1";
            if (stream.Length != title.InstalledBytes[target] ||
                Encoding.ASCII.GetString(signature.ReadBytes(4)) !=
                    expectedSignature)
                throw new InvalidDataException(
                    "The Sidewinder converter produced an unexpected package format or size.");
            // Reading the signature moved the stream, so it is rewound before hashing the whole
            // file.
            stream.Position = 0;
            if (FileIntegrity.Sha256(stream) != title.BuildFor(target))
                throw new InvalidDataException(
                    "The Sidewinder converter output did not match the qualified package.");
        }
        if (outputPath == "Games/Sidewinder/SIDEWIND.MPE") return;
        string destination = FileIntegrity.ChildPath(converterOutput, outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        File.Move(converted, destination);
    }

    /// <summary>
    /// Runs the converter for one entry into output and throws unless it reports success and
    /// confirms that exact folder. Sidewinder and Atlantis BASIC entries receive extra staging
    /// before the run and extra checks afterwards.
    /// </summary>
    internal static async Task RunAsync(string root, string entry, string target, string source, string output,
        Action<string, int?> progress, CancellationToken cancel,
        IReadOnlyDictionary<string, byte[]> media = null)
    {
        Payload.Validate(root, cancel);
        TitleDefinition title = EmbeddedCatalog.Titles().FirstOrDefault(item => item.Id == entry && item.Supports(target))
            ?? throw new ArgumentException("Choose an entry from the selected device's library.");
        bool sidewinder = GameSearchCatalog.IsSidewinderConversion(title, target);
        string backend = DeviceBackends.Root(root, title, target);
        string converter = DeviceBackends.Converter(root, title, target);
        if (sidewinder)
        {
            SourceRule original =
                GameSearchCatalog.SidewinderOriginalRule(title, target);
            if (string.IsNullOrWhiteSpace(source))
                throw new FileNotFoundException(
                    "Choose your original Sidewinder Amiga disk image (.ADF).");
            // The validated path returned replaces the selection, and Sidewinder requires an
            // output folder that does not exist yet.
            source = GameSourceSearch.ValidateSelectedPath(source, original, cancel);
            output = Path.GetFullPath(output);
            if (File.Exists(output) || Directory.Exists(output))
                throw new IOException("Choose a new preparation folder.");
            converter = FileIntegrity.ChildPath(root, SidewinderConverter);
            backend = Path.GetDirectoryName(converter);
        }
        bool basicAtlantis = TeensyAtlantisBasic.IsEntry(entry, target);
        string basicWorkspace = basicAtlantis ? Path.Combine(Path.GetTempPath(), "mpe-atlantis-basic-" + Guid.NewGuid().ToString("N")) : null;
        // Library-item preparations reuse the media the fingerprint verified:
        // the cached build must correspond to the bytes the converter reads.
        media ??= await Task.Run(() => ReadAgiMedia(root, title, target, source, cancel), cancel);
        using LibraryAgiDiskSource.Staged stagedMedia = media is null ? null :
            new(media, cancel);
        if (stagedMedia is not null) source = stagedMedia.Path;
        try
        {
            if (basicAtlantis)
            {
                TeensyAtlantisBasic.StageOriginals(source, basicWorkspace, cancel);
                source = basicWorkspace;
            }
            // ArgumentList passes each value separately, so paths with spaces or quotes need no
            // manual quoting.
            List<string> argv = ["--entry", DeviceBackends.EntryId(title, target), "--target",
                DeviceBackends.BackendTarget(title, target), "--output", output];
            if (!string.IsNullOrWhiteSpace(source)) { argv.Add("--source"); argv.Add(Path.GetFullPath(source)); }
            // The converter runs without a window; its JSON lines on stdout
            // are turned into progress events.
            ProcessStartInfo psi = new(converter)
            {
                WorkingDirectory = backend, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            foreach (string argument in argv) psi.ArgumentList.Add(argument);
            // These Node variables are removed so the converter does not inherit them from this
            // process's environment.
            psi.EnvironmentVariables.Remove("NODE_OPTIONS");
            psi.EnvironmentVariables.Remove("NODE_PATH");
            StringBuilder errors = new();
            Dictionary<string, object> result = null;
            string failure = null;
            using Process process = new() { StartInfo = psi };
            cancel.ThrowIfCancellationRequested();
            process.Start();
            using ProcessJob job = new(process);
            using var cancellation = cancel.Register(job.Cancel);
            // Drain stderr on its own task so neither pipe fills while we
            // block on the other; at most 32 KB of it is kept.
            Task stderr = Task.Run(async () =>
            {
                while (await process.StandardError.ReadLineAsync() is { } l) if (errors.Length < 32768) errors.AppendLine(l);
            });
            // The converter emits one JSON object per stdout line: progress
            // events with a message and percent, then a result (or, for
            // agi-plus profiles, done) naming the output folder, or an error
            // with a message. Lines that are not JSON are ignored.
            string line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                cancel.ThrowIfCancellationRequested();
                Dictionary<string, object> value;
                // A later error line overwrites an earlier one, so the last reported message wins.
                try { value = Json.Parse(line); } catch { continue; }
                string type = Json.Text(value, "type");
                if (type == "error")
                    failure = Json.Text(value, "message");
                // A done line counts as the result only for agi-plus profiles; other profiles must
                // send result.
                if (type == "result" || (type == "done" &&
                    (title.Profile ?? "").StartsWith("profiles/agi-plus-", StringComparison.Ordinal)))
                    result = value;
                if (type == "progress" && progress != null)
                    progress(Json.Text(value, "message"), int.TryParse(Json.Text(value, "percent"), out int percent) ? percent : null);
            }
            // Stdout reached its end, but the exit code is valid only after the process exits. The
            // wait runs on the thread pool so the caller's thread is not blocked.
            await Task.Run(process.WaitForExit);
            await stderr;
            cancel.ThrowIfCancellationRequested();
            // The converter's own message is preferred; otherwise the collected stderr text is
            // appended to a generic message.
            if (process.ExitCode != 0 || failure is not null || result is null)
                throw new IOException(failure ?? "The selected files could not be prepared. " + errors);
            // The reported folder must resolve to the requested one, so output written anywhere
            // else is rejected.
            if (Path.GetFullPath(Json.Text(result, "output")) != Path.GetFullPath(output) || !Directory.Exists(output))
                throw new InvalidDataException("The converter did not confirm the requested output folder.");
            if (sidewinder) FinishSidewinderOutput(title, target, output);
            if (basicAtlantis) TeensyAtlantisBasic.FinishOutput(output);
        }
        finally
        {
            // Only the temporary Atlantis workspace is removed here; the output folder is left for
            // the caller.
            if (basicWorkspace is not null && Directory.Exists(basicWorkspace)) Directory.Delete(basicWorkspace, true);
        }
    }
}
