/*
 * Resolves, for a device tab and a library title, which platform folder and converter executable
 * under a payload directory apply, and checks that the title's Id, BackendId, BackendRoot and
 * Targets follow that device's naming scheme. EntryId does the checking and throws on a mismatch.
 * Converter, Root(payload,title,device) and BackendTarget call it first, so no path or target is
 * built for an invalid title. Root(payload,device) chooses a folder from the device alone and
 * accepts only identifiers in Devices. The string constants hold labels and setup text shown to
 * the user.
 */
namespace RenvoNor;
static class DeviceBackends {
 internal const string C64Root="platforms/c64";
 internal const string KungFuRoot="platforms/kungfu";
 internal const string C128Root="platforms/c128";internal const string C128Device="teensy128";internal const string C128Desktop="c128-hamsteros";internal const string C128Label="Teensy ROM + C128";internal const string C128Requirement="Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab.";internal const string AtariRoot="platforms/a8pico";internal const string DuoRoot="platforms/a8duo";
 internal const string RadRoot="platforms/rad";internal const string TiRoot="platforms/ti99";internal const string PiColecoRoot="platforms/picoleco";
 internal const string PiColecoDevice="picoleco";
 internal const string PiColecoLabel="PiCOLECO";
 internal const string RadDevice="rad";internal const string TiDevice="ti99";
 internal const string RadLabel="RAD";
 internal const string TiLabel="TI-99/4A + PicoPEB";
 internal const string CartridgeRuntimeRoot="platforms/cartridges";
 /// <summary>
 /// Root(payload,device) rejects any identifier not in this list, and AppSettings.Normalize creates
 /// a settings entry for each one.
 /// </summary>
 internal static readonly string[] Devices={"teensy","teensy128","kff2","a8pico","a8duo",RadDevice,TiDevice,PiColecoDevice,"a5200pico"};
 internal const string BootselMeaning="BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.";internal const string SoloLaterFirmwareSetup="When the cartridge supports USB firmware updates, connect it to your computer and click Install. Power Engine copies the matching FIRMWARE.UPD to the drive root, safely releases storage, installs the firmware over USB, and verifies the running version after reconnecting. Keep USB connected until completion. The completed update file is removed only after the running firmware is verified. Confirmed current firmware needs no update. Older Solo firmware needs a one-time upgrade before Power Engine can update it over USB. If Install supplies FIRMWARE.UPD, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts. Keep power on until verification completes. For a clean factory installation, use Help → Firmware Setup and follow the erase warning.";internal const string DuoFirstFirmwareSetup="First-time Duo setup: open Help → Firmware Setup or Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases all firmware, games, settings and saves on both Pico boards. Disconnect the cartridge from the Atari and all power. Open the case to reach BOOTSEL and USB on each board. U1 / Library A connects to the Atari bus and external USB socket; U2 / Library B is the second board. Connect one board and one USB cable at a time. Hold BOOTSEL while connecting USB, select RPI-RP2, then choose Erase selected board. MIVIZA sends the built-in eraser directly. Keep USB connected and wait for RPI-RP2 to disappear and return after full erase verification. Select the same board again, then choose Install firmware. MIVIZA sends the matching factory image directly, using A8PicoDuo-A.uf2 firmware for A and A8PicoDuo-B.uf2 firmware for B with a clean shared filesystem. Repeat the full erase/install sequence on the other board. Reconnect normal USB through U1/A, refresh and confirm the completed installation before preparing the shared A8PICODUO library. Routine updates do not erase the cartridge.";internal const string DuoLaterFirmwareSetup="Once the protected startup repair has been installed using the full BOOTSEL image(s) and confirmed for this cartridge, compatible paired-update firmware can update both boards without reopening the case. Connect the external A USB socket to your computer and click Install. Power Engine copies the matching root FIRMWARE.UPD, safely releases storage, updates both boards over USB, and verifies their running versions after reconnecting. Keep USB connected until completion. The completed update file is removed only after both boards are verified. Confirmed current firmware needs no update. For a manual update, copy a matching paired FIRMWARE.UPD to the drive root, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts.";
 internal static bool IsC128(string device){return device==C128Device;}
 internal static bool IsAtari(string device){return "a8pico"==device||"a8duo"==device;}
 /// <summary>
 /// Includes the Atari devices, ti99, picoleco and a5200pico, but not rad, which IsCartridgeRuntime
 /// does include.
 /// </summary>
 internal static bool IsPico(string device){return IsAtari(device)||"ti99"==device||"picoleco"==device||"a5200pico"==device;}
 internal static bool IsCartridgeRuntime(string device){return "rad"==device||"ti99"==device||"picoleco"==device||"a5200pico"==device;}
 /// <summary>
 /// EntryId's result is ignored and only its validation is used. Cartridge-runtime devices share
 /// the converter under C64Root instead of their own BackendRoot, and titles matched by
 /// MonkeyNativeSupport.IsTitle use the copy in the native-monkey subfolder.
 /// </summary>
 internal static string Converter(string payload,TitleDefinition title,string device){EntryId(title,device);return FileIntegrity.ChildPath(payload,(IsCartridgeRuntime(device)?C64Root:title.BackendRoot)+"/"+(MonkeyNativeSupport.IsTitle(title)?"native-monkey/MIVIZA-Converter.exe":"MIVIZA-Converter.exe"));}
 internal static string Root(string payload,string device)
 {
  // A null device also fails Contains and lands here.
  if(!Devices.Contains(device))throw new ArgumentException("Choose a cartridge from the device tabs.");
  // teensy and kff2 match no branch and fall through to C64Root, so kff2 does not resolve to
  // KungFuRoot here.
  return FileIntegrity.ChildPath(payload,device=="a5200pico"?"platforms/a5200pico":device==PiColecoDevice?PiColecoRoot:device==RadDevice?RadRoot:device==TiDevice?TiRoot:IsC128(device)?C128Root:device=="a8duo"?DuoRoot:device=="a8pico"?AtariRoot:C64Root);
 }
 /// <summary>
 /// Unlike the device-only overload, this uses the title's own BackendRoot, which EntryId has
 /// already checked against the device.
 /// </summary>
 internal static string Root(string payload,TitleDefinition title,string device){EntryId(title,device);return FileIntegrity.ChildPath(payload,title.BackendRoot);}
 internal static string BackendTarget(TitleDefinition title,string device)
 {
  EntryId(title,device);
  // teensy128 maps to "teensy". On a8duo, a title from the Solo library (BackendRoot == AtariRoot)
  // maps to "a8pico", while a DuoRoot title keeps "a8duo".
  return IsC128(device)?"teensy":device=="a8duo"&&title.BackendRoot==AtariRoot?"a8pico":device;
 }
 internal static string EntryId(TitleDefinition title,string device)
 {
  if(!title.Supports(device))throw new ArgumentException("Choose an entry from the selected device's library.");
  if(IsCartridgeRuntime(device))
  {
   string root=device=="a5200pico"?"platforms/a5200pico":device==PiColecoDevice?PiColecoRoot:device==RadDevice?RadRoot:TiRoot;
   // The Id must be the device plus "-" plus BackendId, so BackendId "x" on device "rad" needs Id
   // "rad-x". The title must also have exactly one target.
   if(title.BackendRoot!=root||string.IsNullOrEmpty(title.BackendId)||title.Id!=device+"-"+title.BackendId||title.Targets.Length!=1)throw new System.IO.InvalidDataException("The selected cartridge library has an invalid converter mapping.");
   return title.BackendId;
  }
  // Every remaining device is not a cartridge runtime, so titles carrying a runtime prefix are
  // refused here.
  if(title.Id.StartsWith("rad-",StringComparison.Ordinal)||title.Id.StartsWith("ti99-",StringComparison.Ordinal)||title.Id.StartsWith("picoleco-",StringComparison.Ordinal)||title.Id.StartsWith("a5200pico-",StringComparison.Ordinal))throw new System.IO.InvalidDataException("Choose the matching RAD or PicoPEB tab for this package.");
  if(title.BackendRoot==KungFuRoot)
  {
   // Sorting lets SequenceEqual match the target sets regardless of their stored order.
   var targets=title.Targets.OrderBy(value=>value).ToArray();
   var quad=new[]{"a8duo","a8pico","kff2","teensy"};
   // Only the id "kung-fu-master" is allowed, with BackendId equal to it and never on C128. The
   // sorted targets must be one of three sets: all four devices, the set without a8pico, or kff2
   // with teensy.
   if(title.Id!="kung-fu-master"||title.BackendId!=title.Id||IsC128(device)||!targets.SequenceEqual(quad)&&!targets.SequenceEqual(new[]{"a8duo","kff2","teensy"})&&!targets.SequenceEqual(new[]{"kff2","teensy"}))throw new System.IO.InvalidDataException("Kung-Fu Master has an invalid converter mapping.");
   return title.BackendId;
  }
  if(IsC128(device))
  {
   // C128 titles need the "c128-" prefix, a BackendId equal to the Id, and a single target.
   if(title.BackendRoot!=C128Root||string.IsNullOrEmpty(title.BackendId)||title.BackendId!=title.Id||!title.Id.StartsWith("c128-",StringComparison.Ordinal)||title.Targets.Length!=1)throw new System.IO.InvalidDataException("The C128 library has an invalid converter mapping.");
   return title.BackendId;
  }
  if(title.Id.StartsWith("c128-",StringComparison.Ordinal))throw new System.IO.InvalidDataException("C128 entries require the C128 platform tab.");
  if(IsAtari(device))
  {
   // duo holds only when the device is a8duo and the title comes from DuoRoot. An a8duo tab can
   // therefore still accept "a8-" titles from AtariRoot.
   bool duo=device=="a8duo"&&title.BackendRoot==DuoRoot;
   string prefix=duo?"a8duo-":"a8-";
   // With duo set, BackendId "foo" requires Id "a8duo-foo". Otherwise it requires "a8-foo" and
   // BackendRoot AtariRoot.
   if(!duo&&title.BackendRoot!=AtariRoot||string.IsNullOrEmpty(title.BackendId)||title.Id!=prefix+title.BackendId)throw new System.IO.InvalidDataException("The Atari library has an invalid converter mapping.");
   return title.BackendId;
  }
  // teensy and kff2 end here. BackendId may be empty or equal to the Id, and the Id is returned
  // either way, so an empty BackendId still yields a usable entry id.
  if(title.BackendRoot!=C64Root||!string.IsNullOrEmpty(title.BackendId)&&title.BackendId!=title.Id)throw new System.IO.InvalidDataException("The C64 library has an invalid converter mapping.");
  return title.Id;
 }
}
