/*
 * Self-checks the desktop app and stops at the first failed condition, because every assertion
 * goes through Require, which throws InvalidDataException. Run first calls the other check suites,
 * then loads the embedded catalog and asserts title counts per device, target sets, backend roots,
 * install paths and firmware admissions. Many expectations depend on which ids are present, so the
 * same checks accept either the shared Atari library or the split one with dedicated Duo cards,
 * and either the VM-family layout or the older single-system offers. It then works inside a fresh
 * temporary directory to check settings round trips, JSON parsing, path rejection, card
 * installation with conflict detection, Sidewinder conversion and selection persistence, and
 * prints a JSON summary.
 */
namespace RenvoNor;

internal static class DesktopChecks {
    /// <summary>
    /// Every check in this class goes through this helper, so the first false condition ends Run
    /// with its message. The try blocks below catch only exceptions from the calls they wrap, never
    /// one thrown here.
    /// </summary>
    static void Require(bool condition, string message) {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Counts the catalog entries whose Id is one of the listed rad- ids, so an absent id adds
    /// nothing. The result feeds both the RAD visible count (7 plus this value) and the expected
    /// catalog total in Run. Ids such as rad-kq1 and rad-sq1 are not in this list and are not
    /// counted here.
    /// </summary>
    internal static int CountRadAdditions(IEnumerable<TitleDefinition> catalog) {
        return catalog.Count(title => title.Id is "rad-xevious" or "rad-monkey2" or "rad-colonel" or "rad-coco3vm" or "rad-outrun-plus" or "rad-moon-patrol" or "rad-double-dragon" or "rad-gauntlet" or "rad-tritendo" or "rad-segatrio" or "rad-apple2vm" or "rad-kung-fu-master" or "rad-sidewinder" or "rad-street-fighter-2" or "rad-loom" or "rad-doom" or "rad-ggvm" or "rad-gbvm" or "rad-sq3" or "rad-kq3" or "rad-kq2" or "rad-sq2" or "rad-kq4" or "rad-pq1" or "rad-atlantis-standard" or "rad-nesvm");
    }

    /// <summary>
    /// True when no id starts with the ordinal prefix "a8duo-", which selects the shared Solo/Duo
    /// layout in Run and in VerifySelectionPersistence. An empty catalog also counts as shared.
    /// </summary>
    internal static bool IsSharedAtariLibrary(IEnumerable<TitleDefinition> catalog) {
        return !catalog.Any(title => title.Id.StartsWith("a8duo-", StringComparison.Ordinal));
    }

    /// <summary>
    /// The source is copied to an array once because it is enumerated many times below. The method
    /// returns the size of the expected id set (fourteen), which Run uses as the visible count for
    /// both a8pico and a8duo.
    /// </summary>
    internal static int VerifySharedAtariLibrary(IEnumerable<TitleDefinition> source) {
        var catalog = source.ToArray();
        var common = new[] {
            "a8-sq1", "a8-sq2", "a8-kq1", "a8-kq2", "a8-atari7800",
            "a8-mule", "a8-loom", "a8-cannonball", "a8-gamegear",
            "a8-lsl", "a8-doom", "a8-gameboy", "a8-monkey", "a8-pq1"
        };
        // In the family layout three ids are swapped in place, for example a8-gameboy becomes
        // a8-tritendo. Select keeps the length, so the expected set still has fourteen ids.
        if (catalog.Any(title => title.Id == "a8-tritendo")) {
            // Dual VM cards keep the historical converter identities while surfacing their families.
            common = common.Select(id => id switch {
                "a8-atari7800" => "a8-tritari",
                "a8-gamegear" => "a8-segatrio",
                "a8-gameboy" => "a8-tritendo",
                _ => id
            }).ToArray();
        }
        // A title counts as Atari when any of its targets passes DeviceBackends.IsAtari. Both id
        // lists are sorted before SequenceEqual, so a missing id, an extra id or a duplicate id
        // each fails the check.
        var atari = catalog.Where(title => title.Targets.Any(DeviceBackends.IsAtari)).ToArray();
        Require(atari.Select(title => title.Id).Order().SequenceEqual(common.Order()),
            "The common Atari library must contain exactly the fourteen selected canonical cards.");
        // The target order matters, because SequenceEqual requires exactly a8pico followed by
        // a8duo. Both hardware types must also resolve to the a8pico backend target.
        Require(atari.All(title => title.Targets.SequenceEqual<string>(["a8pico", "a8duo"]) &&
                title.BackendRoot == "platforms/a8pico" && DeviceBackends.BackendTarget(title, "a8pico") == "a8pico" &&
                DeviceBackends.BackendTarget(title, "a8duo") == "a8pico"),
            "Solo and Duo must use the same canonical Atari game producer rather than separate Duo builds.");
        // Ids with the a8duo- prefix are left out of this test; in shared mode
        // IsSharedAtariLibrary has already shown that none exist.
        Require(!catalog.Any(title => !title.Id.StartsWith("a8duo-", StringComparison.Ordinal) && title.Targets.SequenceEqual<string>(["a8duo"])),
            "No separate Duo game card may remain in the shared library.");
        // Each Atari title needs a 64-character build identity that is the same for both targets,
        // and an installed size above zero that is also the same for both, so the two cartridges
        // receive one package.
        foreach (var title in atari) Require(title.BuildFor("a8pico").Length == 64 &&
                title.BuildFor("a8pico") == title.BuildFor("a8duo") &&
                title.InstalledBytes["a8pico"] > 0 && title.InstalledBytes["a8pico"] == title.InstalledBytes["a8duo"],
            "Both cartridge types require the same selected game bytes: " + title.Id);
        foreach (var id in new[] { "a8-doom", "a8-cannonball" }) Require(atari.Single(title => title.Id == id).BackendRoot == "platforms/a8pico", "Doom and OutRun use the Solo build for both cartridge types.");
        Require(!atari.Any(title => title.BackendId is "double-dragon" or "gauntlet" or "kung-fu-master"),
            "The three retired Atari arcade games must be absent from both hardware types.");
        // This count is returned even though the ids may have been remapped above, since the
        // remapping keeps the length.
        return common.Length;
    }

    /// <summary>
    /// Runs only when the plain id "tritendo" is present, and returns that flag as the
    /// family-layout switch. The switch is used in Run to subtract one from several counts and to
    /// choose a8-tritendo over a8-gameboy.
    /// </summary>
    internal static bool VerifyVmFamilyLibrary(IEnumerable<TitleDefinition> source) {
        var catalog = source.ToArray();
        var strip = catalog.Any(title => title.Id == "tritendo");
        if (strip) {
            // Checks three families under three prefixes, nine titles in all. Single throws if any
            // of them is missing or appears twice.
            foreach (var family in new[] { "tritari", "tritendo", "segatrio" }) {
                foreach (var prefix in new[] { "", "rad-", "a8-" }) {
                    var title = catalog.Single(title => title.Id == prefix + family);
                    // The prefix picks the expected target set and root. For example
                    // "rad-segatrio" expects ["rad"] under platforms/rad, while a plain "tritari"
                    // expects teensy then kff2 under platforms/c64.
                    var targets = prefix == "rad-" ? new[] { "rad" } : prefix == "a8-" ? new[] { "a8pico", "a8duo" } : new[] { "teensy", "kff2" };
                    var root = prefix == "rad-" ? "platforms/rad" : prefix == "a8-" ? "platforms/a8pico" : "platforms/c64";
                    Require(title.Targets.SequenceEqual<string>(targets) && title.BackendRoot == root &&
                        title.BackendId == family && title.SourceKind == "none",
                        "Each family VM uses its qualified shared backend and exact target set: " + title.Id);
                    // Only the file name is compared, so a package such as TRITARI.MPE may sit in
                    // any folder. The InstalledPaths entry must exist for every expected target.
                    foreach (var target in targets) Require(title.InstalledPaths[target].Any(name => Path.GetFileName(name) == family.ToUpperInvariant() + ".MPE") && title.BuildFor(target).Length == 64,
                        "Each family VM binds its selected package and managed path: " + title.Id + "/" + target);
                }
            }
            // These legacy single-system experiences remain valid but leave the primary offering.
            Require(!catalog.Any(title => new[] { "gbvm", "nesvm", "ggvm", "rad-gbvm", "rad-nesvm", "rad-ggvm",
                "a8-gameboy", "a8-nes", "a8-gamegear", "a8-atari7800", "a8duo-gamegear" }.Contains(title.Id)),
                "Consolidated families replace the old Nintendo, Sega and Atari offers.");
        }
        // When the family layout is absent, nothing is checked and false is returned.
        return strip;
    }

    /// <summary>
    /// The order here matters: the sub-suites run first, then the catalog assertions, and the
    /// file-system tests run last inside a temporary directory that is removed in the finally
    /// block. The count from the library shell checks is reported in the final summary.
    /// </summary>
    internal static void Run() {
        int librarySwitcherChecks = JalveTo.DesktopLibrary.LibraryShellChecks.Run();
        DesktopMigrationChecks.Run();
        BootselGuideChecks.Run();
        PicoBootselHostChecks.Run();
        PicoFactoryInstallChecks.Run();
        VerifyMacCardDiscovery();
        var catalog = EmbeddedCatalog.Titles();
        var strip = VerifyVmFamilyLibrary(catalog);
        VerifyTmsSegaLibrary(catalog);
        // This block runs only when rad-gbvm is present. It checks five RAD emulators; for
        // example, gbvm must list "VMS/GBVM.MPE" among its rad install paths.
        if (catalog.Any(title => title.Id == "rad-gbvm")) {
            var radPrepare = EmbeddedCatalog.Firmware().Where(option => option.Target == "rad").ToArray();
            foreach (var id in new[] { "gbvm", "ggvm", "nesvm", "apple2vm", "coco3vm" }) {
                var emulator = catalog.Single(title => title.Id == "rad-" + id);
                var path = "VMS/" + id.ToUpperInvariant() + ".MPE";
                Require(emulator.Targets.SequenceEqual<string>(["rad"]) && emulator.BackendRoot == "platforms/rad" &&
                    emulator.BackendId == id && emulator.SourceKind == "none" && emulator.SourceOptional &&
                    emulator.InstalledPaths.TryGetValue("rad", out var paths) && paths.Contains(path),
                    "Each selected RAD emulator must have its exact built-in Prepare route and managed installation path.");
                // There must be exactly one RAD firmware option, and its Entries must list every
                // checked emulator id.
                Require(radPrepare.Length == 1 && radPrepare[0].Entries.Contains(emulator.Id),
                    "The selected RAD firmware must offer each qualified emulator.");
            }
            Require(!catalog.Any(title => title.Id == "rad-dosvm"), "RAD DOSVM remains deferred.");
        }
        // Any one of these five ids turns the block on, but the loop then needs all seven titles,
        // including rad-kq1 and rad-sq1. If those two are missing, Single throws.
        if (catalog.Any(title => title.Id is "rad-kq2" or "rad-kq3" or "rad-kq4" or "rad-sq2" or "rad-pq1")) {
            foreach (var id in new[] { "kq1", "kq2", "kq3", "kq4", "sq1", "sq2", "pq1" }) {
                var title = catalog.Single(title => title.Id == "rad-" + id);
                // The install path list must contain exactly one entry, for example
                // ["Games/Adventures/KQ3.MPE"] for kq3. Each title must also need an
                // original-files folder and carry a 64-character rad build identity.
                Require(title.Targets.SequenceEqual<string>(["rad"]) && title.BackendRoot == "platforms/rad" && title.BackendId == id &&
                    title.SourceKind == "folder" && !title.SourceOptional &&
                    title.InstalledPaths.TryGetValue("rad", out var paths) && paths.SequenceEqual<string>(["Games/Adventures/" + id.ToUpperInvariant() + ".MPE"]) &&
                    title.Description.Contains("Prism+") && title.BuildFor("rad").Length == 64,
                    "All seven RAD AGI Prism+ editions require independent original-file routes: " + id);
            }
        }
        // These two suites receive the same catalog instance that the assertions here use.
        DesktopPiColecoChecks.Run(catalog);
        DesktopA5200PicoChecks.Run(catalog);
        // Both atlantis ids must exist once this block runs, or Single throws.
        if (catalog.Any(title => title.Id == "atlantis-source")) {
            var basic = catalog.Single(title => title.Id == "atlantis-source");
            var advanced = catalog.Single(title => title.Id == "atlantis");
            Require(LibrarySummary.TitleFor(basic, "teensy") == "Indiana Jones and the Fate of Atlantis — Standard" &&
                    LibrarySummary.TitleFor(advanced, "teensy") == "Indiana Jones and the Fate of Atlantis — Super Adventure",
                "Teensy Atlantis shows distinct Standard and Super Adventure editions.");
            // The basic edition needs an original-files folder, installs only to its own path, and
            // shares no install path with the advanced edition. Paths are compared
            // case-insensitively, so the two can sit on one card.
            Require(basic.Targets.SequenceEqual<string>(["teensy"]) && basic.BackendRoot == "platforms/c64" &&
                basic.BackendId == "atlantis-source" && basic.SourceKind == "folder" && !basic.SourceOptional &&
                basic.OutputName == "ATLBASIC.MPE" && basic.InstalledPaths["teensy"].SequenceEqual<string>(["Games/Atlantis Basic/ATLBASIC.MPE"]) &&
                !advanced.InstalledPaths["teensy"].Intersect(basic.InstalledPaths["teensy"], StringComparer.OrdinalIgnoreCase).Any(),
                "Basic requires original files and installs independently of Advanced.");
            // Both listed package values must appear among KnownPackageHashes, while the teensy
            // build identity must be 64 characters long and differ from both of them.
            Require(basic.KnownPackageHashes.Values.Contains("804709f010231387b6f02a32709b006832c7bcb2615a399e68ec3fbcc263873d") &&
                    basic.KnownPackageHashes.Values.Contains("9f3c6607cfd6efaef6f5378c0b83517fa8431408bf71edf9f9712b45193a6e74") &&
                    basic.BuildFor("teensy").Length == 64 &&
                    basic.BuildFor("teensy") != "804709f010231387b6f02a32709b006832c7bcb2615a399e68ec3fbcc263873d" &&
                    basic.BuildFor("teensy") != "9f3c6607cfd6efaef6f5378c0b83517fa8431408bf71edf9f9712b45193a6e74",
                "Basic uses one logical build identity and recognizes both exact qualified non-speech packages.");
            // The original-files rule must have three editions. The first two each list
            // ATLANTIS.000 then ATLANTIS.001, and the third lists disk1.img through disk6.img, as
            // produced by Enumerable.Range(1, 6).
            var basicRule = TeensyAtlantisBasic.OriginalRule(basic.Title);
            Require(basicRule.Editions.Count == 3 &&
                basicRule.Editions.Take(2).All(edition => edition.Select(file => file.Name).SequenceEqual<string>(["ATLANTIS.000", "ATLANTIS.001"])) &&
                basicRule.Editions[2].Select(file => file.Name).SequenceEqual<string>(Enumerable.Range(1, 6).Select(n => "disk" + n + ".img")),
                "Basic must accept each complete installed edition and the six DOS disks without speech, ROM or PCM prerequisites.");
        }
        // This lookup is not guarded, so a catalog without "loom" fails here through Single. Both
        // devices show the same title, and only the kff2 summary begins with "Experimental".
        var loom = catalog.Single(title => title.Id == "loom");
        Require(LibrarySummary.TitleFor(loom, "teensy") == "Loom" &&
                !LibrarySummary.For(loom, "teensy").Contains("Experimental"),
                "Teensy Loom uses its simple title without an experimental label.");
        Require(LibrarySummary.TitleFor(loom, "kff2") == "Loom" &&
                LibrarySummary.For(loom, "kff2").StartsWith("Experimental"),
                "The simple Loom title retains the separate KFF2 edition's qualification status.");
        // These presence flags adjust the expected totals and the per-device counts below.
        bool space = catalog.Any(title => title.Id == "space-harrier");
        bool coco3 = catalog.Any(title => title.Id == "coco3vm");
        bool xevious = catalog.Any(title => title.Id == "xevious");
        bool kungFu = catalog.Any(title => title.Id == "kung-fu-master");
        int expectedRetired = catalog.Any(title => title.Id == "a8-double-dragon") ? 0 : 2;
        bool soloKungFu = catalog.Any(title => title.Id == "kung-fu-master" && title.Supports("a8pico"));
        bool sharedAtari = IsSharedAtariLibrary(catalog);
        // In shared mode this verifies the common Atari library and yields fourteen; in split mode
        // it is 0, and the a8pico and a8duo counts use their own formulas instead.
        int mixedAtari = sharedAtari ? VerifySharedAtariLibrary(catalog) : 0;
        Require(catalog.Any(title => title.Id == "a8-double-dragon") == catalog.Any(title => title.Id == "a8-gauntlet"),
            "The two retired Solo arcade cards must be removed together.");
        // Applies only to the split library with the two cards retired: kung-fu-master must not
        // support a8pico and must support a8duo.
        if (!sharedAtari && expectedRetired > 0) Require(!soloKungFu && catalog.Any(title => title.Id == "kung-fu-master" && title.Supports("a8duo")),
            "The historical split library retains its qualified Duo editions.");
        // nativeMonkey is 0 or 1, and it adds to the shared total and to both Atari visible
        // counts.
        int nativeMonkey = catalog.Any(MonkeyNativeSupport.IsTitle) ? 1 : 0;
        bool colonel = catalog.Any(title => title.Id == "colonel" && title.Supports("kff2"));
        // Each listed id that is present adds one; teensyAdded ranges from 0 to 5.
        int teensyAdded = catalog.Count(title => title.Id is "monkey2" or "teensy-space-ace" or "sidewinder" or "atlantis-source" or "street-fighter-2");
        int radAdded = CountRadAdditions(catalog);
        int ti99Monkey = catalog.Any(title => title.Id == "ti99-monkey") ? 1 : 0;
        int ti99Segatrio = catalog.Any(title => title.Id == "ti99-segatrio") ? 1 : 0;
        int picoColecoSegatrio = catalog.Any(title => title.Id == "picoleco-segatrio") ? 1 : 0;
        // For example, with both cards retired (2), all four flags set, teensyAdded 5,
        // nativeMonkey 1 and the family layout on, shared = 59 - 2 + 4 + 5 + 1 - 1 = 66.
        int shared = 59 - expectedRetired + (space ? 1 : 0) + (coco3 ? 1 : 0) + (xevious ? 1 : 0) + (kungFu ? 1 : 0) + teensyAdded + nativeMonkey - (strip ? 1 : 0);
        bool ti99Sierra = catalog.Any(title => title.Id is "ti99-kq2" or "ti99-sq2");
        if (ti99Sierra) {
            foreach (var id in new[] { "ti99-kq2", "ti99-sq2" }) {
                var title = catalog.Single(title => title.Id == id);
                // id[5..] removes the "ti99-" prefix, so ti99-kq2 must use backend "kq2". Either
                // id being present requires both to exist.
                Require(title.Targets.SequenceEqual<string>(["ti99"]) && title.BackendRoot == "platforms/ti99" &&
                        title.BackendId == id[5..] && title.Category == "Sierra Games" && title.SourceKind == "folder" &&
                        !title.SourceOptional,
                    "PicoPEB sequels require their own original-files routes: " + id);
            }
        }
        int picoColecoSierra = catalog.Count(title => title.Id is "picoleco-kq2" or "picoleco-sq2");
        int native = catalog.Count(title => title.Supports("a5200pico"));
        // For example, with native 0, both ti99 sequels, radAdded 26, one ti99 monkey, two
        // picoleco sequels and both segatrio offers, expected = 0 + 11 + 2 + 26 + 1 + 5 + 2 + 1 +
        // 1 = 49.
        int expected = native + 11 + (ti99Sierra ? 2 : 0) + radAdded + ti99Monkey + 5 + picoColecoSierra + ti99Segatrio + picoColecoSegatrio;
        // The total must match exactly, so an extra or missing title fails. The split library adds
        // its five dedicated Duo cards. Ids must also be unique under ordinal comparison. With the
        // example figures in shared mode, the total is 66 + 0 + 49 = 115.
        Require(catalog.Count == shared + (sharedAtari ? 0 : 5) + expected && catalog.Select(title => title.Id).Distinct(StringComparer.Ordinal).Count() == catalog.Count,
            "Retain the qualified library while replacing five legacy Duo cards with the shared Atari editions.");
        var visible = new Dictionary<string, int> {
            ["teensy"] = 38 + (space ? 1 : 0) + (coco3 ? 1 : 0) + (xevious ? 1 : 0) + (kungFu ? 1 : 0) + teensyAdded - (strip ? 1 : 0),
            ["teensy128"] = 5,
            ["kff2"] = 31 + (colonel ? 1 : 0) + (kungFu ? 1 : 0) - (strip ? 1 : 0),
            ["a8pico"] = sharedAtari ? mixedAtari : 16 - expectedRetired + (soloKungFu ? 1 : 0) + nativeMonkey,
            ["a8duo"] = sharedAtari ? mixedAtari : 16 + (kungFu ? 1 : 0) + nativeMonkey,
            ["rad"] = 7 + radAdded,
            ["ti99"] = 4 + (ti99Sierra ? 2 : 0) + ti99Monkey + ti99Segatrio,
            ["picoleco"] = 5 + picoColecoSierra + picoColecoSegatrio,
            ["a5200pico"] = native
        };
        if (nativeMonkey > 0) {
            var monkey = catalog.Single(MonkeyNativeSupport.IsTitle);
            // The native monkey edition must target a8pico then a8duo, use the given profile, and
            // need an original-files folder.
            Require(monkey.Targets.SequenceEqual<string>(["a8pico", "a8duo"]) &&
                    monkey.Profile == "native-monkey/profile.json" && monkey.SourceKind == "folder" && !monkey.SourceOptional,
                "Native Monkey is a distinct originals-required Atari edition.");
            // The device-independent summary, requested with a null device, must mention both the
            // memory size and the executable name, and the title must have non-null artwork.
            Require(LibrarySummary.For(monkey, null).Contains("128 KiB") && LibrarySummary.For(monkey, null).Contains("MONKEY.EXE") &&
                JalveTo.DesktopLibrary.LibraryArtwork.Get(monkey.Id, false) != null,
                "Native Monkey explains its RAM/original edition and has explicit game artwork.");
        }
        // The old Duo cards are available only in a historical split library.
        var expectedDuo = new Dictionary<string, string> {
            ["a8duo-double-dragon"] = "double-dragon", ["a8duo-doom"] = "doom",
            ["a8duo-cannonball"] = "cannonball", ["a8duo-gauntlet"] = "gauntlet", ["a8duo-gamegear"] = "gamegear"
        };
        if (!sharedAtari) {
            Require(catalog.Where(title => title.Targets.SequenceEqual<string>(["a8duo"])).Select(title => title.Id).Order().SequenceEqual<string>(expectedDuo.Keys.Order()) &&
                catalog.Count(title => title.Targets.Any(target => target != "a8duo")) == shared + expected,
                "Retain the five dedicated Duo versions only for historical split-library inputs.");
        }

        if (space) {
            // The preserved original edition is named legacy.
            var harrier = catalog.Single(title => title.Id == "space-harrier");
            // Space Harrier must keep the teensy-only target set.
            Require(harrier.Targets.SequenceEqual<string>(["teensy"]), "Space Harrier retains its qualified Teensy-only scope.");
            // The edition is chosen by a case-insensitive phrase in the description. When the
            // phrase is present, the summary and the experimental note use the slow-edition text;
            // otherwise the note must be empty.
            bool legacyEdition = harrier.Description.Contains("slow and needs more work", StringComparison.OrdinalIgnoreCase);
            Require(LibrarySummary.For(harrier, null) == (legacyEdition ? "Slow and needs more work." : "Arcade action with a high-resolution HUD and SID music.") &&
                    LibrarySummary.ExperimentalNoteFor(harrier) == (legacyEdition ? "Experimental: Space Harrier is slow and needs more work." : string.Empty),
                "Space Harrier presentation follows the selected legacy or accepted fast edition.");
            Require(JalveTo.DesktopLibrary.LibraryArtwork.Get("space-harrier", false) != null, "Space Harrier has an embedded gameplay image.");
        }
        if (xevious) {
            var title = catalog.Single(title => title.Id == "xevious");
            // The title must accept only a single .zip original file and never a folder, and it
            // must produce XEVIOUS.MPE.
            Require(title.Targets.SequenceEqual<string>(["teensy"]) && title.Category == "Arcade Games" &&
                title.SourceKind == "file" && !title.SourceOptional && !title.AcceptsSourceFolder &&
                title.Extensions.SequenceEqual(new[] { ".zip" }) && title.OutputName == "XEVIOUS.MPE",
                "Xevious remains a Teensy-only original-ROM ZIP arcade conversion.");
            Require(title.Description.Contains("Experimental", StringComparison.OrdinalIgnoreCase) && AppController.InstallPath("teensy", title, "XEVIOUS.MPE") == "GAMES/Arcade/XEVIOUS.MPE",
                "Xevious retains its experimental description and the existing arcade-category installation route.");
            var options = EmbeddedCatalog.Firmware().Where(option => option.Entries.Contains("xevious")).ToArray();
            // Every firmware option that lists xevious must target teensy and parse as a Version
            // of at least 1.4.19. Version compares parts as numbers, so "1.4.2" fails while
            // "1.4.20" passes; an unparseable version also fails. At least one such option must
            // exist.
            Require(options.Length != 0 && options.All(option => option.Target == "teensy" && Version.TryParse(option.FirmwareVersion, out var version) && version >= new Version(1, 4, 19)),
                "Only compatible Teensy firmware profiles admit Xevious.");
        }
        // Split mode only: each dedicated Duo card must map to its converter id for a8duo, for
        // example a8duo-gamegear to gamegear.
        if (!sharedAtari) foreach (var (id, expectedConverter) in expectedDuo)
            Require(DeviceBackends.EntryId(catalog.Single(title => title.Id == id), "a8duo") == expectedConverter,
                "Retain the historical dedicated Duo converter mapping: " + id);
        foreach (var (id, targets) in new[] {
            ("apple2vm", new[] { "teensy", "kff2" }), ("another-world", new[] { "teensy", "kff2" }),
            ("dungeon-master", new[] { "teensy" }), ("wing-commander", new[] { "teensy" }),
            ("a8-monkey", new[] { "a8pico", "a8duo" }), (strip ? "a8-tritendo" : "a8-gameboy", new[] { "a8pico", "a8duo" }),
            ("a8-pq1", new[] { "a8pico", "a8duo" })
        }) Require(catalog.Single(title => title.Id == id).Targets.SequenceEqual<string>(targets),
            "Retain the qualified device ports: " + id);
        Require(!catalog.Any(title => title.Id is "dosvm" or "a8-sq3-sci"),
            "Keep deferred runtime profiles out of the offered library.");
        // Known device ids come back unchanged and an unknown id falls back to teensy.
        Require(DesktopWindow.InitialDevice("a8duo") == "a8duo" && DesktopWindow.InitialDevice("kff2") == "kff2" &&
            DesktopWindow.InitialDevice("unknown") == "teensy",
            "Restore ordinary saved device selections, including A8PicoDuo.");
        // The count check runs for every device. For a5200pico with no native titles it requires
        // zero and then skips the presence, backend-mapping and firmware checks.
        foreach (var device in DeviceBackends.Devices) {
            Require(catalog.Count(title => title.Supports(device)) == visible[device], "Retain the exact qualified device library: " + device);
            if (device == "a5200pico" && native == 0) continue;
            Require(catalog.Any(title => title.Supports(device)), "Missing device catalog.");
            foreach (var title in catalog.Where(title => title.Supports(device))) Require(!string.IsNullOrEmpty(DeviceBackends.EntryId(title, device)), "Missing backend mapping.");
            Require(EmbeddedCatalog.Firmware().Any(option => option.Target == device), "Missing firmware selection.");
        }
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own directory.
        // The finally block deletes the directory recursively, even when a check throws.
        string temp = Path.Combine(Path.GetTempPath(), "mpe-desktop-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try {
            DesktopC128Checks.Run(temp, catalog);
            VerifySidewinderConversion(temp, catalog);
            VerifySelectionPersistence(temp);
            int atariUsbChecks = AtariFirmwareUsbTests.Run(temp);
            // The serializer is used only to print the summary at the end.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Normalize runs before Devices is indexed by device id below. The source path
            // deliberately contains spaces so the round trip covers them.
            var settings = new AppSettings();
            settings.Normalize();
            settings.Devices["a8pico"].SourceLocations["a8-lsl"] = Path.Combine(temp, "Originals with spaces");
            settings.Devices["kff2"].SelectedEntries.Add("gbvm");
            settings.Devices["a8duo"].SourceLocations["a8-lsl"] = Path.Combine(temp, "Duo originals");
            settings.Devices["a8duo"].CardRoot = Path.Combine(temp, "duo-card");
            settings.Devices["a8duo"].IncludeHamsterOS = false;
            settings.Devices["a8duo"].SelectedEntries.Add("a8-lsl");
            string settingsPath = Path.Combine(temp, "settings.json");
            // The settings are saved before LastReadNewsVersion is set, so the reloaded profile
            // has no news record and 2.3.10 must show as unread.
            SettingsStore.Save(settingsPath, settings);
            AppSettings loaded = SettingsStore.Load(settingsPath);
            Require(JalveTo.DesktopLibrary.LibraryReleaseNews.IsUnread(loaded.LastReadNewsVersion, "2.3.10"), "An existing profile with no news record must show unread release notes.");
            // After the record is saved and reloaded, 2.3.10 is read but 2.3.11 is still unread.
            settings.LastReadNewsVersion = "2.3.10";
            SettingsStore.Save(settingsPath, settings);
            AppSettings newsSettings = SettingsStore.Load(settingsPath);
            Require(!JalveTo.DesktopLibrary.LibraryReleaseNews.IsUnread(newsSettings.LastReadNewsVersion, "2.3.10") && JalveTo.DesktopLibrary.LibraryReleaseNews.IsUnread(newsSettings.LastReadNewsVersion, "2.3.11"), "Reading notes must persist through reload and a later version must show new notes again.");
            // The fields compared were not changed between the first save and the news update, so
            // they still show whether the first load matched exactly.
            Require(loaded.Devices["kff2"].SelectedEntries.SequenceEqual(["gbvm"]) &&
                    loaded.Devices["a8pico"].SourceLocations["a8-lsl"] == settings.Devices["a8pico"].SourceLocations["a8-lsl"],
                "Settings must round trip exactly.");
            Require(loaded.Devices["a8duo"].SourceLocations["a8-lsl"] == settings.Devices["a8duo"].SourceLocations["a8-lsl"] &&
                    loaded.Devices["a8duo"].CardRoot == settings.Devices["a8duo"].CardRoot &&
                    !loaded.Devices["a8duo"].IncludeHamsterOS &&
                    loaded.Devices["a8duo"].SelectedEntries.SequenceEqual(["a8-lsl"]) &&
                    // The two hardware tabs keep independent preferences even with the combined production cache.
                    loaded.Devices["a8pico"].SelectedEntries.Count == 0 && loaded.Devices["a8pico"].IncludeHamsterOS,
                "Duo preferences must round trip separately from A8PicoCart.");
            // The parser must return arrays as object[] and objects as Dictionary<string, object>.
            // Convert.ToInt64 accepts whichever numeric type the value comes back as.
            var parsed = Json.Parse("{\"entries\":[{\"bytes\":12,\"ready\":true}]}");
            bool readable = parsed["entries"] is object[] jsonEntries && jsonEntries[0] is Dictionary<string, object> jsonItem && Convert.ToInt64(jsonItem["bytes"]) == 12 && Convert.ToBoolean(jsonItem["ready"]);
            Require(readable,
                "Preserve the catalog's dictionary/array contract.");
            // "{broken" is malformed JSON. The import must return false and leave a warning that
            // contains "could not".
            string invalidSettings = Path.Combine(temp, "invalid-settings.json");
            File.WriteAllText(invalidSettings, "{broken");
            Require(!SettingsStore.ImportA8Settings(settings, invalidSettings, false) && SettingsStore.ImportWarning.Contains("could not"),
                "Damaged imported settings must retain the original file and return a warning.");
            // These cover parent traversal, nested traversal, an absolute path, a backslash
            // separator and a reserved device name. Only InvalidDataException counts as a
            // rejection; any other exception ends Run.
            foreach (var unsafePath in new[] { "../escape", "a/../../escape", "/absolute", @"a\escape", "CON.txt" }) {
                bool rejected = false;
                try { FileIntegrity.ChildPath(temp, unsafePath); } catch (InvalidDataException) { rejected = true; }
                Require(rejected, "Unsafe member accepted: " + unsafePath);
            }
            // UTF8Encoding(false) writes no byte-order mark, so the file bytes are exactly the
            // text, and the entry's size and hash are computed from that file.
            string preparedBinary = Path.Combine(temp, "prepared.bin");
            File.WriteAllText(preparedBinary, "qualified-runtime", new System.Text.UTF8Encoding(false));
            string cardPath = Path.Combine(temp, "card");
            Directory.CreateDirectory(cardPath);
            // These two files are not in the entry list, so Apply must leave them as they are.
            File.WriteAllText(Path.Combine(cardPath, "save.dat"), "keep save");
            File.WriteAllText(Path.Combine(cardPath, "personal.txt"), "keep unrelated");
            var entry = new CardFile { Source = preparedBinary, Path = "Games/TEST.MPE", Bytes = new FileInfo(preparedBinary).Length, Sha256 = FileIntegrity.Sha256(preparedBinary), EntryId = "test" };
            var entries = new List<CardFile> { entry };
            // RecoveryDirectory is static shared state. It points into the temporary directory for
            // this test and is restored in the finally block, even if Apply throws.
            string previousRecoveryDirectory = CardInstaller.RecoveryDirectory;
            CardInstaller.RecoveryDirectory = Path.Combine(temp, "transactions");
            try {
                // The final delegate passed in returns 1,073,741,824 (1024³). After this first
                // Apply, the pre-existing card files must be unchanged.
                CardInstaller.Apply(cardPath, "kff2", "test", false, entries, () => { }, CancellationToken.None, (_, _) => { }, null, () => 1024L * 1024 * 1024);
                Require(File.ReadAllText(Path.Combine(cardPath, "save.dat")) == "keep save" && File.ReadAllText(Path.Combine(cardPath, "personal.txt")) == "keep unrelated", "Setup must preserve saves and unrelated files.");
                // Changing the managed file outside the installer must make the second Apply throw
                // IOException and leave the changed content in place.
                File.WriteAllText(Path.Combine(cardPath, "Games", "TEST.MPE"), "owner change");
                bool conflict = false;
                try { CardInstaller.Apply(cardPath, "kff2", "test", false, entries, () => { }, CancellationToken.None, (_, _) => { }, null, () => 1024L * 1024 * 1024); } catch (IOException) { conflict = true; }
                Require(conflict && File.ReadAllText(Path.Combine(cardPath, "Games", "TEST.MPE")) == "owner change", "Setup must reject externally modified managed files.");
            } finally {
                CardInstaller.RecoveryDirectory = previousRecoveryDirectory;
            }
            // The values come back as strings: <false/> becomes "false" and the integer becomes
            // "4096".
            var volumeInfo = CardDiscovery.ParseInfo("<plist><dict><key>Internal</key><false/><key>TotalSize</key><integer>4096</integer><key>VolumeUUID</key><string>sample</string></dict></plist>");
            Require(volumeInfo["Internal"] == "false" && volumeInfo["TotalSize"] == "4096", "Parse diskutil volume identities.");
            // The label test ignores case ("rpi-rp2" passes), rejects null, and does not accept a
            // cartridge label.
            Require(CardDiscovery.IsBootselStorage("rpi-rp2") && !CardDiscovery.IsBootselStorage(null) && !CardDiscovery.IsBootselStorage("A8PICO"), "Recognize BOOTSEL independently of ordinary cartridge storage capacity.");
            // The classification follows the label rather than the size: a 1 GiB RPI-RP2 volume
            // counts as BOOTSEL, and a 16 GiB FAT32 A8PICO volume does not.
            Require(new CardTarget { Label = "RPI-RP2", TotalBytes = 1024L * 1024 * 1024 }.IsBootselStorage && !new CardTarget { Label = "A8PICO", FileSystem = "FAT32", TotalBytes = 16L * 1024 * 1024 * 1024 }.IsBootselStorage, "Keep BOOTSEL separate from normal large cartridge storage.");
            // Reaching this line means no check threw, so ok is a fixed true. The checks array is
            // fixed text and is not built from the results.
            Console.WriteLine(serializer.Serialize(new {
                ok = true, titles = catalog.Count, devices = DeviceBackends.Devices.Length, atariUsb = atariUsbChecks, librarySwitcherChecks,
                checks = new[] { "shared screenshot library controls and artwork", "manual source/processing boundaries", "per-target source candidates and inclusion", "selection exclusions survive quit, rescan and re-inclusion before installation", "backend mapping", "Sidewinder ADF identity, discovery and target output validation", "firmware catalog", "settings round trip", "Duo preference isolation", "public A8PicoDuo startup selection", "JSON contract", "unsafe paths", "save preservation", "managed conflict", "volume plist", "storage labels", "architecture update selection", "safe source-free update archive", "setup guidance", "USB firmware safety and Mac device correlation" }
            }));
        } finally { Directory.Delete(temp, true); }
    }

    // Keep Sidewinder prior profiles selectable while preferring a qualified successor ROM.
    static bool QualifiedSidewinderSuccessor(FirmwareOption option) {
        (string Build, string Destination, long Bytes, string Hash) successor = (option.Target, option.FirmwareVersion) switch {
            ("rad", "0.9.115-standard-drives") =>
                ("c4e963e1981c28de502f02d7733bea6a5ca359dd412032ff19e1c976eb751f99", "Sys/Boot/kernel_rad.img", 1_946_392L, "c4e963e1981c28de502f02d7733bea6a5ca359dd412032ff19e1c976eb751f99"),
            ("rad", "0.9.116-standard-paln-drives") =>
                ("09289d374ff824f774f09661109a94e4f364f78a7e9ca8552be77f3b36883118", "Sys/Boot/kernel_rad.img", 1_955_800L, "09289d374ff824f774f09661109a94e4f364f78a7e9ca8552be77f3b36883118"),
            ("rad", "0.9.117-standard-loom-sid") =>
                ("e581e3a5af47212c3d770fd7e959833907afa676527bdca2f93a1ea9382cd59d", "Sys/Boot/kernel_rad.img", 1_962_584L, "e581e3a5af47212c3d770fd7e959833907afa676527bdca2f93a1ea9382cd59d"),
            ("teensy", "1.4.51") =>
                ("e62978275e924c58302746d934cb5aa9f4ccd9003f9a98b981d07fdb40a6a987", "MPE_Firmware-V1.4.50.hex", 4_170_736L, "372e6c7fdf635451b119c5ee91593247e2d4c6867027c9edcba6bca7032300e7"),
            ("teensy", "1.4.55") =>
                ("67746ef199449d80154eeadfe800dc3f199edf6936e6c94bc6f0122ed8506c6f", "MPE_Firmware-V1.4.55.hex", 5_680_576L, "bfcbf3bd5a69e049880ff9688286d121fbaed1c137a721a9274e5af622592765"),
            ("teensy", "1.4.67") =>
                ("c607ef577de1e3ec8a37a5bf57de9219cddb1a5df66ce30e3acff07ec7f64f1c", "MPE_Firmware-V1.4.67.hex", 5_916_420L, "060f9625cfa621b75901c234fc449404ece4987bd25b4c893402147def3d387a"),
            _ => default
        };
        // An unknown target and version pair yields the default tuple with a null Build and
        // returns false. Otherwise FirmwareBuild must equal the table's build exactly.
        if (successor.Build == null || option.FirmwareBuild != successor.Build) return false;
        // Exactly one file row must use the table's destination, must not be DesktopOnly, and must
        // match the listed size and hash. For teensy 1.4.51 the destination is the V1.4.50 hex
        // file, so the row is found through the table, not through the version string.
        var rows = option.Files.Where(row => row.Destination == successor.Destination).ToArray();
        return rows.Length == 1 && !rows[0].DesktopOnly && rows[0].Bytes == successor.Bytes && rows[0].Sha256 == successor.Hash;
    }

    /// <summary>
    /// First checks the catalog's Sidewinder titles against firmware and original-file rules, then
    /// builds small fixture files under root to test discovery, rejection and output placement.
    /// </summary>
    static void VerifySidewinderConversion(string root, IEnumerable<TitleDefinition> catalog) {
        var sidewinderTitles = catalog.Where(title => title.Id is "rad-sidewinder" or "sidewinder").ToArray();
        foreach (var title in sidewinderTitles) {
            string target = title.Id == "rad-sidewinder" ? "rad" : "teensy";
            var expectedPath = GameSearchCatalog.SidewinderOutputPath(title, target);
            var originalRule = GameSearchCatalog.SidewinderOriginalRule(title, target);
            var firmware = EmbeddedCatalog.Firmware().Where(option => option.Entries.Contains(title.Id)).ToArray();
            // If any firmware offering the title has one of the successor versions, every offering
            // must pass QualifiedSidewinderSuccessor. Otherwise every offering must match the
            // pinned profile below.
            bool useSuccessor = firmware.Any(option => target == "rad" ? option.FirmwareVersion is "0.9.115-standard-drives" or "0.9.116-standard-paln-drives" or "0.9.117-standard-loom-sid" : option.FirmwareVersion is "1.4.51" or "1.4.55" or "1.4.67");
            // Native SYS_BOOT must stay internally consistent when RAD firmware exchanges its kernel later.
            bool sysBoot = catalog.Any(entry => entry.Id == "rad-ggvm");
            var agiLeft = firmware.Any(option => option.FirmwareVersion == "0.9.95-agi-left-settle");
            var combinedAgi = firmware.Any(option => option.FirmwareVersion == "0.9.96-combined-vsf");
            // For rad the first match wins: combinedAgi, then agiLeft, then sysBoot, then the
            // runtime-id baseline. The teensy profile is always 1.4.50.
            string profile = target == "rad" ? combinedAgi ? "0.9.96-combined-vsf" : agiLeft ? "0.9.95-agi-left-settle" : sysBoot ? "0.9.89-sys-boot" : "0.9.55-runtime-id" : "1.4.50";
            // The native 0.9.89 Colonel baseline and Ace target remain pinned with their distinct boot bytes.
            string radBuild = combinedAgi ? "09d81ca19429a332fdc8223adc597722c51d8f8aeabfdb827bc520b00221ab06" : agiLeft ? "68b555f35920720080d687f6d91b2644f9d1095feb3b55e08e010900a6e3bbac" : "480c03880584ca38cf5e50afef2017c0e428eaf6ffaac4b3d6ef7eeacf25fda9";
            // The RAD build is checked only when sysBoot holds, while the teensy build is always
            // checked. Both checks apply only when no successor is in use, and an empty firmware
            // list fails.
            Require(firmware.Length != 0 && firmware.All(option => option.Target == target && (!useSuccessor ? option.FirmwareVersion == profile &&
                (target != "rad" || !sysBoot || option.FirmwareBuild == radBuild) &&
                (target != "teensy" || option.FirmwareBuild == "6e0e1e2c403b5f21f8b8483f88ea9cedbfc04bd089aa291de2102388a0362ca1") : QualifiedSidewinderSuccessor(option))),
                "Only the qualified device firmware profile may offer the Sidewinder package.");
            // The rule must have exactly one qualified file, 901,120 bytes long, and the install
            // path must stay at the output path the catalog gives.
            var file = originalRule.QualifiedFiles.Single();
            Require(file.Bytes == 901_120L && file.Hash == "e27fcaeb51a2d333d5de183a8758a1c776177c096d8abb415b604bb8a7494e2d" &&
                    AppController.InstallPath(target, title, expectedPath) == expectedPath,
                "Sidewinder must use the qualified original ADF and its managed installation path.");
        }
        string source = Path.Combine(root, "sidewinder-input");
        Directory.CreateDirectory(source);
        string valid = Path.Combine(source, "SideWinder.ADF");
        string changed = Path.Combine(source, "changed.adf");
        string prepared = Path.Combine(source, "SIDEWIND.MPE");
        // The fixture files are four bytes each. changed differs only in its last byte, and
        // prepared is a byte-for-byte copy of valid under an .MPE name.
        File.WriteAllBytes(valid, [1, 2, 3, 4]);
        File.WriteAllBytes(changed, [1, 2, 3, 5]);
        File.Copy(valid, prepared);
        var rule = new JalveTo.GameFiles.SourceRule {
            Id = "sidewinder", Title = "Sidewinder", Extensions = ["adf"], FileType = "sidewinder-adf", MaximumBytes = 4,
            QualifiedFiles = [new JalveTo.GameFiles.SourceFile { Bytes = 4, Hash = FileIntegrity.Sha256(valid) }]
        };
        // The rule allows four bytes and the hash of valid, so discovery must find exactly one
        // match in the folder, and that match must be valid. The preflight must return the same
        // path.
        Require(JalveTo.GameFiles.GameSourceSearch.Find(source, [rule], null, null, CancellationToken.None).Matches.Single().Path == valid &&
            OriginalFilesPreflight.Validate("teensy", rule.Id, valid, rule, CancellationToken.None) == valid,
            "Sidewinder discovery and Check Files must resolve the exact original disk.");
        // Each selection must be rejected: changed fails the hash, prepared has the wrong
        // extension despite identical bytes, and source is a folder.
        foreach (var selected in new[] { changed, prepared, source }) {
            bool rejected = false;
            try { JalveTo.GameFiles.GameSourceSearch.ValidateSelectedPath(selected, rule, CancellationToken.None); } catch (InvalidDataException) { rejected = true; }
            Require(rejected, "Sidewinder must reject changed ADFs, prepared packages and explicit folder selections.");
        }
        // Each destination uses its verified package and emits no output when the package is invalid.
        foreach (var (id, marker, markerOffset, outputPath) in new[] {
            ("rad", "RMP1", 0, "Games/Sidewinder/SIDEWIND.MPE"),
            ("teensy", "MGC1", 16_496, "Games/Sidewinder/SIDEWIND.MPE"),
            ("rad", "RMP1", 0, "Games/Arcade/SidewinderColor+.mpe")
        }) {
            string cardPath = Path.Combine(root, "sidewinder-" + id + "-" + Path.GetFileNameWithoutExtension(outputPath));
            // The built package is always written to Games/Sidewinder/SIDEWIND.MPE, whatever the
            // output path. FinishSidewinderOutput then has to move it for the Color+ case.
            string built = FileIntegrity.ChildPath(cardPath, "Games/Sidewinder/SIDEWIND.MPE");
            Directory.CreateDirectory(Path.GetDirectoryName(built)!);
            var bytes = new byte[markerOffset + 8];
            System.Text.Encoding.ASCII.GetBytes(marker).CopyTo(bytes, markerOffset);
            File.WriteAllBytes(built, bytes);
            // The title's build identity is the hash of the file just written, so
            // FinishSidewinderOutput must accept these exact bytes.
            var title = new TitleDefinition {
                OutputName = Path.GetFileName(outputPath), BuildIds = new() { [id] = FileIntegrity.Sha256(built) },
                InstalledBytes = new() { [id] = bytes.Length }, InstalledPaths = new() { [id] = [outputPath] }
            };
            var finalFile = FileIntegrity.ChildPath(cardPath, outputPath);
            LibraryBackend.FinishSidewinderOutput(title, id, cardPath);
            // Afterwards the card must hold only the final file, with unchanged bytes, so in the
            // Color+ case the built copy must be gone.
            Require(FileIntegrity.AllFiles(cardPath).Single() == finalFile && File.ReadAllBytes(finalFile).SequenceEqual(bytes),
                "Sidewinder must export its verified package bytes at the selected destination only.");
            // Moves the output back to the build path so the next step starts from a built package
            // again. When both paths are the same, the file is already there.
            if (outputPath != "Games/Sidewinder/SIDEWIND.MPE") File.Move(finalFile, built);
            // Flipping the low bit of the last byte changes the hash but leaves the marker alone,
            // so the build-identity check must reject the file.
            bytes[^1] ^= 1;
            File.WriteAllBytes(built, bytes);
            bool rejected = false;
            try { LibraryBackend.FinishSidewinderOutput(title, id, cardPath); } catch (InvalidDataException) { rejected = true; }
            // After the rejection the built file must remain, and in the Color+ case nothing may
            // appear at the final path.
            Require(rejected && File.Exists(built) && (outputPath == "Games/Sidewinder/SIDEWIND.MPE" || !File.Exists(finalFile)),
                "Sidewinder must verify the qualified target package before moving it.");
            // For teensy, pointing the title at the Color+ path must make SidewinderOutputPath
            // throw InvalidDataException.
            if (id == "teensy") {
                title.OutputName = Path.GetFileName("Games/Arcade/SidewinderColor+.mpe");
                title.InstalledPaths[id] = ["Games/Arcade/SidewinderColor+.mpe"];
                rejected = false;
                try { GameSearchCatalog.SidewinderOutputPath(title, id); } catch (InvalidDataException) { rejected = true; }
                Require(rejected, "Only the RAD Sidewinder entry may use the Color+ export path.");
            }
        }
    }

    static void VerifyMacCardDiscovery() {
        // Only IOException counts as a rejection; any other exception ends the run.
        static void Rejected(string root, Dictionary<string, string> value) {
            bool rejected = false;
            try { CardDiscovery.DescribeMacVolume(root, value); } catch (IOException) { rejected = true; }
            Require(rejected, "Reject fixed internal, read-only, unmounted, identity-less and system storage.");
        }
        // The base volume is internal, removable, writable, mounted and has a UUID, so it
        // describes an SD card in a built-in reader.
        var internalSd = CardDiscovery.ParseInfo("<plist><dict><key>MountPoint</key><string>/Volumes/KFF2 SD</string><key>Internal</key><true/><key>RemovableMedia</key><true/><key>WritableVolume</key><true/><key>VolumeUUID</key><string>card-one</string><key>VolumeName</key><string>KFF2 SD</string><key>FilesystemType</key><string>msdos</string><key>TotalSize</key><integer>32000000000</integer><key>VolumeFreeSpace</key><integer>24000000000</integer></dict></plist>");
        var described = CardDiscovery.DescribeMacVolume("/Volumes/KFF2 SD", internalSd);
        // The identity is the VolumeUUID and the TotalSize joined by a colon, and free space comes
        // from VolumeFreeSpace.
        Require(described.Root == "/Volumes/KFF2 SD" && described.Identity == "card-one:32000000000" && described.FreeBytes == 24_000_000_000L,
            "Accept a writable SD card in an internal reader without changing volume identity or free space.");
        // Each variant drops RemovableMedia and sets Removable or Ejectable to "true" instead, and
        // the identity must not change.
        foreach (string field in new[] { "Removable", "Ejectable" }) {
            var variant = new Dictionary<string, string>(internalSd);
            variant.Remove("RemovableMedia");
            variant[field] = "true";
            Require(CardDiscovery.DescribeMacVolume("/Volumes/KFF2 SD", variant).Identity == described.Identity,
                "Honor the diskutil removable/ejectable variants used by built-in SD readers.");
        }
        // With RemovableMedia set to "false" the volume is rejected, and it is still rejected
        // after Internal is also removed.
        var fixedInternal = new Dictionary<string, string>(internalSd);
        fixedInternal["RemovableMedia"] = "false";
        Rejected("/Volumes/KFF2 SD", fixedInternal);
        fixedInternal.Remove("Internal");
        Rejected("/Volumes/KFF2 SD", fixedInternal);
        var readOnly = new Dictionary<string, string>(internalSd);
        readOnly["WritableVolume"] = "false";
        Rejected("/Volumes/KFF2 SD", readOnly);
        var unmounted = new Dictionary<string, string>(internalSd);
        unmounted.Remove("MountPoint");
        Rejected("/Volumes/KFF2 SD", unmounted);
        var noIdentity = new Dictionary<string, string>(internalSd);
        noIdentity.Remove("VolumeUUID");
        Rejected("/Volumes/KFF2 SD", noIdentity);
        // Both of these roots differ from the MountPoint in the volume info, and both must be
        // rejected even with otherwise acceptable info.
        Rejected("/", internalSd);
        Rejected("/Volumes/KFF2 SD/subfolder", internalSd);
        // Setting Internal to "false" with no RemovableMedia key still gives an accepted volume
        // with the same identity.
        var externalAdapter = new Dictionary<string, string>(internalSd);
        externalAdapter["Internal"] = "false";
        externalAdapter.Remove("RemovableMedia");
        Require(CardDiscovery.DescribeMacVolume("/Volumes/KFF2 SD", externalAdapter).Identity == described.Identity,
            "Retain USB adapter and external storage support.");
        // Only the UUID changes here, so a different card at the same mount path must produce a
        // different identity.
        var replacement = new Dictionary<string, string>(internalSd);
        replacement["VolumeUUID"] = "card-two";
        Require(CardDiscovery.DescribeMacVolume("/Volumes/KFF2 SD", replacement).Identity != described.Identity,
            "A replacement card at the same mount path must retain a different transaction identity.");
    }

    // A deliberate empty selection is retained per device and is not replaced by the full discovery list.
    static void VerifySelectionPersistence(string root) {
        // Each device gets fresh controllers in preview mode and its own settings file, so results
        // for one device do not carry over to the next.
        foreach (var device in DeviceBackends.Devices) {
            var controller = new AppController(preview: true);
            // Takes up to two titles per device; the steps below index [0] and [1], so a device
            // with fewer than two titles is skipped.
            var available = controller.Catalog.Where(title => title.Supports(device)).Take(2).ToArray();
            if (available.Length < 2) continue;
            var state = controller.Settings.Devices[device];
            // The card root is only a path under the temporary directory and is never created
            // here; the scan is injected directly.
            state.CardRoot = Path.Combine(root, "unwritten-" + device);
            state.CardIdentity = "selection-fixture-" + device;
            var scan = new CardScan { Root = state.CardRoot, Identity = state.CardIdentity };
            // Both titles are marked as installed, managed and current, so discovery must select
            // them before the test clears them.
            foreach (var title in available) scan.Entries[title.Id] = new ScannedEntry { Id = title.Id, Installed = true, Managed = true, Status = "Current" };
            controller.Scans[device] = scan;
            controller.ApplyDetectedSelections(device, scan);
            Require(available.All(title => state.SelectedEntries.Contains(title.Id)), "Initial discovery must retain untouched installed games.");
            foreach (var title in available) controller.SetSelected(device, title.Id, false);
            string path = Path.Combine(root, "selection-" + device + ".json");
            SettingsStore.Save(path, controller.Settings);

            // The reopened controller takes only the reloaded device states and is given the same
            // scan, which mimics a restart followed by the first storage scan.
            var reopened = new AppController(preview: true);
            reopened.Settings.Devices = SettingsStore.Load(path).Devices;
            reopened.Scans[device] = scan;
            reopened.ApplyDetectedSelections(device, scan);
            reopened.SynchronizeMissingFiles(device);
            Require(reopened.Settings.Devices[device].SelectedEntries.Count == 0 &&
                available.All(title => reopened.Settings.Devices[device].DeselectedEntries.Contains(title.Id)),
                "Clearing every included game must survive an immediate profile reload and first storage scan without an install.");
            // Saved exclusions of managed installed titles must show up as pending removals, not
            // disappear.
            Require(available.All(title => reopened.PendingRemovals(device).Contains(title.Id)),
                "Explicit saved exclusions of managed installed games must remain reviewable removals.");
            // Solo and Duo deliberately share one library; other devices' preferences must remain independent.
            string? sharedPartner = IsSharedAtariLibrary(controller.Catalog) && DeviceBackends.IsAtari(device) ? device == "a8pico" ? "a8duo" : "a8pico" : null;
            Require(reopened.Settings.Devices.Where(pair => pair.Key != device && pair.Key != sharedPartner).All(pair => pair.Value.DeselectedEntries.Count == 0),
                "A saved exclusion must remain isolated from unrelated platform tabs.");
            // The partner must have no selections and the same excluded ids; the lists are sorted
            // first, so order does not matter.
            if (sharedPartner != null) Require(reopened.Settings.Devices[sharedPartner].SelectedEntries.Count == 0 &&
                    reopened.Settings.Devices[sharedPartner].DeselectedEntries.Order().SequenceEqual(available.Select(title => title.Id).Order()),
                    "The combined Solo/Duo library must persist the same explicit exclusions for both hardware contexts.");

            // Explicit inclusion after restart removes only the selected game's durable exclusion.
            reopened.SetSelected(device, available[0].Id, true);
            SettingsStore.Save(path, reopened.Settings);
            var restarted = new AppController(preview: true);
            restarted.Settings.Devices = SettingsStore.Load(path).Devices;
            restarted.Scans[device] = scan;
            restarted.ApplyDetectedSelections(device, scan);
            restarted.SynchronizeMissingFiles(device);
            Require(restarted.Settings.Devices[device].SelectedEntries.SequenceEqual([available[0].Id]) &&
                    !restarted.Settings.Devices[device].DeselectedEntries.Contains(available[0].Id) &&
                    restarted.Settings.Devices[device].DeselectedEntries.Contains(available[1].Id),
                "Including a game again must persist while leaving the other saved exclusion intact.");
            // In shared mode the partner must mirror the result: the first title selected and only
            // the second excluded.
            if (sharedPartner != null) Require(restarted.Settings.Devices[sharedPartner].SelectedEntries.SequenceEqual([available[0].Id]) &&
                    restarted.Settings.Devices[sharedPartner].DeselectedEntries.SequenceEqual([available[1].Id]),
                    "Re-inclusion in the shared Atari library must update both contexts while preserving its other saved exclusion.");
        }
        // Ordinary profiles without the new explicit-exclusion key load without creating any exclusion.
        string legacyPath = Path.Combine(root, "legacy-selection.json");
        // The JSON holds only a teensy state without a DeselectedEntries key. Every loaded state
        // must come back with a non-null, empty exclusion list.
        File.WriteAllText(legacyPath, "{\"Devices\":{\"teensy\":{\"SelectedEntries\":[]}}}");
        Require(SettingsStore.Load(legacyPath).Devices.Values.All(state => state.DeselectedEntries != null && state.DeselectedEntries.Count == 0),
            "Existing profiles without explicit exclusions must load without changing their prior discovery behavior.");
    }

    /// <summary>
    /// Checks the SegaTrio offer for each of the two targets, skipping a target whose id is absent,
    /// so a catalog with neither offer passes.
    /// </summary>
    internal static void VerifyTmsSegaLibrary(IEnumerable<TitleDefinition> source) {
        var catalog = source.ToArray();
        foreach (var target in new[] { "ti99", "picoleco" }) {
            string id = target + "-segatrio";
            if (!catalog.Any(title => title.Id == id)) continue;
            var title = catalog.Single(title => title.Id == id);
            string root = target == "ti99" ? "platforms/ti99" : "platforms/picoleco";
            // The install path differs by target: ti99 uses AGI-PICO/SEGATRIO.MPE, while picoleco
            // uses SEGATRIO.MPE at the card root.
            string path = target == "ti99" ? "AGI-PICO/SEGATRIO.MPE" : "SEGATRIO.MPE";
            Require(title.Targets.SequenceEqual<string>([target]) && title.BackendRoot == root && title.BackendId == "segatrio" &&
                title.Category == "Virtual Machines" && title.SourceKind == "none" && title.SourceOptional &&
                !title.AcceptsSourceFolder && !title.RequiresDesktop && title.OutputName == "SEGATRIO.MPE",
                "Each TMS SegaTrio offer is an independent included VM with no original-file conversion route: " + id);
            // The build identity must be exactly 64 hex digits, and both the entry id and the
            // backend target must resolve for this target.
            Require(title.InstalledPaths.TryGetValue(target, out var paths) && paths.Contains(path) && title.BuildFor(target).Length == 64 &&
                title.BuildFor(target).All(Uri.IsHexDigit) && DeviceBackends.EntryId(title, target) == "segatrio" && DeviceBackends.BackendTarget(title, target) == target,
                "Each TMS SegaTrio offer retains its exact cartridge route, package path and build identity: " + id);
            // Some firmware option for the same target must list this offer's id.
            Require(EmbeddedCatalog.Firmware().Any(option => option.Target == target && option.Entries.Contains(id)),
                "Each TMS SegaTrio offer needs its selected compatible firmware admission: " + id);
        }
    }
}
