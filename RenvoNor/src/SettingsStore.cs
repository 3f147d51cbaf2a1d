/*
 * Keeps per-device library choices in a JSON file and repairs them when read or written. Load caps
 * the file size, deserializes, and runs AppSettings.Normalize. When the standard settings path is
 * used, it also tries a one-time import of a separately saved Atari settings file. Save
 * normalizes, writes a uniquely named temporary file, reads it back through Load, then swaps it
 * into place. ImportWarning is static state that Load and ImportA8Settings clear and a failed
 * import fills.
 */
using System.Text;
using System.Web.Script.Serialization;

namespace RenvoNor;
/// <summary>Remembered source folders and card choices for one cartridge platform.</summary>
sealed class DeviceSettings
{
 public string CardRoot="";
 public string CardIdentity="";
 public string FirmwareId="";
 public bool IncludeHamsterOS=true;
 public List<string> SelectedEntries=new();
 public List<string> DeselectedEntries=new();
 public List<string> CollapsedCategories=new();
 public Dictionary<string,string> SourceLocations=new();
}
/// <summary>Remembered source folders and card choices for each cartridge platform.</summary>
sealed class AppSettings
{
 /// <summary>
 /// Normalize throws for any value above 1.
 /// </summary>
 public int SchemaVersion=1;
 public string ActiveDevice="teensy";
 public string AtariCartridgeDevice="";
 public string AtariFirmwareChoiceDevice="";
 public string AtariFirmwareChoiceIdentity="";
 public string SearchRoot="";
 public string LastReadNewsVersion="";
 public List<BootselAttestation> BootselAttestations=new();
 /// <summary>
 /// Normalize adds an entry for every identifier in DeviceBackends.Devices.
 /// </summary>
 public Dictionary<string,DeviceSettings> Devices=new(StringComparer.Ordinal);
 public bool AtariLibrarySettingsMerged;
 public bool VmFamilySettingsMerged;
 public bool A8SettingsImported;
 public bool FirstRunGuideDismissed;
 /// <summary>
 /// Repairs nulls and stale values in place, so it can be called repeatedly. Load, Save and the
 /// Atari import all call it.
 /// </summary>
 public void Normalize()
 {
  // Throws before any field is changed, so a newer file is never rewritten into this shape.
  if(SchemaVersion>1)throw new System.IO.InvalidDataException("These settings belong to a newer Power Engine application. Install the latest application to use them.");
  Devices??=new();
  BootselAttestations??=new();
  foreach(string device in DeviceBackends.Devices)
  {
   if(!Devices.ContainsKey(device)||Devices[device]==null)Devices[device]=new DeviceSettings();
   DeviceSettings entry=Devices[device];
   entry.SelectedEntries??=new();
   entry.DeselectedEntries??=new();
   // The "agivm" selection is removed from every non-Atari device.
   if(!DeviceBackends.IsAtari(device))entry.SelectedEntries.RemoveAll(id=>id=="agivm");
   entry.CollapsedCategories??=new();
   // A collapsed "Applications" category is replaced by "HamsterOS Applications", which is added
   // only when absent to avoid a duplicate.
   if(entry.CollapsedCategories.Remove("Applications")&&!entry.CollapsedCategories.Contains("HamsterOS Applications"))entry.CollapsedCategories.Add("HamsterOS Applications");
   entry.SourceLocations??=new();
   entry.CardRoot??="";
   entry.CardIdentity??="";
  }
  if(!DeviceBackends.Devices.Contains(ActiveDevice))ActiveDevice="teensy";
  // Falls back to the active device when that is an Atari device, otherwise to "a8pico".
  if(!DeviceBackends.IsAtari(AtariCartridgeDevice))AtariCartridgeDevice=DeviceBackends.IsAtari(ActiveDevice)?ActiveDevice:"a8pico";
  // An invalid device also clears the identity that was chosen with it.
  if(!DeviceBackends.IsAtari(AtariFirmwareChoiceDevice)){AtariFirmwareChoiceDevice="";AtariFirmwareChoiceIdentity="";}
  AtariFirmwareChoiceIdentity??="";
 }
}
/// <summary>Reads and writes settings without losing user choices.</summary>
static class SettingsStore
{
 /// <summary>
 /// The MIVIZA_DESKTOP_PROFILE environment variable replaces the platform data folder. The legacy
 /// path below ignores it.
 /// </summary>
 internal static readonly string DirectoryPath=Path.Combine(Environment.GetEnvironmentVariable("MIVIZA_DESKTOP_PROFILE")??(OperatingSystem.IsMacOS()?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Library","Application Support"):Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),"JalveTo Software","Power Engine");
 internal static readonly string SettingsPath=Path.Combine(DirectoryPath,"settings.json");
 internal static readonly string LegacyA8SettingsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JalveTo Software","Power Engine A8","settings.json");
 /// <summary>
 /// Stays empty unless the most recent import failed; it then holds the message built in
 /// ImportA8Settings.
 /// </summary>
 internal static string ImportWarning="";
 /// <summary>
 /// Only the five caught exception types become a warning with a false result; any other exception
 /// propagates to the caller.
 /// </summary>
 internal static bool ImportA8Settings(AppSettings settings,string legacyPath,bool preferAtari=false)
 {
  ImportWarning="";
  try{return ImportA8SettingsCore(settings,legacyPath,preferAtari);}
  catch(ArgumentException exception){ImportWarning=exception.Message;}
  catch(InvalidOperationException exception){ImportWarning=exception.Message;}
  catch(System.IO.InvalidDataException exception){ImportWarning=exception.Message;}
  catch(System.IO.IOException exception){ImportWarning=exception.Message;}
  catch(UnauthorizedAccessException exception){ImportWarning=exception.Message;}
  ImportWarning="Atari settings could not be imported. The original file and your C64 choices were preserved. "+ImportWarning;
  return false;
 }
 /// <summary>
 /// Performs the import attempt after limiting the failures it is responsible for.
 /// The caller preserves every existing selection when the separately saved file
 /// is malformed or cannot be read.
 /// </summary>
 static bool ImportA8SettingsCore(AppSettings settings,string legacyPath,bool preferAtari)
 {
  const long maxSettingsFileBytes=1048576L;
  // An earlier successful import or a missing file is a plain false, with no warning.
  if(settings.A8SettingsImported||!File.Exists(legacyPath))return false;
  if(new FileInfo(legacyPath).Length>maxSettingsFileBytes)throw new System.IO.InvalidDataException("The saved Atari settings file is too large. Your settings were not changed.");
  AppSettings legacy=new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(legacyPath,Encoding.UTF8));
  // The legacy file must contain a non-null "a8pico" device.
  if(legacy==null||legacy.SchemaVersion>1||legacy.Devices==null||!legacy.Devices.ContainsKey("a8pico")||legacy.Devices["a8pico"]==null)throw new System.IO.InvalidDataException("The saved Atari settings could not be imported. The original file was preserved.");
  var old=legacy.Devices["a8pico"];
  // Fail before replacing any settings if the legacy payload is structurally
  // invalid—for example, a selected entry without an identifier.
  if((old.SelectedEntries!=null&&old.SelectedEntries.Any(string.IsNullOrEmpty))||(old.SourceLocations!=null&&old.SourceLocations.Keys.Any(string.IsNullOrEmpty)))throw new System.IO.InvalidDataException("The saved Atari settings contain an invalid library entry.");
  // Ids gain an "a8-" prefix unless they already have it: "foo" becomes "a8-foo". If both "foo"
  // and "a8-foo" are source keys, ToDictionary throws ArgumentException on the duplicate, which
  // becomes a warning. DeselectedEntries is not carried over.
  var atari=new DeviceSettings
  {
   CardRoot=old.CardRoot,
   CardIdentity=old.CardIdentity,
   FirmwareId=old.FirmwareId,
   IncludeHamsterOS=old.IncludeHamsterOS,
   SelectedEntries=(old.SelectedEntries??new()).Select(id=>id.StartsWith("a8-",StringComparison.Ordinal)?id:"a8-"+id).ToList(),
   CollapsedCategories=new((old.CollapsedCategories??new())),
   SourceLocations=(old.SourceLocations??new()).ToDictionary(row=>row.Key.StartsWith("a8-",StringComparison.Ordinal)?row.Key:"a8-"+row.Key,row=>row.Value)
  };
  // Guarantees that Devices exists before the assignment below.
  settings.Normalize();
  settings.Devices["a8pico"]=atari;
  settings.A8SettingsImported=true;
  if(string.IsNullOrEmpty(settings.SearchRoot))settings.SearchRoot=legacy.SearchRoot??"";
  if(preferAtari)settings.ActiveDevice="a8pico";
  // Normalizes again so that null fields copied from the legacy entry, such as CardRoot, become
  // empty strings.
  settings.Normalize();
  return true;
 }
 internal static AppSettings Load(string path)
 {
  const long maxSettingsFileBytes=1048576L;
  ImportWarning="";
  if(!File.Exists(path))
  {
   // Fresh settings start with every category collapsed.
   AppSettings defaults=new();defaults.Normalize();foreach(var device in defaults.Devices.Values)device.CollapsedCategories.AddRange(TitleDefinition.CategoryOrder);
   // The import runs only for the standard path, compared case-insensitively, and makes the Atari
   // tab active.
   if(string.Equals(Path.GetFullPath(path),Path.GetFullPath(SettingsPath),StringComparison.OrdinalIgnoreCase))ImportA8Settings(defaults,LegacyA8SettingsPath,true);
   return defaults;
  }
  if(new FileInfo(path).Length>maxSettingsFileBytes)throw new System.IO.InvalidDataException("The saved settings file is too large. Your settings were not changed.");
  AppSettings settings=new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(path,Encoding.UTF8));
  if(settings==null)throw new System.IO.InvalidDataException("The saved settings could not be read. Your settings were not changed.");
  // Checked before Normalize, because Normalize always adds an "a8pico" entry.
  bool nativeAtariExisted=settings.Devices!=null&&settings.Devices.ContainsKey("a8pico");
  settings.Normalize();
  // Import the legacy Atari settings only when no Atari library was saved yet.
  if(string.Equals(Path.GetFullPath(path),Path.GetFullPath(SettingsPath),StringComparison.OrdinalIgnoreCase))
  {
   // Saved Atari settings take precedence, and marking them imported stops any later attempt to
   // read the legacy file.
   if(nativeAtariExisted){settings.A8SettingsImported=true;}else ImportA8Settings(settings,LegacyA8SettingsPath);
  }
  return settings;
 }
 internal static void Save(string path,AppSettings settings)
 {
  settings.Normalize();
  Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  // The random suffix keeps concurrent saves from sharing a temporary file.
  string temporary=path+".new-"+Guid.NewGuid().ToString("N");
  try
  {
   // Reading the file back checks that it parses before it replaces anything. Because the
   // temporary path differs from SettingsPath, no import runs, but ImportWarning is cleared.
   File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(settings),new UTF8Encoding(false));Load(temporary);
   // File.Replace keeps the previous file as ".backup".
   if(File.Exists(path))File.Replace(temporary,path,path+".backup");else File.Move(temporary,path);
  }finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
}
