using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RenvoNor;
using IOPath=System.IO.Path;

namespace JalveTo.GameFiles
{
    /// <summary>
    /// The Sierra AGI adventures, whose converter reads the original disk files. Their originals
    /// are read once into memory by GameSourceSearch.ReadVerifiedAgiMedia and handed to the
    /// converter from a private staged copy, so the build uses exactly the checked bytes.
    /// </summary>
    internal static class LibraryAgiDiskSource
    {
        static readonly HashSet<string> Entries = new HashSet<string>(StringComparer.Ordinal)
        {
            "kq1", "kq2", "kq3", "kq4", "sq1", "sq2", "pq1", "lsl", "c128-kq1", "c128-sq1"
        };

        internal static bool AppliesTo(string entryId) { return Entries.Contains(entryId ?? ""); }

        /// <summary>
        /// Writes the media into a new temporary folder; disposing removes the folder again.
        /// </summary>
        internal sealed class Staged : IDisposable
        {
            internal string Path { get; }

            internal Staged(IReadOnlyDictionary<string, byte[]> media, CancellationToken cancel)
            {
                Path = IOPath.Combine(IOPath.GetTempPath(), "mpe-agi-media-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path);
                try
                {
                    foreach (KeyValuePair<string, byte[]> file in media)
                    {
                        cancel.ThrowIfCancellationRequested();
                        string target = FileIntegrity.ChildPath(Path, file.Key);
                        Directory.CreateDirectory(IOPath.GetDirectoryName(target));
                        File.WriteAllBytes(target, file.Value);
                    }
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                if (Directory.Exists(Path)) Directory.Delete(Path, true);
            }
        }
    }
}
