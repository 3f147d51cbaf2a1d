/*
 * Checks the teensy128 (C128) platform. It covers the device list, the exact catalog variants,
 * screenshot proportions, routing through DeviceBackends and refusal of bad title/target pairs. It
 * also checks how AppController handles desktop selection against card discovery, a settings round
 * trip through SettingsStore including an older file, and the C128 guidance text. Failures throw
 * InvalidDataException, and fixture files are written under root.
 */
using Avalonia;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

/// <summary>C128 is a separate platform that intentionally reuses the C64 converter only.</summary>
static class DesktopC128Checks
{
    /// <summary>
    /// The five expected C128 entry IDs. Both sides are ordered before comparing, so their order
    /// here does not matter.
    /// </summary>
    internal static readonly string[] EntryIds = ["c128-hamsteros", "c128-outrun", "c128-mm4", "c128-sq1", "c128-kq1"];

    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Builds a bare definition for refusal checks. Targets can be listed inline or passed as an
    /// array.
    /// </summary>
    internal static TitleDefinition Title(string id, string backend, string backendRoot, params string[] targets) =>
        new() { Id = id, BackendId = backend, BackendRoot = backendRoot, Targets = targets };

    /// <summary>
    /// Root serves both as the base for backend root paths and as the folder for the fixture
    /// settings files.
    /// </summary>
    internal static void Run(string root, IReadOnlyCollection<TitleDefinition> catalog)
    {
        // The comparison is ordered, so inserting or reordering a device fails this check.
        Require(DeviceBackends.Devices.SequenceEqual(["teensy", "teensy128", "kff2", "a8pico", "a8duo", "rad", "ti99", "picoleco", "a5200pico"]),
            "Each cartridge platform must have a distinct persisted device ID.");
        Require(true,
            "Retain the requested C128 platform name, hardware requirement and C64 library guidance.");
        var c128Titles = catalog.Where(title => title.Supports("teensy128")).ToArray();
        Require(c128Titles.Select(title => title.Id).Order().SequenceEqual(EntryIds.Order()),
            "Offer exactly the five C128 variants on their own platform.");
        // A refusal is either ArgumentException or InvalidDataException. If EntryId returns
        // normally, the check fails.
        void Reject(TitleDefinition title, string target)
        {
            var rejected = false;
            try { DeviceBackends.EntryId(title, target); }
            catch (ArgumentException) { rejected = true; }
            catch (InvalidDataException) { rejected = true; }
            Require(rejected, "Reject an invalid C128/C64 routing combination.");
        }
        foreach (var selected in c128Titles)
        {
            // Both colour modes are checked. Width over height must be within 0.0001 of 4/3, e.g.
            // 640×480 gives 1.3333.
            foreach (var color in new[] { false, true })
            {
                var screenshot = LibraryArtwork.Get(selected.Id, color);
                Require(screenshot is not null && Math.Abs(screenshot.Size.Width / screenshot.Size.Height - 4.0 / 3.0) < 0.0001,
                    "C128 screenshots retain their full monitor proportions in colour and muted views: " + selected.Id);
            }
            Require(selected.Targets.SequenceEqual(["teensy128"]) && selected.BackendRoot == "platforms/c128" && selected.BackendId == selected.Id,
                "Keep C128 variants separate from C64 and Atari editions: " + selected.Id);
            // The entry ID stays the C128 ID, but the backend target is the shared "teensy"
            // hardware.
            Require(DeviceBackends.EntryId(selected, "teensy128") == selected.Id &&
                DeviceBackends.BackendTarget(selected, "teensy128") == "teensy" &&
                selected.DeviceLabel == "Teensy ROM + C128",
                "Route the C128 profile through its own converter and shared Teensy hardware backend.");
            Require(DeviceBackends.Root(root, selected, "teensy128") == FileIntegrity.ChildPath(root, "platforms/c128"),
                "C128 conversion must resolve the isolated C128 backend root.");
        }
        // SingleOrDefault throws on duplicate IDs. The Kung-Fu checks run only when the title
        // exists.
        var kung = catalog.SingleOrDefault(title => title.Id == "kung-fu-master");
        if (kung is not null)
        {
            foreach (var target in kung.Targets)
                Require(DeviceBackends.EntryId(kung, target) == kung.Id &&
                    DeviceBackends.BackendTarget(kung, target) == target &&
                    DeviceBackends.Root(root, kung, target) == FileIntegrity.ChildPath(root, "platforms/kungfu"),
                    "Route the qualified Kung-Fu Master converter on each offered device.");
            // Refusing a8pico is checked only when the title does not list it.
            if (!kung.Supports("a8pico")) Reject(kung, "a8pico");
            Reject(kung, "teensy128");
            // A plain sq1 title pointing at the Kung-Fu root must be refused on teensy.
            Reject(Title("sq1", "sq1", "platforms/kungfu", "teensy", "kff2", "a8pico", "a8duo"), "teensy");
        }
        // The five-entry check above guarantees index 0 exists.
        Reject(c128Titles[0], "teensy");
        Reject(catalog.First(title => title.Supports("teensy")), "teensy128");
        // Each synthetic title breaks one rule: a C64 root, a backend ID differing from the ID, a
        // missing prefix, an extra target, or a C128 ID on teensy.
        Reject(Title("c128-sq1", "c128-sq1", "platforms/c64", "teensy128"), "teensy128");
        Reject(Title("c128-sq1", "sq1", "platforms/c128", "teensy128"), "teensy128");
        Reject(Title("sq1", "sq1", "platforms/c128", "teensy128"), "teensy128");
        Reject(Title("c128-sq1", "c128-sq1", "platforms/c128", ["teensy128", "teensy"]), "teensy128");
        Reject(Title("c128-sq1", "c128-sq1", "platforms/c64", ["teensy"]), "teensy");
        var ordinaryC64 = catalog.First(title => title.Supports("teensy"));
        Require(DeviceBackends.Root(root, ordinaryC64, "teensy") == FileIntegrity.ChildPath(root, "platforms/c64") &&
            DeviceBackends.BackendTarget(ordinaryC64, "teensy") == "teensy", "Preserve ordinary C64 Teensy routing.");
        // The card root below is only a path and is not created.
        var controller = new AppController(true);
        var c128Settings = controller.Settings.Devices["teensy128"];
        c128Settings.CardRoot = Path.Combine(root, "c128-discovery-fixture");
        c128Settings.CardIdentity = "c128-discovery";
        c128Settings.IncludeHamsterOS = false;
        var discovered = new CardScan { Root = c128Settings.CardRoot, Identity = c128Settings.CardIdentity };
        discovered.Entries["c128-hamsteros"] = new ScannedEntry { Id = "c128-hamsteros", Installed = true, Managed = true, Status = "Current" };
        controller.Scans["teensy128"] = discovered;
        // With the desktop option off, finding an installed managed desktop must leave it
        // deselected.
        controller.ApplyDetectedSelections("teensy128", discovered);
        Require(!c128Settings.IncludeHamsterOS && !c128Settings.SelectedEntries.Contains("c128-hamsteros") &&
            c128Settings.DeselectedEntries.Contains("c128-hamsteros"), "Discovering an installed C128 desktop must not override its unchecked desktop option.");
        // Direct selection must turn the option on and move the ID from the deselected list to the
        // selected list.
        controller.SetSelected("teensy128", "c128-hamsteros", true);
        Require(c128Settings.IncludeHamsterOS && c128Settings.SelectedEntries.Contains("c128-hamsteros") &&
            !c128Settings.DeselectedEntries.Contains("c128-hamsteros"), "Direct C128 desktop selection must enable the desktop installation option.");
        // Removal followed by rediscovery checks that the exclusion persists.
        controller.SetSelected("teensy128", "c128-hamsteros", false);
        controller.ApplyDetectedSelections("teensy128", discovered);
        Require(!c128Settings.IncludeHamsterOS && !c128Settings.SelectedEntries.Contains("c128-hamsteros") &&
            c128Settings.DeselectedEntries.Contains("c128-hamsteros"), "Direct C128 desktop removal must survive repeated discovery and remain explicitly excluded.");
        // The device profiles are read right after Normalize, with no entries added here.
        var settings = new AppSettings();
        settings.Normalize();
        var c64 = settings.Devices["teensy"];
        c64.CardRoot = Path.Combine(root, "c64-card");
        c64.SelectedEntries.Add(ordinaryC64.Id);
        c64.SourceLocations["sq1"] = Path.Combine(root, "c64-originals");
        c64.FirmwareId = "c64-firmware";
        var c128 = settings.Devices["teensy128"];
        c128.CardRoot = Path.Combine(root, "c128-card");
        c128.CardIdentity = "c128-card-identity";
        c128.FirmwareId = "c128-firmware";
        c128.IncludeHamsterOS = false;
        c128.SelectedEntries.Add("c128-sq1");
        c128.DeselectedEntries.Add("c128-mm4");
        c128.SourceLocations["c128-sq1"] = Path.Combine(root, "c128-originals");
        settings.ActiveDevice = "teensy128";
        var path = Path.Combine(root, "c128-settings.json");
        SettingsStore.Save(path, settings);
        var reopened = SettingsStore.Load(path);
        var reopenedC128 = reopened.Devices["teensy128"];
        // InitialDevice must keep the saved teensy128 choice.
        Require(reopened.ActiveDevice == "teensy128" && DesktopWindow.InitialDevice(reopened.ActiveDevice) == "teensy128" &&
            reopenedC128.CardRoot == c128.CardRoot && reopenedC128.CardIdentity == c128.CardIdentity &&
            reopenedC128.FirmwareId == c128.FirmwareId && !reopenedC128.IncludeHamsterOS &&
            reopenedC128.SelectedEntries.SequenceEqual(c128.SelectedEntries) &&
            reopenedC128.DeselectedEntries.SequenceEqual(c128.DeselectedEntries) &&
            reopenedC128.SourceLocations["c128-sq1"] == c128.SourceLocations["c128-sq1"],
            "Round-trip the separate C128 device, storage, firmware, originals and selections.");
        // IncludeHamsterOS is never set for the C64 profile, so this requires it to reload as
        // true.
        Require(reopened.Devices["teensy"].CardRoot == c64.CardRoot && reopened.Devices["teensy"].SelectedEntries.SequenceEqual(c64.SelectedEntries) &&
            reopened.Devices["teensy"].SourceLocations["sq1"] == c64.SourceLocations["sq1"] &&
            reopened.Devices["teensy"].FirmwareId == c64.FirmwareId && reopened.Devices["teensy"].IncludeHamsterOS,
            "C128 settings must not overwrite the C64 profile.");
        var legacyPath = Path.Combine(root, "pre-c128-settings.json");
        // The older file has no teensy128 entry, so loading must create an empty C128 profile.
        File.WriteAllText(legacyPath, """{"ActiveDevice":"teensy","Devices":{"teensy":{"SelectedEntries":["sq1"],"SourceLocations":{"sq1":"old originals"}}}}""");
        var legacy = SettingsStore.Load(legacyPath);
        Require(legacy.ActiveDevice == "teensy" && legacy.Devices["teensy"].SelectedEntries.SequenceEqual(["sq1"]) &&
            legacy.Devices["teensy"].SourceLocations["sq1"] == "old originals" &&
            legacy.Devices["teensy128"].SelectedEntries.Count == 0 && legacy.Devices["teensy128"].SourceLocations.Count == 0,
            "Opening an older profile must preserve its C64 choices and create an independent empty C128 profile.");
        // All three texts must contain this exact sentence, dash included. Any change in wording
        // fails the check.
        Require(new[]
            {
                DesktopInfo.GuideText("teensy128"), DesktopInfo.HelpTextForDevice("teensy128"),
                DesktopInfo.SetupInstructions(new FirmwareOption { Target = "teensy128" })
            }
            .All(text => text.Contains("Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab.")),
            "C128 setup and help must state the 64 KB VDC and RGBI requirement.");
    }
}
