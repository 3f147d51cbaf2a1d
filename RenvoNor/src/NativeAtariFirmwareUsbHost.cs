using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;

namespace RenvoNor;

/// <summary>
/// Matches a cartridge's normal USB storage to the CDC serial port of the same physical USB
/// device. Windows uses the device tree through WMI and Configuration Manager, macOS the I/O
/// registry from ioreg; every other system is refused with an IOException.
/// </summary>
internal sealed class NativeAtariFirmwareUsbHost : IAtariFirmwareUsbHost
{
    const string Unsupported = "Atari cartridge USB requires Windows or macOS.";

    public void Verify(string root, string identity, string device) => CardDiscovery.Verify(root, identity, device);

    public AtariUsbEndpoint Resolve(string root, CancellationToken cancel) => Resolve(root, cancel, out _);

    /// <summary>
    /// Returns null when no single serial port belongs to the USB device that holds the selected
    /// storage. diagnostic starts as "USB endpoint" and names the step that found nothing; it never
    /// carries the USB identity or a raw reply.
    /// </summary>
    internal AtariUsbEndpoint Resolve(string root, CancellationToken cancel, out string diagnostic)
    {
        diagnostic = "USB endpoint";
        cancel.ThrowIfCancellationRequested();
        if (OperatingSystem.IsWindows())
        {
            root = Path.GetFullPath(root);
            var matches = WindowsEndpoints(cancel).Where(endpoint => endpoint.VolumeDisks.ContainsKey(root)).ToArray();
            if (matches.Length == 0) { diagnostic += ": the selected storage is not on a USB device with a serial port."; return null; }
            if (matches.Length > 1) { diagnostic += ": the selected storage matched more than one USB device."; return null; }
            matches[0].Volumes.Add(CardDiscovery.Describe(root));
            return matches[0];
        }
        if (!OperatingSystem.IsMacOS()) throw new IOException(Unsupported);
        root = Path.GetFullPath(root).TrimEnd('/');
        var info = CardDiscovery.ParseInfo(Command("/usr/sbin/diskutil", "info", "-plist", root));
        // The mount point is compared with the selected root, so a path inside another volume
        // cannot borrow that volume's USB device.
        if (info.GetValueOrDefault("MountPoint") != root) { diagnostic += ": the selected storage is not mounted."; return null; }
        var endpoint = ParseMacUsbTree(Command("/usr/sbin/ioreg", "-a", "-p", "IOService", "-r", "-c", "IOUSBHostDevice", "-l"),
            info.GetValueOrDefault("DeviceIdentifier"), null);
        if (endpoint is null) return null;
        endpoint.VolumeDisks[root] = info.GetValueOrDefault("ParentWholeDisk") is { Length: > 0 } whole ? whole : endpoint.Disks.FirstOrDefault() ?? info.GetValueOrDefault("DeviceIdentifier");
        endpoint.Volumes.Add(CardDiscovery.DescribeMacVolume(root, info));
        return endpoint;
    }

    /// <summary>
    /// Finds the same physical USB device again after it re-enumerated, whether or not its storage
    /// is mounted yet.
    /// </summary>
    public AtariUsbEndpoint Reconnect(string usbIdentity, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(usbIdentity)) return null;
        if (OperatingSystem.IsWindows())
        {
            var matches = WindowsEndpoints(cancel).Where(endpoint => endpoint.UsbIdentity == usbIdentity).ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }
        if (!OperatingSystem.IsMacOS()) throw new IOException(Unsupported);
        return ParseMacUsbTree(Command("/usr/sbin/ioreg", "-a", "-p", "IOService", "-r", "-c", "IOUSBHostDevice", "-l"), null, usbIdentity);
    }

    public IAtariUsbConnection Open(AtariUsbEndpoint endpoint)
    {
        if (endpoint is null || string.IsNullOrEmpty(endpoint.PortName))
            throw new IOException("The cartridge's USB serial connection was not found. Reconnect it and refresh.");
        return new SerialAtariUsbConnection(endpoint.PortName);
    }

    /// <summary>
    /// Releases every storage volume of the endpoint while USB stays connected, so the firmware may
    /// use its flash. A volume that stays in use throws, and nothing further is sent.
    /// </summary>
    public void Eject(AtariUsbEndpoint endpoint, CancellationToken cancel)
    {
        if (endpoint is null || (endpoint.Disks.Count == 0 && endpoint.VolumeDisks.Count == 0))
            throw new IOException("The cartridge storage to eject could not be identified. Refresh and try again.");
        if (OperatingSystem.IsWindows())
        {
            foreach (var root in endpoint.VolumeDisks.Keys) { cancel.ThrowIfCancellationRequested(); EjectWindowsVolume(root); }
            return;
        }
        if (!OperatingSystem.IsMacOS()) throw new IOException(Unsupported);
        foreach (var disk in endpoint.Disks.Count > 0 ? endpoint.Disks : endpoint.VolumeDisks.Values.Distinct().ToList())
        {
            cancel.ThrowIfCancellationRequested();
            if (!Regex.IsMatch(disk, "\\Adisk[0-9]+\\z")) throw new IOException("The cartridge storage to eject could not be identified. Refresh and try again.");
            Command("/usr/sbin/diskutil", "eject", disk);
        }
    }

    /// <summary>
    /// Returns the mounted volume with the card identity only when it belongs to the USB device
    /// with usbIdentity.
    /// </summary>
    public CardTarget FindVolume(string identity, string usbIdentity, CancellationToken cancel)
    {
        foreach (var card in CardDiscovery.List().Where(card => card.Identity == identity))
        {
            cancel.ThrowIfCancellationRequested();
            if (Resolve(card.Root, cancel)?.UsbIdentity == usbIdentity) return card;
        }
        return null;
    }

    /// <summary>
    /// The storage side only, for cartridges that have no serial status port (A5200Pico): the
    /// verified volume and the disk that holds it, ready for Eject.
    /// </summary>
    internal static AtariUsbEndpoint StorageEndpoint(CardTarget target, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var endpoint = new AtariUsbEndpoint();
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetFullPath(target.Root);
            var disk = WindowsDisks(cancel).Where(row => row.Roots.Contains(root, StringComparer.OrdinalIgnoreCase)).Select(row => row.Disk).Distinct().ToArray();
            if (disk.Length != 1) throw new IOException("The cartridge storage could not be matched to one USB disk. Reconnect it and refresh.");
            endpoint.Disks.Add(disk[0]); endpoint.VolumeDisks[root] = disk[0];
        }
        else if (OperatingSystem.IsMacOS())
        {
            var root = Path.GetFullPath(target.Root).TrimEnd('/');
            var info = CardDiscovery.ParseInfo(Command("/usr/sbin/diskutil", "info", "-plist", root));
            var disk = info.GetValueOrDefault("ParentWholeDisk") ?? "";
            if (info.GetValueOrDefault("MountPoint") != root || !Regex.IsMatch(disk, "\\Adisk[0-9]+\\z"))
                throw new IOException("The cartridge storage could not be matched to one USB disk. Reconnect it and refresh.");
            endpoint.Disks.Add(disk); endpoint.VolumeDisks[root] = disk;
        }
        else throw new IOException(Unsupported);
        CardDiscovery.Verify(target.Root, target.Identity);
        endpoint.Volumes.Add(target);
        return endpoint;
    }

    private static Dictionary<string, XElement> Properties(XElement dict)
    {
        var children = dict.Elements().ToArray();
        var result = new Dictionary<string, XElement>();
        // plist dicts alternate key and value elements; a trailing key without a value is dropped.
        for (var index = 0; index + 1 < children.Length; index += 2)
            if (children[index].Name.LocalName == "key") result[children[index].Value] = children[index + 1];
        return result;
    }
    private static string Value(Dictionary<string, XElement> properties, string key)
        => properties.TryGetValue(key, out var value) ? value.Value : "";
    private static IEnumerable<Dictionary<string, XElement>> Tree(XElement dict)
    {
        var properties = Properties(dict);
        yield return properties;
        if (properties.TryGetValue("IORegistryEntryChildren", out var children))
            foreach (var child in children.Elements("dict"))
                foreach (var descendant in Tree(child)) yield return descendant;
    }

    /// <summary>
    /// Reads ioreg's USB device tree. A device is chosen either by a BSD disk or partition name
    /// somewhere below it, or by its USB identity; exactly one device must match, it needs a
    /// usable serial number and exactly one CDC callout port, and the disks are the whole disks
    /// below it. Anything else gives null.
    /// </summary>
    internal static AtariUsbEndpoint ParseMacUsbTree(string tree, string bsdName, string usbIdentity)
    {
        if (bsdName is null && usbIdentity is null) return null;
        if (bsdName is not null && !Regex.IsMatch(bsdName, "\\Adisk[0-9]+(?:s[0-9]+)*\\z")) return null;
        var document = XDocument.Parse(tree);
        var matches = new List<AtariUsbEndpoint>();
        foreach (var device in document.Root.Elements("array").SelectMany(value => value.Elements("dict")))
        {
            var properties = Properties(device);
            var identity = UsbIdentity(Value(properties, "idVendor"), Value(properties, "idProduct"), Value(properties, "USB Serial Number"));
            var nodes = Tree(device).ToArray();
            if (bsdName is not null && !nodes.Any(node => Value(node, "BSD Name") == bsdName)) continue;
            if (usbIdentity is not null && identity != usbIdentity) continue;
            // A device that matches but cannot be identified still counts, so it makes the
            // lookup ambiguous instead of letting another device win.
            var ports = nodes.Select(node => Value(node, "IOCalloutDevice")).Where(port => port.Length > 0).Distinct().ToArray();
            var endpoint = new AtariUsbEndpoint { UsbIdentity = identity, PortName = ports.Length == 1 ? ports[0] : null };
            endpoint.Disks.AddRange(nodes.Select(node => Value(node, "BSD Name")).Where(name => Regex.IsMatch(name, "\\Adisk[0-9]+\\z")).Distinct());
            matches.Add(endpoint);
        }
        return matches.Count == 1 && matches[0].UsbIdentity is not null && matches[0].PortName is not null ? matches[0] : null;
    }

    /// <summary>
    /// The same form on both systems, USB\VID_xxxx&amp;PID_xxxx\serial. ioreg gives the IDs in
    /// decimal. A missing, malformed or all-zero serial cannot tell devices apart and gives null.
    /// </summary>
    private static string UsbIdentity(string vendor, string product, string serial)
    {
        if (!int.TryParse(vendor, out var vid) || !int.TryParse(product, out var pid) ||
            vid is < 0 or > 0xFFFF || pid is < 0 or > 0xFFFF ||
            !Regex.IsMatch(serial ?? "", "\\A[A-Za-z0-9]{8,64}\\z") || serial.All(value => value == '0'))
            return null;
        return "USB\\VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4") + "\\" + serial.ToUpperInvariant();
    }

    /// <summary>
    /// The USB device ancestor whose instance ID ends in a real serial number. Interface nodes
    /// (&amp;MI_) and hubs (location IDs with '&amp;') do not qualify.
    /// </summary>
    private static string WindowsUsbIdentity(IEnumerable<string> ancestors)
    {
        var matches = ancestors.Where(value => Regex.IsMatch(value, "\\AUSB\\\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}\\\\[A-Za-z0-9]{8,64}\\z", RegexOptions.IgnoreCase))
            .Select(value => value.ToUpperInvariant()).Distinct().ToArray();
        return matches.Length == 1 && !matches[0][(matches[0].LastIndexOf('\\') + 1)..].All(value => value == '0') ? matches[0] : null;
    }

    [SupportedOSPlatform("windows")]
    private static List<(string Disk, string Identity, List<string> Roots)> WindowsDisks(CancellationToken cancel)
    {
        var result = new List<(string Disk, string Identity, List<string> Roots)>();
        using var drives = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'");
        using var collection = drives.Get();
        foreach (ManagementObject drive in collection)
            using (drive)
            {
                cancel.ThrowIfCancellationRequested();
                var roots = new List<string>();
                using var partitions = drive.GetRelated("Win32_DiskPartition");
                foreach (ManagementObject partition in partitions)
                    using (partition)
                    using (var logicals = partition.GetRelated("Win32_LogicalDisk"))
                        foreach (ManagementObject logical in logicals)
                            using (logical) roots.Add(Convert.ToString(logical["DeviceID"]) + "\\");
                result.Add((Convert.ToString(drive["DeviceID"]), WindowsUsbIdentity(AtariUsbStatus.Ancestors(Convert.ToString(drive["PNPDeviceID"]))), roots));
            }
        return result;
    }

    /// <summary>
    /// Groups USB disks and COM ports under their shared USB device. Devices without exactly one
    /// COM port are left out, because the serial status could not be tied to one port.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<AtariUsbEndpoint> WindowsEndpoints(CancellationToken cancel)
    {
        var ports = new List<(string Port, string Identity)>();
        using (var entities = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%)'"))
        using (var collection = entities.Get())
            foreach (ManagementObject entity in collection)
                using (entity)
                {
                    cancel.ThrowIfCancellationRequested();
                    var port = Regex.Match(Convert.ToString(entity["Name"]) ?? "", "\\((COM[0-9]{1,5})\\)\\z");
                    var identity = WindowsUsbIdentity(AtariUsbStatus.Ancestors(Convert.ToString(entity["PNPDeviceID"])));
                    if (port.Success && identity is not null) ports.Add((port.Groups[1].Value, identity));
                }
        var result = new List<AtariUsbEndpoint>();
        foreach (var group in WindowsDisks(cancel).Where(row => row.Identity is not null).GroupBy(row => row.Identity))
        {
            var owned = ports.Where(port => port.Identity == group.Key).Select(port => port.Port).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (owned.Length != 1) continue;
            var endpoint = new AtariUsbEndpoint { UsbIdentity = group.Key, PortName = owned[0] };
            foreach (var disk in group)
            {
                endpoint.Disks.Add(disk.Disk);
                foreach (var root in disk.Roots) endpoint.VolumeDisks[root] = disk.Disk;
            }
            result.Add(endpoint);
        }
        return result;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Locks, dismounts and ejects one volume, the same steps as Windows' Safely Remove for
    /// removable media. The lock fails while any program still has files open on it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void EjectWindowsVolume(string root)
    {
        if (!Regex.IsMatch(root, "\\A[A-Za-z]:\\\\\\z")) throw new IOException("The cartridge storage to eject could not be identified. Refresh and try again.");
        using var volume = CreateFile(@"\\.\" + root[..2], 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (volume.IsInvalid) throw new IOException("The cartridge storage could not be opened for safe ejection.", Marshal.GetHRForLastWin32Error());
        bool Control(uint code, byte[] input = null) => DeviceIoControl(volume, code, input, input?.Length ?? 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
        // FSCTL_LOCK_VOLUME, FSCTL_DISMOUNT_VOLUME, IOCTL_STORAGE_MEDIA_REMOVAL (allow) and
        // IOCTL_STORAGE_EJECT_MEDIA, in that order.
        if (!Control(0x00090018)) throw new IOException("The cartridge storage is in use. Close programs using it, then try again.", Marshal.GetHRForLastWin32Error());
        if (!Control(0x00090020) || !Control(0x002D4804, new byte[] { 0 }) || !Control(0x002D4808))
            throw new IOException("The cartridge storage could not be ejected safely. Close programs using it, then try again.", Marshal.GetHRForLastWin32Error());
    }

    private static string Command(string executable, params string[] arguments)
    {
        ProcessStartInfo start = new(executable) { UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var value in arguments) start.ArgumentList.Add(value);
        using var process = Process.Start(start) ?? throw new IOException("Cartridge USB information is unavailable.");
        // Both streams are drained before waiting so a full pipe cannot stall the tool.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(10000))
        {
            process.Kill(true);
            throw new IOException("Reading cartridge USB information timed out. Reconnect USB and try again.");
        }
        if (process.ExitCode != 0)
            throw new IOException("Cartridge USB information is unavailable. " + error.GetAwaiter().GetResult().Trim());
        return output.GetAwaiter().GetResult();
    }
}
