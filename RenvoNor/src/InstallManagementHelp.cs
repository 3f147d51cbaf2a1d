/*
 * Holds the user-facing help sections as text constants and builds a per-entry status message from
 * controller and scan data. Most sections are standalone paragraphs that All joins, with its own
 * inline BOOTSEL paragraphs, into one page. EntryStatusDetails starts from the controller's status
 * text and then consults the device's latest scan. Only for an installed entry does it append the
 * scan detail, the resolved file locations and a hint when originals cannot be selected.
 */
using System.Linq;
using JalveTo.GameFiles;

namespace RenvoNor
{
    /// <summary>
    /// User-facing help text for installs, statuses, space and firmware. All concatenates these
    /// sections into the full help page.
    /// </summary>
    internal static class InstallManagementHelp
    {
        /// <summary>
        /// First section of All. It separates the folder-wide SCAN, which fills every cartridge
        /// tab, from Choose files, which targets a single title.
        /// </summary>
        internal const string Search = "SCAN beside Power Engine searches a folder and its subfolders for supported games across all cartridge tabs. Compatible originals are assigned to each tab; Choose files still selects originals for one title.";

        /// <summary>
        /// The HAMSTEROS.MPE to HAMSTEROS.OLD rename takes effect only when both conditions hold:
        /// the .OLD name is present and the .MPE name is absent. These same sentences also appear
        /// word for word inside Choices.
        /// </summary>
        internal const string AtariDesktopInstall = "Current A8PicoCart and A8PicoDuo firmware packages include the matching HamsterOS and its bundled apps. To keep the text menu as the default, rename the cartridge's root HAMSTEROS.MPE to HAMSTEROS.OLD. Power Engine honors that choice while HAMSTEROS.OLD is present and HAMSTEROS.MPE is absent. Restore the original name to use HamsterOS again.";

        /// <summary>
        /// Describes the firmware sequence in order: copy the root FIRMWARE.UPD, release storage,
        /// install over USB, reconnect and verify, then delete the update file. The update is
        /// skipped when the live firmware reply is unavailable.
        /// </summary>
        internal const string Choices = "Choose HamsterOS in Options on devices with an optional desktop. Current A8PicoCart and A8PicoDuo firmware packages include the matching HamsterOS and its bundled apps. To keep the text menu as the default, rename the cartridge's root HAMSTEROS.MPE to HAMSTEROS.OLD. Power Engine honors that choice while HAMSTEROS.OLD is present and HAMSTEROS.MPE is absent. Restore the original name to use HamsterOS again. Power Engine can install games and HamsterOS from normal Atari cartridge storage when the live firmware reply is unavailable. Power Engine skips the firmware update in that case. With compatible Solo or Duo firmware, Power Engine copies the matching root FIRMWARE.UPD, safely releases storage, installs the update over USB, and verifies the running version after reconnecting. Keep USB connected until verification finishes. Duo verifies both boards. Power Engine removes the completed update file after verification. Firmware setup instructions are in Help. TeensyROM+ can run its built-in desktop without an SD card.";

        /// <summary>
        /// Current and Needs Update are also the literal Status strings that the native Monkey
        /// self-tests compare scan results against. The text stresses that a copied firmware file
        /// is not proof of installation.
        /// </summary>
        internal const string Status = "Click Refresh to check the selected destination. Changing storage, titles, original files or firmware does not start a scan or prepare games. Current means the installed component matches this release. Needs Update means it is older, changed or incomplete. Needs Verification means a game was found, but its version cannot yet be confirmed; Details and the status tooltip show its location. Compatible originals are still required to prepare an update. Needs Files means originals are required to install or update it; choose compatible files before selecting it. Not Installed means it is ready to add. Missing originals do not change an intact installed title's Current status or automatically remove an installed title. A firmware file copied to storage is not proof that the cartridge has installed it. A disconnected SD card shows the firmware last confirmed by its cartridge; Atari USB can report the running version directly.";

        /// <summary>
        /// The named groups match the organized placement, for example
        /// GAMES/LucasArts/MONKEY-NATIVE-128K.CAR in the native Monkey tests. Existing games keep
        /// their location on update.
        /// </summary>
        internal const string Destinations = "New games are grouped under GAMES: Arcade, Flight, Sierra, LucasArts and Adventures. Click Refresh to detect games already stored in GAMES subfolders or at the drive root. Updates keep each existing game's location and its saves. VM launchers, ROM folders, apps and system files keep their required locations. Power Engine does not move existing games just to reorganize them.";

        /// <summary>
        /// One sentence shown when files already verified are kept and only their installation
        /// information is saved.
        /// </summary>
        internal const string VerificationReview = "Already verified game files will be kept; Power Engine will save their installation information without copying those files again.";

        /// <summary>
        /// Removal works by unchecking after Refresh. Additions, updates and removals are then
        /// applied in one Install.
        /// </summary>
        internal const string Removal = "After you click Refresh, installed titles start checked. Uncheck a title to remove it, or uncheck HamsterOS on devices with an optional desktop. Click Install to apply additions, updates and removals together. If saves or settings are found for removed items, keep them by default or choose to remove them too. Shared files remain while another title needs them. Existing program files are replaced even if they were copied or changed outside Power Engine.";

        /// <summary>
        /// The required order is: check storage, prepare every selected game, calculate space, then
        /// confirm, and only after that change device files. Insufficient room stops the run until
        /// Install is clicked again.
        /// </summary>
        internal const string Space = "Click Install to check storage, prepare your selection and calculate Free, Install, Remove and Remaining space. Review those results, then confirm Install before any device files change. Replacements count the space recovered from old files. Insufficient room stops installation; click Install again to recalculate after freeing space. Every selected game is checked and prepared before any device files are copied or removed. Replacements are backed up and verified on your computer before old device files are deleted. Keep the same card and computer available if an interrupted installation needs recovery. If Pico storage needs flash-space reclamation, choose Help > Reclaim cartridge space, safely eject it when instructed and leave USB connected for maintenance. Firmware will not reclaim a volume while the PC owns it.";

        /// <summary>
        /// SELECT at power-on gives the text menu for one boot only. The rename described in
        /// Choices makes that choice lasting.
        /// </summary>
        internal const string AtariDesktop = "The complete Atari desktop and built-in apps are in HAMSTEROS.MPE. Future apps can be added to APPS. Apps must have a compatible stable ID and version; incompatible apps are reported instead of launched. Preferences and reusable app checkpoints live in SYS/HAMSTER.DAT, created only when needed. Theme, window layout, view and icon positions persist. Compatible older preferences migrate after verification; app, Files and cache checkpoints apply to the current boot. Changed or unknown older files are preserved. Hold SELECT at power-on to open the text menu for one boot. OPTION keeps the Atari's usual disk-boot behavior. The desktop footer shows the running HamsterOS version; the Atari HELP key opens help.";

        /// <summary>
        /// Last section appended by All.
        /// </summary>
        internal const string Loading = "Atari and C64 HamsterOS show an hourglass while an app or drive opens, then restore the normal pointer on completion or failure.";

        /// <summary>
        /// Starts from the controller's status text. Location lines and a files hint are added only
        /// when the latest scan lists the entry as installed.
        /// </summary>
        internal static string EntryStatusDetails(AppController controller,
            string device, string id)
        {
            // Fetched first, so every return path, including the early one, starts from the
            // controller's status text.
            string details = controller.GetEntryStatus(device, id, null);
            // The latest scan for this device. It can be null when none exists, which the check
            // below handles.
            var scan = controller.ScanFor(device);
            // Declared here so TryGetValue can fill it. It is read only after the check below
            // confirms the entry exists and is installed.
            ScannedEntry entry;
            // Without a scan, or when the entry is absent or not installed, the plain status text
            // is returned unchanged.
            if (scan == null || !scan.Entries.TryGetValue(id, out entry) || !entry.Installed)
            {
                return details;
            }
            // A whitespace-only detail is skipped, so no empty line is added.
            if (!string.IsNullOrWhiteSpace(entry.Detail))
            {
                // Each addition starts with a newline rather than ending with one, so the result
                // never ends in a trailing line break.
                details += global::System.Environment.NewLine + entry.Detail;
            }
            // A primary path wins. Without one, only tracked files that exist on disk are listed,
            // with duplicates removed ignoring case.
            var locations = string.IsNullOrWhiteSpace(entry.PrimaryPath)
                ? entry.Files.Select(file => global::System.IO.Path.Combine(scan.Root,
                    file.Path.Replace('/', global::System.IO.Path.DirectorySeparatorChar)))
                    .Where(global::System.IO.File.Exists)
                    .Distinct(global::System.StringComparer.OrdinalIgnoreCase).ToArray()
                : new[] { global::System.IO.Path.Combine(scan.Root,
                    entry.PrimaryPath.Replace('/', global::System.IO.Path.DirectorySeparatorChar)) };
            // The primary-path branch always yields exactly one path, even if that file is absent,
            // so this check matters only for the tracked-files branch. Example: root "E:\" with
            // primary path "GAMES/LucasArts/X.CAR" gives "E:\GAMES\LucasArts\X.CAR" on Windows.
            if (locations.Length > 0)
            {
                // "Found at:" goes on its own line, followed by one full path per line.
                details += global::System.Environment.NewLine + "Found at:" + global::System.Environment.NewLine +
                    string.Join(global::System.Environment.NewLine, locations);
            }
            // An installed title whose originals are unavailable can still be shown, but it cannot
            // be updated until compatible files are chosen.
            if (!controller.CanSelect(device, id, null))
            {
                // Added after the locations, so this hint is always the last line when present.
                details += global::System.Environment.NewLine + "Choose compatible original files before preparing an update.";
            }
            return details;
        }

        /// <summary>
        /// Sections are separated by blank lines. The fixed BOOTSEL paragraphs sit between Search
        /// and Choices.
        /// </summary>
        internal static string All => Search + "\r\n\r\nBOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.\n\nFirst-time setup and protected startup repairs use MPE's guided installer. Back up the cartridge first and disconnect all Atari power. Open Cartridge & firmware options → First-time install / erase cartridge, then follow the per-board erase and install steps. MPE sends the matching firmware directly to the selected RPI-RP2 board. Solo uses one board; Duo requires both Pico boards, one at a time. A UF2 on normal cartridge storage is not a completed BOOTSEL installation.\n\nAfter setup, reconnect normal USB storage and refresh. If the live firmware matches, use Confirm BOOTSEL once for this cartridge. This records your statement locally; it is not detected proof of protected code. The running application and both Duo builds must still match. Later compatible updates use MPE's normal verified firmware update; do not repeat the erase step when adding or updating games.\r\n\r\n" + Choices + "\r\n\r\n" + Status + "\r\n\r\n" + Destinations + "\r\n\r\n" + Removal + "\r\n\r\n" + Space + "\r\n\r\n" + AtariDesktop + "\r\n\r\n" + Loading;
    }
}
