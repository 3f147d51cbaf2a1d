/*
 * Finds removable storage on Windows, identifies each volume by serial and size, and re-checks
 * that identity before use. The rest are plain records for files to write, installed files, an
 * installation and a journal of card changes. List gathers candidate roots from DriveInfo and,
 * when WMI answers, from USB or removable disks. Describe then builds a CardTarget for each root,
 * skipping the system drive and any root it cannot read. Verify looks the root up again and throws
 * if the card is gone, its identity differs, or a Pico device points at the BOOTSEL drive.
 */
using System.Runtime.InteropServices;

namespace RenvoNor;

internal sealed class CardTarget
{
    public string Root, Label, Identity, FileSystem;
    public long FreeBytes, TotalBytes;
    internal bool IsBootselStorage => CardDiscovery.IsBootselStorage(Label);
    /// <summary>
    /// Cards under 1 GiB show free space in MB, larger ones in GB, rounded down by shifting. 300
    /// MiB free on a 512 MiB card shows "300 MB free", and 14.5 GiB free on a 32 GB card shows "14
    /// GB free".
    /// </summary>
    public override string ToString() => Label + " (" + Root + ") · " +
        (TotalBytes > 0 && TotalBytes < (1L << 30) ? (FreeBytes >> 20) + " MB free" : (FreeBytes >> 30) + " GB free");
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsCardDiscovery
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, System.Text.StringBuilder name, uint nameSize,
        out uint serial, out uint maxComponent, out uint flags, System.Text.StringBuilder format, uint formatSize);

    /// <summary>
    /// Compared without case, so rpi-rp2 matches too.
    /// </summary>
    internal static bool IsBootselStorage(string label) =>
        string.Equals(label, "RPI-RP2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only a drive root. The identity joins the volume serial as eight hex digits with the
    /// total size in bytes; serial 1A2B3C4D on a 32010928128-byte card gives 1A2B3C4D:32010928128.
    /// </summary>
    internal static CardTarget Describe(string root)
    {
        root = Path.GetFullPath(root);
        // GetFullPath normalises the input, so a root equals its own path root and a subfolder is
        // refused.
        if (!root.Equals(Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Select the root of an SD card.");
        var drive = new DriveInfo(root);
        if (!drive.IsReady) throw new IOException("The selected card is not ready.");
        if (!GetVolumeInformation(root, new System.Text.StringBuilder(261), 261,
            out uint serial, out _, out _, new System.Text.StringBuilder(261), 261))
            throw new IOException("The selected card could not be identified.");
        // A blank volume label is shown as a generic name.
        return new CardTarget { Root = root, Label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "SD / USB storage" : drive.VolumeLabel,
            FreeBytes = drive.AvailableFreeSpace, TotalBytes = drive.TotalSize, FileSystem = drive.DriveFormat,
            Identity = serial.ToString("X8") + ":" + drive.TotalSize.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }

    internal static List<CardTarget> List()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DriveInfo drive in DriveInfo.GetDrives())
            if (drive.DriveType == DriveType.Removable && drive.IsReady) roots.Add(drive.RootDirectory.FullName);
        try
        {
            // Adds partitions on USB or removable-media disks whatever drive type Windows reports
            // for them; if WMI fails, only the DriveInfo results remain.
            using var disks = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB' OR MediaType LIKE '%Removable%'");
            using var drives = disks.Get();
            foreach (System.Management.ManagementObject disk in drives) using (disk)
            using (var partitions = disk.GetRelated("Win32_DiskPartition")) foreach (System.Management.ManagementObject partition in partitions) using (partition)
            using (var logical = partition.GetRelated("Win32_LogicalDisk")) foreach (System.Management.ManagementObject item in logical) using (item)
            roots.Add(Convert.ToString(item["DeviceID"]) + "\\");
        }
        catch (System.Management.ManagementException) { }
        catch (UnauthorizedAccessException) { }
        // The drive holding the Windows folder is never offered.
        string system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))!;
        var targets = new List<CardTarget>();
        foreach (string root in roots.OrderBy(x => x))
        {
            if (root.Equals(system, StringComparison.OrdinalIgnoreCase)) continue;
            // Roots that are not ready or cannot be identified are dropped from the list.
            try { targets.Add(Describe(root)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return targets;
    }

    /// <summary>
    /// Re-lists the cards instead of describing root directly, so a root that is no longer offered
    /// fails too; an empty expectedIdentity always fails.
    /// </summary>
    internal static void Verify(string root, string expectedIdentity, string device = "")
    {
        var target = List().FirstOrDefault(x => string.Equals(x.Root, root, StringComparison.OrdinalIgnoreCase));
        if (target == null || string.IsNullOrEmpty(expectedIdentity) || target.Identity != expectedIdentity)
            throw new IOException("The selected SD card is absent or has changed. Select the card again before continuing.");
        if (DeviceBackends.IsPico(device) && target.IsBootselStorage)
            throw new IOException("RPI-RP2 is the BOOTSEL firmware drive. Choose file storage for cartridge setup.");
    }
}

internal sealed class CardFile
{
    public string Source;
    public string Path;
    public string Sha256;
    public string EntryId;
    public string ComponentBuild;
    public string ArchiveMember;
    public long Bytes;
    public bool DesktopOnly, SeedIfMissing;
    public List<NoticeSection>? NoticeSections;
    public string[] PreviousHashes = [];
}

/// <summary>
/// PrepareAsync fills Path relative to the prepared folder with forward slashes, plus Sha256 and
/// EntryId.
/// </summary>
internal sealed class InstalledFile
{
    public string Path;
    public string Sha256;
    public string EntryId;
    public bool DesktopOnly, SeedIfMissing;
    public long Bytes;
    public List<string> Owners = new();
}

internal sealed class InstallationRecord
{
    /// <summary>
    /// New records start at schema 1.
    /// </summary>
    public int SchemaVersion = 1;
    public string Device;
    public string Firmware;
    public string InstalledAtUtc;
    public bool Desktop;
    public Dictionary<string, string> Components = new();
    public List<InstalledFile> Files = new();
}

internal sealed class CardChange
{
    public string Path;
    public string NewSha256;
    public string OldSha256;
    public string Backup;
    public string Staged;
    public bool HadOriginal, Remove;
}

internal sealed class CardJournal
{
    public string Device;
    public string Transaction;
    public string Mode;
    public string? CardIdentity;
    public string CardRoot;
    public List<CardChange> Changes = new();
}
