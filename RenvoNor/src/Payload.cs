using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoNor;

/// <summary>
/// The converters, rule files and firmware files ship inside the application as the embedded
/// "payload.zip". Ensure extracts it once into the profile folder and later runs reuse that copy;
/// Validate compares a copy with the embedded archive, so a missing, changed or added file is
/// refused.
/// </summary>
static class Payload
{
    private const string Resource = "payload.zip";
    /// <summary>
    /// Serializes extraction within this process, so two callers never extract into the same
    /// folder at once.
    /// </summary>
    private static readonly object gate = new();

    /// <summary>
    /// Returns the payload root, extracting the embedded archive when this build's copy does not
    /// exist yet. The folder is named after the archive's SHA-256, so another application build
    /// gets its own copy. An existing copy is validated, never silently replaced.
    /// </summary>
    internal static string Ensure(CancellationToken cancel)
    {
        lock (gate)
        {
            string root;
            using (Stream archive = OpenArchive())
                root = Path.Combine(SettingsStore.DirectoryPath, "payload", FileIntegrity.Sha256(archive));
            if (!Directory.Exists(root))
            {
                // The archive is extracted into a private folder and moved into place only when
                // complete, so an interrupted extraction never leaves a partial root.
                string staging = root + ".partial-" + Guid.NewGuid().ToString("N");
                try
                {
                    using (Stream archive = OpenArchive())
                    using (ZipArchive zip = new(archive, ZipArchiveMode.Read))
                    {
                        cancel.ThrowIfCancellationRequested();
                        zip.ExtractToDirectory(staging);
                    }
                    // Another process may have placed the same copy first; that copy is then
                    // validated below like any existing one.
                    try { Directory.Move(staging, root); }
                    catch (IOException) when (Directory.Exists(root)) { }
                }
                finally
                {
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
            }
            Validate(root, cancel);
            return root;
        }
    }

    internal static Task<string> EnsureAsync(CancellationToken cancel) => Task.Run(() => Ensure(cancel), cancel);

    /// <summary>
    /// Every archive entry must exist under root with the same size and SHA-256, and root must
    /// hold no other file.
    /// </summary>
    internal static void Validate(string root, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            throw new DirectoryNotFoundException("The application's bundled files are missing. Use the latest complete Power Engine application.");
        HashSet<string> expected = new(StringComparer.Ordinal);
        using (Stream archive = OpenArchive())
        using (ZipArchive zip = new(archive, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
            {
                cancel.ThrowIfCancellationRequested();
                string path = FileIntegrity.ChildPath(root, entry.FullName);
                expected.Add(path);
                string packed;
                using (Stream stream = entry.Open()) packed = FileIntegrity.Sha256(stream);
                if (!File.Exists(path) || new FileInfo(path).Length != entry.Length || FileIntegrity.Sha256(path) != packed)
                    throw new InvalidDataException(Changed(root, entry.FullName));
            }
        }
        foreach (string path in FileIntegrity.AllFiles(root))
        {
            if (!expected.Contains(Path.GetFullPath(path)))
                throw new InvalidDataException(Changed(root, Path.GetRelativePath(root, path).Replace('\\', '/')));
        }
    }

    private static string Changed(string root, string relative) =>
        "The application's bundled files have been changed (" + relative + "). Close Power Engine and delete " + root + " to restore them.";

    private static Stream OpenArchive() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)
            ?? throw new InvalidDataException("This application does not contain its bundled files. Use the latest complete Power Engine application.");
}
