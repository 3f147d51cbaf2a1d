/*
 * Scans a selected storage root and builds a CardScan that classifies each catalog title supported
 * by the device as Not Installed, Current, Needs Update or Needs Verification. Scan is the entry
 * point. It reads the volume's allocation unit, the installation record and the firmware evidence,
 * collects file names for every native game and walks the GAMES tree once with GameFiles. It then
 * passes native games to ScanGame and checks the other titles inline. Both paths reuse hashes
 * through the scan's Hashes cache. SavedData separately gathers save and state files per title,
 * partly keyed by ids that PackageSaveId extracts from CRC-checked, possibly compressed package
 * headers.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RenvoNor;

internal static class CardScanner
{
    /// <summary>
    /// Windows call whose sectors-per-cluster times bytes-per-sector gives the cluster size; it
    /// returns false on failure, and SetLastError keeps the error code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpace(
        string root,
        out uint sectorsPerCluster,
        out uint bytesPerSector,
        out uint freeClusters,
        out uint totalClusters);

    /// <summary>
    /// Managed copy of the 64-bit macOS statvfs result. The two sizes and last three fields are 8
    /// bytes each and the six counters are 4 bytes each, 64 bytes in all. AllocationUnit refuses to
    /// call statvfs unless the marshalled size is exactly 64, so retyping or reordering a field
    /// makes every macOS scan fail with an IOException.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MacStatvfs
    {
        internal ulong BlockSize;
        /// <summary>
        /// Fundamental block size; AllocationUnit returns this value, not BlockSize.
        /// </summary>
        internal ulong FragmentSize;
        internal uint Blocks;
        internal uint FreeBlocks;
        internal uint AvailableBlocks;
        internal uint Files;
        internal uint FreeFiles;
        internal uint AvailableFiles;
        internal ulong FileSystemId;
        internal ulong Flags;
        internal ulong NameMax;
    }

    /// <summary>
    /// Binds the libc statvfs symbol with the path marshalled as UTF-8; a zero return means
    /// success.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "statvfs", SetLastError = true)]
    private static extern int MacStatvfsQuery(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out MacStatvfs information);

    /// <summary>
    /// Accepts a cluster size only if it is a multiple of 512 between 512 and uint.MaxValue. For
    /// example, 4096 and 32768 pass, while 0, 1000 and 4 GiB throw, so Allocated never divides by
    /// zero.
    /// </summary>
    internal static long VerifiedAllocationUnit(ulong bytes)
    {
        // The platform still reports only an unsigned 32-bit field. A damaged
        // or malformed value must never become a zero divisor or arithmetic
        // overflow when rounding file sizes.
        if (bytes < 512 || bytes > uint.MaxValue || bytes % 512 != 0)
            throw new IOException("The storage allocation size could not be verified. Reconnect the selected storage and try again.");
        return (long)bytes;
    }

    /// <summary>
    /// Returns the cluster size of the volume holding root. macOS runs statvfs on the full path and
    /// uses the fragment size. Windows reduces the path to its root and multiplies sectors per
    /// cluster by bytes per sector, for example 8 × 512 = 4096. A missing library or symbol and a
    /// failed call all surface as IOException. Any other platform throws
    /// PlatformNotSupportedException.
    /// </summary>
    internal static long AllocationUnit(string root)
    {
        if (OperatingSystem.IsMacOS())
        {
            // The struct only matches the native layout in a 64-bit process; with any other
            // pointer size or struct size the fields would be read at wrong offsets, so the query
            // is refused.
            if (IntPtr.Size != 8 || Marshal.SizeOf<MacStatvfs>() != 64)
                throw new IOException("The storage allocation size is unavailable on this system.");
            MacStatvfs status;
            try
            {
                if (MacStatvfsQuery(Path.GetFullPath(root), out status) != 0)
                    throw new IOException("The selected storage allocation size could not be read. Reconnect it and try again.");
            }
            catch (DllNotFoundException exception)
            {
                throw new IOException("The storage allocation size is unavailable on this system.", exception);
            }
            catch (EntryPointNotFoundException exception)
            {
                throw new IOException("The storage allocation size is unavailable on this system.", exception);
            }
            return VerifiedAllocationUnit(status.FragmentSize);
        }
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Storage setup in this desktop build requires macOS or Windows.");
        // Path.GetPathRoot reduces a folder path to its volume root, for example E:\Games to E:\,
        // which is the form GetDiskFreeSpace takes.
        if (!GetDiskFreeSpace(Path.GetPathRoot(root), out uint sectors, out uint bytes, out _, out _))
            throw new IOException("The selected storage allocation size could not be read. Reconnect it and try again.");
        // Widening to ulong before multiplying keeps an oversized product from wrapping in 32
        // bits, so VerifiedAllocationUnit sees and rejects it.
        return VerifiedAllocationUnit((ulong)sectors * bytes);
    }

    /// <summary>
    /// Rounds a size up to whole allocation units. For example, 5000 bytes with a 4096 unit gives
    /// (5000 + 4095) / 4096 = 2 units, so 8192 bytes. Zero or negative sizes take no space. Checked
    /// arithmetic throws OverflowException instead of wrapping near long.MaxValue. unit must be
    /// positive, as VerifiedAllocationUnit guarantees.
    /// </summary>
    internal static long Allocated(long bytes, long unit)
    {
        return bytes <= 0 ? 0 : checked((bytes + unit - 1) / unit * unit);
    }

    /// <summary>
    /// A file belongs to an entry through its primary EntryId or the optional Owners list; a null
    /// Owners list adds no owners.
    /// </summary>
    internal static bool OwnedBy(InstalledFile file, string entry)
    {
        return file.EntryId == entry || (file.Owners?.Contains(entry) ?? false);
    }

    /// <summary>
    /// Hashes the device's firmware trace file: BOOTDIAG.TXT up to 16384 bytes for a5200pico,
    /// SYS/MPEINFO.DAT up to 8192 bytes otherwise. A missing or oversized file yields an empty
    /// string, so two absent traces compare equal.
    /// </summary>
    internal static string FirmwareTraceFingerprint(string root, string device = "")
    {
        string path = FileIntegrity.ChildPath(root, device == "a5200pico" ? "BOOTDIAG.TXT" : "SYS/MPEINFO.DAT");
        int limit = device == "a5200pico" ? 16384 : 8192;
        return File.Exists(path) && new FileInfo(path).Length <= limit
            ? FileIntegrity.Sha256(path)
            : "";
    }

    /// <summary>
    /// Recomputes the fingerprint for the scan's root and recorded device and compares it with the
    /// stored one. A null scan reports no change; a null Record falls back to the default trace
    /// path.
    /// </summary>
    internal static bool FirmwareTraceChanged(CardScan? scan)
    {
        return scan != null &&
            scan.FirmwareTraceSha256 != FirmwareTraceFingerprint(scan.Root, scan.Record?.Device ?? "");
    }

    /// <summary>
    /// Native games are game titles whose output is a .MPE file or that MonkeyNativeSupport
    /// recognizes; only these are searched for under GAMES and handled by ScanGame.
    /// </summary>
    private static bool NativeGame(TitleDefinition title)
    {
        return AppController.GameTitle(title) &&
            (Path.GetExtension(title.OutputName ?? "").Equals(".MPE", StringComparison.OrdinalIgnoreCase) ||
                MonkeyNativeSupport.IsTitle(title));
    }

    /// <summary>
    /// Uses the title's per-device path list when present. Otherwise it derives two defaults from
    /// OutputName: FOO.MPE gives FOO.MPE at the root and VMS/FOO/FOO.MPE. With no OutputName it
    /// returns an empty array.
    /// </summary>
    private static string[] InstalledPaths(TitleDefinition title, string device)
    {
        if (!title.InstalledPaths.TryGetValue(device, out string[]? paths))
        {
            return string.IsNullOrEmpty(title.OutputName)
                ? new string[0]
                : new[]
                {
                        title.OutputName,
                        "VMS/" + Path.GetFileNameWithoutExtension(title.OutputName) + "/" + title.OutputName,
                    };
        }
        return paths;
    }

    /// <summary>
    /// Forward-slash parent of a relative path: GAMES/A/FOO.MPE gives GAMES/A, and a root-level
    /// name gives the empty string.
    /// </summary>
    private static string DirectoryName(string relative)
    {
        int slash = relative.LastIndexOf('/');
        return slash < 0 ? "" : relative.Substring(0, slash);
    }

    /// <summary>
    /// A path qualifies only when it is not a device information, protected or saved path and is
    /// under none of the listed prefixes, ignoring case. So GAMES/X/FOO.MPE qualifies and
    /// VMS/FOO/FOO.MPE does not.
    /// </summary>
    private static bool GameProgramPath(string relative)
    {
        return !AppController.DeviceInformationFile(relative) &&
            !ManagedInstaller.ProtectedPath(relative) &&
            !ManagedInstaller.SavedPath(relative) && !new[]
        {
                "SYS/", "APPS/", "Firmware/", "VMS/", "GGVM/", "SAVES/", ".mpe/",
            }.Any(prefix => relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// File names a native title can be found under. It takes the installed paths plus OutputName
    /// and keeps those that are game program paths and either .MPE files or native programs. It
    /// then reduces them to bare names, distinct ignoring case. These names feed both the GAMES
    /// search and the title-per-name map.
    /// </summary>
    private static string[] PrimaryNames(TitleDefinition title, string device)
    {
        return InstalledPaths(title, device)
            .Concat(new[] { title.OutputName ?? "" })
            .Where(relative => GameProgramPath(relative) &&
                (Path.GetExtension(relative).Equals(".MPE", StringComparison.OrdinalIgnoreCase) ||
                    MonkeyNativeSupport.IsProgram(title, relative)))
            .Select(Path.GetFileName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Walks root/GAMES depth-first with an explicit stack of folder and depth pairs. It returns
    /// each matching file as a root-relative forward-slash path, grouped by file name ignoring
    /// case.
    /// </summary>
    private static Dictionary<string, List<string>> GameFiles(
        string root, ISet<string> names, CancellationToken cancel)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // With nothing to look for, the volume is not touched at all.
        if (names.Count == 0)
            return result;
        // Do not enumerate a volume whose own root or transferred location is a
        // symlink/reparse point. Within the Games tree, every traversed
        // directory and matched file is still revalidated immediately before
        // its attributes or bytes are used.
        FileIntegrity.RejectLinks(root, root);
        string games = Path.Combine(root, "GAMES");
        if (!Directory.Exists(games))
            return result;
        // System and reserved folders are never treated as package locations.
        var reservedFolders = new HashSet<string>(new[]
        {
            "System Volume Information", "$RECYCLE.BIN", "SAVES", "SYS", "VMS", "APPS",
            "Firmware", "GGVM", "GBVM", "ROM", "ROMS", "7800",
        }, StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<Tuple<string, int>>();
        pending.Push(Tuple.Create(games, 0));
        int folders = 0, observed = 0;
        while (pending.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            Tuple<string, int> item = pending.Pop();
            // Each popped folder, GAMES itself included, is checked again here because its
            // attributes may have changed since it was pushed.
            FileAttributes attributes = File.GetAttributes(item.Item1);
            if ((attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0 ||
                Path.GetFileName(item.Item1).StartsWith(".", StringComparison.Ordinal) ||
                reservedFolders.Contains(Path.GetFileName(item.Item1)))
            {
                continue;
            }
            // Depth counts from GAMES at 0, so a folder seventeen levels down throws. The folder
            // count covers every folder visited. Hitting either limit fails the scan rather than
            // returning a partial result.
            if (item.Item2 > 16 || ++folders > 4096)
                throw new IOException("The Games folder contains too many nested folders to scan safely. Reduce its folder depth or number of folders and refresh again.");
            foreach (string path in Directory.EnumerateFileSystemEntries(item.Item1))
            {
                cancel.ThrowIfCancellationRequested();
                // This limit counts every file and folder seen across the whole walk, including
                // the ones skipped below.
                if (++observed > 65536)
                    throw new IOException("The Games folder contains too many files to scan safely. Reduce its contents and refresh again.");
                // Later operations still revalidate each handle against the
                // selected root before reading or deleting managed content.
                string name = Path.GetFileName(path);
                attributes = File.GetAttributes(path);
                if ((attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0 ||
                    name.StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Reserved names are filtered both before pushing and again on pop, so such
                    // folders are never entered at any depth.
                    if (!reservedFolders.Contains(name))
                        pending.Push(Tuple.Create(path, item.Item2 + 1));
                    continue;
                }
                // Only names in the search set are kept, using the set's own comparer, which Scan
                // builds case-insensitive.
                if (!names.Contains(name))
                    continue;
                // Strips the root and one separator. With root E:\ the trim leaves E:, so
                // E:\GAMES\X\FOO.MPE becomes GAMES/X/FOO.MPE.
                string relative = path.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '/');
                if (!GameProgramPath(relative))
                    continue;
                // The returned path is not used; the call is made only for its own checks of the
                // relative path under root.
                FileIntegrity.ChildPath(root, relative);
                if (!result.TryGetValue(name, out List<string>? paths))
                    result.Add(name, paths = new List<string>());
                paths.Add(relative);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the file's SHA-256 from the scan cache, hashing and storing it on first use, so
    /// ScanGame can ask for one path several times with a single read. Cancellation is checked
    /// before and after the possibly slow hash.
    /// </summary>
    private static string Hash(CardScan scan, string relative, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (!scan.Hashes.TryGetValue(relative, out string? hash))
        {
            hash = FileIntegrity.Sha256(FileIntegrity.ChildPath(scan.Root, relative));
            scan.Hashes[relative] = hash;
        }
        cancel.ThrowIfCancellationRequested();
        return hash;
    }

    /// <summary>
    /// Copies a recorded file under a new path. Owners goes into a new list, so later changes to
    /// the scanned entry leave the installation record's list untouched.
    /// </summary>
    private static InstalledFile Located(InstalledFile recorded, string relative)
    {
        return new InstalledFile
        {
            Path = relative,
            Sha256 = recorded.Sha256,
            Bytes = recorded.Bytes,
            EntryId = recorded.EntryId,
            Owners = recorded.Owners == null ? new List<string>() : new List<string>(recorded.Owners),
            DesktopOnly = recorded.DesktopOnly,
            SeedIfMissing = recorded.SeedIfMissing,
        };
    }

    /// <summary>
    /// Known hashes are keyed as device:relative path, but only the file name of the key is
    /// compared, so a known package moved to another folder still verifies. For device x, key
    /// x:GAMES/FOO.MPE matches GAMES/Sub/foo.mpe when the hashes are equal.
    /// </summary>
    private static bool KnownGameHash(TitleDefinition title, string device, string relative, string hash)
    {
        string name = Path.GetFileName(relative);
        return title.KnownPackageHashes.Any(pair =>
            pair.Key.StartsWith(device + ":", StringComparison.Ordinal) &&
            Path.GetFileName(pair.Key.Substring(device.Length + 1))
                .Equals(name, StringComparison.OrdinalIgnoreCase) &&
            pair.Value == hash);
    }

    /// <summary>
    /// Builds one entry for a native game from three kinds of evidence: files in the installation
    /// record, files GameFiles found by name, and existing default paths. It relocates moved
    /// recorded files by hash, grades recorded files as Current or Needs Update, and adds each
    /// remaining candidate as discovered. A discovered file is either verified by a known hash or
    /// marks the entry Needs Verification. A file found in two folders, or a name claimed by two
    /// titles, makes the locations ambiguous and is never adopted silently.
    /// </summary>
    private static void ScanGame(CardScan scan, string device, TitleDefinition title,
        Dictionary<string, List<string>> discovered, Dictionary<string, HashSet<string>> nameOwners,
        CancellationToken cancel)
    {
        var entry = new ScannedEntry { Id = title.Id, Status = "Not Installed" };
        var names = new HashSet<string>(PrimaryNames(title, device), StringComparer.OrdinalIgnoreCase);
        // A version-3 recorded GAMES path belongs to the discovered package,
        // whose identity is still hash-verified before any removal. Persisting
        // only its filename made relocated path evidence mismatch from scan to
        // preview. Legacy DEVICE.INF/ROOT.INF evidence is deliberately not
        // restored into new package ownership records.
        InstalledFile[] recordedGameFiles = scan.Record.Files.Where(file =>
            OwnedBy(file, title.Id) &&
            !AppController.DeviceInformationFile(file.Path) &&
            !CardInstaller.VmOwnerData(file)).ToArray();
        // This set compares paths ordinally, so the case-insensitive test below is what stops a
        // default path from being added a second time in another case.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (string name in names)
        {
            if (discovered.TryGetValue(name, out List<string>? found))
                foreach (string path in found) paths.Add(path);
        }
        // A default path joins only when its file exists and its name is one of the title's
        // primary names.
        foreach (string relative in InstalledPaths(title, device).Where(path =>
            GameProgramPath(path) && names.Contains(Path.GetFileName(path))))
            if (!paths.Any(path => path.Equals(relative, StringComparison.OrdinalIgnoreCase)) &&
                File.Exists(FileIntegrity.ChildPath(scan.Root, relative)))
            {
                paths.Add(relative);
            }
        // Transferred evidence is stronger than same-named hardware defaults. If any of
        // the recorded files still exists, do not also count its hardware-native sibling;
        // otherwise the moved historical package becomes falsely "Needs Verification".
        InstalledFile[] existingRecorded = recordedGameFiles.Where(file =>
            GameProgramPath(file.Path) && names.Contains(Path.GetFileName(file.Path)) &&
            File.Exists(FileIntegrity.ChildPath(scan.Root, file.Path))).ToArray();
        if (existingRecorded.Length > 0)
        {
            paths.Clear();
            foreach (InstalledFile file in existingRecorded) paths.Add(file.Path);
        }
        // Distinct parent folders of the candidates; relocation below runs only when there is
        // exactly one.
        string[] locations = paths.Select(DirectoryName)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A name claimed by several catalog titles counts as ambiguous only when no recorded file
        // vouches for it, for example two titles both listing FOO.MPE with neither recorded.
        bool ownershipMismatch = existingRecorded.Length == 0 && paths.Any(path =>
            nameOwners[Path.GetFileName(path)].Count > 1);
        entry.AmbiguousLocations = paths.Count > 1 || ownershipMismatch;
        if (!entry.AmbiguousLocations && paths.Count > 0)
        {
            // Prefers a path whose file name equals OutputName and then the alphabetically first
            // one, so the choice stays the same between scans.
            entry.PrimaryPath = paths.OrderByDescending(relative =>
                Path.GetFileName(relative).Equals(title.OutputName, StringComparison.OrdinalIgnoreCase))
                .ThenBy(relative => relative, StringComparer.OrdinalIgnoreCase).First();
        }
        foreach (InstalledFile recorded in recordedGameFiles)
        {
            cancel.ThrowIfCancellationRequested();
            InstalledFile value = recorded;
            // A recorded file missing from its recorded path may have moved. When the package sits
            // in one unambiguous folder, same-named files in that folder or among the candidate
            // paths are hashed against the recorded SHA-256. Exactly one match replaces the path,
            // for example GAMES/Old/FOO.MPE becomes GAMES/New/FOO.MPE. With no match or several,
            // the stale path stays and counts as missing below.
            if (!entry.AmbiguousLocations && locations.Length == 1 &&
                GameProgramPath(recorded.Path) &&
                !File.Exists(FileIntegrity.ChildPath(scan.Root, recorded.Path)))
            {
                var candidates = new HashSet<string>(StringComparer.Ordinal);
                if (discovered.TryGetValue(Path.GetFileName(recorded.Path), out List<string>? pool))
                    foreach (string alias in pool.Where(relative =>
                        DirectoryName(relative).Equals(locations[0], StringComparison.OrdinalIgnoreCase)))
                    {
                        candidates.Add(alias);
                    }
                foreach (string alias in paths.Where(relative =>
                    Path.GetFileName(relative).Equals(Path.GetFileName(recorded.Path), StringComparison.OrdinalIgnoreCase)))
                {
                    candidates.Add(alias);
                }
                string[] verified = candidates
                    .Where(relative => Hash(scan, relative, cancel) == recorded.Sha256).ToArray();
                if (verified.Length == 1)
                {
                    value = Located(recorded, verified[0]);
                    entry.VerifiedAliases.Add(value.Path);
                }
            }
            entry.Files.Add(value);
        }
        // Managed means the record lists files for this title. recognized starts true only then
        // and turns false on any missing file, hash mismatch or invalid native program header.
        entry.Managed = entry.Files.Count > 0;
        bool recognized = entry.Managed;
        foreach (InstalledFile recorded in entry.Files)
        {
            if (!File.Exists(FileIntegrity.ChildPath(scan.Root, recorded.Path)))
            {
                recognized = false;
                continue;
            }
            entry.Installed = true;
            if (Hash(scan, recorded.Path, cancel) != recorded.Sha256)
                recognized = false;
            if (MonkeyNativeSupport.IsProgram(title, recorded.Path) &&
                !MonkeyNativeSupport.ProgramHeaderValid(FileIntegrity.ChildPath(scan.Root, recorded.Path)))
            {
                recognized = false;
            }
        }
        // The build is current only when the record holds a non-empty build string for the title
        // equal to the catalog's build for this device.
        bool currentBuild = scan.Record.Components.TryGetValue(title.Id, out string? build) &&
            !string.IsNullOrEmpty(build) && build == title.BuildFor(device);
        if (entry.Managed)
        {
            entry.Installed = true;
            entry.Status = recognized && currentBuild ? "Current" : "Needs Update";
            entry.Detail = !recognized ? "Installed files are missing or changed."
                : !currentBuild ? "Installed build needs verification or updating." : "";
        }
        bool unverified = false;
        // Each candidate not already among the entry's files is hashed and added as discovered. It
        // is verified only when locations are unambiguous, its hash is known for this device and
        // name, and any native program header is valid. Any other candidate makes the whole entry
        // unverified.
        foreach (string relative in paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            if (entry.Files.Any(file => file.Path.Equals(relative, FileIntegrity.PathComparison)))
                continue;
            string hash = Hash(scan, relative, cancel);
            if (!entry.AmbiguousLocations && KnownGameHash(title, device, relative, hash) &&
                (!MonkeyNativeSupport.IsProgram(title, relative) ||
                    MonkeyNativeSupport.ProgramHeaderValid(FileIntegrity.ChildPath(scan.Root, relative))))
                entry.VerifiedAliases.Add(relative);
            else
                unverified = true;
            entry.Files.Add(new InstalledFile
            {
                Path = relative,
                Sha256 = hash,
                Bytes = new FileInfo(FileIntegrity.ChildPath(scan.Root, relative)).Length,
                EntryId = title.Id,
                Owners = new List<string> { title.Id },
            });
            entry.Installed = true;
        }
        // Ambiguity alone also marks the discovery unverified, even when every hash is known.
        entry.UnverifiedDiscovery = unverified || entry.AmbiguousLocations;
        // Ambiguity takes precedence, then unverified discovery, then verified discovery on an
        // unmanaged title. A managed entry without either problem keeps the Current or Needs
        // Update status set above.
        if (entry.AmbiguousLocations)
        {
            entry.Status = "Needs Verification";
            entry.Detail = (ownershipMismatch ? "A package name matches more than one library title: " :
                "Multiple possible game locations were found: ") +
                string.Join(", ", paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)) +
                ". Keep one intended copy before installing.";
        }
        else if (unverified)
        {
            entry.Status = "Needs Verification";
            entry.Detail = "Installed package detected at " +
                string.Join(", ", paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)) +
                ". Verify it from your original files before updating or managing it.";
        }
        else if (!entry.Managed && entry.Installed)
        {
            entry.Status = "Current";
            entry.Detail = "Verified package detected at " +
                string.Join(", ", paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)) + ".";
        }
        scan.Entries.Add(title.Id, entry);
    }

    /// <summary>
    /// Builds the full scan for one target and device. It records the volume facts and allocation
    /// unit and loads the installation record. It settles firmware evidence from the trace file
    /// and, when polling an Atari device, from the live report. It then classifies every catalog
    /// title that supports the device. Native games share one GAMES walk; other titles are checked
    /// from the record and their default paths. With poll false, no live firmware query is made.
    /// </summary>
    internal static CardScan Scan(CardTarget target, string device,
        IEnumerable<TitleDefinition> catalog, CancellationToken cancel, bool poll = true)
    {
        cancel.ThrowIfCancellationRequested();
        var scan = new CardScan
        {
            Root = target.Root,
            Identity = target.Identity,
            IsBootselStorage = target.IsBootselStorage,
            FreeBytes = target.FreeBytes,
            AllocationBytes = AllocationUnit(target.Root),
        };
        // Only InvalidDataException is absorbed; any other failure while reading the record ends
        // the whole scan.
        try { scan.Record = CardInstaller.ReadRecord(target.Root, device); }
        catch (InvalidDataException exception)
        {
            // A damaged table must not empty the UI or be treated as no
            // installation. Managed Remove still uses installer validation.
            scan.Warning = exception.Message;
            scan.Record = new InstallationRecord { Device = device };
        }
        // Uses the same SYS/MPEINFO.DAT path and 8192-byte limit as the non-a5200pico trace
        // fingerprint, so the parsed report and the fingerprint describe one file.
        string info = FileIntegrity.ChildPath(target.Root, "SYS/MPEINFO.DAT");
        scan.FirmwareTraceSha256 = FirmwareTraceFingerprint(target.Root, device);
        if (device == "a5200pico")
            scan.Firmware = A5200PicoSupport.Read(target.Root);
        else if (File.Exists(info) && new FileInfo(info).Length <= 8192)
            scan.Firmware = FirmwareReport.Parse(File.ReadAllText(info), false);
        // Only a polling scan queries the connected device for its status.
        if (poll && DeviceBackends.IsAtari(device))
        {
            // The live report replaces the file-based one only when it names a platform, so a
            // failed or empty read keeps the earlier evidence; the diagnostic text is written
            // straight into the scan.
            FirmwareReport? live = AtariFirmwareUsb.Read(target.Root, cancel,
                out scan.FirmwareUsbDiagnostic);
            if (live != null && live.Get("Platform").Length > 0) scan.Firmware = live;
            // Storage visibility can remain after a device is removed or a
            // review was abandoned. Retain only a freshly proven identity for
            // recovery; stale Fast-mode state alone cannot unlock BOOTSEL.
            if (AppController.IdentifiedAtariTarget(live).Length > 0)
                scan.LiveAtariIdentity = live;
        }
        string actual = scan.Firmware.Get("Platform");
        // A MPEINFO platform from another cartridge is stale evidence. Never
        // layer the selected firmware's ordinary scan over it or allow it to
        // satisfy managed preflight.
        if (actual.Length > 0 && actual != device)
        {
            // The mismatch warning is set only if record reading left none, so a damaged-record
            // message is kept. The firmware report is cleared in every mismatch case.
            if (DeviceBackends.IsAtari(device) && scan.Warning.Length == 0)
                scan.Warning = "The connected cartridge does not match the selected firmware. Refresh its storage and choose the matching Solo or PicoDuo firmware in Cartridge & firmware options. No firmware was sent.";
            scan.Firmware = new FirmwareReport();
        }
        // Titles that do not support the device get no entry at all.
        TitleDefinition[] titles = catalog.Where(item => item.Supports(device)).ToArray();
        var searchNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var titlesByName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // For each native game, the search set gains each primary name, the .SPK name with the
        // same stem, and the names of its recorded GAMES-eligible files. For example, FOO.MPE adds
        // FOO.MPE and FOO.SPK. titlesByName maps each primary name to every title claiming it,
        // which ScanGame uses to detect shared names.
        foreach (TitleDefinition title in titles.Where(NativeGame))
        {
            foreach (string name in PrimaryNames(title, device))
            {
                searchNames.Add(name);
                searchNames.Add(Path.GetFileNameWithoutExtension(name) + ".SPK");
                if (!titlesByName.TryGetValue(name, out HashSet<string>? owners))
                    titlesByName.Add(name, owners = new HashSet<string>());
                owners.Add(title.Id);
            }
            foreach (InstalledFile file in scan.Record.Files.Where(file =>
                OwnedBy(file, title.Id) && GameProgramPath(file.Path)))
            {
                searchNames.Add(Path.GetFileName(file.Path));
            }
        }
        // One walk serves every native title.
        Dictionary<string, List<string>> discovered = GameFiles(target.Root, searchNames, cancel);
        foreach (TitleDefinition title in titles)
        {
            if (NativeGame(title))
            {
                ScanGame(scan, device, title, discovered, titlesByName, cancel);
                continue;
            }
            cancel.ThrowIfCancellationRequested();
            // Remaining titles take their recorded files from the record, except where the
            // legacy-path move below relocates one.
            var entry = new ScannedEntry { Id = title.Id, Status = "Not Installed" };
            foreach (InstalledFile recorded in scan.Record.Files.Where(file =>
                OwnedBy(file, title.Id) && !AppController.DeviceInformationFile(file.Path) &&
                !CardInstaller.VmOwnerData(file)))
            {
                // A recorded file on a legacy game path that has vanished is listed at its
                // migrated path instead, but only when the migrated file has the same SHA-256.
                // This hash is computed directly and not cached.
                string migrated = AppController.InstallPath(device, title, recorded.Path);
                string migratedPath = FileIntegrity.ChildPath(target.Root, migrated);
                if (AppController.LegacyGamePath(device, title, recorded.Path) &&
                    !File.Exists(FileIntegrity.ChildPath(target.Root, recorded.Path)) &&
                    File.Exists(migratedPath) && FileIntegrity.Sha256(migratedPath) == recorded.Sha256)
                {
                    entry.Files.Add(new InstalledFile
                    {
                        Path = migrated,
                        Sha256 = recorded.Sha256,
                        Bytes = recorded.Bytes,
                        EntryId = recorded.EntryId,
                        Owners = recorded.Owners == null ? new List<string>() : new List<string>(recorded.Owners),
                        DesktopOnly = recorded.DesktopOnly,
                    });
                }
                else
                    entry.Files.Add(recorded);
            }
            // A tracked file that disappeared is no longer installed. Do not let stale
            // ownership metadata, or evidence unrelated to this title, resurrect it.
            entry.Managed = entry.Files.Count > 0;
            // As for native games, recognized needs every recorded file present and matching its
            // hash. Writable DOS images are only checked for presence.
            bool recognized = entry.Managed;
            foreach (InstalledFile recorded in entry.Files)
            {
                string path = FileIntegrity.ChildPath(target.Root, recorded.Path);
                if (!File.Exists(path)) { recognized = false; continue; }
                entry.Installed = true;
                // Writable DOS images are expected to change in place, so their
                // normal on-device state must not degrade to "needs update".
                if (!CardInstaller.DosMutableImage(recorded))
                {
                    if (!scan.Hashes.TryGetValue(recorded.Path, out string? hash))
                    {
                        hash = FileIntegrity.Sha256(path);
                        scan.Hashes[recorded.Path] = hash;
                    }
                    if (hash != recorded.Sha256) recognized = false;
                }
            }
            bool currentBuild = scan.Record.Components.TryGetValue(title.Id, out string? build) &&
                !string.IsNullOrEmpty(build) && build == title.BuildFor(device);
            if (entry.Managed)
            {
                entry.Installed = true;
                entry.Status = recognized && currentBuild ? "Current" : "Needs Update";
                if (!recognized) entry.Detail = "Installed files are missing or changed.";
                else if (!currentBuild) entry.Detail = "Installed build needs verification or updating.";
            }
            // Discovery is additive. A missing recorded file must not
            // resurrect with evidence gathered from an unrelated title.
            string[] defaults = title.InstalledPaths.TryGetValue(device, out string[]? paths) ? paths :
                string.IsNullOrEmpty(title.OutputName) ? new string[0] :
                new[]
                {
                    title.OutputName,
                    "VMS/" + Path.GetFileNameWithoutExtension(title.OutputName) + "/" + title.OutputName,
                };
            // Default paths are checked for files the record does not list. allKnown records
            // whether every adopted default has a proven hash. discoveredGame starts true when the
            // title is already Current with a file under GAMES/.
            bool allKnown = true;
            bool discoveredGame = entry.Status == "Current" &&
                entry.Files.Any(file => file.Path.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase));
            foreach (string relative in defaults)
            {
                string absolute = FileIntegrity.ChildPath(target.Root, relative);
                if (!File.Exists(absolute) ||
                    entry.Files.Any(file => file.Path.Equals(relative, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The hash is always recomputed here and overwrites any cached value for the path.
                string hash = FileIntegrity.Sha256(absolute);
                scan.Hashes[relative] = hash;
                // Known here needs the exact device:relative key, unlike the name-only match used
                // for native games.
                bool known = title.KnownPackageHashes.TryGetValue(
                    device + ":" + relative, out string? expected) && expected == hash;
                // For a Current game title, a default under GAMES/ also counts as known when it
                // matches the hash of a recorded legacy-path file, meaning the same package copied
                // to its new location.
                if (entry.Status == "Current" && AppController.GameTitle(title) &&
                    relative.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase))
                {
                    known |= entry.Files.Any(file =>
                        AppController.LegacyGamePath(device, title, file.Path) && file.Sha256 == hash);
                }
                // Once a GAMES/ copy is proven, a legacy default is adopted only if its hash
                // matches one of the GAMES/ files; an unproven same-named file is skipped and does
                // not affect the status.
                if (discoveredGame && AppController.LegacyGamePath(device, title, relative))
                {
                    known |= entry.Files.Any(file =>
                        file.Path.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase) && file.Sha256 == hash);
                    if (!known) continue; // same filename without proof is not adoptable
                }
                entry.Installed = true;
                allKnown &= known;
                if (known) entry.VerifiedAliases.Add(relative);
                entry.Files.Add(new InstalledFile
                {
                    Path = relative, Sha256 = hash,
                    EntryId = title.Id, Owners = new List<string> { title.Id },
                    Bytes = new FileInfo(absolute).Length,
                });
                if (!entry.Managed) entry.Detail = "Detected on the device; original ownership was not recorded.";
                // A proven GAMES/ default turns on the legacy check for defaults later in the
                // list, so the order of defaults matters.
                if (known && relative.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase))
                    discoveredGame = true;
            }
            // A managed entry whose defaults are all known keeps its earlier status. Any other
            // installed entry becomes Current when every adopted default is known and Needs Update
            // otherwise. An unmanaged title with no existing defaults stays Not Installed.
            if (entry.Installed && (!entry.Managed || !allKnown))
                entry.Status = allKnown ? "Current" : "Needs Update";
            scan.Entries.Add(title.Id, entry);
        }
        return scan;
    }

    /// <summary>
    /// Lists save and state files to keep, one per relative path ignoring case. Keys per title are
    /// the output stem, the save id (BackendId on Atari devices when set), MULE for MULEPLUS, and
    /// save ids read from the title's scanned package files. Every card file is matched against
    /// these keys. With desktop set, the fixed SYS files are added when present. Each result is a
    /// __userdata entry with a fresh hash and size.
    /// </summary>
    internal static List<InstalledFile> SavedData(CardScan scan, IEnumerable<TitleDefinition> titles, bool desktop)
    {
        var result = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
        // The card's file list is read once and reused for every title.
        string[] all = FileIntegrity.CardFiles(scan.Root).ToArray();
        foreach (TitleDefinition title in titles)
        {
            string output = Path.GetFileNameWithoutExtension(title.OutputName ?? "");
            string saveId = DeviceBackends.IsAtari(scan.Record.Device) ? title.BackendId ?? title.Id : title.Id;
            string[] keys = new[] { output, saveId, output == "MULEPLUS" ? "MULE" : output }
                .Concat(scan.Entries.TryGetValue(title.Id, out ScannedEntry? entry)
                    ? entry.Files.Select(file => PackageSaveId(FileIntegrity.ChildPath(scan.Root, file.Path)))
                    : new string[0])
                .Where(key => !string.IsNullOrEmpty(key)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string absolute in all)
            {
                string relative = absolute.Substring(scan.Root.TrimEnd(Path.DirectorySeparatorChar).Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '/');
                // Files under .mpe/ and device information files are never reported as saves.
                if (relative.StartsWith(".mpe/", StringComparison.OrdinalIgnoreCase) ||
                    AppController.DeviceInformationFile(relative)) continue;
                // For key FOO these names match: FOO0A.SAV, FOO1F.A1, FOO_2.STA, FOO-x.DAT,
                // FOO.SAV and FOO.CFG. FOOBAR.SAV and FOO.DAT do not match. Any file under
                // VMS/FOO/SAVES/ or SAVES/FOO/ matches by its folder.
                string name = Path.GetFileName(relative);
                // Keep a title's private save/state data together, but never
                // sweep unrelated files just because a prefix happens to match.
                bool counterpart =
                    keys.Any(key => Regex.IsMatch(name,
                        "^" + Regex.Escape(key) + "(?:[0-9A-F]{2}\\.(?:A[01]|SAV)|[._-].*\\.(?:SAV|STA|CFG|INI|DAT)|\\.(?:SAV|STA|CFG|INI))$",
                        RegexOptions.IgnoreCase)) ||
                    keys.Any(key =>
                        relative.StartsWith("VMS/" + key + "/SAVES/", StringComparison.OrdinalIgnoreCase) ||
                        relative.StartsWith("SAVES/" + key + "/", StringComparison.OrdinalIgnoreCase));
                // A later title matching the same path overwrites the earlier entry, so a shared
                // file appears once.
                if (counterpart) result[relative] = SaveFile(relative, absolute);
            }
        }
        if (desktop)
        {
            foreach (string relative in new[]
            {
                "SYS/HAMSTER.DAT", "SYS/HOSSTATE/SFE2.DAT", "SYS/HOS.SET", "SYS/HOS.CFG", "SYS/HAMSTEROS.CFG",
                "SYS/HAMSTEROS.STATE", "SYS/HAMSTEROS.DESK"})
            {
                string absolute = FileIntegrity.ChildPath(scan.Root, relative);
                if (File.Exists(absolute)) result[relative] = SaveFile(relative, absolute);
            }
        }
        return result.Values.ToList();
    }

    /// <summary>
    /// Reads exactly count bytes at offset or throws. The bounds test subtracts instead of adding,
    /// so a huge offset plus count cannot overflow past the check. The loop is needed because one
    /// Read may return fewer bytes than asked; a zero read before completion throws
    /// EndOfStreamException.
    /// </summary>
    private static byte[] ReadRange(FileStream file, long offset, int count)
    {
        if (offset < 0 || count < 0 || offset > file.Length || count > file.Length - offset)
            throw new InvalidDataException("Package bounds");
        var data = new byte[count];
        file.Position = offset;
        int sofar = 0;
        while (sofar < count)
        {
            int read = file.Read(data, sofar, count - sofar);
            if (read == 0) throw new EndOfStreamException();
            sofar += read;
        }
        return data;
    }

    /// <summary>
    /// Little-endian 32-bit field at a byte offset; throws if fewer than four bytes remain.
    /// </summary>
    private static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));

    /// <summary>
    /// Bitwise CRC-32 with the reflected 0xEDB88320 polynomial, starting from all ones and
    /// inverting the result, computed without a lookup table.
    /// </summary>
    private static uint Crc(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320U : 0U);
        }
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Checks a buffer that stores its own CRC. The four stored bytes at the given offset are read,
    /// then zeroed in the caller's array, and the whole buffer is hashed. The array stays modified,
    /// so callers afterwards read only other fields.
    /// </summary>
    private static bool HeaderCrc(byte[] data, int at)
    {
        uint expected = U32(data, at);
        Array.Clear(data, at, 4);
        return Crc(data) == expected;
    }

    /// <summary>
    /// Decodes an LZ4-style block into exactly length bytes, 64 to 8192. In each token, the high
    /// nibble counts literals and the low nibble is the match length minus 4. A nibble of 15 is
    /// extended by following bytes until one is not 255, for example 15 + 255 + 3 = 273. Literals
    /// come first, then a two-byte little-endian back offset. The block must end right after
    /// literals that exactly fill the output; an empty, short or overrunning source throws.
    /// </summary>
    private static byte[] DecodeBlock(byte[] source, int length)
    {
        if (length < 64 || length > 8192) throw new InvalidDataException("Block size");
        var destination = new byte[length];
        int inp = 0, outp = 0;
        while (inp < source.Length)
        {
            int token = source[inp++], literals = token >> 4;
            if (literals == 15) { int value; do { if (inp == source.Length) throw new InvalidDataException(); value = source[inp++]; literals += value; } while (value == 255); }
            if (literals > source.Length - inp || literals > length - outp) throw new InvalidDataException();
            Array.Copy(source, inp, destination, outp, literals);
            inp += literals; outp += literals;
            if (inp == source.Length)
            {
                if (outp != length) throw new InvalidDataException();
                return destination;
            }
            if (inp + 2 > source.Length) throw new InvalidDataException();
            int offset = source[inp] | (source[inp + 1] << 8); inp += 2;
            int copies = token & 0xF;
            if (copies == 15) { int value; do { if (inp == source.Length) throw new InvalidDataException(); value = source[inp++]; copies += value; } while (value == 255); }
            copies += 4;
            // Overlapping source data may legitimately replicate a pattern.
            if (offset <= 0 || offset > outp || copies > length - outp) throw new InvalidDataException();
            // Copying one byte at a time lets offset 1 with 6 copies repeat the previous byte six
            // times, which a block copy would not reproduce.
            for (int i = 0; i < copies; i++) { destination[outp] = destination[outp - offset]; outp++; }
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Reads a 64-byte resource header at offset. A header without A8N1 is returned as is for the
    /// caller to validate. Otherwise the CRC and two size fields are checked, and the body starts
    /// the field-24 distance past offset. Without bit 3 in field 48, the body's first 64 bytes are
    /// returned. With it, the body is a chunked program whose first chunk is decoded and
    /// CRC-checked, then its first 64 bytes are returned.
    /// </summary>
    private static byte[] ReadAtariResource(FileStream file, long offset)
    {
        byte[] header = ReadRange(file, offset, 64);
        if (Encoding.ASCII.GetString(header, 0, 4) != "A8N1") return header;
        if (!HeaderCrc(header, 40) || U32(header, 24) < 64 || U32(header, 28) < 64) throw new InvalidDataException();
        long body = offset + U32(header, 24);
        if ((U32(header, 48) & 8) == 0) return ReadRange(file, body, 64);
        byte[] programHeader = ReadRange(file, body, 44);
        uint version = U32(programHeader, 4), logical = U32(programHeader, 12), width = U32(programHeader, 16), blocks = U32(programHeader, 20), flags = U32(programHeader, 36);
        // The chunk table must be consistent: width 8192, a chunk count of ceil(logical / 8192),
        // and a data offset of 32 plus 12 bytes per chunk. For example, logical 20000 needs 3
        // chunks and offset 68.
        if (Encoding.ASCII.GetString(programHeader, 0, 4) != "M4C1" ||
            (version != 1 && version != 2) || logical < 64 || logical > 33_554_432 ||
            width != 8192 || blocks != (logical + 8191) / 8192 ||
            U32(programHeader, 32) != 32 + blocks * 12)
        {
            throw new InvalidDataException();
        }
        // Only the first chunk is read, so its decoded size is logical capped at 8192. Its stored
        // size sits in the low 30 bits of flags in version 2 and the low 31 in version 1. In
        // version 1 a set bit 30 therefore makes the size too large and is rejected. The top bit
        // means stored raw and bit 30 in version 2 means deflate; both set at once is refused.
        int expected = (int)Math.Min(logical, 8192), physical = (int)flags & (version == 2 ? 0x3FFFFFFF : 0x7FFFFFFF);
        if (physical < 1 || physical > expected || (flags & 0xC0000000U) == 0xC0000000U) throw new InvalidDataException();
        byte[] stored = ReadRange(file, body + U32(programHeader, 32), physical);
        byte[] program;
        if ((flags & 0x80000000U) != 0) program = stored;
        else if (version == 2 && (flags & 0x40000000U) != 0)
        {
            program = new byte[expected];
            using var compressed = new MemoryStream(stored);
            using var inflater = new DeflateStream(compressed, CompressionMode.Decompress);
            // The deflate stream must yield exactly expected bytes with nothing after them.
            for (int sofar = 0; sofar < expected;)
            {
                int read = inflater.Read(program, sofar, expected - sofar);
                if (read == 0) throw new InvalidDataException();
                sofar += read;
            }
            if (inflater.ReadByte() != -1) throw new InvalidDataException();
        }
        else program = DecodeBlock(stored, expected);
        if (program.Length != expected || Crc(program) != U32(programHeader, 40)) throw new InvalidDataException();
        return program.Take(64).ToArray();
    }

    /// <summary>
    /// Extracts a six-character uppercase alphanumeric save id, or returns the empty string for
    /// anything it cannot prove. Three layouts lead to a 64-byte M4G2 header. The file may start
    /// with it. An A8P1 manifest may point through a 128-byte resource record to ReadAtariResource.
    /// A cartridge image may hold an MGC1 manifest at a fixed offset whose chosen resource is raw
    /// or one compressed block.
    /// </summary>
    internal static string PackageSaveId(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            // Files shorter than one header cannot hold any of the layouts.
            if (file.Length < 64) return "";
            byte[] signature = ReadRange(file, 0, 64);
            byte[] header;
            if (Encoding.ASCII.GetString(signature, 0, 4) == "M4G2") header = signature;
            else if (Encoding.ASCII.GetString(signature, 0, 4) == "A8P1")
            {
                byte[] manifest = ReadRange(file, 0, 128);
                // The manifest must state version 1 and the exact file length and pass its CRC.
                // Its table holds at most 32 records of 128 bytes after the 128-byte manifest, and
                // the preferred index must fall inside it.
                if (U32(manifest, 4) != 1 || U32(manifest, 8) != file.Length || !HeaderCrc(manifest, 48)) return "";
                uint preferred = U32(manifest, 36), count = U32(manifest, 20);
                if (count > 32 || preferred >= count) return "";
                byte[] resource = ReadRange(file, 128 + preferred * 128L, 128);
                if (U32(resource, 64) != 0 || U32(resource, 68) < 64) return "";
                header = ReadAtariResource(file, U32(resource, 72));
            }
            else
            {
                // Cartridge images need at least 24,688 bytes and the exact 16-character
                // signature, trailing spaces included.
                if (file.Length < 24_688 || Encoding.ASCII.GetString(signature, 0, 16) != "C64 CARTRIDGE   ") return "";
                byte[] manifest = ReadRange(file, 16_496, 256);
                if (Encoding.ASCII.GetString(manifest, 0, 4) != "MGC1" || U32(manifest, 8) != file.Length || !HeaderCrc(manifest, 56)) return "";
                uint count = U32(manifest, 20), chosen = U32(manifest, 44);
                if (count > 32 || chosen >= count) return "";
                byte[] resource = ReadRange(file, U32(manifest, 24) + chosen * 128L, 128);
                if (U32(resource, 68) < 64) return "";
                // Resource kind 0 stores the header raw at the field-72 offset. Kind 1 points at a
                // 16-byte descriptor holding the stored offset, the stored size with a raw flag in
                // its top bit, a decoded size of 64 to 4096 and a CRC. Any other kind yields no
                // id.
                if (U32(resource, 64) == 0) header = ReadRange(file, U32(resource, 72), 64);
                else if (U32(resource, 64) == 1)
                {
                    byte[] block = ReadRange(file, U32(resource, 88), 16);
                    uint encoded = U32(block, 4); int logical = (int)U32(block, 8), physical = (int)encoded & int.MaxValue;
                    if (logical < 64 || logical > 4096 || physical < 1 || physical > logical) return "";
                    byte[] stored = ReadRange(file, U32(block, 0), physical);
                    header = (encoded & 0x80000000U) != 0 ? stored : DecodeBlock(stored, logical);
                    if (header.Length != logical || Crc(header) != U32(block, 12)) return "";
                    header = header.Take(64).ToArray();
                }
                else return "";
            }
            // The final header must be version 2, declare 64 bytes and pass its CRC. The id sits
            // at bytes 36 to 41, clear of the CRC bytes that HeaderCrc zeroed.
            if (Encoding.ASCII.GetString(header, 0, 4) != "M4G2" ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) != 2 ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6)) != 64 || !HeaderCrc(header, 28)) return "";
            string id = Encoding.ASCII.GetString(header, 36, 6);
            return Regex.IsMatch(id, "^[A-Z0-9]{6}$") ? id : "";
        }
        catch (IOException) { return ""; }
        catch (InvalidDataException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>
    /// Save entries carry the __userdata owner instead of a title id, with hash and size read at
    /// call time.
    /// </summary>
    private static InstalledFile SaveFile(string relative, string path)
    {
        return new InstalledFile { Path = relative, Sha256 = FileIntegrity.Sha256(path), Bytes = new FileInfo(path).Length, EntryId = "__userdata" };
    }
}
