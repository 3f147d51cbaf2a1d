using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvoNor;

/// <summary>
/// One published application release for one runtime, as read from the update manifest. Url is
/// where the archive is fetched from, File the name it is saved under, and Sha256 and Size pin the
/// exact bytes.
/// </summary>
internal sealed record DesktopUpdate(Version Version, Uri Url, string File, string Sha256, long Size, string Notes, string Rid);

/// <summary>
/// Checks the update service for a newer release of this runtime and downloads it as a complete
/// application archive. Nothing is installed: only an archive whose size, hash, architecture and
/// contents are verified is kept, and the user replaces the application by hand.
/// </summary>
internal static class DesktopUpdateService
{
    private const string ManifestAddress = "https://updates.example/power-engine/manifest.json";
    private const string DownloadPrefix = "/downloads/power-engine/";
    // The same cap as the --verify-update-archive manifest limit, so an oversized answer is never
    // read whole into memory.
    internal const int ManifestLimit = 131072;

    /// <summary>
    /// Tests hand the service their own handler here, so no request leaves the process. Null uses
    /// the normal network stack.
    /// </summary>
    internal static HttpMessageHandler? Handler;

    /// <summary>
    /// The running assembly's version cut to three parts, so 2.3.19.0 compares and prints as 2.3.19,
    /// the same form the manifest uses.
    /// </summary>
    internal static Version CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }
    }

    /// <summary>
    /// The runtime id the manifest is keyed by, such as "win-x64" or "osx-arm64". It is built from
    /// the operating system and process architecture, so a distribution-specific runtime name never
    /// changes which release is offered.
    /// </summary>
    internal static string CurrentRid =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" +
        RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// True only for a release above the running version. A null update, the same version and an
    /// older one are not newer.
    /// </summary>
    internal static bool IsNewer(DesktopUpdate? update) => update is not null && update.Version > CurrentVersion;

    /// <summary>
    /// Reads the manifest and returns this runtime's release, or null when none is published for
    /// it. Network and manifest errors are thrown to the caller.
    /// </summary>
    internal static async Task<DesktopUpdate?> CheckAsync(CancellationToken cancel)
    {
        using var client = Handler == null ? new HttpClient() : new HttpClient(Handler, false);
        using var response = await client.GetAsync(ManifestAddress, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        // One byte over the limit is enough to know the manifest is too large.
        for (int n; (n = await input.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0;)
        {
            buffer.Write(chunk, 0, n);
            if (buffer.Length > ManifestLimit) throw new InvalidDataException("The update manifest is too large.");
        }
        return ParseManifest(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length), CurrentRid);
    }

    /// <summary>
    /// Returns the entry of the "platforms" map keyed exactly by rid. Another platform's entry is
    /// never chosen instead, so a missing key gives null. A present entry must be complete: a
    /// three-part version, an allowed https address, a plain .zip file name, a lower-case SHA-256
    /// and a positive size. Notes may be left out.
    /// </summary>
    internal static DesktopUpdate? ParseManifest(string json, string rid)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("platforms", out var platforms) || platforms.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The update manifest has no platforms.");
        if (!platforms.TryGetProperty(rid, out var entry)) return null;
        if (entry.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The update manifest entry is invalid.");
        string Text(string name) =>
            entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        // Version.TryParse also accepts two or four parts; only major.minor.build is published.
        if (!Version.TryParse(Text("version"), out var version) || version.Build < 0 || version.Revision >= 0)
            throw new InvalidDataException("The update manifest has an invalid version.");
        if (!Uri.TryCreate(Text("url"), UriKind.Absolute, out var url))
            throw new InvalidDataException("The update manifest has an invalid address.");
        ValidateUri(url);
        string file = Text("file");
        if (file.IndexOfAny(['/', '\\', ':']) >= 0 || !file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update manifest has an invalid file name.");
        string sha256 = Text("sha256");
        if (!Regex.IsMatch(sha256, "^[0-9a-f]{64}$"))
            throw new InvalidDataException("The update manifest has an invalid hash.");
        if (!entry.TryGetProperty("size", out var sizeValue) || sizeValue.ValueKind != JsonValueKind.Number ||
            !sizeValue.TryGetInt64(out long size) || size <= 0)
            throw new InvalidDataException("The update manifest has an invalid size.");
        return new DesktopUpdate(version, url, file, sha256, size, Text("notes"), rid);
    }

    /// <summary>
    /// Allows only https://updates.example/downloads/power-engine/….zip on the default port and
    /// without a query. Anything else throws InvalidDataException.
    /// </summary>
    internal static void ValidateUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, "updates.example", StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort ||
            uri.Query.Length != 0 || !uri.AbsolutePath.StartsWith(DownloadPrefix, StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update address is not allowed: " + uri);
    }

    /// <summary>
    /// Downloads the release into folder under its manifest file name and returns the saved path.
    /// The bytes go to a partial file first; only after VerifyDownload accepts it is it moved to its
    /// name, and the partial file is deleted on every failure, so a refused download keeps nothing.
    /// progress receives whole percents.
    /// </summary>
    internal static async Task<string> DownloadAsync(DesktopUpdate update, string folder, IProgress<int> progress, CancellationToken cancel)
    {
        ValidateUri(update.Url);
        var target = FileIntegrity.ChildPath(folder, update.File);
        var partial = target + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            using var client = Handler == null ? new HttpClient() : new HttpClient(Handler, false);
            using var response = await client.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var chunk = new byte[65536];
                long copied = 0;
                int reported = -1;
                for (int n; (n = await input.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0;)
                {
                    copied += n;
                    // More bytes than the manifest pins can never verify, so the download stops
                    // here instead of filling the disk.
                    if (copied > update.Size) throw new InvalidDataException("The update download is larger than published.");
                    await output.WriteAsync(chunk.AsMemory(0, n), cancel).ConfigureAwait(false);
                    int percent = (int)(copied * 100 / update.Size);
                    if (percent != reported) progress.Report(reported = percent);
                }
                output.Flush(true);
            }
            VerifyDownload(partial, update);
            FileIntegrity.RejectLinks(folder, target);
            File.Move(partial, target);
            return target;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// The file must have exactly the published size and SHA-256, and its contents must pass
    /// VerifyArchive for the update's runtime and version.
    /// </summary>
    internal static void VerifyDownload(string file, DesktopUpdate update)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != update.Size)
            throw new InvalidDataException("The update download has the wrong size.");
        if (!string.Equals(FileIntegrity.Sha256(file), update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update download failed hash verification.");
        using var zip = ZipFile.OpenRead(file);
        VerifyArchive(zip, update.Rid, update.Version);
    }

    /// <summary>
    /// Checks an application archive for rid. Every member must have a safe relative name, must not
    /// be a link and must not be a converter or source file. The executable's header must name the
    /// rid's architecture, the runtime files must all be present, and the bundle's version
    /// (PowerEngine.dll and, on a Mac, Info.plist) must equal version exactly. With a null version
    /// the two bundle versions must still agree.
    /// </summary>
    internal static void VerifyArchive(ZipArchive zip, string rid, Version? version = null)
    {
        bool mac = rid is "osx-arm64" or "osx-x64";
        if (!mac && rid != "win-x64") throw new InvalidDataException("No application archive is published for " + rid + ".");
        var root = mac ? "Power Engine.app/Contents/MacOS/" : "app/";
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.TrimEnd('/');
            if (name.Length == 0 || entry.FullName.Contains('\\') || name.StartsWith('/') || name.Contains(':') ||
                name.Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
                throw new InvalidDataException("The update archive contains an unsafe path: " + entry.FullName);
            // The upper 16 bits carry the Unix mode; 0xA000 in the file type bits is a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("The update archive contains a linked member: " + entry.FullName);
            var leaf = Path.GetFileName(name).ToLowerInvariant();
            var stem = Path.GetFileNameWithoutExtension(leaf);
            // Converters are named "converter" or "…-Converter"; runtime files such as
            // System.ComponentModel.TypeConverter.dll are not converters.
            if (stem == "converter" || stem.EndsWith("-converter", StringComparison.Ordinal) ||
                leaf.StartsWith("corresponding-source", StringComparison.Ordinal) || Path.GetExtension(leaf) is ".cs" or ".csproj")
                throw new InvalidDataException("The update archive contains a converter or source file: " + entry.FullName);
        }

        var required = new List<string> { root + (mac ? "PowerEngine" : "PowerEngine.exe"), root + "PowerEngine.dll",
            root + "PowerEngine.deps.json", root + "PowerEngine.runtimeconfig.json", root + (mac ? "libhostfxr.dylib" : "hostfxr.dll") };
        if (mac) required.Add("Power Engine.app/Contents/Info.plist");
        foreach (var path in required)
            if (zip.GetEntry(path) is null) throw new InvalidDataException("The update archive has an incomplete runtime: " + path + " is missing.");

        byte[] header = Read(zip.GetEntry(required[0])!, 4096);
        uint Word(int offset) => offset >= 0 && offset + 4 <= header.Length ? BitConverter.ToUInt32(header, offset) : 0;
        bool architecture = mac
            // 64-bit Mach-O executable (MH_EXECUTE) whose CPU type is arm64 or x86_64.
            ? Word(0) == 0xfeedfacfu && Word(4) == (rid == "osx-arm64" ? 0x0100000cu : 0x01000007u) && Word(12) == 2u
            // PE image whose machine field, after the signature that offset 0x3c points to, is AMD64.
            : header.Length >= 0x40 && header[0] == (byte)'M' && header[1] == (byte)'Z' &&
              Word((int)Word(0x3c)) == 0x00004550u && (ushort)Word((int)Word(0x3c) + 4) == 0x8664;
        if (!architecture) throw new InvalidDataException("The update archive is not built for " + rid + ".");

        Version bundle;
        try
        {
            using var pe = new PEReader(ImmutableArray.Create(Read(zip.GetEntry(root + "PowerEngine.dll")!, int.MaxValue)));
            bundle = pe.GetMetadataReader().GetAssemblyDefinition().Version;
        }
        catch (BadImageFormatException) { throw new InvalidDataException("The update archive's PowerEngine.dll is not an assembly."); }
        catch (InvalidOperationException) { throw new InvalidDataException("The update archive's PowerEngine.dll is not an assembly."); }
        // Missing build or revision parts count as 0, as in the assembly version itself.
        var expected = version is null ? bundle : new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        if (bundle != expected) throw new InvalidDataException("The update archive's version is " + bundle + ", not " + expected + ".");
        if (mac)
        {
            var plist = Encoding.UTF8.GetString(Read(zip.GetEntry("Power Engine.app/Contents/Info.plist")!, 1048576));
            var shortVersion = Regex.Match(plist, @"<key>CFBundleShortVersionString</key>\s*<string>([^<]*)</string>");
            if (!shortVersion.Success || shortVersion.Groups[1].Value != expected.ToString(3))
                throw new InvalidDataException("The update bundle's short version does not match " + expected.ToString(3) + ".");
        }
    }

    /// <summary>
    /// Reads at most limit bytes from the start of entry.
    /// </summary>
    private static byte[] Read(ZipArchiveEntry entry, int limit)
    {
        using var input = entry.Open();
        using var output = new MemoryStream();
        var chunk = new byte[65536];
        for (int n; output.Length < limit && (n = input.Read(chunk, 0, (int)Math.Min(chunk.Length, limit - output.Length))) > 0;)
            output.Write(chunk, 0, n);
        return output.ToArray();
    }
}
