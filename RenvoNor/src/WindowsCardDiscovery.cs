/*
 * Finds removable storage on Windows, describes each volume and re-checks a chosen card before it
 * is used. List merges removable drives from DriveInfo with logical disks reached through WMI from
 * USB or removable disk drives, skips the system drive, and calls Describe for each. Describe
 * identifies a volume by its serial number and total size. Verify enumerates again and requires
 * that identity to be unchanged.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace RenvoNor;

internal sealed class CardTarget
{
    public string Root, Label, Identity, FileSystem;
    public long FreeBytes, TotalBytes;
    internal bool IsBootselStorage => CardDiscovery.IsBootselStorage(Label);
    /// <summary>
    /// Cards under 1 GiB show megabytes, others gigabytes, truncated: 300,000,000 free bytes shows
    /// 286 MB, and 10,000,000,000 free bytes on a 32 GB card shows 9 GB.
    /// </summary>
    public override string ToString() => Label + " (" + Root + ") · " +
        (TotalBytes > 0 && TotalBytes < 1073741824L ? (FreeBytes / 1048576L) + " MB free" : (FreeBytes / 1073741824L) + " GB free");
}

[SupportedOSPlatform("windows")]
internal static class WindowsCardDiscovery
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, StringBuilder name,
        uint nameSize, out uint serial, out uint maxComponent, out uint flags,
        StringBuilder format, uint formatSize);

    internal static bool IsBootselStorage(string label) =>
        string.Equals(label, "RPI-RP2",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only a volume root, so E:\Games fails while E:\ passes, and the drive must be ready.
    /// The identity joins the volume serial as eight hex digits with the total size, e.g.
    /// 1A2B3C4D:31914983424, so a different volume normally gives a different identity.
    /// </summary>
    internal static CardTarget Describe(string root)
    {
        root = Path.GetFullPath(root);
        if (!string.Equals(root, Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase)) throw new IOException("Select the root of an SD card.");
        DriveInfo drive = new(root); if (!drive.IsReady) throw new IOException("The selected card is not ready.");
        // Only the serial is used; the name, component length, flags and file-system name outputs
        // are discarded.
        if (!GetVolumeInformation(root, new StringBuilder(261), 261,
            out uint serial, out _, out _, new StringBuilder(261), 261))
            throw new IOException("The selected card could not be identified.");
        return new CardTarget { Root = root, Label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "SD / USB storage" : drive.VolumeLabel, FreeBytes = drive.AvailableFreeSpace, TotalBytes = drive.TotalSize, FileSystem = drive.DriveFormat, Identity = serial.ToString("X8") + ":" + drive.TotalSize.ToString(CultureInfo.InvariantCulture) };
    }

    internal static List<CardTarget> List()
    {
        // Case-insensitive, so a drive found both through DriveInfo and through WMI appears once.
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
        foreach (DriveInfo drive in DriveInfo.GetDrives())
            if (drive.DriveType == DriveType.Removable && drive.IsReady) roots.Add(drive.RootDirectory.FullName);
        try
        {
            using ManagementObjectSearcher disks = new($"SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB' OR MediaType LIKE '%Removable%'");
            using ManagementObjectCollection results = disks.Get();
            // Each disk is followed to its partitions and then to their logical disks; the WMI
            // DeviceID, such as E:, gets a backslash to match the DriveInfo root form.
            foreach (ManagementObject disk in results)
            using (disk)
            using (ManagementObjectCollection partitions = disk.GetRelated("Win32_DiskPartition"))
                foreach (ManagementObject partition in partitions)
                using (partition)
                using (ManagementObjectCollection logical = partition.GetRelated("Win32_LogicalDisk"))
                    foreach (ManagementObject volume in logical)
                    using (volume) roots.Add(Convert.ToString(volume["DeviceID"]) + "\\");
        }
        catch (ManagementException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        string windows = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        List<CardTarget> result = [];
        // The drive holding Windows is never offered, and a drive that cannot be described is
        // silently dropped.
        foreach (string root in roots.OrderBy(x => x)) if (!root.Equals(windows, StringComparison.OrdinalIgnoreCase)) try { result.Add(Describe(root)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return result;
    }
    /// <summary>
    /// Enumerates afresh instead of trusting an earlier CardTarget, so a removed or swapped card
    /// fails. An empty expected identity always fails as well. For Pico devices the RPI-RP2 BOOTSEL
    /// drive is refused as cartridge storage.
    /// </summary>
    internal static void Verify(string root, string expectedIdentity, string device = "")
    {
        CardTarget target = List().FirstOrDefault(x => string.Equals(x.Root, root, StringComparison.OrdinalIgnoreCase));
        if (target is null || string.IsNullOrEmpty(expectedIdentity) || target.Identity != expectedIdentity)
            throw new IOException("The selected SD card is absent or has changed. Select the card again before continuing.");
        if (DeviceBackends.IsPico(device) && target.IsBootselStorage)
            throw new IOException("RPI-RP2 is the BOOTSEL firmware drive. Choose file storage for cartridge setup.");
    }
}
