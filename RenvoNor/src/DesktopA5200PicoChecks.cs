/*
 * Runs consistency checks for the a5200pico platform against a title catalog. It covers catalog
 * filtering, edition IDs and routing, the firmware option's entries, BOOTDIAG text parsing and
 * which firmware files get copied. Each failed check throws InvalidDataException with its message,
 * so the first failure ends the run. The parsed diagnostic report is changed in place between the
 * install-file checks, so their order matters.
 */
using Avalonia;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

/// <summary>A5200Pico reuses the PicoADuo host path but keeps its distinct platform family and edition identity.</summary>
static class DesktopA5200PicoChecks
{
    internal static void Run(IReadOnlyCollection<TitleDefinition> catalog)
    {
        // The first false condition throws at once; failures are not collected.
        void Require(bool value, string message)
        {
            if (!value) throw new InvalidDataException(message);
        }
        // Titles without a5200pico support, loaded from the temp directory, must produce an empty
        // search catalog for that platform.
        Require(GameSearchCatalog.Load(Path.GetTempPath(), catalog.Where(title => !title.Supports("a5200pico")), "a5200pico").Count == 0,
            "A predecessor catalog does not require absent A5200Pico source metadata.");
        // Sorting by BackendId makes the next sequence comparison independent of catalog order.
        var editions = catalog.Where(title => title.Supports("a5200pico")).OrderBy(title => title.BackendId).ToArray();
        // With no a5200pico editions, every later check is skipped, including the firmware and
        // diagnostic ones.
        if (editions.Length == 0) return;
        Require(editions.Select(title => title.BackendId).SequenceEqual(["doom", "outrun", "tritari"]),
            "A5200Pico offers its resident Tritari launcher and the matching Doom and OutRun editions.");
        foreach (var title in editions)
        {
            // The ID must be the prefix plus the backend, e.g. backend "doom" gives
            // "a5200pico-doom", and a5200pico must be the only target.
            Require(title.Id == "a5200pico-" + title.BackendId && title.Targets.SequenceEqual(["a5200pico"]) &&
                title.BackendRoot == "platforms/a5200pico" && title.DeviceLabel == "A5200Pico",
                "A5200Pico editions retain their own target and converter mapping.");
            Require(DeviceBackends.EntryId(title, "a5200pico") == title.BackendId &&
                DeviceBackends.BackendTarget(title, "a5200pico") == "a5200pico",
                "A5200Pico exports use their selected cartridge backend.");
            // Only an ArgumentException counts as a refusal; any other exception escapes Run.
            foreach (var device in DeviceBackends.Devices.Where(device => device != "a5200pico"))
            {
                var refused = false;
                try { DeviceBackends.EntryId(title, device); }
                catch (ArgumentException) { refused = true; }
                Require(refused, "An A5200Pico title must reject other cartridge targets.");
            }
        }
        // Single throws unless exactly one firmware option targets a5200pico.
        var option = EmbeddedCatalog.Firmware().Single(item => item.Target == "a5200pico");
        // Both lists are ordered before comparing, so the entries must match the edition IDs in
        // any order.
        Require(option.Entries.Order().SequenceEqual(editions.Select(title => title.Id).Order()) &&
            !option.RequiresDesktop && !option.SupportsDesktop && option.BuiltInEntries.Length == 0,
            "A5200Pico firmware admits three entries with its own resident launcher.");
        // A 64-character build value that differs from the option's build, standing in for a
        // firmware hash that does not match.
        var foreignBuild = new string('a', 64);
        var diagnostic = "PIPICO5200-DIAGNOSTIC=1\nPlatform=pipicoa5200\n[Status]\nTarget=P516\nBoard=pipicoA5200-RP2040-16MiB\nFirmwareVersion=0.3.10\nCurrentFirmwareSha256=" + foreignBuild + "\nStartupMode=USB_STORAGE\nProtectedBootVerified=1\nCurrentRecoveryPages=0\n[/Status]\n[StorageDiagnostic]\nStartupMode=USB_STORAGE\nStorageStatus=DISK READY\n[/StorageDiagnostic]\n";
        // The check requires Parse to report Platform "a5200pico" even though the text says
        // otherwise, to take FirmwareBuild from CurrentFirmwareSha256, and to give a non-live
        // report.
        var saved = A5200PicoSupport.Parse(diagnostic);
        Require(saved.HasFirmwareIdentity && saved.Get("FirmwareBuild") == foreignBuild &&
            saved.Get("Platform") == "a5200pico" && saved.Get("RecoveryState") == "ready" && !saved.Live,
            "BOOTDIAG identifies the saved A5200Pico firmware state.");
        // Each variant changes one thing: a different Target, a duplicated recovery-pages line,
        // nonzero recovery pages, or unverified protected boot.
        Require(!A5200PicoSupport.Parse(diagnostic.Replace("P516", "P515")).HasFirmwareIdentity &&
            !A5200PicoSupport.Parse(diagnostic.Replace("CurrentRecoveryPages=0", "CurrentRecoveryPages=0\nCurrentRecoveryPages=1")).HasFirmwareIdentity &&
            A5200PicoSupport.Parse(diagnostic.Replace("CurrentRecoveryPages=0", "CurrentRecoveryPages=1")).Get("RecoveryState") == "unverified" &&
            A5200PicoSupport.Parse(diagnostic.Replace("ProtectedBootVerified=1", "ProtectedBootVerified=0")).Get("RecoveryState") == "unverified",
            "Wrong board identities, duplicate diagnostic fields and unfinished recovery cannot authorize an update.");
        // Matching the option's build and version makes the report look current, so no files
        // should be returned.
        saved.Values["FirmwareBuild"] = option.FirmwareBuild;
        saved.Values["FirmwareVersion"] = option.FirmwareVersion;
        Require(AppController.FirmwareInstallFiles("a5200pico", option, saved, null, null).Count == 0,
            "An already matching A5200Pico firmware needs no copied update.");
        // Only the build now differs, because the version keeps the option's value from above.
        saved.Values["FirmwareBuild"] = foreignBuild;
        var normal = AppController.FirmwareInstallFiles("a5200pico", option, saved, null, null);
        Require(normal.Count == 1 && normal[0].Destination == "FIRMWARE.UPD" &&
            normal.All(file => !file.Destination.EndsWith(".uf2", StringComparison.OrdinalIgnoreCase)),
            "Normal A5200Pico storage receives only its checked root update.");
        var rejected = false;
        // An empty report has no firmware identity, and it must raise IOException rather than
        // return files.
        try { AppController.FirmwareInstallFiles("a5200pico", option, new FirmwareReport(), null, null); }
        catch (IOException) { rejected = true; }
        Require(rejected, "First installation requires the explicit matching BOOTSEL factory route.");
    }
}
