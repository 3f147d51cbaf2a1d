/*
 * Finds a Raspberry Pi RP2040 drive in BOOTSEL mode, ties it to one USB board serial, and writes
 * UF2 images to it on Windows or macOS. Inspect checks the root path and volume label, finds the
 * serial (WMI and the device tree on Windows, diskutil and ioreg XML on macOS), then reads
 * INFO_UF2.TXT. The result is a PicoBootselVolume whose Identity later calls compare against.
 * Present and every copy method query the board again, so a board swapped at the same mount is
 * refused. PicoBootselHostChecks runs the pure parsing helpers against inline fixtures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenvoNor
{
    /// <summary>
    /// Holds no instance state: every call queries the operating system afresh. The volume records
    /// returned by Inspect are the only link between one call and the next.
    /// </summary>
    internal sealed class NativePicoBootselHost : IPicoBootselHost, IPicoBootselBoundCopyHost
    {
        /// <summary>
        /// Serves as both the required volume label and the required Board-ID value. On macOS, List
        /// also uses it as a folder-name prefix.
        /// </summary>
        internal const string Board = "RPI-RP2";
        /// <summary>
        /// Ancestors uses these three calls to walk from a disk's device instance up through its
        /// parents. Each returns 0 on success.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_IDW(uint node, StringBuilder id, uint length, uint flags);

        /// <summary>
        /// Accepts 8 to 64 ASCII letters and digits with at least one non-zero character, and
        /// returns them upper-cased with a prefix. For example, "e6616407e38d8c22" gives
        /// "RP2040:E6616407E38D8C22". "0000000000000000", "6&amp;ABC&amp;0&amp;2" and null all give
        /// null.
        /// </summary>
        private static string? SerialIdentity(string? serial)
        {
            if (!Regex.IsMatch(serial ?? "", "\\A[A-Za-z0-9]{8,64}\\z") ||
                !serial!.Any(value => value != '0'))
                return null;
            return "RP2040:" + serial.ToUpperInvariant();
        }

        /// <summary>
        /// Keeps only ancestor IDs of the form USB\VID_2E8A&amp;PID_0003\serial, matched
        /// case-insensitively, and takes the text after the last backslash. The regex already
        /// forces the serial's shape, so SerialIdentity adds the all-zero rejection and
        /// upper-casing. Distinct runs after upper-casing, so the same serial seen twice counts
        /// once.
        /// </summary>
        internal static string? ParseWindowsIdentity(IEnumerable<string> ancestors)
        {
            var matches = ancestors
                .Where(value => Regex.IsMatch(value, "\\AUSB\\\\VID_2E8A&PID_0003\\\\[A-Za-z0-9]{8,64}\\z", RegexOptions.IgnoreCase))
                .Select(value => SerialIdentity(value[(value.LastIndexOf('\\') + 1)..]))
                .Where(value => value != null)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // No candidates, or two different serials, give null rather than a guess.
            return matches.Length == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Text over 4096 characters is refused. The text must hold a line starting "UF2 Bootloader
        /// v" with more after it, and exactly one Board-ID line whose trimmed value is RPI-RP2. The
        /// method either returns the constant or throws IOException; it never returns null.
        /// </summary>
        internal static string ParseBoardInfo(string? text)
        {
            if (text == null || text.Length > 4096 ||
                !Regex.IsMatch(text!, "(?m)^UF2 Bootloader v[^\\r\\n]+\\r?$"))
                throw new IOException("This drive is not a supported Pico BOOTSEL drive.");
            // In multiline mode, ^ and $ match at each line, and \r? lets CRLF files match. Two
            // Board-ID lines fail even when both say RPI-RP2.
            var ids = Regex.Matches(text!, "(?m)^Board-ID:\\s*([^\\r\\n]+)\\r?$");
            if (ids.Count != 1 || ids[0].Groups[1].Value.Trim() != Board)
                throw new IOException("This installer requires an RP2040 RPI-RP2 board. Its eraser cannot be used on Pico 2 or another board.");
            return Board;
        }

        /// <summary>
        /// A plist dict lists keys and values as alternating sibling elements, so pairs are read at
        /// even positions. A pair whose first element is not a key is skipped, and an odd trailing
        /// element is ignored. A repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, XElement> Properties(XElement dict)
        {
            var children = dict.Elements().ToArray();
            var result = new Dictionary<string, XElement>();
            for (var index = 0; index + 1 < children.Length; index += 2)
                if (children[index].Name.LocalName == "key") result[children[index].Value] = children[index + 1];
            return result;
        }
        /// <summary>
        /// A missing key reads as an empty string, so comparisons simply fail instead of throwing.
        /// </summary>
        private static string Value(Dictionary<string, XElement> properties, string key)
            => properties.TryGetValue(key, out var value) ? value.Value : "";
        /// <summary>
        /// Yields the dict first, then walks depth-first into each dict directly inside its
        /// IORegistryEntryChildren array. This covers a USB device and every registry node below
        /// it.
        /// </summary>
        private static IEnumerable<XElement> Tree(XElement dict)
        {
            yield return dict;
            if (Properties(dict).TryGetValue("IORegistryEntryChildren", out var children))
                foreach (var child in children.Elements("dict"))
                    foreach (var descendant in Tree(child)) yield return descendant;
        }

        /// <summary>
        /// selectedBsd must look like disk4, disk4s1 or disk4s1s2; anything else returns null
        /// before any XML is read.
        /// </summary>
        internal static string? ParseMacIdentity(string xml, string selectedBsd)
        {
            if (!Regex.IsMatch(selectedBsd ?? "", "\\Adisk[0-9]+(?:s[0-9]+)*\\z"))
                return null;
            // Malformed XML throws from XDocument.Parse rather than returning null.
            var document = XDocument.Parse(xml);
            var matches = new List<string>();
            // Only dicts directly inside the root's arrays count as devices; deeper nodes are
            // reached through Tree.
            foreach (var device in document.Root.Elements("array").SelectMany(value => value.Elements("dict")))
            {
                // 11914 is 0x2E8A and 3 is 0x0003, the same vendor and product the Windows pattern
                // matches. ioreg writes them as integer elements, compared here as text.
                if (!Value(Properties(device), "idVendor").Equals("11914", StringComparison.Ordinal) ||
                    !Value(Properties(device), "idProduct").Equals("3", StringComparison.Ordinal))
                    continue;
                // The BSD name may sit at any depth under the device, for example the partition
                // disk4s1 under the whole disk disk4.
                if (Tree(device).Select(Properties).Any(node =>
                    Value(node, "BSD Name") == selectedBsd))
                {
                    var identity = SerialIdentity(Value(Properties(device), "USB Serial Number"));
                    if (identity != null) matches.Add(identity);
                }
            }
            // Matches are not de-duplicated, so two devices with the same serial both holding the
            // BSD name give null.
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Expects the output of diskutil list -plist: a plist root holding a dict whose
        /// AllDisksAndPartitions key is an array. Any other shape throws, so malformed output can
        /// never read as the board being gone.
        /// </summary>
        internal static string? ParseMacMountedIdentity(string disksXml, string usbXml, string selectedRoot)
        {
            var document = XDocument.Parse(disksXml);
            if (document.Root?.Name.LocalName != "plist" ||
                document.Root.Element("dict") is not { } root ||
                !Properties(root).TryGetValue("AllDisksAndPartitions", out var disks) ||
                disks.Name.LocalName != "array")
                throw new IOException("The mounted-volume query returned invalid information.");
            // Searches every dict in the document, which includes partitions nested under whole
            // disks. The ordinal MountPoint comparison relies on the trailing-slash-free root that
            // NormalizeRoot produces.
            var devices = document.Root.Descendants("dict").Select(Properties)
                .Where(properties => Value(properties, "MountPoint") == selectedRoot)
                .Select(properties => Value(properties, "DeviceIdentifier"))
                .ToArray();
            // Null is returned only when a well-formed listing lacks the mount, which callers read
            // as absence.
            if (devices.Length == 0) return null;
            if (devices.Length != 1) throw new IOException("The BOOTSEL mount has ambiguous device information.");
            // Once the mount is found, an unverifiable USB identity throws instead of returning
            // null. For the fixture in PicoBootselHostChecks, /Volumes/RPI-RP2 maps to disk4s1,
            // which resolves to "RP2040:E6616407E38D8C22".
            return ParseMacIdentity(usbXml, devices[0])
                ?? throw new IOException("The mounted BOOTSEL board's USB identity could not be verified. Refresh and reconnect it.");
        }

        /// <summary>
        /// The volume is validated before the query runs. Any exception from the query, including
        /// UnauthorizedAccessException, propagates unchanged. Only a returned null or a different
        /// identity yields false.
        /// </summary>
        internal static bool PresentFromQuery(PicoBootselVolume volume,
            Func<string?> identityQuery)
        {
            if (volume == null || volume.BoardId != Board || string.IsNullOrEmpty(volume.Identity))
                throw new IOException("Choose the intended BOOTSEL board first.");
            var currentIdentity = identityQuery();
            return currentIdentity != null && currentIdentity == volume.Identity;
        }

        /// <summary>
        /// Runs lazily, so native calls and their exceptions happen while the caller enumerates.
        /// The device's own ID comes first, then each parent's. Result 0xD ends the sequence
        /// quietly; any other non-zero result throws.
        /// </summary>
        private static IEnumerable<string> Ancestors(string id)
        {
            var result = CM_Locate_DevNodeW(out var node, id, 0);
            if (result == 0xD) yield break;
            if (result != 0) throw new IOException("The USB device tree could not be read.");
            // The walk is capped at 12 levels, and ancestors beyond that are not read, so an
            // unexpected device tree cannot loop forever.
            for (var depth = 0; depth < 12; depth++)
            {
                // A new 512-character buffer is made each round; its size matches the length
                // passed to CM_Get_Device_IDW.
                var text = new StringBuilder(512);
                if (CM_Get_Device_IDW(node, text, 512, 0) != 0)
                    throw new IOException("The USB device identity could not be read.");
                yield return text.ToString();
                result = CM_Get_Parent(out var parent, node, 0);
                if (result == 0xD) yield break;
                if (result != 0) throw new IOException("The USB parent device could not be read.");
                node = parent;
            }
            yield break;
        }

        /// <summary>
        /// Scans every disk drive through WMI. A drive is skipped unless its ancestors name exactly
        /// one BOOTSEL serial. Its partitions are then followed to logical disks, and a DeviceID
        /// such as "E:" plus a backslash must equal root, compared case-insensitively. Every
        /// ManagementObject is disposed as it is visited.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string? WindowsIdentity(string root)
        {
            var matches = new List<string>();
            using var drives = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            using var diskCollection = drives.Get();
            foreach (ManagementObject drive in diskCollection)
                using (drive)
                {
                    var ancestors = Ancestors(Convert.ToString(drive["PNPDeviceID"])!);
                    var identity = ParseWindowsIdentity(ancestors);
                    if (identity == null) continue;
                    using var partitions = drive.GetRelated("Win32_DiskPartition");
                    foreach (ManagementObject partition in partitions)
                        using (partition)
                        {
                            using var logicals = partition.GetRelated("Win32_LogicalDisk");
                            foreach (ManagementObject logical in logicals)
                                using (logical)
                                    if (string.Equals(Convert.ToString(logical["DeviceID"])! + "\\", root,
                                        StringComparison.OrdinalIgnoreCase)) matches.Add(identity);
                        }
                }
            // More than one match throws, and none returns null, so the caller can tell absence
            // from ambiguity.
            if (matches.Count > 1) throw new IOException("The BOOTSEL volume has ambiguous USB device associations.");
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Arguments are added one by one to ArgumentList, so no shell parses them. Both pipes
        /// start being read before the wait, so a child with a lot of output cannot block on a full
        /// pipe.
        /// </summary>
        private static string Command(string executable, params string[] arguments)
        {
            ProcessStartInfo start = new(executable) { UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            foreach (var value in arguments) start.ArgumentList.Add(value);
            using var process = Process.Start(start) ?? throw new IOException("Pico BOOTSEL information is unavailable.");
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 10 seconds the whole process tree is killed and an IOException is thrown. A
            // non-zero exit code throws with the trimmed stderr text.
            if (!process.WaitForExit(10000))
            {
                process.Kill(true);
                throw new IOException("Reading Pico BOOTSEL information timed out. Reconnect USB and try again.");
            }
            if (process.ExitCode != 0)
                throw new IOException("Pico BOOTSEL information is unavailable. " + error.GetAwaiter().GetResult().Trim());
            return output.GetAwaiter().GetResult();
        }

        /// <summary>
        /// On Windows the full path must be a bare drive root such as "E:\". On macOS trailing
        /// slashes are trimmed, and the path must be /Volumes/ plus exactly one non-empty segment.
        /// So "/Volumes/RPI-RP2/" becomes "/Volumes/RPI-RP2", while "/Volumes/RPI-RP2/sub" and
        /// "/Volumes/" throw.
        /// </summary>
        internal static string NormalizeRoot(string root, bool windows)
        {
            root = Path.GetFullPath(root);
            if (windows)
            {
                if (!Regex.IsMatch(root, "\\A[A-Za-z]:\\\\\\z")) throw new IOException("Choose the RPI-RP2 drive itself, not a folder inside it.");
            }
            else
            {
                root = root.TrimEnd('/');
                if (!root.StartsWith("/Volumes/", StringComparison.Ordinal) || root["/Volumes/".Length..].Length == 0 || root["/Volumes/".Length..].Contains('/'))
                    throw new IOException("Choose the mounted RPI-RP2 volume itself.");
            }
            // The normalised root is checked by FileIntegrity.RejectLinks before it is returned.
            // The windows flag is a parameter, so either branch can run on any OS.
            FileIntegrity.RejectLinks(root, root);
            return root;
        }

        /// <summary>
        /// The identity is resolved and required before INFO_UF2.TXT is read. The file must exist
        /// and be at most 4096 bytes before ParseBoardInfo sees its text.
        /// </summary>
        public PicoBootselVolume Inspect(string root)
        {
            root = NormalizeRoot(root, OperatingSystem.IsWindows());
            string? identity;
            if (OperatingSystem.IsWindows())
            {
                var drive = new DriveInfo(root);
                // The Windows label comparison ignores case.
                if (!drive.IsReady || !string.Equals(drive.VolumeLabel, Board, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Choose RPI-RP2 in BOOTSEL mode, not normal cartridge storage.");
                identity = WindowsIdentity(root);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The macOS volume must report this exact mount point, a case-sensitive VolumeName
                // of RPI-RP2, and WritableVolume "true". Its DeviceIdentifier then selects the
                // board in the ioreg tree.
                var volume = CardDiscovery.ParseInfo(Command("/usr/sbin/diskutil", "info", "-plist", root));
                if (volume.GetValueOrDefault("MountPoint") != root ||
                    volume.GetValueOrDefault("VolumeName") != Board ||
                    volume.GetValueOrDefault("WritableVolume") != "true")
                    throw new IOException("Choose the writable RPI-RP2 BOOTSEL volume.");
                identity = ParseMacIdentity(
                    Command("/usr/sbin/ioreg", "-a", "-p", "IOService", "-r", "-c", "IOUSBHostDevice", "-l"),
                    volume.GetValueOrDefault("DeviceIdentifier"));
            }
            else throw new PlatformNotSupportedException("Pico firmware setup requires Windows or macOS.");
            if (identity == null)
                throw new IOException("Power Engine could not match this drive to one RP2040 BOOTSEL USB board. Disconnect other Pico boards and reconnect this board in BOOTSEL mode.");
            var infoPath = FileIntegrity.ChildPath(root, "INFO_UF2.TXT");
            if (!File.Exists(infoPath) || new FileInfo(infoPath).Length > 4096)
                throw new IOException("The Pico BOOTSEL information file is missing or invalid.");
            return new() { Root = root, Identity = identity, BoardId = ParseBoardInfo(File.ReadAllText(infoPath)) };
        }

        /// <summary>
        /// Windows drives that are not ready, carry another label, or throw IOException or
        /// UnauthorizedAccessException are skipped. On macOS, a /Volumes folder whose name starts
        /// with RPI-RP2 in any case, such as "RPI-RP2 1", becomes a candidate. Exceptions from
        /// Inspect on a candidate are not caught here, so they end the whole listing.
        /// </summary>
        public IReadOnlyList<PicoBootselVolume> List()
        {
            var roots = OperatingSystem.IsWindows() ? DriveInfo.GetDrives().Select(drive => drive.RootDirectory.FullName)
                : OperatingSystem.IsMacOS() && Directory.Exists("/Volumes") ? Directory.EnumerateDirectories("/Volumes")
                : Array.Empty<string>();
            var result = new List<PicoBootselVolume>();
            foreach (var root in roots)
            {
                bool candidate;
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        var drive = new DriveInfo(root);
                        candidate = drive.IsReady && string.Equals(drive.VolumeLabel, Board, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                }
                else candidate = Path.GetFileName(root).StartsWith(Board, StringComparison.OrdinalIgnoreCase);
                if (candidate) result.Add(Inspect(root));
            }
            return result;
        }

        /// <summary>
        /// Re-derives the identity from fresh OS queries without re-reading INFO_UF2.TXT or the
        /// label. On macOS it uses the external disk list and the ioreg USB tree. On other
        /// platforms, the exception is thrown inside the query after the volume has been validated.
        /// </summary>
        public bool Present(PicoBootselVolume volume)
            => PresentFromQuery(volume, () => OperatingSystem.IsWindows()
                ? WindowsIdentity(volume.Root)
                : OperatingSystem.IsMacOS()
                    ? ParseMacMountedIdentity(
                        Command("/usr/sbin/diskutil", "list", "-plist", "external"),
                        Command("/usr/sbin/ioreg", "-a", "-p", "IOService", "-r", "-c", "IOUSBHostDevice", "-l"),
                        volume.Root)
                    : throw new PlatformNotSupportedException("Pico firmware setup requires Windows or macOS."));

        /// <summary>
        /// The same write as CopyBound, with no callback before the first byte.
        /// </summary>
        public void Copy(PicoBootselVolume volume, byte[] uf2, string destination)
            => CopyBound(volume, uf2, destination, null);

        /// <summary>
        /// The checks CopyBound and CopyA5200FactoryFirmware make before they open the output.
        /// Returns the board as inspected right before writing.
        /// </summary>
        private PicoBootselVolume Bound(PicoBootselVolume volume, byte[] uf2, string destination)
        {
            // destination must be a bare file name of letters, digits, '_', '.' and '-' ending in
            // .uf2 in any case, so "../MPE-INSTALL.uf2" is refused.
            if (volume == null || volume.BoardId != Board || !Regex.IsMatch(destination ?? "", "\\A[A-Za-z0-9_.-]+\\.uf2\\z", RegexOptions.IgnoreCase))
                throw new IOException("A matching BOOTSEL board and UF2 file are required.");
            // UF2 data comes in 512-byte blocks, so null, empty and 511-byte images are refused.
            // These checks come before Inspect, so bad input never reaches the device.
            if (uf2 == null || uf2.Length == 0 || uf2.Length % 512 != 0) throw new IOException("The firmware UF2 has an invalid length.");
            // Inspect runs again so a different board now mounted at the same root fails on its
            // identity.
            var current = Inspect(volume.Root);
            if (current.Identity != volume.Identity || current.BoardId != volume.BoardId)
                throw new IOException("The BOOTSEL board changed. Select the intended board again.");
            return current;
        }

        public void CopyBound(PicoBootselVolume volume, byte[] uf2, string destination,
            Action? beforeFirstByte)
        {
            var current = Bound(volume, uf2, destination);
            // Create-new also refuses to overwrite arbitrary pre-existing data.
            // WriteThrough + Flush(true) leaves no cached metadata/data for the
            // board to miss when it reboots into normal firmware; an exception
            // leaves a partial/dirty file rather than a success state.
            using var stream = new FileStream(FileIntegrity.ChildPath(current.Root, destination),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough);
            // The callback runs after the file has been created and opened exclusively, but before
            // any data is written. If it throws, nothing is written and the stream is still
            // disposed.
            beforeFirstByte?.Invoke();
            stream.Write(uf2);
            stream.Flush(true);
        }

        /// <summary>
        /// Windows reports this volume change (ERROR_FILE_INVALID) when the drive goes away under
        /// an open file, as it does when the A5200Pico reboots on its last UF2 block.
        /// </summary>
        private const int FileInvalid = unchecked((int)0x800703EE);

        /// <summary>
        /// Checks and opens the output as CopyBound does, but writes the A5200Pico image through
        /// WriteA5200FactoryFirmware so an error on the final block can be told from an early one.
        /// </summary>
        public void CopyA5200FactoryFirmware(PicoBootselVolume volume, byte[] uf2, string destination)
        {
            var current = Bound(volume, uf2, destination);
            // No buffer, so each write reaches the volume when it is made and closing the handle
            // after a failed final block has nothing left to write.
            using var stream = new FileStream(FileIntegrity.ChildPath(current.Root, destination),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, FileOptions.WriteThrough);
            // The flush delegate calls Flush(true), so each flush also asks the OS to push its
            // buffers to the device.
            WriteA5200FactoryFirmware(stream, uf2, () => stream.Flush(true));
        }

        /// <summary>
        /// Writes every block but the last, flushes, then writes and flushes the last block on its
        /// own. Errors up to the prefix flush stay as they are. A volume change on the last block
        /// becomes PicoBootselFinalWriteUnconfirmedException, since the board may have rebooted
        /// into the new firmware; any other error on it stays a failure.
        /// </summary>
        internal static void WriteA5200FactoryFirmware(Stream output, byte[] image, Action flush)
        {
            // final is the offset of the last 512-byte block. For a 1024-byte image, bytes 0–511
            // are written and flushed, then bytes 512–1023. A 512-byte image gives final 0 and an
            // empty first write. The 512-byte minimum is the one Bound enforces.
            var final = image.Length - 512;
            output.Write(image.AsSpan(0, final));
            flush();
            try
            {
                output.Write(image.AsSpan(final));
                flush();
            }
            catch (IOException exception) when (exception.HResult == FileInvalid)
            {
                throw new PicoBootselFinalWriteUnconfirmedException(
                    "The A5200Pico's final UF2 block could not be confirmed because its drive changed as it restarted.", exception);
            }
        }
    }

    /// <summary>
    /// The last UF2 block's write or flush failed because the BOOTSEL volume changed; whether the
    /// board received the whole image is unconfirmed. It derives from IOException so callers that
    /// do not expect it treat it as a failed write.
    /// </summary>
    internal sealed class PicoBootselFinalWriteUnconfirmedException : IOException
    {
        internal PicoBootselFinalWriteUnconfirmedException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Checks the parsing and gating helpers against inline fixtures. The first unmet expectation
    /// throws InvalidDataException.
    /// </summary>
    internal static class PicoBootselHostChecks
    {
        internal static void Run()
        {
            // Require throws when its condition is false. Reject passes only if the action throws
            // an IOException or a subclass; exceptions of other types escape Run.
            void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
            void Reject(Action action, string message)
            {
                try { action(); }
                catch (IOException) { return; }
                throw new InvalidDataException(message);
            }
            // Uses CRLF line endings as found in the ROM file, so the \r? parts of
            // ParseBoardInfo's regexes are exercised.
            const string info = "UF2 Bootloader v3.0\r\nModel: Raspberry Pi RP2\r\nBoard-ID: RPI-RP2\r\n";
            Require(NativePicoBootselHost.ParseBoardInfo(info) == "RPI-RP2", "The ROM RP2040 BOOTSEL information is accepted.");
            // The replacement changes only the Board-ID line, so the bootloader line still matches
            // and the Board-ID check throws.
            Reject(() => NativePicoBootselHost.ParseBoardInfo(info.Replace("RPI-RP2", "RP2350")), "Pico 2 must not receive the RP2040 eraser.");
            // The appended line ends in LF only and still counts, giving two Board-ID matches.
            Reject(() => NativePicoBootselHost.ParseBoardInfo(info + "Board-ID: RPI-RP2\n"), "Ambiguous board information must be rejected.");
            Reject(() => NativePicoBootselHost.ParseBoardInfo("Board-ID: RPI-RP2\n"), "A label or board text without ROM information is insufficient.");
            // The USBSTOR entry fails the USB pattern and is ignored; the USB ancestor alone
            // supplies the serial.
            Require(NativePicoBootselHost.ParseWindowsIdentity(new[]
            {
                "USBSTOR\\DISK&VEN_RPI\\X", "USB\\VID_2E8A&PID_0003\\E6616407E38D8C22"
            }) == "RP2040:E6616407E38D8C22", "Windows binds the selected disk to its BOOTSEL USB ancestor.");
            Require(NativePicoBootselHost.ParseWindowsIdentity(new[] { "USB\\VID_2E8A&PID_0009\\E6616407E38D8C22" }) == null,
                "Normal firmware or a different RP USB product is not BOOTSEL.");
            // '&' falls outside the serial's character class, so this ID never matches the
            // pattern.
            Require(NativePicoBootselHost.ParseWindowsIdentity(new[] { "USB\\VID_2E8A&PID_0003\\6&ABC&0&2" }) == null,
                "A USB port location cannot stand in for a board serial.");
            Require(NativePicoBootselHost.ParseWindowsIdentity(new[]
            {
                "USB\\VID_2E8A&PID_0003\\E6616407E38D8C22", "USB\\VID_2E8A&PID_0003\\E6616407E38D8C23"
            }) == null, "Two distinct candidate boards are ambiguous.");
            // One device dict with vendor, product and serial, whose children hold disk4, which in
            // turn holds the partition disk4s1.
            var node = "<dict><key>idVendor</key><integer>11914</integer><key>idProduct</key><integer>3</integer>" +
                "<key>USB Serial Number</key><string>E6616407E38D8C22</string><key>IORegistryEntryChildren</key><array>" +
                "<dict><key>BSD Name</key><string>disk4</string><key>IORegistryEntryChildren</key><array>" +
                "<dict><key>BSD Name</key><string>disk4s1</string></dict></array></dict></array></dict>";
            // disk4s1 is found two levels down through Tree.
            Require(NativePicoBootselHost.ParseMacIdentity(PlistArray(node), "disk4s1") == "RP2040:E6616407E38D8C22",
                "Mac binds the selected BOOTSEL volume to the serial of its USB parent.");
            Require(NativePicoBootselHost.ParseMacIdentity(PlistArray(node), "disk5s1") == null,
                "Mac cannot use a different mounted volume's USB board.");
            // Two identical device dicts give two matches, so the result is null.
            Require(NativePicoBootselHost.ParseMacIdentity(PlistArray(node + node), "disk4s1") == null,
                "Duplicate Mac USB matches are rejected.");
            // 51966 differs from 11914, so the device is skipped before its children are searched.
            Require(NativePicoBootselHost.ParseMacIdentity(PlistArray(node.Replace("11914", "51966")), "disk4s1") == null,
                "An ordinary cartridge volume is rejected even with the same serial.");
            // An all-zero serial makes SerialIdentity return null, so no match is added.
            Require(NativePicoBootselHost.ParseMacIdentity(PlistArray(node.Replace("E6616407E38D8C22", "0000000000000000")), "disk4s1") == null,
                "Missing or unusable serials must fail closed.");
            // Mirrors diskutil's layout, with the mount point on a partition dict nested inside
            // the whole disk's Partitions array.
            var mount = "<plist><dict><key>AllDisksAndPartitions</key><array><dict><key>DeviceIdentifier</key><string>disk4</string>" +
                "<key>Partitions</key><array><dict><key>DeviceIdentifier</key><string>disk4s1</string><key>MountPoint</key>" +
                "<string>/Volumes/RPI-RP2</string></dict></array></dict></array></dict></plist>";
            var boundVolume = new PicoBootselVolume { Root = "/Volumes/RPI-RP2", Identity = "RP2040:E6616407E38D8C22", BoardId = "RPI-RP2" };
            Require(NativePicoBootselHost.ParseMacMountedIdentity(mount, PlistArray(node), boundVolume.Root) == boundVolume.Identity,
                "Mac presence uses a fresh mounted-disk enumeration and the IOService USB storage descendants.");
            Require(NativePicoBootselHost.ParseMacMountedIdentity(mount.Replace("/Volumes/RPI-RP2", "/Volumes/OTHER"), PlistArray(node), boundVolume.Root) == null,
                "A successful volume enumeration without the selected mount proves its disappearance.");
            // The mount resolves to disk4s1, but the zeroed serial leaves no identity, so
            // ParseMacMountedIdentity throws.
            Reject(() => NativePicoBootselHost.ParseMacMountedIdentity(mount, PlistArray(node.Replace("E6616407E38D8C22", "0000000000000000")), boundVolume.Root),
                "Unverifiable mounted USB identity is an error, not disappearance.");
            // The root holds no dict, so the shape check throws before any mount search.
            Reject(() => NativePicoBootselHost.ParseMacMountedIdentity("<plist><array/></plist>", PlistArray(node), boundVolume.Root),
                "Malformed disk enumeration cannot prove disappearance.");
            Require(NativePicoBootselHost.PresentFromQuery(boundVolume, () => boundVolume.Identity),
                "A present BOOTSEL board needs no INFO_UF2 file read for transition observation.");
            Require(!NativePicoBootselHost.PresentFromQuery(boundVolume, () => null),
                "Only a successful identity query reporting no selected board confirms absence.");
            Require(!NativePicoBootselHost.PresentFromQuery(boundVolume, () => "RP2040:E6616407E38D8C23"),
                "Another board at the same mount is not the selected board.");
            Reject(() => NativePicoBootselHost.PresentFromQuery(boundVolume,
                () => throw new IOException("enumeration failed")),
                "System query errors must propagate rather than fake a BOOTSEL disappearance.");
            // UnauthorizedAccessException is not an IOException, so Reject would not catch it; it
            // is caught here instead to prove it propagates.
            var permissionDenied = false;
            try
            {
                NativePicoBootselHost.PresentFromQuery(boundVolume,
                    () => throw new UnauthorizedAccessException("blocked"));
            }
            catch (UnauthorizedAccessException) { permissionDenied = true; }
            Require(permissionDenied, "Permission errors cannot advance the erase-return workflow.");
            // Each copy below fails in Bound's argument checks, before Inspect touches any volume.
            var host = new NativePicoBootselHost();
            Reject(() => host.Copy(boundVolume, null!, "MPE-INSTALL.uf2"),
                "A missing memory image must be rejected before native device access.");
            Reject(() => host.Copy(boundVolume, Array.Empty<byte>(), "MPE-INSTALL.uf2"),
                "An empty memory image must be rejected before native device access.");
            Reject(() => host.Copy(boundVolume, new byte[511], "MPE-INSTALL.uf2"),
                "A partial UF2 block must be rejected before native device access.");
            Reject(() => host.Copy(boundVolume, new byte[512], "../MPE-INSTALL.uf2"),
                "An invalid destination must be rejected before native device access.");
        }
        /// <summary>
        /// Wraps device dicts in the plist and array elements that ParseMacIdentity expects around
        /// ioreg output.
        /// </summary>
        internal static string PlistArray(string body) => "<plist><array>" + body + "</array></plist>";
    }
}
