/*
 * Prepares library items for a device by running an external converter and caching its output
 * under a content fingerprint. PrepareAsync computes Fingerprint from the backend's integrity
 * file, the title, the target and the selected originals. It reuses a cached folder only when this
 * process recorded it and every recorded hash still matches. Otherwise it calls RunAsync in a
 * fresh work folder and moves the result into the cache. RunAsync drives the converter through
 * line-based JSON on standard output, and Sidewinder and Atlantis BASIC entries get extra staging
 * and checking steps. One semaphore lets only one preparation run at a time.
 */
using System.Text;

namespace RenvoNor;

/// <summary>
/// Written as .build-record.json into each prepared folder: Fingerprint ties the folder to the
/// inputs that produced it, and Files lists each output file with its relative path and SHA-256.
/// </summary>
internal sealed class BuildRecord
{
    public string Fingerprint;
    public List<InstalledFile> Files = new();
}

internal static class LibraryBackend
{
    /// <summary>
    /// Relative to the payload root; its hash is part of the Sidewinder fingerprint, so a changed
    /// converter leads to a new cache folder.
    /// </summary>
    private const string SidewinderConverter = "platforms/sidewinder/MPE-Sidewinder-Converter.exe";

    /// <summary>
    /// Wraps value in double quotes for Windows-style argument parsing, where backslashes matter
    /// only before a quote: n backslashes before a quote become 2n+1 plus the quote, and a trailing
    /// run is doubled. For example a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        StringBuilder output = new("\"");
        // Backslashes are counted, not written, until the next character shows whether they come
        // before a quote.
        int slashes = 0;
        foreach (char character in value)
        {
            if (character == '\\') slashes++;
            else if (character == '"')
            {
                output.Append('\\', slashes * 2 + 1);
                output.Append('"');
                slashes = 0;
            }
            else
            {
                output.Append('\\', slashes);
                slashes = 0;
                output.Append(character);
            }
        }
        // Trailing backslashes are doubled so the closing quote stays a real quote.
        output.Append('\\', slashes * 2);
        return output.Append('"').ToString();
    }

    /// <summary>
    /// Returns a SHA-256 over pipe-separated text: the backend's integrity file hash, title id,
    /// target, source path, and each source file's name and hash. Any change to the backend, the
    /// selection or the original files therefore gives a new fingerprint.
    /// </summary>
    internal static string Fingerprint(string payload, TitleDefinition title, string target, string? source, CancellationToken cancel)
    {
        if (!string.IsNullOrWhiteSpace(source) && FileIntegrity.IsMacMetadataPath(source))
            throw new IOException("Choose the original game or ROM, not a macOS metadata file or folder.");
        // A folder holding a data subfolder is narrowed to that subfolder, so choosing either
        // level gives the same fingerprint.
        if (title.Id == "another-world" && !string.IsNullOrWhiteSpace(source) && Directory.Exists(Path.Combine(source, "data")))
        {
            string data = Path.Combine(source, "data");
            FileIntegrity.RejectLinks(source, data);
            source = data;
        }
        // If the GAMEDAT folder itself is chosen, source is widened to its parent, so both choices
        // fingerprint alike; trailing separators are trimmed first so the name and parent come out
        // right.
        if (title.Id == "wing-commander" && !string.IsNullOrWhiteSpace(source) && Directory.Exists(source)
            && Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Equals("GAMEDAT", StringComparison.OrdinalIgnoreCase))
        {
            string parent = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
            FileIntegrity.RejectLinks(parent, source);
            source = parent;
        }
        string backend = DeviceBackends.Root(payload, title, target);
        // The integrity file hashed depends on the runtime: cartridge targets use one payload-wide
        // file, C128 its runtime description, native Monkey titles their own file, and the kungfu
        // backend its runtime manifest.
        string buildProof = DeviceBackends.IsCartridgeRuntime(target)
            ? FileIntegrity.ChildPath(payload, "platforms/cartridges/library-integrity.json")
            : DeviceBackends.IsC128(target) ? FileIntegrity.ChildPath(backend, "c128-runtime.json")
            : MonkeyNativeSupport.IsTitle(title) ? FileIntegrity.ChildPath(backend, "native-monkey/library-integrity.json")
            : FileIntegrity.ChildPath(backend, title.BackendRoot == "platforms/kungfu"
                ? "runtime/manifest.json" : "library-integrity.json");
        var text = new StringBuilder(FileIntegrity.Sha256(buildProof));
        text.Append('|').Append(title.Id).Append('|').Append(target).Append('|').Append(source);
        // Sidewinder conversions return early after validating the chosen original against its
        // rule. Their fingerprint also covers the converter executable, the hash of the single
        // qualified original and the expected build hash.
        if (GameSearchCatalog.IsSidewinderConversion(title, target))
        {
            JalveTo.GameFiles.SourceRule original = GameSearchCatalog.SidewinderOriginalRule(title, target);
            if (!string.IsNullOrWhiteSpace(source))
                JalveTo.GameFiles.GameSourceSearch.ValidateSelectedPath(source, original, cancel);
            string converterHash = FileIntegrity.Sha256(FileIntegrity.ChildPath(payload, SidewinderConverter));
            text.Append('|').Append(converterHash).Append('|').Append(original.QualifiedFiles.Single().Hash)
                .Append('|').Append(title.BuildFor(target));
            string output = GameSearchCatalog.SidewinderOutputPath(title, target);
            // The output path is appended only when it differs from the default, so default-path
            // fingerprints keep the same text.
            if (output != "Games/Sidewinder/SIDEWIND.MPE")
                text.Append('|').Append(output);
            using var proof = new MemoryStream(Encoding.UTF8.GetBytes(text.ToString()));
            return FileIntegrity.Sha256(proof);
        }
        // For these targets and titles, files are named by their path relative to source. Other
        // folders contribute only their top-level files, which is how Directory.EnumerateFiles
        // behaves by default.
        bool nativeDevice = DeviceBackends.IsAtari(target) || title.Id == "wing-commander"
            || title.Id == "dosvm" || title.Id == "apple2vm";
        IEnumerable<string> files = [];
        // A selected file is hashed on its own, and an empty source adds no files. Folder entries
        // are sorted case-insensitively so the result does not depend on enumeration order.
        if (!string.IsNullOrWhiteSpace(source))
            files = File.Exists(source)
                ? [source]
                : nativeDevice
                    ? FileIntegrity.Files(source).OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                    : Directory.EnumerateFiles(source).OrderBy(file => file, StringComparer.OrdinalIgnoreCase);
        // Atlantis BASIC replaces the file list with the originals the matcher picks from source,
        // and adds the expected build hash and the converter's hash.
        if (TeensyAtlantisBasic.IsEntry(title.Id, target))
        {
            if (!string.IsNullOrWhiteSpace(source))
                files = TeensyAtlantisBasic.MatchedOriginals(source, cancel).Select(input => input.Path);
            text.Append('|').Append(title.BuildFor(target))
                .Append('|').Append(FileIntegrity.Sha256(DeviceBackends.Converter(payload, title, target)));
        }
        // macOS metadata files are skipped, so copying from a Mac leaves the fingerprint
        // unchanged; each file is checked for links before it is hashed.
        foreach (string file in files.Where(file => !FileIntegrity.IsMacMetadataPath(file)))
        {
            cancel.ThrowIfCancellationRequested();
            FileIntegrity.RejectLinks(Path.GetDirectoryName(file), file);
            text.Append('|').Append(nativeDevice && Directory.Exists(source) ? file[(source!.TrimEnd('\\').Length + 1)..] : Path.GetFileName(file))
                .Append(':').Append(FileIntegrity.Sha256(file));
        }
        using var memory = new MemoryStream(Encoding.UTF8.GetBytes(text.ToString()));
        return FileIntegrity.Sha256(memory);
    }

    /// <summary>
    /// Held in memory only and keyed by cache folder path, so a cached folder is reused only when
    /// this process recorded it; after a restart each item is built again once.
    /// </summary>
    private static readonly Dictionary<string, BuildRecord> TrustedBuilds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows one preparation at a time across all titles and targets, which also serialises access
    /// to TrustedBuilds.
    /// </summary>
    private static readonly SemaphoreSlim buildGate = new(1, 1);
    /// <summary>
    /// Returns the cache folder for title on target: settings folder, then builds, target, title id
    /// and fingerprint. Validation, cancellation and converter failures propagate after the gate is
    /// released.
    /// </summary>
    internal static async Task<string> PrepareAsync(string root, TitleDefinition title, string target, string? source,
        Action<string, int?>? progress, CancellationToken cancel)
    {
        await buildGate.WaitAsync(cancel);
        try
        {
            Payload.Validate(root, cancel);
            string fingerprint = await Task.Run(() => Fingerprint(root, title, target, source, cancel), cancel);
            string cache = Path.Combine(SettingsStore.DirectoryPath, "builds", target, title.Id, fingerprint);
            string recordPath = Path.Combine(cache, ".build-record.json");
            if (TrustedBuilds.TryGetValue(cache, out var trusted) && File.Exists(recordPath))
            {
                try
                {
                    // The folder must hold the recorded files plus one, the extra one being
                    // .build-record.json itself. A missing or extra file, a changed hash or an
                    // empty record falls through to a rebuild.
                    if (trusted is { } loaded && loaded.Fingerprint == fingerprint && loaded.Files.Count > 0
                        && loaded.Files.All(file => File.Exists(FileIntegrity.ChildPath(cache, file.Path))
                            && FileIntegrity.Sha256(FileIntegrity.ChildPath(cache, file.Path)) == file.Sha256)
                        && FileIntegrity.Files(cache).Count() == loaded.Files.Count + 1)
                    {
                        progress?.Invoke("Using verified prepared files", 100);
                        return cache;
                    }
                }
                catch (IOException) { }
                catch (ArgumentException) { }
            }
            // Each build gets its own work folder, so a failed run leaves the existing cache
            // untouched.
            string workRoot = Path.Combine(SettingsStore.DirectoryPath, "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workRoot);
            string output = Path.Combine(workRoot, "SD");
            await RunAsync(root, title.Id, target, source, output, progress, cancel);
            var record = new BuildRecord { Fingerprint = fingerprint };
            // Paths are stored relative to the output folder with forward slashes, and each is
            // attributed to this title.
            foreach (string file in FileIntegrity.Files(output))
                record.Files.Add(new InstalledFile { Path = file[(output.Length + 1)..].Replace('\\', '/'),
                    Sha256 = FileIntegrity.Sha256(file), EntryId = title.Id });
            if (record.Files.Count == 0)
                throw new InvalidDataException("No files were prepared for this library item.");
            // Written before the move so the record travels into the cache with the files it
            // describes.
            File.WriteAllText(Path.Combine(output, ".build-record.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(record));
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            // A folder already at the cache path is renamed aside with a unique suffix rather than
            // deleted.
            if (Directory.Exists(cache))
                Directory.Move(cache, cache + ".previous-" + Guid.NewGuid().ToString("N"));
            Directory.Move(output, cache);
            // The record is trusted for reuse only once the move has succeeded.
            TrustedBuilds[cache] = record;
            return cache;
        }
        finally
        {
            buildGate.Release();
        }
    }

    /// <summary>
    /// Checks that the Sidewinder converter wrote exactly one file, at the default path, with the
    /// size, four-byte tag and hash expected for target. If the title's package path differs, the
    /// file is then moved there.
    /// </summary>
    internal static void FinishSidewinderOutput(TitleDefinition title, string target, string output)
    {
        output = Path.GetFullPath(output);
        string packageOutput = GameSearchCatalog.SidewinderOutputPath(title, target);
        string source = FileIntegrity.ChildPath(output, "Games/Sidewinder/SIDEWIND.MPE");
        // Taking two entries is enough to tell one file from several without listing the whole
        // tree.
        string[] outputFiles = FileIntegrity.AllFiles(output).Take(2).ToArray();
        if (outputFiles.Length != 1 || !string.Equals(outputFiles[0], source, FileIntegrity.PathComparison))
            throw new InvalidDataException("The Sidewinder converter did not produce the expected package.");
        using (var stream = File.OpenRead(source))
        using (var reader = new BinaryReader(stream))
        {
            // The rad package carries its tag at the start; other targets carry it at a fixed
            // offset.
            stream.Position = target == "rad" ? 0 : 16496;
            string magic = target == "rad" ? "RMP1" : "MGC1";
            if (stream.Length != title.InstalledBytes[target] || Encoding.ASCII.GetString(reader.ReadBytes(4)) != magic)
                throw new InvalidDataException("The Sidewinder converter produced an unexpected package format or size.");
            // Rewound so the hash covers the whole file.
            stream.Position = 0;
            if (FileIntegrity.Sha256(stream) != title.BuildFor(target))
                throw new InvalidDataException("The Sidewinder converter output did not match the qualified package.");
        }
        if (packageOutput == "Games/Sidewinder/SIDEWIND.MPE")
            return;
        string destination = FileIntegrity.ChildPath(output, packageOutput);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(source, destination);
    }

    /// <summary>
    /// Runs the converter for entry on target into output and returns once the converter has
    /// confirmed that folder. Progress messages are forwarded as they arrive, and a reported error,
    /// non-zero exit or missing result throws IOException.
    /// </summary>
    internal static async Task RunAsync(string root, string entry, string target, string? source,
        string output, Action<string, int?>? progress, CancellationToken cancel)
    {
        Payload.Validate(root, cancel);
        var title = EmbeddedCatalog.Titles().FirstOrDefault(item => item.Id == entry && item.Supports(target))
            ?? throw new ArgumentException("Choose an entry from the selected device's library.");
        bool sidewinder = GameSearchCatalog.IsSidewinderConversion(title, target);
        string workingDirectory = DeviceBackends.Root(root, title, target);
        string converter = DeviceBackends.Converter(root, title, target);
        // Sidewinder needs a validated original and an output folder that does not exist yet, and
        // runs its own converter from that converter's folder.
        if (sidewinder)
        {
            JalveTo.GameFiles.SourceRule sidewinderOriginal = GameSearchCatalog.SidewinderOriginalRule(title, target);
            if (string.IsNullOrWhiteSpace(source))
                throw new FileNotFoundException("Choose your original Sidewinder Amiga disk image (.ADF).");
            source = JalveTo.GameFiles.GameSourceSearch.ValidateSelectedPath(source, sidewinderOriginal, cancel);
            output = Path.GetFullPath(output);
            if (File.Exists(output) || Directory.Exists(output))
                throw new IOException("Choose a new preparation folder.");
            converter = FileIntegrity.ChildPath(root, SidewinderConverter);
            workingDirectory = Path.GetDirectoryName(converter)!;
        }
        // Atlantis BASIC originals are staged into a temporary workspace that becomes the source;
        // the finally block deletes it whether or not the run succeeds.
        bool basicAtlantis = TeensyAtlantisBasic.IsEntry(entry, target);
        string? basicWorkspace = basicAtlantis
            ? Path.Combine(Path.GetTempPath(), "mpe-atlantis-basic-" + Guid.NewGuid().ToString("N"))
            : null;
        try
        {
            if (basicAtlantis)
            {
                TeensyAtlantisBasic.StageOriginals(source!, basicWorkspace!, cancel);
                source = basicWorkspace;
            }
            var args = new List<string> { "--entry", DeviceBackends.EntryId(title, target),
                "--target", DeviceBackends.BackendTarget(title, target), "--output", output };
            if (!string.IsNullOrWhiteSpace(source)) { args.Add("--source"); args.Add(Path.GetFullPath(source)); }
            var info = new System.Diagnostics.ProcessStartInfo(converter) { WorkingDirectory = workingDirectory,
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // ArgumentList passes each argument separately, so paths containing spaces need no
            // manual quoting.
            foreach (string argument in args) info.ArgumentList.Add(argument);
            // Keep launcher settings from changing a qualified backend's Node executable.
            info.EnvironmentVariables.Remove("NODE_OPTIONS");
            info.EnvironmentVariables.Remove("NODE_PATH");
            var errors = new StringBuilder();
            Dictionary<string, object?>? result = null;
            string? failure = null;
            using var process = new System.Diagnostics.Process { StartInfo = info };
            // Checked before Start so a cancelled request never launches the converter; after
            // that, cancellation goes through the job tied to the started process.
            cancel.ThrowIfCancellationRequested();
            process.Start();
            using var job = new ProcessJob(process);
            using var stop = cancel.Register(job.Cancel);
            // Standard error is drained on its own task so the converter cannot stall on a full
            // error pipe while standard output is read; about the first 32 KB is kept for the
            // error message.
            var stderr = Task.Run(async () => { string? line; while ((line = await process.StandardError.ReadLineAsync()) != null) if (errors.Length < 32768) errors.AppendLine(line); });
            string? response;
            while ((response = await process.StandardOutput.ReadLineAsync()) != null)
            {
                cancel.ThrowIfCancellationRequested();
                Dictionary<string, object?> message;
                // Lines that are not JSON are ignored. An error message records its text, a result
                // message becomes the answer, and progress reports text with an optional
                // whole-number percent.
                try { message = Json.Parse(response); } catch { continue; }
                string kind = Json.Text(message, "type");
                if (kind == "error") failure = Json.Text(message, "message");
                // For profiles starting with profiles/agi-plus-, a done message is also accepted
                // as the result.
                if (kind == "result" || (kind == "done" && (title.Profile ?? "").StartsWith("profiles/agi-plus-", StringComparison.Ordinal)))
                    result = message;
                if (kind == "progress" && progress != null)
                    progress(Json.Text(message, "message"), int.TryParse(Json.Text(message, "percent"), out int percentage) ? percentage : null);
            }
            await Task.Run(process.WaitForExit);
            await stderr;
            cancel.ThrowIfCancellationRequested();
            // A failure message from the converter takes precedence over the captured error
            // output.
            if (process.ExitCode != 0 || failure != null || result == null)
                throw new IOException(failure ?? "The selected files could not be prepared. " + errors.ToString());
            // The result's output field must name the requested folder, compared as full paths,
            // and that folder must exist.
            if (Path.GetFullPath(Json.Text(result, "output")) != Path.GetFullPath(output) || !Directory.Exists(output))
                throw new InvalidDataException("The converter did not confirm the requested output folder.");
            if (sidewinder)
                FinishSidewinderOutput(title, target, output);
            if (basicAtlantis)
                TeensyAtlantisBasic.FinishOutput(output);
        }
        finally
        {
            if (basicWorkspace != null && Directory.Exists(basicWorkspace))
                Directory.Delete(basicWorkspace, true);
        }
    }
}
