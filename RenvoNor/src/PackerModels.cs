namespace RenvoNor;

/// <summary>A firmware/update package the user can choose in the interface.</summary>
sealed class FirmwareOption
{
 public string Id=null!;
 public string Title=null!;
 public string Description=null!;
 public string Target=null!;
 public string FirmwareVersion="";
 public string FirmwareBuild="";
 public string PeerBuild="";
 public string DesktopVersion="";
 public string DesktopBuild="";
 public string DesktopArchitecture="";
 public string HostVersion="";
 public string HostBuild="";
 public string AtariUpdatePackage="";
 public bool Available;
 /// <summary>
 /// Defaults to 65536 bytes when the package does not state a size.
 /// </summary>
 public long WorkingBytes=65536;
 public bool SupportsDesktop;
 public bool RequiresDesktop;
 public string[] Entries=new string[0];
 public string[] BuiltInEntries=new string[0];
 public List<BundleFile> RetiredFiles=new();
 public List<BundleFile> Files=new();
 /// <summary>
 /// The Duo peer (Library B) release, for a8duo packages that name one; null otherwise.
 /// </summary>
 public PeerFirmwareRelease? PeerRelease;

 /// <summary>Returns the member of the Atari combined archive for a file, or null.</summary>
 internal string? AtariArchiveMember(BundleFile file)
 {
  // Only package files that have no notice sections go into the combined archive, and only when
  // the package has one.
  if(string.IsNullOrEmpty(AtariUpdatePackage)||file.NoticeSections!=null)return null;
  // Both root and Firmware/ destinations become the single archive member "FIRMWARE.UPD".
  if(IsAtariRootUpdate(file.Destination))return "FIRMWARE.UPD";
  return file.DesktopOnly?file.Destination:null;
 }
 /// <summary>True for the root firmware update file.</summary>
 internal static bool IsAtariRootUpdate(string destination)=>string.Equals(destination,"FIRMWARE.UPD",StringComparison.OrdinalIgnoreCase)||string.Equals(destination,"Firmware/FIRMWARE.UPD",StringComparison.OrdinalIgnoreCase);
 /// <summary>Atari labels show the version of the firmware the option installs, not its title.</summary>
 public override string ToString()=>Target switch
 {
  "a8pico"=>"A8PicoCart (Solo) — MPE firmware "+FirmwareVersion,
  "a8duo"=>"PicoDuo (32 MB) — MPE firmware "+FirmwareVersion,
  _=>Title
 };
}
/// <summary>The source the Duo peer firmware of a package was built from.</summary>
sealed class PeerFirmwareRelease
{
 public string SourceSha256="";
}
/// <summary>
/// A byte range inside a bundle file, with the SHA-256 expected for that range.
/// </summary>
sealed class NoticeSection
{
 public long Offset;
 public long Bytes;
 public string Sha256=null!;
}
/// <summary>A file of a firmware package with its expected size and hash.</summary>
sealed class BundleFile
{
 public string Source=null!;
 public string Destination=null!;
 /// <summary>
 /// Hashes of earlier releases of this file, kept apart from the current Sha256.
 /// </summary>
 public string[] PreviousHashes=new string[0];
 public string Sha256=null!;
 public long Bytes;
 public bool DesktopOnly;
 public List<NoticeSection>? NoticeSections;
}
/// <summary>Reports plain-English progress to the interface.</summary>
sealed class SetupProgress
{
 public string Message=null!;
 public string? EntryId;
 /// <summary>
 /// Progress percentage for the interface. It is ignored in the display when Indeterminate is set.
 /// </summary>
 public int Percent;
 public bool Indeterminate;
 public bool FirmwareInstalling;
}
/// <summary>The completed setup work.</summary>
sealed class SetupResult
{
 public string Message=null!;
 public int FilesCopied;
 public bool FirmwareUpdated;
}
