/*
 * Produces the text shown for a title on a given device: an edition label, an adjusted title, a
 * description, a summary line and an experimental note. AdventureEditionFor is the core. TitleFor
 * appends its result to the title, and For uses it to decide whether the entry's own description
 * wins over the built-in summaries keyed by id. Only devices "rad" and "teensy" can get an
 * edition; for any other device the edition is empty, and titles and summaries fall back to their
 * other rules.
 */
using System;

namespace RenvoNor {
internal static class LibrarySummary {
    internal const string StandardAdventure = "Standard";
    internal const string SuperAdventure = "Super Adventure";
    /// <summary>
    /// Title suffix that marks the older advanced atlantis entry. TitleFor strips it, and
    /// AdventureEditionFor treats it as a sign of the super edition.
    /// </summary>
    const string LegacyAtlantisAdvanced = " — Advanced (Experimental Talkie)";

    /// <summary>
    /// An explicit AdventureEdition of "standard" or "super-adventure" wins. Any other value,
    /// including null, falls through to the lookup by entry id for the device.
    /// </summary>
    internal static string AdventureEditionFor(TitleDefinition entry, string device) {
        if (entry == null || (device != "rad" && device != "teensy") ||
            !entry.Supports(device)) { return string.Empty; }
        if (entry.AdventureEdition == "standard") return StandardAdventure;
        if (entry.AdventureEdition == "super-adventure") return SuperAdventure;

        // The rad ids carry a rad- prefix, while teensy uses the bare ids.
        if (device == "rad") {
            switch (entry.Id) {
                case "rad-monkey": case "rad-colonel": case "rad-sq3":
                case "rad-atlantis-standard": return StandardAdventure;
                case "rad-atlantis": return SuperAdventure;
            }
        } else {
            switch (entry.Id) {
                case "atlantis-source": case "monkey": case "colonel": case "sq3":
                    return StandardAdventure;
                // The atlantis id counts as super only when its title has the legacy suffix or its
                // install list for this device contains the PCM music file; otherwise it gets no
                // edition.
                case "atlantis":
                    string[] files;
                    if ((entry.Title ?? string.Empty).EndsWith(
                        LegacyAtlantisAdvanced, StringComparison.Ordinal) ||
                        (entry.InstalledPaths.TryGetValue(device, out files) &&
                        Array.IndexOf(files, "Games/Atlantis PCM/MUSIC.PCM") >= 0))
                        return SuperAdventure;
                    break;
            }
        }
        return string.Empty;
    }

    internal static string TitleFor(TitleDefinition entry, string device) {
        string title = entry == null ? string.Empty : entry.Title ?? string.Empty;
        // Loom entries always show the plain name and ignore Title and edition, so id a8-loom
        // gives "Loom" on any device.
        if (entry != null && (entry.BackendId == "loom" || entry.Id == "loom" ||
            entry.Id == "a8-loom")) return "Loom";
        string suffix = AdventureEditionFor(entry, device);
        // This check keeps the suffix from being doubled: a title that already ends in " —
        // Standard" with a Standard edition is returned unchanged.
        if (suffix.Length == 0 || title.EndsWith(" — " + suffix, StringComparison.Ordinal)) {
            return title;
        }
        // The Basic label is swapped for the edition, so "X — Basic" on teensy becomes "X —
        // Standard". Entry cannot be null here, because a non-empty suffix requires an entry.
        if (entry.Id == "atlantis-source" && title.EndsWith(
            " — Basic", StringComparison.Ordinal)) {
            title = title.Substring(0, title.Length - " — Basic".Length);
        }
        // The legacy suffix is replaced, so "X — Advanced (Experimental Talkie)" becomes "X —
        // Super Adventure".
        if (entry.Id == "atlantis" && title.EndsWith(
            LegacyAtlantisAdvanced, StringComparison.Ordinal)) {
            title = title.Substring(0, title.Length - LegacyAtlantisAdvanced.Length);
        }
        return title + " — " + suffix;
    }
    /// <summary>
    /// Only the teensy loom description loses a leading "Experimental ", matched ignoring case. For
    /// example, "Experimental DOS game" becomes "DOS game".
    /// </summary>
    internal static string DescriptionFor(TitleDefinition entry, string device) {
        string description = entry == null ? string.Empty : entry.Description ?? string.Empty;
        return entry != null && entry.Id == "loom" && device == "teensy" &&
            description.StartsWith("Experimental ", StringComparison.OrdinalIgnoreCase) ?
            description.Substring("Experimental ".Length) : description;
    }

    /// <summary>
    /// device defaults to null, which never yields an edition. The entry's own Description is
    /// therefore used only when an edition applies on the given device; otherwise a fixed summary
    /// chosen by id is returned.
    /// </summary>
    internal static string For(TitleDefinition entry, string device = null) {
        if (entry == null) { return string.Empty; }
        if (!string.IsNullOrEmpty(entry.AdventureEdition) &&
            !string.IsNullOrEmpty(entry.Description) &&
            AdventureEditionFor(entry, device).Length > 0)
            return entry.Description;
        // Ids are matched exactly and with case. Unknown or null ids get the Details prompt.
        switch (entry.Id ?? string.Empty) {
            case "apple2vm":
                return "Requires your own Apple firmware ROMs; game disks are separate.";
            case "gbvm":
                return "Play Game Boy and Game Boy Color cartridges.";
            case "ggvm":
                return "Play your own Game Gear cartridge ROMs.";
            case "nesvm":
                return "Play your own Nintendo Entertainment System cartridge ROMs.";
            case "doom": case "picoleco-doom":
                return "Doom shareware 1.9, featuring the original first episode.";
            case "kyrandia":
                return "Original English DOS floppy edition of this graphic adventure.";
            case "goose-64": case "duck-64":
                return "Original DOS game with enhanced graphics and sound.";
            case "bc-64": case "goldrush-64": case "kq1-64": case "mh1-64":
            case "pq1-64": case "sq1-64": case "kq2-64": case "mh2-64":
            case "sq2-64": case "kq3-64": case "kq4-64": case "lsl-64":
                return "Original DOS adventure with enhanced graphics and sound.";
            case "lsl2": case "sq3":
                return "Original DOS EGA adventure with enhanced graphics and sound.";
            // Reads the teensy install list whatever device is passed. If it contains the PCM
            // music file, the second summary is chosen.
            case "atlantis":
                string[] paths = entry.InstalledPaths.TryGetValue(
                    "teensy", out paths) ? paths : null;
                return paths == null || Array.IndexOf(
                    paths, "Games/Atlantis PCM/MUSIC.PCM") < 0 ?
                    "Optional speech with PicoSID @ $D500." :
                    "Prism+ with PCM music, speech and effects. Requires SIDKick Pico PCM8.";
            case "atlantis-source":
                return "Non-speech adventure with Prism+ graphics and SID music. Use original DOS resources or the six floppy images.";
            // Only teensy drops the experimental wording, which keeps this summary in line with
            // DescriptionFor.
            case "loom":
                return device == "teensy" ?
                    "Original DOS EGA adventure with enhanced graphics and music." :
                    "Experimental DOS EGA adventure with enhanced graphics and music.";
            case "monkey": case "picoleco-monkey1":
                return "Original EGA adventure with enhanced graphics and selected music.";
            case "picoleco-kq1": case "picoleco-sq1":
                return "Original DOS adventure for ColecoVision and ADAM.";
            case "picoleco-outrun":
                return "Original arcade racing for ColecoVision and ADAM.";
            case "zipzork": return "Classic Z-machine text adventures for the HamsterOS desktop.";
            case "another-world": return "Original Amiga adventure with enhanced graphics and sound.";
            case "hamwrite": return "Word processor with spell checking and a dictionary.";
            case "mm4": return "Original DOS adventure with enhanced graphics, music and saves.";
            case "mule": return "Colony economics with four player controls, music and saves.";
            case "pq2": return "English DOS EGA adventure with graphics, music and saves.";
            case "gauntlet": return "Original arcade action with SID music and optional speech.";
            case "double-dragon": return "Full arcade view with high resolution HUD and music.";
            case "colonel": return "English DOS EGA adventure with graphics, music and saves.";
            case "tritari": return "Play Atari 2600, 5200 and 7800 cartridges on C64.";
            case "cannonball": return "Original OutRun arcade racing with steering controls and music.";
            // If the entry's own description contains this phrase, ignoring case, both this
            // summary and ExperimentalNoteFor switch to the experimental wording.
            case "space-harrier":
                return (entry.Description ?? string.Empty).IndexOf("slow and needs more work",
                    StringComparison.OrdinalIgnoreCase) < 0 ? "Arcade action with a high-resolution HUD and SID music." : "Slow and needs more work.";
            case "a8-sq1": case "a8-sq2": case "a8-kq1": case "a8-kq2":
                return "Original DOS adventure with enhanced Atari graphics.";
            case "a8-atari7800": return "Atari 2600, 5200 and 7800 VM. Add your own ROMs.";
            case "a8-monkey-native": return "Native Atari adventure for 128 KiB XL/XE systems and 4 MiB Type-63 cartridges. Requires your English DOS EGA four-disk originals, including MONKEY.EXE. Joystick port 1; ST mouse port 2.";
            case "a8-mule": return "Build and trade in a colony with four players.";
            case "a8-loom": return "Original DOS EGA adventure with Atari graphics and music.";
            case "a8-gauntlet": return "Original arcade action with POKEY music, effects and speech.";
            case "a8-double-dragon": return "Arcade action with a cropped playfield and POKEY sound.";
            case "a8-cannonball": return "Original OutRun arcade racing with an Atari playfield.";
            case "a8-gamegear": return "Game Gear VM with POKEY sound. Add your own ROMs.";
            case "a8duo-gamegear": return "Game Gear VM for Duo with loading feedback and POKEY sound.";
            case "a8-lsl": return "Original DOS adventure with high resolution menus and music.";
            case "a8-doom": return "Doom shareware episode with Atari graphics and joystick controls.";
            case "a8duo-double-dragon": return "Full arcade view with native HUD and POKEY sound.";
            case "a8duo-doom": return "Doom shareware episode with Duo color rendering.";
            case "a8duo-cannonball": return "Original arcade racing with adaptive colors and native HUD.";
            case "a8duo-gauntlet": return "Arcade action with Duo drawing, POKEY music, effects and speech.";
            default: return "Open Details for more about this title.";
        }
    }

    /// <summary>
    /// Returns a short flag label for a few ids. It is empty for every other id and for null
    /// entries.
    /// </summary>
    internal static string ExperimentalNoteFor(TitleDefinition entry) {
        if (entry == null) return string.Empty;
        switch (entry.Id ?? string.Empty) {
            case "dungeon-master": return "Experimental";
            case "a8-monkey": return "Highly experimental Atari edition";
            case "space-harrier":
                return (entry.Description ?? string.Empty).IndexOf(
                    "slow and needs more work",
                    StringComparison.OrdinalIgnoreCase) >= 0 ?
                    "Experimental: Space Harrier is slow and needs more work." :
                    string.Empty;
            default: return string.Empty;
        }
    }
}
}
