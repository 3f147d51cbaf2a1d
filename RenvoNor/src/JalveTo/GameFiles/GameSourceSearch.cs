using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RenvoNor;
using IOPath=System.IO.Path;

namespace JalveTo.GameFiles
{
    /// <summary>
    /// Recognises the user's original game files against the source rules: a single file of a
    /// supported type (optionally one of a few qualified digests), a folder holding every file of
    /// one edition, a ROM archive or folder holding one ROM set, or a qualified original ZIP. Links
    /// are never followed and macOS metadata files never count as originals.
    /// </summary>
    internal static class GameSourceSearch
    {
        /// <summary>
        /// Walks the folder tree once and returns, per rule id, the first file or folder that the
        /// rule accepts. Remembered choices inside the tree are checked first: a valid one is kept
        /// as that rule's match, a failing one is listed in RejectedRemembered. Remembered choices
        /// outside the tree are left alone, since this search never looked at them.
        /// </summary>
        internal static SourceSearchResult Find(string folder, IEnumerable<SourceRule> rules, Dictionary<string, string> previous, Action<int, string> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                throw new DirectoryNotFoundException("Choose a folder to scan.");
            string root = IOPath.GetFullPath(folder);
            List<SourceRule> open = rules.ToList();
            SourceSearchResult result = new SourceSearchResult();
            foreach (SourceRule rule in open.ToArray())
            {
                string remembered;
                if (previous == null || !previous.TryGetValue(rule.Id, out remembered) || !Inside(root, remembered)) continue;
                SourceMatch choice = new SourceMatch { Id = rule.Id, Title = rule.Title, Path = remembered };
                try
                {
                    ValidateSelectedPath(remembered, rule, cancel);
                    result.Matches.Add(choice);
                    open.Remove(rule);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException)
                {
                    result.RejectedRemembered.Add(choice);
                }
            }
            // The folders are listed first so progress can be told as a share of the whole tree.
            List<string> folders = new List<string>();
            Stack<DirectoryInfo> pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(root));
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                DirectoryInfo current = pending.Pop();
                try
                {
                    foreach (DirectoryInfo child in current.EnumerateDirectories().OrderByDescending(child => child.Name, StringComparer.Ordinal))
                    {
                        if (FileIntegrity.IsMacMetadataPath(child.Name)) continue;
                        if ((child.Attributes & FileAttributes.ReparsePoint) != 0) result.FoldersSkipped++;
                        else pending.Push(child);
                    }
                    folders.Add(current.FullName);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { result.FoldersSkipped++; }
                if (folders.Count % 250 == 0) progress?.Invoke(0, "Listing folders in " + root + "…");
            }
            Fingerprints fingerprints = new Fingerprints(cancel);
            for (int index = 0; index < folders.Count; index++)
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Invoke(index * 100 / folders.Count, "Searching " + folders[index]);
                try
                {
                    Listing listing = new Listing(folders[index]);
                    foreach (SourceRule rule in open.ToArray())
                    {
                        string match = MatchIn(listing, rule, fingerprints);
                        if (match == null) continue;
                        result.Matches.Add(new SourceMatch { Id = rule.Id, Title = rule.Title, Path = match });
                        open.Remove(rule);
                    }
                    result.FoldersScanned++;
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { result.FoldersSkipped++; }
            }
            progress?.Invoke(100, "Searched " + result.FoldersScanned + " folders.");
            return result;
        }

        /// <summary>
        /// Checks one chosen file or folder and returns the path the build reads: the chosen file
        /// for file, archive and qualified-ZIP rules, otherwise the folder holding the edition (the
        /// chosen folder, the folder of a chosen file, or for Wing Commander the game folder above a
        /// chosen GAMEDAT). A missing path or a link is an IOException, files that are not a
        /// supported original an InvalidDataException whose message names what is wrong.
        /// </summary>
        internal static string ValidateSelectedPath(string path, SourceRule rule, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (rule == null) throw new InvalidDataException("Original-file rules are missing for the selected game. Refresh the application components.");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) && !Directory.Exists(path))
                throw new FileNotFoundException("Choose the folder or supported original file for this game.", path);
            if (FileIntegrity.IsMacMetadataPath(path))
                throw new IOException("Choose the original game or ROM, not a macOS metadata file or folder.");
            FileIntegrity.RejectLinks(path, path);
            Fingerprints fingerprints = new Fingerprints(cancel);
            string problem;
            if (File.Exists(path))
            {
                FileInfo file = new FileInfo(path);
                if (rule.Extensions.Length > 0)
                {
                    problem = FileProblem(file, rule, fingerprints);
                    if (problem != null) throw new InvalidDataException(problem);
                    return path;
                }
                if (IsZip(file) && (rule.QualifiedArchives.Length > 0 || rule.Archive || rule.ArcadeRoms.Length > 0))
                {
                    if (rule.QualifiedArchives.Length > 0 && QualifiedArchive(file, rule, fingerprints)) return path;
                    problem = rule.Archive || rule.ArcadeRoms.Length > 0 ? ArchiveProblem(file, rule, fingerprints)
                        : "The selected ZIP is not a supported original edition.";
                    if (problem != null) throw new InvalidDataException(problem);
                    return path;
                }
                if (rule.Archive) throw new InvalidDataException("Choose the original ROM archive (.ZIP) for this game.");
                path = IOPath.GetDirectoryName(IOPath.GetFullPath(path));
            }
            else if (rule.Extensions.Length > 0 || rule.Archive)
            {
                throw new InvalidDataException("Choose the original file itself, not a folder.");
            }
            string trimmed = path.TrimEnd(IOPath.DirectorySeparatorChar, IOPath.AltDirectorySeparatorChar);
            if (rule.WingCommanderLayout && IOPath.GetFileName(trimmed).Equals("GAMEDAT", StringComparison.OrdinalIgnoreCase))
            {
                path = IOPath.GetDirectoryName(trimmed);
                FileIntegrity.RejectLinks(path, trimmed);
            }
            Listing listing = new Listing(path);
            if (rule.Editions.Count > 0)
            {
                if (MatchEdition(listing, rule, fingerprints, true, out problem) != null) return path;
            }
            else if (rule.ArcadeRoms.Length > 0)
            {
                problem = RomFolderProblem(listing, rule, fingerprints);
                if (problem == null) return path;
            }
            else
            {
                problem = "No supported original files are defined for " + rule.Title + ".";
            }
            throw new InvalidDataException(problem);
        }

        /// <summary>
        /// Objects become dictionaries, arrays lists, as RenvoNor.Json reads them.
        /// </summary>
        internal static Dictionary<string, object?> ReadJson(string path)
        {
            return Json.Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// A missing key, a null or a value that is not a string gives "".
        /// </summary>
        internal static string Text(Dictionary<string, object?> row, string key)
        {
            object? value;
            return row != null && row.TryGetValue(key, out value) && value is string text ? text : "";
        }

        /// <summary>
        /// An AGI profile lists the files of its qualified edition under "editions", one row per
        /// file with its plain "path" and "sha256" (and optionally "bytes"). With exactSet the
        /// folder may hold no other file beside them.
        /// </summary>
        internal static SourceRule AgiRule(string id, string title, Dictionary<string, object?> profile, bool exactSet)
        {
            object? rows;
            if (!profile.TryGetValue("editions", out rows) || !(rows is IList list))
                throw new InvalidDataException("The AGI original-file profile is invalid: " + id);
            SourceFile[] files = list.Cast<Dictionary<string, object?>>().Select(row => new SourceFile
            {
                Name = Text(row, "path"),
                Hash = Text(row, "sha256"),
                Bytes = row.ContainsKey("bytes") ? Convert.ToInt64(row["bytes"]) : -1
            }).ToArray();
            if (files.Length == 0 || files.Any(file => !PlainName(file.Name) || !IsHex(file.Hash, 64) || file.Bytes < -1) ||
                files.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
                throw new InvalidDataException("The AGI original-file profile is invalid: " + id);
            SourceRule rule = new SourceRule { Id = id, Title = title, ExactAgiSet = exactSet };
            rule.Editions.Add(files);
            return rule;
        }

        /// <summary>
        /// Reads fingerprint rows of "name", "hash" and optionally "bytes", all hashed with the one
        /// named algorithm (SHA-256, SHA-1 or MD5).
        /// </summary>
        internal static SourceFile[] HashFiles(object files, string algorithm)
        {
            string kind = Algorithm(algorithm);
            int length = kind == "SHA256" ? 64 : kind == "SHA1" ? 40 : 32;
            SourceFile[] result = ((IList)files).Cast<Dictionary<string, object?>>().Select(row => new SourceFile
            {
                Name = Text(row, "name"),
                Hash = Text(row, "hash").ToLowerInvariant(),
                Bytes = row.ContainsKey("bytes") ? Convert.ToInt64(row["bytes"]) : -1,
                Algorithm = kind
            }).ToArray();
            if (result.Length == 0 || result.Any(file => !PlainName(file.Name) || !IsHex(file.Hash, length) || file.Bytes < -1) ||
                result.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Length)
                throw new InvalidDataException("Game search fingerprints are invalid.");
            return result;
        }

        /// <summary>
        /// The qualified DOS layout has files at the game root ("WC.EXE") and in its GAMEDAT folder
        /// ("GAMEDAT/NAME"); the last segment is the file's own name.
        /// </summary>
        internal static bool ValidWingCommanderPath(string name, string path)
        {
            string[] parts = (path ?? "").Split('/');
            return PlainName(name) && parts[parts.Length - 1] == name &&
                (parts.Length == 1 || parts.Length == 2 && parts[0] == "GAMEDAT");
        }

        /// <summary>
        /// Reads the recognised originals into memory and checks the bytes read once more, so the
        /// fingerprint and the converter both use exactly the checked content. Keys are the names
        /// the rule gives (a chosen single file keeps its own name).
        /// </summary>
        internal static IReadOnlyDictionary<string, byte[]> ReadVerifiedAgiMedia(string source, SourceRule? rule, CancellationToken cancel)
        {
            if (rule == null) throw new InvalidDataException("Original-file rules are missing for the selected game. Refresh the application components.");
            string selected = ValidateSelectedPath(source, rule, cancel);
            Dictionary<string, byte[]> media = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (File.Exists(selected))
            {
                byte[] bytes = File.ReadAllBytes(selected);
                SourceFile[] qualified = rule.QualifiedFiles.Length > 0 ? rule.QualifiedFiles : rule.QualifiedArchives;
                if (bytes.LongLength > rule.MaximumBytes || qualified.Length > 0 && !qualified.Any(file => Matches(file, bytes.LongLength, algorithm => Digest(new MemoryStream(bytes), algorithm))))
                    throw new IOException("The original file changed while it was read: " + IOPath.GetFileName(selected));
                media[IOPath.GetFileName(selected)] = bytes;
                return media;
            }
            string problem;
            EditionCheck check = MatchEdition(new Listing(selected), rule, new Fingerprints(cancel), true, out problem)
                ?? throw new InvalidDataException(problem);
            foreach (KeyValuePair<SourceFile, FileInfo> file in check.Found)
            {
                cancel.ThrowIfCancellationRequested();
                byte[] bytes = File.ReadAllBytes(file.Value.FullName);
                if (!Matches(file.Key, bytes.LongLength, algorithm => Digest(new MemoryStream(bytes), algorithm)))
                    throw new IOException("The original file changed while it was read: " + Label(file.Key));
                media[Label(file.Key)] = bytes;
            }
            return media;
        }

        /// <summary>
        /// The one file or folder of this folder that the rule accepts, or null.
        /// </summary>
        static string MatchIn(Listing listing, SourceRule rule, Fingerprints fingerprints)
        {
            if (rule.Extensions.Length > 0)
            {
                foreach (FileInfo file in listing.Files)
                    if (FileProblem(file, rule, fingerprints) == null) return file.FullName;
            }
            foreach (FileInfo file in listing.Files.Where(IsZip))
            {
                if (rule.QualifiedArchives.Length > 0 && QualifiedArchive(file, rule, fingerprints)) return file.FullName;
                // A damaged or foreign ZIP is only a file that is not this game.
                try { if ((rule.Archive || rule.ArcadeRoms.Length > 0) && ArchiveProblem(file, rule, fingerprints) == null) return file.FullName; }
                catch (InvalidDataException) { }
            }
            if (!rule.Archive && rule.Editions.Count > 0)
            {
                string problem;
                if (MatchEdition(listing, rule, fingerprints, false, out problem) != null) return listing.Folder;
            }
            else if (rule.ArcadeRoms.Length > 0 && RomFolderProblem(listing, rule, fingerprints) == null)
            {
                return listing.Folder;
            }
            return null;
        }

        /// <summary>
        /// Why a single file does not pass a file rule, or null: its extension, an empty or
        /// oversized file, a header that is not of the rule's FileType, or a digest that is none of
        /// the qualified ones.
        /// </summary>
        static string FileProblem(FileInfo file, SourceRule rule, Fingerprints fingerprints)
        {
            string extension = file.Extension.TrimStart('.');
            if (!rule.Extensions.Any(value => value.TrimStart('.').Equals(extension, StringComparison.OrdinalIgnoreCase)))
                return rule.Title + " needs a supported original file (" + string.Join(", ", rule.Extensions.Select(value => "." + value.TrimStart('.').ToUpperInvariant())) + ").";
            if (file.Length == 0) return "The selected file is empty.";
            if (file.Length > rule.MaximumBytes) return TooLarge(rule);
            if (!TypeMatches(file, rule.FileType)) return "The selected file is not a supported " + rule.FileType + " file.";
            if (rule.QualifiedFiles.Length > 0 && !rule.QualifiedFiles.Any(qualified => Matches(qualified, file.Length, algorithm => fingerprints.Of(file.FullName, algorithm))))
                return "The selected file is not a supported original edition of " + rule.Title + ".";
            return null;
        }

        /// <summary>
        /// An A78 image carries "ATARI7800" after its header's version byte; a Z-machine story file
        /// starts with its version, 1 to 8. Other types have no header to check.
        /// </summary>
        static bool TypeMatches(FileInfo file, string type)
        {
            if (type != "7800" && type != "story") return true;
            byte[] head = new byte[10];
            int read;
            using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                read = stream.ReadAtLeast(head, head.Length, false);
            if (type == "story") return read > 0 && head[0] >= 1 && head[0] <= 8;
            return !file.Extension.Equals(".a78", StringComparison.OrdinalIgnoreCase) ||
                read == head.Length && Encoding.ASCII.GetString(head, 1, 9) == "ATARI7800";
        }

        static bool QualifiedArchive(FileInfo file, SourceRule rule, Fingerprints fingerprints)
        {
            return rule.QualifiedArchives.Any(archive => Matches(archive, file.Length, algorithm => fingerprints.Of(file.FullName, algorithm)));
        }

        /// <summary>
        /// Why a ZIP holds none of the rule's ROM sets, or null. The archive's size and member
        /// count are limited before anything is read; macOS metadata members are left out.
        /// </summary>
        static string ArchiveProblem(FileInfo file, SourceRule rule, Fingerprints fingerprints)
        {
            if (file.Length > rule.MaximumBytes) return TooLarge(rule);
            using ZipArchive archive = ZipFile.OpenRead(file.FullName);
            if (archive.Entries.Count > rule.MaximumMembers)
                return "The selected archive holds more than " + rule.MaximumMembers + " files.";
            List<Candidate> candidates = archive.Entries
                .Where(entry => entry.Name.Length > 0 && !FileIntegrity.IsMacMetadataPath(entry.FullName))
                .Select(entry => new Candidate(entry.Name, entry.Length,
                    algorithm => fingerprints.Of(file.FullName + "|" + entry.FullName, algorithm, entry.Open)))
                .ToList();
            IEnumerable<SourceFile[]> sets = rule.Archive ? rule.Editions : new[] { rule.ArcadeRoms };
            List<SourceFile> closest = null;
            foreach (SourceFile[] set in sets)
            {
                List<SourceFile> missing = Unmatched(set, candidates, rule.Archive ? rule.ArchiveMembersByName : rule.ArcadeRequireNames);
                if (missing.Count == 0) return null;
                if (closest == null || missing.Count < closest.Count) closest = missing;
            }
            return "The selected archive does not hold a supported ROM set of " + rule.Title + "." +
                (closest == null ? "" : " Missing or changed ROMs: " + string.Join(", ", closest.Select(Label)) + ".");
        }

        /// <summary>
        /// Why a folder's own files do not make up the rule's arcade ROM set, or null. Files over
        /// MaximumBytes are not considered.
        /// </summary>
        static string RomFolderProblem(Listing listing, SourceRule rule, Fingerprints fingerprints)
        {
            List<Candidate> candidates = listing.Files.Where(file => file.Length <= rule.MaximumBytes)
                .Select(file => new Candidate(file.Name, file.Length, algorithm => fingerprints.Of(file.FullName, algorithm)))
                .ToList();
            List<SourceFile> missing = Unmatched(rule.ArcadeRoms, candidates, rule.ArcadeRequireNames);
            return missing.Count == 0 ? null :
                "The selected folder does not hold the supported ROM set of " + rule.Title + ". Missing or changed ROMs: " + string.Join(", ", missing.Select(Label)) + ".";
        }

        /// <summary>
        /// The files of the set that no candidate matches by size and digest (and by name when
        /// byName is set).
        /// </summary>
        static List<SourceFile> Unmatched(IEnumerable<SourceFile> set, List<Candidate> candidates, bool byName)
        {
            return set.Where(file => !candidates.Any(candidate =>
                (!byName || candidate.Name.Equals(file.Name, StringComparison.OrdinalIgnoreCase)) &&
                Matches(file, candidate.Length, candidate.Digest))).ToList();
        }

        /// <summary>
        /// Returns the first edition that the folder holds completely, or null. When explain is
        /// set, problem then tells which files of the closest edition (the one with most files
        /// present) are missing or different.
        /// </summary>
        static EditionCheck MatchEdition(Listing listing, SourceRule rule, Fingerprints fingerprints, bool explain, out string problem)
        {
            problem = null;
            List<EditionCheck> checks = new List<EditionCheck>();
            foreach (SourceFile[] edition in rule.Editions)
            {
                EditionCheck check = CheckEdition(listing, edition, rule.ExactAgiSet, fingerprints, false);
                if (check.Passed) return check;
                checks.Add(check);
            }
            if (!explain) return null;
            int closest = checks.Select((check, index) => (check, index))
                .OrderByDescending(item => item.check.Found.Count).ThenBy(item => item.check.Missing.Count)
                .Select(item => item.index).FirstOrDefault();
            EditionCheck best = rule.Editions.Count == 0 ? new EditionCheck()
                : CheckEdition(listing, rule.Editions[closest], rule.ExactAgiSet, fingerprints, true);
            problem = "The selected folder does not hold a supported edition of " + rule.Title + "." +
                (best.Missing.Count > 0 ? " Missing files: " + string.Join(", ", best.Missing) + "." : "") +
                (best.Changed.Count > 0 ? " Files that do not match the supported edition: " + string.Join(", ", best.Changed) + "." : "") +
                (best.Extra.Count > 0 ? " Files that are not part of the supported edition: " + string.Join(", ", best.Extra) + "." : "");
            return null;
        }

        /// <summary>
        /// Names are matched without regard to case. Digests are computed only once every file is
        /// present with its size, unless hashAll asks for a full account.
        /// </summary>
        static EditionCheck CheckEdition(Listing listing, SourceFile[] edition, bool exactSet, Fingerprints fingerprints, bool hashAll)
        {
            EditionCheck check = new EditionCheck();
            foreach (SourceFile file in edition)
            {
                FileInfo found = Locate(listing, file);
                if (found == null) { check.Missing.Add(Label(file)); continue; }
                check.Found[file] = found;
                if (file.Bytes >= 0 && found.Length != file.Bytes) check.Changed.Add(Label(file));
            }
            if (hashAll || check.Missing.Count + check.Changed.Count == 0)
            {
                foreach (KeyValuePair<SourceFile, FileInfo> file in check.Found)
                {
                    if ((file.Key.Bytes < 0 || file.Value.Length == file.Key.Bytes) &&
                        !Matches(file.Key, file.Value.Length, algorithm => fingerprints.Of(file.Value.FullName, algorithm)))
                        check.Changed.Add(Label(file.Key));
                }
            }
            if (exactSet && check.Missing.Count + check.Changed.Count == 0)
            {
                HashSet<string> used = new HashSet<string>(check.Found.Values.Select(file => file.FullName), StringComparer.Ordinal);
                check.Extra.AddRange(listing.Files.Where(file => !used.Contains(file.FullName)).Select(file => file.Name));
            }
            return check;
        }

        /// <summary>
        /// A plain name is looked up among the folder's own files; a relative path (the Wing
        /// Commander layout) is followed folder by folder, each segment without regard to case.
        /// </summary>
        static FileInfo Locate(Listing listing, SourceFile file)
        {
            FileInfo found;
            if (string.IsNullOrEmpty(file.RelativePath))
                return listing.ByName.TryGetValue(file.Name ?? "", out found) ? found : null;
            string[] parts = file.RelativePath.Split('/');
            DirectoryInfo folder = new DirectoryInfo(listing.Folder);
            for (int index = 0; index < parts.Length - 1 && folder != null; index++)
                folder = folder.EnumerateDirectories().FirstOrDefault(child =>
                    child.Name.Equals(parts[index], StringComparison.OrdinalIgnoreCase) && (child.Attributes & FileAttributes.ReparsePoint) == 0);
            return folder?.EnumerateFiles().FirstOrDefault(child =>
                child.Name.Equals(parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase) && (child.Attributes & FileAttributes.ReparsePoint) == 0);
        }

        /// <summary>
        /// A size of -1 and an empty digest are not checked, so a file listed by name only matches
        /// any content.
        /// </summary>
        static bool Matches(SourceFile expected, long length, Func<string, string> digest)
        {
            return (expected.Bytes < 0 || expected.Bytes == length) &&
                (string.IsNullOrEmpty(expected.Hash) || string.Equals(digest(expected.Algorithm), expected.Hash, StringComparison.OrdinalIgnoreCase));
        }

        static string Digest(Stream stream, string algorithm)
        {
            switch (Algorithm(algorithm))
            {
                case "SHA256": return FileIntegrity.Sha256(stream);
                case "SHA1": return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
                default: return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
            }
        }

        /// <summary>
        /// "sha-1", "SHA1" and "sha1" all name SHA1; only SHA256, SHA1 and MD5 are known.
        /// </summary>
        static string Algorithm(string name)
        {
            string kind = (name ?? "").Replace("-", "").ToUpperInvariant();
            if (kind != "SHA256" && kind != "SHA1" && kind != "MD5")
                throw new InvalidDataException("Unsupported original-file fingerprint: " + name);
            return kind;
        }

        static string TooLarge(SourceRule rule)
        {
            return "The selected file is larger than the " + rule.MaximumBytes.ToString("N0", CultureInfo.InvariantCulture) + " bytes a supported original can have.";
        }

        static string Label(SourceFile file) { return string.IsNullOrEmpty(file.RelativePath) ? file.Name : file.RelativePath; }

        static bool IsZip(FileInfo file) { return file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase); }

        static bool PlainName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\', '\0', ':' }) < 0;
        }

        static bool IsHex(string value, int length) { return value.Length == length && value.All(Uri.IsHexDigit); }

        static bool Inside(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full = IOPath.GetFullPath(path).TrimEnd(IOPath.DirectorySeparatorChar);
            string parent = root.TrimEnd(IOPath.DirectorySeparatorChar);
            return full.Equals(parent, FileIntegrity.PathComparison) || full.StartsWith(parent + IOPath.DirectorySeparatorChar, FileIntegrity.PathComparison);
        }

        /// <summary>
        /// The regular files directly in one folder, by name without regard to case. Links and
        /// macOS metadata files are left out.
        /// </summary>
        sealed class Listing
        {
            internal readonly string Folder;
            internal readonly List<FileInfo> Files = new List<FileInfo>();
            internal readonly Dictionary<string, FileInfo> ByName = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            internal Listing(string folder)
            {
                Folder = folder;
                foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles().OrderBy(file => file.Name, StringComparer.Ordinal))
                {
                    if (FileIntegrity.IsMacMetadataPath(file.Name) || (file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    Files.Add(file);
                    ByName.TryAdd(file.Name, file);
                }
            }
        }

        sealed class EditionCheck
        {
            internal readonly Dictionary<SourceFile, FileInfo> Found = new Dictionary<SourceFile, FileInfo>();
            internal readonly List<string> Missing = new List<string>(), Changed = new List<string>(), Extra = new List<string>();
            internal bool Passed { get { return Missing.Count == 0 && Changed.Count == 0 && Extra.Count == 0; } }
        }

        sealed record Candidate(string Name, long Length, Func<string, string> Digest);

        /// <summary>
        /// Digests computed during one check or search, by algorithm and file (or archive member),
        /// so a file offered to several rules is read once.
        /// </summary>
        sealed class Fingerprints
        {
            readonly Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.Ordinal);
            readonly CancellationToken cancel;
            internal Fingerprints(CancellationToken cancel) { this.cancel = cancel; }
            internal string Of(string path, string algorithm)
            {
                return Of(path, algorithm, () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            internal string Of(string key, string algorithm, Func<Stream> open)
            {
                string kind = Algorithm(algorithm), digest;
                if (known.TryGetValue(kind + "|" + key, out digest)) return digest;
                cancel.ThrowIfCancellationRequested();
                using (Stream stream = open()) digest = Digest(stream, kind);
                return known[kind + "|" + key] = digest;
            }
        }
    }
}
