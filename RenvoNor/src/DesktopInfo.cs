/*
 * Builds the help, guide and setup text that the desktop app shows for each device or firmware
 * target, and displays it in Avalonia dialogs. Text is picked by plain string comparisons on a
 * target name plus DeviceBackends predicates. GuideText and HelpTextForDevice hand
 * cartridge-runtime devices to CartridgeGuide, and HelpTextForDevice calls SetupInstructions for
 * its C128 branch. Each dialog method creates a fresh modal Window and awaits ShowDialog, so it
 * finishes only after that window closes. ShowTextAsync is also the fallback dialog when a link
 * fails to open or the bundled source offer cannot be read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Reflection;
using System.IO.Compression;
using System.Diagnostics;

namespace RenvoNor;

/// <summary>
/// Every member is a constant, a computed property or a method of its arguments, and the class
/// keeps no mutable fields. Calls can therefore happen in any order and from any dialog without
/// setup.
/// </summary>
internal static class DesktopInfo
{
    /// <summary>
    /// Used as the large heading in the About dialog. The About window title repeats the same
    /// wording as a separate literal, so changing one does not change the other.
    /// </summary>
    internal const string ProductName = "Brightwood Power Engine for 8-Bits";
    internal const string RadLibrarySubtitle = "For RAD with Pi 3A, Pi 3B or Pi Zero 2 W and SD card";
    internal const string Website = "https://brightwood.example/games/mpe-power-engine";
    internal const string EditionsUrl = "https://brightwood.example/support/game-compilers#mpe-setup";
    internal const string CompareUrl = "https://brightwood.example/games/choose-how-to-play";
    internal const string SupportUrl = "https://buymeacoffee.com/example-user";
    internal const string WhatsNew = "Brightwood Power Engine for 8-Bits 2.3.19\n\nStreet Fighter II Champion Edition joins the RAD and TeensyROM+ libraries with an updated in-game HUD. Select your original Champion Edition (World 920513) arcade ROM ZIP.\n\nPiCOLECO on ADAM adds HamNet and a FujiNet Control Panel. Keep the matching firmware and HamsterOS together.";
    internal const string PiColecoMouseAdapterUrl = "https://www.amazon.com/dp/B0DS7ZHZDF";
    internal const string PiColecoMousePhotosUrl = "https://brightwood.example/support/game-compilers#picoleco-mouse";
    internal const string PiColecoMouseAndSgmHelp = "PiCOLECO adds Super Game Module (SGM) support for compatible games.\n\nUSB mouse adapter\nJadebones USB-C to USB OTG Cable and Charger Adapter (grey).\n\nAlex confirmed this adapter works with HamsterOS, Monkey Island and the Sierra games on PiCOLECO.";
    /// <summary>
    /// Returned by SetupInstructions for the "rad" target and inserted as step 3 of CartridgeGuide
    /// for "rad". Editing it changes both texts.
    /// </summary>
    internal const string RadSetup = "Choose the RAD SD card. One firmware supports Pi 3A, Pi 3B and Pi Zero 2 W automatically. Keep the prepared boot files and folders intact. Safely eject the card, insert it in RAD, then start the C64. HamsterOS and the retained text menu use the same prepared card. Games use the RAD players on this tab; other cartridge packages are separate editions. Tritari installs without ROMs; copy your own Atari ROMs to VMS/TRITARI/ROMS.";
    internal const string PiColecoSetup = "For ColecoVision and ADAM with PiCOLECO. Remove the cartridge from the console before USB use and select its normal PiCOLECO USB storage. MPE prepares HamsterOS and the selected games on the cartridge internal flash. Safely eject and disconnect USB before reconnecting the console. HamsterOS browses your own native Coleco ROMs as well as prepared games. PiCOLECO adds Super Game Module (SGM) support for compatible games. ADAM keyboard and a compatible USB mouse are supported. Stock video and compatible F18A/Pico9918 video are supported. For first installation or firmware replacement, use Help to open Firmware Setup and follow the BOOTSEL instructions. Never copy a UF2 to normal cartridge storage.";
    /// <summary>
    /// Returned by SetupInstructions for "ti99" and used as step 3 of CartridgeGuide for any device
    /// other than "a5200pico", "picoleco" or "rad".
    /// </summary>
    internal const string TiSetup = "BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.\n\nChoose the PicoPEB SD card. Keep AGI-PICO and ppeb at the card root. For first installation, open Help → Firmware Setup. Back up first: the guided installer erases the Pico flash, then sends the factory firmware directly to the same RPI-RP2 board after the eraser returns. Keep USB connected while each step completes. The separate SD card is preserved. The normal MPE installation prepares the card; it does not flash the Pico. On later starts, PicoPEB checks the local PICOPEB-UPDATE.MHU before opening HamsterOS. Keep power on during an update. Hold Home during power-on to enter Classic recovery and bypass that update. HamsterOS and Classic remain resident for startup without an SD card. Games, larger files and the Wi-Fi radio file require the card. Wi-Fi needs a Pico W and 2.4 GHz network; HamNet browses HTTP pages. F18A and Pico9918 add enhanced video support.";
    internal const string A8LaterFirmwareSetup = "When the cartridge supports USB firmware updates, connect it to your computer and click Install. Power Engine copies the matching FIRMWARE.UPD to the drive root, safely releases storage, installs the firmware over USB, and verifies the running version after reconnecting. Keep USB connected until completion. The completed update file is removed only after the running firmware is verified. Confirmed current firmware needs no update. Older Solo firmware needs a one-time upgrade before Power Engine can update it over USB. If Install supplies FIRMWARE.UPD, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts. Keep power on until verification completes. For a clean factory installation, use Help → Firmware Setup and follow the erase warning.";
    internal static string DisplayVersion => DesktopUpdateService.CurrentVersion.ToString(3) +
        (string.Equals(System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "MpeReleaseChannel")?.Value,
            "beta", StringComparison.OrdinalIgnoreCase)
            ? " beta" : "");
    /// <summary>
    /// The version is run through Uri.EscapeDataString so it stays a single query-string value. It
    /// uses the plain three-part version without the beta suffix that DisplayVersion adds.
    /// </summary>
    internal static string BugReportUrl => "https://brightwood.example/contact?category=report-bug&product=mpe-power-engine&version=" + Uri.EscapeDataString(DesktopUpdateService.CurrentVersion.ToString(3));
    /// <summary>
    /// Only macOS reports "Mac"; Windows, Linux and every other OS get "PC". GuideText inserts this
    /// word into its storage step.
    /// </summary>
    internal static string Computer => OperatingSystem.IsMacOS() ? "Mac" : "PC";
    /// <summary>
    /// A8DuoFirstFirmwareSetup, A8DuoLaterFirmwareSetup and A8DuoSetupInstructions are
    /// expression-bodied properties, so they rebuild the string on every read instead of being
    /// compile-time constants.
    /// </summary>
    internal static string A8FirstFirmwareSetup => "First installation: open Help → Firmware Setup or Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases all firmware, games, settings and saves on the Pico flash. Disconnect all Atari power. Open the case only if needed to reach BOOTSEL. Hold BOOTSEL while connecting USB and select RPI-RP2 in MPE. MPE sends the built-in eraser directly; keep USB connected and wait for the drive to disappear and return after erase verification. Select the same board again, then choose Install firmware. MPE sends a complete factory image directly. Reconnect normal USB storage, refresh and confirm the completed installation before preparing your games. The computer and separate SD cards are not erased.";
    internal static string A8DuoFirstFirmwareSetup => "First-time Duo setup: open Help → Firmware Setup or Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases all firmware, games, settings and saves on both Pico boards. Disconnect the cartridge from the Atari and all power. Open the case to reach BOOTSEL and USB on each board. U1 / Library A connects to the Atari bus and external USB socket; U2 / Library B is the second board. Connect one board and one USB cable at a time. Hold BOOTSEL while connecting USB, select RPI-RP2, then choose Erase selected board. MPE sends the built-in eraser directly. Keep USB connected and wait for RPI-RP2 to disappear and return after full erase verification. Select the same board again, then choose Install firmware. MPE sends the matching factory image directly, using A8PicoDuo-A.uf2 firmware for A and A8PicoDuo-B.uf2 firmware for B with a clean shared filesystem. Repeat the full erase/install sequence on the other board. Reconnect normal USB through U1/A, refresh and confirm the completed installation before preparing the shared A8PICODUO library. Routine updates do not erase the cartridge.";
    internal static string A8DuoLaterFirmwareSetup => "Once the protected startup repair has been installed using the full BOOTSEL image(s) and confirmed for this cartridge, compatible paired-update firmware can update both boards without reopening the case. Connect the external A USB socket to your computer and click Install. Power Engine copies the matching root FIRMWARE.UPD, safely releases storage, updates both boards over USB, and verifies their running versions after reconnecting. Keep USB connected until completion. The completed update file is removed only after both boards are verified. Confirmed current firmware needs no update. For a manual update, copy a matching paired FIRMWARE.UPD to the drive root, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts.";
    /// <summary>
    /// Joins the shared introductory paragraphs with A8DuoFirstFirmwareSetup and
    /// A8DuoLaterFirmwareSetup, separated by blank lines. SetupInstructions returns it for "a8duo",
    /// and HelpTextForDevice uses it for the "a8duo" device.
    /// </summary>
    internal static string A8DuoSetupInstructions => "BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.\n\nFirst-time setup and protected startup repairs use MPE's guided installer. Back up the cartridge first and disconnect all Atari power. Open Cartridge & firmware options → First-time install / erase cartridge, then follow the per-board erase and install steps. MPE sends the matching firmware directly to the selected RPI-RP2 board. Solo uses one board; Duo requires both Pico boards, one at a time. A UF2 on normal cartridge storage is not a completed BOOTSEL installation.\n\nAfter setup, reconnect normal USB storage and refresh. If the live firmware matches, use Confirm BOOTSEL once for this cartridge. This records your statement locally; it is not detected proof of protected code. The running application and both Duo builds must still match. Later compatible updates use MPE's normal verified firmware update; do not repeat the erase step when adding or updating games.\n\nInstall prepares the selected files and matching Duo firmware, then updates cartridges that support USB firmware updates. Leave the .mpe support folder in place.\n\n" + A8DuoFirstFirmwareSetup + "\n\n" + A8DuoLaterFirmwareSetup + "\n\nUse one USB cable at a time and remove the cartridge from the Atari before USB use. Current A8PicoCart and A8PicoDuo firmware packages include the matching HamsterOS and its bundled apps. To keep the text menu as the default, rename the cartridge's root HAMSTEROS.MPE to HAMSTEROS.OLD. Power Engine honors that choice while HAMSTEROS.OLD is present and HAMSTEROS.MPE is absent. Restore the original name to use HamsterOS again.";
    /// <summary>
    /// Returns the setup text for a firmware option through an ordered chain of checks, where the
    /// first match wins. Null gets a generic prompt. Exact targets come next, then the
    /// DeviceBackends.IsC128 test, then three "teensy" variants, then a catch-all. Any target not
    /// matched, including an unknown one, falls through to the generic text at the end.
    /// </summary>
    internal static string SetupInstructions(FirmwareOption? option)
    {
        if (option is null) return "Choose the firmware for your cartridge. Open Help → Firmware Setup for the full installation instructions.";
        if (option.Target == "rad") return RadSetup;
        if (option.Target == "ti99") return TiSetup;
        if (option.Target == "a5200pico") return "For Atari 5200 with the 16 MB purple RP2040 A5200Pico cartridge. Remove the cartridge from the console before connecting USB. Choose its normal TRITARI5200 storage in MPE. Tritari is the resident launcher. Doom and OutRun are separate .MPE games opened from Tritari. Use Review & Prepare to install the selected games and matching firmware. Keep USB connected while MPE safely ejects the cartridge and verifies its running version after it returns. First installation uses Help → Firmware Setup and the matching BOOTSEL factory image.";
        if (option.Target == "picoleco") return PiColecoSetup;
        // Placed after the exact-target checks, so a target only reaches DeviceBackends.IsC128
        // once the "rad", "ti99", "a5200pico" and "picoleco" tests have failed.
        if (DeviceBackends.IsC128(option.Target)) return "Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab.\n\nUse the supplied Teensy firmware and its setup instructions if the cartridge needs updating. Use Teensy Loader for a supplied HEX file. Keep the prepared C128 files together on the SD card, safely eject it, then restart the C128. Choose the C128 MPE title for the RGBI display. HamsterOS128 is optional.";
        if (option.Target == "a8duo") return A8DuoSetupInstructions;
        // Unlike the "a8duo" branch, this target inlines its text. It appends A8FirstFirmwareSetup
        // between the shared introduction and the later-update paragraphs, and adds a port-usage
        // paragraph that the "a8duo" text does not include.
        if (option.Target == "a8pico") return "BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.\n\nFirst-time setup and protected startup repairs use MPE's guided installer. Back up the cartridge first and disconnect all Atari power. Open Cartridge & firmware options → First-time install / erase cartridge, then follow the per-board erase and install steps. MPE sends the matching firmware directly to the selected RPI-RP2 board. Solo uses one board; Duo requires both Pico boards, one at a time. A UF2 on normal cartridge storage is not a completed BOOTSEL installation.\n\nAfter setup, reconnect normal USB storage and refresh. If the live firmware matches, use Confirm BOOTSEL once for this cartridge. This records your statement locally; it is not detected proof of protected code. The running application and both Duo builds must still match. Later compatible updates use MPE's normal verified firmware update; do not repeat the erase step when adding or updating games.\n\nInstall prepares the selected files and firmware, then updates cartridges that support USB firmware updates. Leave the .mpe support folder in place; do not move its contents to the root.\n\n" + A8FirstFirmwareSetup + "\n\nWhen the cartridge supports USB firmware updates, connect it to your computer and click Install. Power Engine copies the matching FIRMWARE.UPD to the drive root, safely releases storage, installs the firmware over USB, and verifies the running version after reconnecting. Keep USB connected until completion. The completed update file is removed only after the running firmware is verified. Confirmed current firmware needs no update. Older Solo firmware needs a one-time upgrade before Power Engine can update it over USB. If Install supplies FIRMWARE.UPD, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts. Keep power on until verification completes. For a clean factory installation, use Help → Firmware Setup and follow the erase warning.\n\nUse joystick port 1 and Atari ST mouse port 2. Current A8PicoCart and A8PicoDuo firmware packages include the matching HamsterOS and its bundled apps. To keep the text menu as the default, rename the cartridge's root HAMSTEROS.MPE to HAMSTEROS.OLD. Power Engine honors that choice while HAMSTEROS.OLD is present and HAMSTEROS.MPE is absent. Restore the original name to use HamsterOS again.";
        // The three "teensy" checks are ordered by priority. RequiresDesktop wins even when the Id
        // also starts with "teensy-menu-". The Id prefix wins over an MPE.TRH file entry. For
        // example, a non-desktop option with Id "teensy-menu-x" that also lists MPE.TRH gets the
        // Standard HEX text.
        if (option.Target == "teensy" && option.RequiresDesktop) return "Install the supplied HamsterOS GUI HEX with Teensy Loader if you need to update your cartridge. This firmware starts directly in HamsterOS and includes the desktop. Keep your games and optional apps on the SD card, then restart the C64.";
        if (option.Target == "teensy" && option.Id.StartsWith("teensy-menu-")) return "Install the supplied Standard HEX with Teensy Loader if the cartridge needs updating, then restart the C64. This firmware opens the cartridge menu and has the MPE host built in. HamsterOS is optional and loads from Sys/HAMSTEROS.MPE on the SD card.";
        // Files.Exists scans the option's file list for any entry whose Destination is exactly
        // "MPE.TRH". The comparison is case-sensitive, so "mpe.trh" does not match.
        if (option.Target == "teensy" && option.Files.Exists(file => file.Destination == "MPE.TRH")) return "Use compatible stock TeensyROM firmware + MPE.TRH. If compatible stock firmware is already installed, keep it; otherwise install the supplied stock HEX with Teensy Loader. Select MPE.TRH from the stock menu to install or update the MPE host, then fully power the C64 off and on. HamsterOS is optional.";
        // Fallback for every remaining case, including a "teensy" option with none of the three
        // markers and any target not listed above.
        return "Open Help for firmware setup instructions. Install the supplied firmware if your cartridge needs it, then restart before launching your content. On Kung Fu Flash 2, select the supplied UPD file in the cartridge menu and follow its update prompts.";
    }
    /// <summary>
    /// Three-way choice on the exact device string: "a5200pico", "picoleco", and otherwise a
    /// numbered guide. Inside that guide, "rad" picks the RAD name and RadSetup. Every other value,
    /// such as "ti99" or an unexpected string, gets the TI-99/4A name and TiSetup.
    /// </summary>
    internal static string CartridgeGuide(string device) => device == "a5200pico"
        ? "For Atari 5200 with the 16 MB purple RP2040 A5200Pico cartridge. Remove the cartridge from the console before connecting USB. Choose its normal TRITARI5200 storage in MPE. Tritari is the resident launcher. Doom and OutRun are separate .MPE games opened from Tritari. Use Review & Prepare to install the selected games and matching firmware. Keep USB connected while MPE safely ejects the cartridge and verifies its running version after it returns. First installation uses Help → Firmware Setup and the matching BOOTSEL factory image."
        : device == "picoleco"
        ? "1. Choose PiCOLECO and its normal USB storage.\n\n2. Select games.\nLocate the supported original game files, then click Include. Use Review & Prepare to review the selection and space, then confirm installation.\n\n3. Install and set up your cartridge.\nFor ColecoVision and ADAM with PiCOLECO. Remove the cartridge from the console before USB use and select its normal PiCOLECO USB storage. MPE prepares HamsterOS and the selected games on the cartridge internal flash. Safely eject and disconnect USB before reconnecting the console. HamsterOS browses your own native Coleco ROMs as well as prepared games. PiCOLECO adds Super Game Module (SGM) support for compatible games. ADAM keyboard and a compatible USB mouse are supported. Stock video and compatible F18A/Pico9918 video are supported. For first installation or firmware replacement, use Help to open Firmware Setup and follow the BOOTSEL instructions. Never copy a UF2 to normal cartridge storage.\n\nOpen Help → Firmware Setup for these instructions at any time."
        : "1. Choose " + (device == "rad" ? "RAD" : "TI-99/4A + PicoPEB") + " and its SD card.\n\n2. Select games.\nLocate the supported original game files, then click Include. Included shareware and the ROM-free Tritari player need no commercial files. Use Review & Prepare to prepare the selection, review its space and changes, then confirm installation. Settings and saves are preserved.\n\n3. Install and set up your cartridge.\n" + (device == "rad" ? RadSetup : TiSetup) + "\n\nOpen Help → Firmware Setup for these instructions at any time.";
    /// <summary>
    /// For devices where DeviceBackends.IsCartridgeRuntime is false, builds a three-step guide plus
    /// a first-setup section. Device-specific sentences are chosen first by IsC128, then IsAtari,
    /// then a general default. For example, "a8duo" gets the IsAtari sentences if that predicate
    /// accepts it, the Duo first-setup paragraph, and the appended setup paragraphs. Devices where
    /// the predicate is true get CartridgeGuide instead.
    /// </summary>
    internal static string GuideText(string device) => DeviceBackends.IsCartridgeRuntime(device) is false
        ? "1. Choose your device and storage.\n" + (DeviceBackends.IsC128(device) ? "Choose Teensy ROM + C128 and its SD card. Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab." : DeviceBackends.IsAtari(device) ? "Remove the cartridge from the Atari. Choose A8PicoCart/PicoDuo and its normal USB storage. Cartridge & firmware options identifies Solo or PicoDuo when possible; otherwise choose the matching firmware. PicoDuo retains its combined 32 MB storage." : "Choose your C64 cartridge and SD card.") + " Connect storage to your " + Computer + ", then choose it from the Storage list.\n\n2. Select titles.\nClick SCAN beside Power Engine to search a folder for supported games across all cartridge tabs, or select a title and choose its original files. MPE checks the supported edition when preparing a game. Included titles need no originals. " + (DeviceBackends.IsC128(device) ? "Choose the C128 versions on this tab; each original game must match its listed edition." : DeviceBackends.IsAtari(device) ? "Tritari and Game Gear install without game ROMs; copy your own ROMs afterward." : "VMs can be installed before adding your own media. Apple II VM requires your own Apple firmware ROMs to run; open its Details for filenames and setup.") + "\n\n3. Install.\nClick Install to prepare your selection and calculate its space. Review the results, then confirm Install to apply checked updates and unchecked removals. Every selected game is checked and prepared before any device files change. Settings and saves are kept by default. Keep storage connected until copying and firmware verification finish, then safely eject it.\n\nFirst cartridge setup\n" + (device == "a8duo" ? "The initial Duo installation requires opening the case and updating both Pico boards. A provisioned Duo with verified USB update support can later update both boards over USB using FIRMWARE.UPD." : device == "a8pico" ? "Older A8PicoCart firmware needs a one-time upgrade through Atari startup or the Pico's BOOTSEL button and RPI-RP2 volume. Firmware with USB update support can then be updated by Install using FIRMWARE.UPD." : "Install the supplied cartridge firmware if needed.") + " Open Help → Firmware Setup for the complete instructions." + (DeviceBackends.IsAtari(device) ? "\n\nBOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.\n\nFirst-time setup and protected startup repairs use MPE's guided installer. Back up the cartridge first and disconnect all Atari power. Open Cartridge & firmware options → First-time install / erase cartridge, then follow the per-board erase and install steps. MPE sends the matching firmware directly to the selected RPI-RP2 board. Solo uses one board; Duo requires both Pico boards, one at a time. A UF2 on normal cartridge storage is not a completed BOOTSEL installation.\n\nAfter setup, reconnect normal USB storage and refresh. If the live firmware matches, use Confirm BOOTSEL once for this cartridge. This records your statement locally; it is not detected proof of protected code. The running application and both Duo builds must still match. Later compatible updates use MPE's normal verified firmware update; do not repeat the erase step when adding or updating games." : "")
        : CartridgeGuide(device);

    /// <summary>
    /// Passes an empty device string, so no equality branch in HelpTextForDevice matches. The
    /// result depends only on what the DeviceBackends predicates return for "".
    /// </summary>
    internal static string HelpText => HelpTextForDevice("");
    /// <summary>
    /// Builds the full Help text from fixed sections: destination, originals, review, firmware,
    /// library, then InstallManagementHelp.All and the bug-report note. Only the destination and
    /// firmware sections vary by device, testing C128 first, then "a8duo", then a general default.
    /// For C128 it reuses SetupInstructions with a throwaway option whose Target is "teensy128", so
    /// that section matches the C128 setup text only if IsC128 accepts that target.
    /// </summary>
    internal static string HelpTextForDevice(string device) => DeviceBackends.IsCartridgeRuntime(device) is false
        ? "Choose your device and destination\n" + (DeviceBackends.IsC128(device) ? "Choose Teensy ROM + C128 and select its SD card. Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab." : (device == "a8duo" ? "Choose A8PicoCart/PicoDuo for Atari XL/XE and select its normal shared A8PICODUO USB file-storage volume. Cartridge & firmware options identifies Solo or PicoDuo when possible; otherwise choose the matching firmware." : "Choose TeensyROM+ or Kung Fu Flash 2 for C64, Teensy ROM + C128 for C128 with 64 KB VDC RAM and an RGBI display, or A8PicoCart/PicoDuo for Atari XL/XE. On that shared tab, Cartridge & firmware options identifies Solo or PicoDuo when possible; otherwise choose the matching firmware. Select the SD card or the cartridge's normal USB file-storage volume.")) + " Each device remembers its destination, titles and compatible firmware choice. Uncheck installed titles, then click Install to apply additions, updates and removals together. Saves and settings are kept by default. Firmware and HamsterOS use the versions bundled with this MPE release.\n\nLocate your original game files\nSCAN beside Power Engine searches a folder and its subfolders for supported games across all cartridge tabs. Each tab receives compatible originals for its editions. Choose files selects the listed edition; missing or wrong-edition files are checked before setup. VMs accept their compatible ROM file or folder.\n\nReview and prepare storage\nClick Refresh to check the selected storage, including games in GAMES subfolders. Changing titles, files or firmware does not start preparation. Click Install to prepare your selection and review its space and changes before confirming the write. New games are grouped into GAMES subfolders; updates keep existing locations. The application preserves unrelated contents and saves. Keep storage connected until copying and firmware verification finish. Install prepares the selected files and required firmware, then updates Atari cartridges that support USB firmware updates. First installation and C64 firmware setup instructions stay in Help. Prepare in a Folder creates a new export without selecting a cartridge volume." +
        "\n\nInstall your selected firmware\n" + (DeviceBackends.IsC128(device) ? SetupInstructions(new FirmwareOption { Target = "teensy128" }) : device == "a8duo" ? A8DuoSetupInstructions : "TeensyROM+ offers HamsterOS GUI or Stock + MPE Extension. Use Teensy Loader for a supplied HEX when needed. On KFF2, select the supplied UPD file in the cartridge menu and follow its update prompts.\n\nA8PicoCart: first installation\n" + A8FirstFirmwareSetup + "\n\nA8PicoCart: later updates\nWhen the cartridge supports USB firmware updates, connect it to your computer and click Install. Power Engine copies the matching FIRMWARE.UPD to the drive root, safely releases storage, installs the firmware over USB, and verifies the running version after reconnecting. Keep USB connected until completion. The completed update file is removed only after the running firmware is verified. Confirmed current firmware needs no update. Older Solo firmware needs a one-time upgrade before Power Engine can update it over USB. If Install supplies FIRMWARE.UPD, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts. Keep power on until verification completes. For a clean factory installation, use Help → Firmware Setup and follow the erase warning. Leave the .mpe support folder in place. Full instructions remain in Help.") +
        "\n\nYour library stays with you\nSettings are stored in your user profile and survive application updates. Missing source folders and storage can be selected again without resetting other devices. Application updates download a verified complete archive for your operating system and processor. Extract it and replace the application after closing MPE.\n\n" + InstallManagementHelp.All +
        "\n\nReport Bug opens the Brightwood contact form with this product and version selected. Describe what happened and attach screenshots there. MPE does not automatically send game files, logs or screenshots."
        : CartridgeGuide(device);

    /// <summary>
    /// Reads the written source offer from the Source-offer.txt entry inside the embedded
    /// payload.zip resource. A missing resource, a missing entry or an oversized entry each throws
    /// InvalidDataException. ShowAboutAsync catches these and shows the message instead.
    /// </summary>
    internal static string ReadSourceOffer()
    {
        // The using declarations dispose the reader, entry stream, archive and resource stream in
        // reverse order when the method returns, after ReadToEnd has finished.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip") ?? throw new InvalidDataException("The written source offer is included in the complete application package.");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entry = archive.GetEntry("Source-offer.txt") ?? throw new InvalidDataException("The bundled written source offer is missing.");
        // The limit is 128 × 1024 = 131,072 bytes of uncompressed size, as reported by the entry.
        // An entry of exactly 131,072 bytes is still accepted.
        if (entry.Length > 128 * 1024) throw new InvalidDataException("The written source offer is too large.");
        using var bundled = entry.Open();
        // StreamReader uses UTF-8 by default and switches encoding if it detects a byte-order mark
        // at the start of the entry.
        using var text = new StreamReader(bundled);
        return text.ReadToEnd();
    }

    /// <summary>
    /// Opens a web address in the system's default handler. Any failure, including a malformed
    /// address or a non-https scheme, is caught and shown as a dialog holding the original text and
    /// the error message. The user can then copy the address by hand. The task completes after that
    /// dialog closes.
    /// </summary>
    internal static async Task OpenLinkAsync(Window owner, string url)
    {
        try
        {
            var uri = new Uri(url);
            if (uri.Scheme != "https") throw new InvalidDataException("Use a secure website address.");
            // UseShellExecute lets the operating system choose the program for the address instead
            // of treating it as an executable path. The normalized AbsoluteUri is passed rather
            // than the raw string.
            var started = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            // Process.Start can return null when the shell reuses an existing process. The
            // returned handle is released right away because the browser process is not tracked.
            Process.Start(started)?.Dispose();
        }
        catch (Exception error)
        {
            // Shows the raw url rather than the parsed Uri, so the address is still shown when
            // parsing itself was the failure.
            await ShowTextAsync(owner, "Open website", $"Open this address in your browser:\n\n{url}\n\n{error.Message}");
        }
    }

    /// <summary>
    /// Creates a button that opens the given address. The owner becomes the parent of any fallback
    /// dialog, so that dialog stays modal over the window the button sits in.
    /// </summary>
    private static Button LinkButton(Window owner, string label, string url)
    {
        var button = new Button { Content = label };
        // The async lambda runs as an event handler that nothing awaits. OpenLinkAsync catches its
        // own errors, so only a failure inside its fallback dialog could escape here.
        button.Click += async (_, _) => await OpenLinkAsync(owner, url);
        return button;
    }

    /// <summary>
    /// Shows read-only, wrapping text in a modal dialog with optional link buttons and a Close
    /// button. The task completes when the dialog closes. Passing null for links shows only Close.
    /// </summary>
    internal static async Task ShowTextAsync(Window owner, string title, string text, IEnumerable<(string Label, string Url)>? links = null)
    {
        var window = new Window { Title = title, Width = 700, Height = 570, MinWidth = 460, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(24) };
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        // Link buttons get the new dialog as their owner rather than the caller's window, so
        // link-failure dialogs open over this dialog.
        if (links is not null) foreach (var (label, url) in links) buttons.Children.Add(LinkButton(window, label, url));
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(close);
        // The button row is docked to the bottom and added before the TextBox. DockPanel lets its
        // last child fill the remaining space, so this order makes the text fill the area above
        // the buttons. Adding the TextBox first would dock it to the left and let the buttons fill
        // the rest.
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // A read-only TextBox rather than a TextBlock, so the user can select and copy the text,
        // such as an address shown by OpenLinkAsync.
        panel.Children.Add(new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0) });
        window.Content = panel;
        // ShowDialog blocks interaction with the owner until this window closes, and its task
        // completes only then.
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Shows the getting-started guide from GuideText for the device in a modal window. The
    /// returned task completes after the window closes and yields the dismissed value passed in.
    /// </summary>
    internal static async Task<bool> ShowGuideAsync(Window owner, string device, bool dismissed)
    {
        var window = new Window { Title = "Getting started with MPE", Width = 650, Height = 510, MinWidth = 520, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(24) };
        // A vertical StackPanel, so the optional BOOTSEL button and Close stack in rows with 12
        // units of spacing. Close is right-aligned.
        var buttons = new StackPanel { Spacing = 12, Margin = new Thickness(0, 16, 0, 0) };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(close);
        // BootselGuide.AppliesTo decides from the device string whether the extra button appears.
        // That button opens its guide with this window as owner.
        if (BootselGuide.AppliesTo(device))
        {
            var boot = new Button { Content = "What is BOOTSEL? See the button…" };
            boot.Click += async (_, _) => await BootselGuide.ShowAsync(window, device);
            // Inserted at index 0 after Close was added, so the BOOTSEL button sits above Close.
            buttons.Children.Insert(0, boot);
        }
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBox { Text = GuideText(device), IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0) });
        window.Content = panel;
        await window.ShowDialog(owner);
        return dismissed;
    }

    /// <summary>
    /// Builds the About dialog: an optional logo, name, version and runtime identifier,
    /// description, links, the source-offer button, the caller-supplied update status text, and
    /// actions. checkUpdates is called only when the user clicks Check for Updates.
    /// </summary>
    internal static async Task ShowAboutAsync(Window owner, string updates, Func<Task> checkUpdates)
    {
        var window = new Window { Title = "About Brightwood Power Engine for 8-Bits", Width = 650, Height = 510, MinWidth = 450, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        // If the logo resource is missing, the stream is null and the dialog is built without an
        // image. The using block disposes the resource stream once the Bitmap has been constructed
        // from it.
        using (var mark = Assembly.GetExecutingAssembly().GetManifestResourceStream("mhs-logo.png"))
            if (mark is not null)
            {
                var logo = new Bitmap(mark);
                panel.Children.Add(new Image { Source = logo, Width = 68, Height = 68, HorizontalAlignment = HorizontalAlignment.Left });
                // The Bitmap is kept alive while the window shows it and disposed only when the
                // window closes, so the image is not released while still on screen.
                window.Closed += (_, _) => logo.Dispose();
            }
        panel.Children.Add(new TextBlock { Text = ProductName, FontSize = 23, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Version " + DisplayVersion + " · " + DesktopUpdateService.CurrentRid });
        panel.Children.Add(new TextBlock { Text = "Prepare games, VMs and HamsterOS for TeensyROM+, Teensy ROM + C128, Kung Fu Flash 2, A8PicoCart and A8PicoDuo. Each device has its own library and firmware.\n\nBrightwood Software\nAlex Doe (c) 2026", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(LinkButton(window, "Power Engine website", Website));
        panel.Children.Add(LinkButton(window, "Support Brightwood", SupportUrl));
        // A failure in ReadSourceOffer, such as a missing resource or entry, is caught here and
        // shown as a second dialog containing the exception message in place of the offer.
        var source = new Button { Content = "GPL/LGPL written source offer" };
        source.Click += async (_, _) =>
        {
            try { await ShowTextAsync(window, "GPL/LGPL written source offer", ReadSourceOffer()); }
            catch (Exception error) { await ShowTextAsync(window, "Written source offer", error.Message); }
        };
        panel.Children.Add(source);
        panel.Children.Add(new TextBlock { Text = updates, TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel();
        var ok = new Button { Content = "Check for Updates" };
        // Closes the About window before awaiting checkUpdates, so the ShowDialog call completes
        // first. Any window the callback opens then does not stack over About.
        ok.Click += async (_, _) => { window.Close(); await checkUpdates(); };
        actions.Children.Add(ok);
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => window.Close();
        actions.Children.Add(close);
        panel.Children.Add(actions);
        // A StackPanel measures its children at full height, so wrapping it in a ScrollViewer
        // keeps every element reachable when the window is shrunk toward its 360-unit minimum
        // height.
        window.Content = new ScrollViewer { Content = panel };
        await window.ShowDialog(owner);
    }
}
