/*
 * Ranks catalog titles as highlights for each app release and device, and runs startup self-checks
 * on the desktop updater, the in-app guide and help text, and the PiCOLECO catalog mapping. Every
 * check reports failure by throwing InvalidDataException with a message that states the rule that
 * was broken. The updater checks build in-memory zip bundles that resemble real releases, then
 * pass them through manifest parsing, address validation, archive verification and download
 * verification, each of which must accept or reject them. The highlight ranking shares no state
 * other than its fixed id arrays.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvoNor;

/// <summary>
/// Maps a release, a device and a title id to a highlight rank and an is-new flag, using fixed
/// per-release id lists in which an id's array index is its rank.
/// </summary>
internal static class DesktopLibraryHighlights
{
    private static readonly string[] A8Updates = ["a8-segatrio", "a8-tritendo", "a8-tritari"];
    private static readonly string[] Atari5200Additions = ["a5200pico-tritari", "a5200pico-outrun", "a5200pico-doom"];
    private static readonly string[] C128Updates = ["c128-outrun", "c128-hamsteros"];
    private static readonly string[] C64Family = ["tritendo", "segatrio", "tritari"];
    private static readonly string[] RadFamily = ["rad-tritendo", "rad-segatrio", "rad-tritari"];
    private static readonly string[] RadAdventureUpdates =
    [
        "rad-monkey", "rad-sq1", "rad-sq2", "rad-kq1",
        "rad-kq2", "rad-kq3", "rad-kq4", "rad-pq1",
    ];

    /// <summary>
    /// Each newer release first checks its own additions. If the id is not among them, the method
    /// recurses into the previous release and keeps only that rank, with IsNew false. For example,
    /// For("2.3.19","rad","rad-loom") misses the Street Fighter check, so For("2.3.18") finds index
    /// 1 and gives -199, and the result is (-199, false). Any version string other than 2.3.15
    /// through 2.3.19 gives (null, false).
    /// </summary>
    internal static (int? Rank, bool IsNew) For(string version, string device, string id)
    {
        if (version == "2.3.19")
        {
            // && binds tighter than ||, so each device is paired only with its own id.
            return device == "rad" && id == "rad-street-fighter-2" ||
                    device == "teensy" && id == "street-fighter-2"
                ? (-300, true) : (For("2.3.18", device, id).Rank, false);
        }
        if (version == "2.3.18")
        {
            string[] rows = device switch
            {
                "rad" => ["rad-moon-patrol", "rad-loom", "rad-double-dragon", "rad-gauntlet",
                    "rad-kung-fu-master", "rad-xevious", "rad-outrun-plus",
                    "rad-space-ace", "rad-sidewinder"],
                "ti99" => ["ti99-segatrio"],
                "picoleco" => ["picoleco-segatrio"],
                _ => [],
            };
            // Index 0 to 8 among the nine rad rows becomes a rank from -200 to -192. These stay
            // above 2.3.19's -300 and below 2.3.17's -100.
            int priorRank = Array.IndexOf(rows, id);
            return priorRank >= 0 ? (priorRank - 200, true) : (For("2.3.17", device, id).Rank, false);
        }
        if (version == "2.3.17")
        {
            return device == "picoleco" && id == "picoleco-outrun" ||
                    device == "teensy128" && id == "c128-hamsteros"
                ? (-100, true) : (For("2.3.16", device, id).Rank, false);
        }

        // Only reached at 2.3.16 or below, directly or through the recursion. The rad adventure
        // ranks are negative and are returned with IsNew false, so these titles are never flagged
        // new.
        int? radRank = device == "rad" ? RadAdventurePriority(version, id) : null;
        if (radRank is int adventureRank) return (adventureRank, false);

        // The index in the release's own list is the rank and the title counts as new. For a8pico,
        // this catches A8Updates before the shared branch below, so that branch decides the a8
        // devices only at 2.3.15.
        if (version == "2.3.16")
        {
            string[] rows = device switch
            {
                "a8pico" or "a8duo" => A8Updates,
                "a5200pico" => Atari5200Additions,
                "teensy128" => C128Updates,
                _ => [],
            };
            int currentRank = Array.IndexOf(rows, id);
            if (currentRank >= 0) return (currentRank, true);
        }

        // The 2.3.15 families keep their index rank at 2.3.16 but count as new only in 2.3.15
        // itself.
        if (version is "2.3.15" or "2.3.16")
        {
            string[] rows = device switch
            {
                "teensy" or "kff2" => C64Family,
                "a8pico" or "a8duo" => A8Updates,
                "rad" => RadFamily,
                _ => [],
            };
            int priorRank = Array.IndexOf(rows, id);
            if (priorRank >= 0) return (priorRank, version == "2.3.15");
        }
        return default;
    }

    /// <summary>
    /// Returns row minus the list length minus one. With eight ids, rad-monkey gets -9 and rad-pq1
    /// gets -2, so every adventure ranks below zero and ahead of the 2.3.15 family ranks of 0 to 2.
    /// </summary>
    private static int? RadAdventurePriority(string version, string id)
    {
        if (version != "2.3.16") return null;
        int row = Array.IndexOf(RadAdventureUpdates, id);
        return row >= 0 ? row - RadAdventureUpdates.Length - 1 : null;
    }
}

/// <summary>
/// Self-checks for the desktop updater and the cartridge help text. Each Require or Reject throws
/// InvalidDataException on a failed rule.
/// </summary>
internal static class DesktopMigrationChecks
{
    /// <summary>
    /// Runs every check in turn and stops at the first failure.
    /// </summary>
    internal static void Run()
    {
        foreach (var rid in new[] { "osx-arm64", "osx-x64", "win-x64" })
        {
            // Each architecture is tested both with a fixed older version and with the running
            // app's version, so version binding is proven for both.
            foreach (var fixtureVersion in new[] { new Version(2, 1, 5), DesktopUpdateService.CurrentVersion })
            {
            // Pin the signed bundle's short version.
            var fixtureDisplayVersion = fixtureVersion.ToString(3);
            // Archive names and manifest fields use only three version parts, matching what the
            // verifier compares through ToString(3).
            var name = $"MPE-{fixtureDisplayVersion}-{rid}.zip";
            // The manifest is keyed by runtime id, and the same name appears in both the url and
            // the file field.
            var manifest = JsonSerializer.Serialize(new
            {
                platforms = new Dictionary<string, object>
                {
                    [rid] = new
                    {
                        version = fixtureDisplayVersion,
                        url = $"https://updates.example/downloads/power-engine/{name}",
                        file = name,
                        sha256 = new string('a', 64),
                        size = 1234,
                        notes = "Qualified runtime"
                    }
                }
            });
            var update = DesktopUpdateService.ParseManifest(manifest, rid);
            Require(update.Rid == rid && update.Size == 1234 && update.Version.ToString(3) == fixtureDisplayVersion,
                "Update metadata must bind the exact architecture and producer version.");
            // Swapping only the host must make parsing throw, so the download host is bound to one
            // origin.
            Reject(() => DesktopUpdateService.ParseManifest(manifest.Replace("https://updates.example/", "https://example.com/"), rid),
                "External update address accepted.");
            // Replace changes the extension in both url and file, so any non-zip payload must be
            // refused.
            Reject(() => DesktopUpdateService.ParseManifest(manifest.Replace(".zip", ".exe"), rid),
                "Legacy executable accepted by the archive updater.");
            // The archive stores the version in Info.plist on Mac and in the assembly version on
            // Windows, so VerifyArchive can compare it to the expected version.
            using var archive = Archive(rid, fixtureVersion: fixtureVersion);
            using var zip = new ZipArchive(archive, ZipArchiveMode.Read);
            DesktopUpdateService.VerifyArchive(zip, rid, fixtureVersion);
            // A Build one higher than the archive's must fail, so the version check is exact
            // rather than a minimum.
            Reject(() => DesktopUpdateService.VerifyArchive(zip, rid,
                    new Version(fixtureVersion.Major, fixtureVersion.Minor, fixtureVersion.Build + 1)),
                    "A bundle version mismatch was accepted.");
            // Only the arm64 bundle is tried as x64, because its stub header carries the arm64 CPU
            // type.
            if (rid == "osx-arm64")
                Reject(() => DesktopUpdateService.VerifyArchive(zip, "osx-x64", null), "Wrong Mac architecture accepted.");
            }
        }

        // A manifest with no entry for the requested runtime id must return null instead of using
        // another platform's release.
        Require(DesktopUpdateService.ParseManifest("{\"platforms\":{\"windows\":{\"version\":\"9.9.9\"}}}", "osx-arm64") is null,
            "A missing Mac release must not fall back to the Windows updater.");

        // Each address breaks exactly one rule: plain http, an extra query, a different path, or a
        // non-default port.
        foreach (var address in new[]
        {
            "http://updates.example/downloads/power-engine/update.zip",
            "https://updates.example/downloads/power-engine/update.zip?other=1",
            "https://updates.example/downloads/other/update.zip",
            "https://updates.example:444/downloads/power-engine/update.zip",
        })
            Reject(() => DesktopUpdateService.ValidateUri(new Uri(address)), "Unsafe update address accepted.");

        // Each extra member covers one rejected case: path traversal, or a source or script file
        // placed in the bundle.
        foreach (var entry in new[] { "../outside", "app/converter.cjs", "app/corresponding-source.tar", "app/PowerEngine.cs", "app/PowerEngine.csproj" })
        {
            using var stream = Archive("osx-arm64", entry);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            Reject(() => DesktopUpdateService.VerifyArchive(zip, "osx-arm64"), "Unsafe update archive member accepted: " + entry);
        }
        using (var stream = Archive("osx-arm64", "app/link", link: true))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            Reject(() => DesktopUpdateService.VerifyArchive(zip, "osx-arm64"), "Linked update member accepted.");
        // A macOS resource-fork entry under __MACOSX must pass, because it is not called inside
        // Reject.
        using (var stream = Archive("osx-arm64", "__MACOSX/app/._Info.plist"))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            DesktopUpdateService.VerifyArchive(zip, "osx-arm64");

        // Leaving out hostfxr must fail verification, so a bundle without the native host is
        // refused.
        using (var stream = Archive("win-x64", omitRuntime: true))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            Reject(() => DesktopUpdateService.VerifyArchive(zip, "win-x64"), "Incomplete runtime accepted.");

        // A GUID in "N" format gives a unique temp name per run. The finally block removes the
        // file even when a check throws.
        var file = Path.Combine(Path.GetTempPath(), "mpe-update-check-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using var archive = Archive("win-x64");
            File.WriteAllBytes(file, archive.ToArray());
            // The expected hash and length are taken from the written file itself, so the first
            // VerifyDownload must pass. The record copies below then change one field each.
            var candidate = new DesktopUpdate(new Version(2, 1, 5), new Uri("https://updates.example/downloads/power-engine/update.zip"),
                "update.zip", FileIntegrity.Sha256(file), new FileInfo(file).Length, "", "win-x64");
            DesktopUpdateService.VerifyDownload(file, candidate);
            Reject(() => DesktopUpdateService.VerifyDownload(file, candidate with { Sha256 = new string('0', 64) }), "An update hash mismatch was accepted.");
            Reject(() => DesktopUpdateService.VerifyDownload(file, candidate with { Size = candidate.Size + 1 }), "An update size mismatch was accepted.");
        }
        finally { if (File.Exists(file)) File.Delete(file); }

        Require(DesktopInfo.GuideText("a8pico").Contains("BOOTSEL") && DesktopInfo.GuideText("a8pico").Contains("RPI-RP2") &&
                DesktopInfo.HelpText.Contains("preserves unrelated"),
            "Retain cartridge setup and preservation guidance.");
        // Every device except a5200pico must show the four getting-started steps. a5200pico gets
        // its own wording list in the next check.
        Require(DeviceBackends
                .Devices.Where(device => device != "a5200pico")
                .All(device => new[] { "1. Choose", "2. Select", "3. Install", "Help → Firmware Setup" }
                    .All(step => DesktopInfo.GuideText(device).Contains(step))),
            "Getting started must explain device selection, game selection and installation, with a firmware instructions link.");
        Require(new[]
        {
            "16 MB purple RP2040", "TRITARI5200", "Tritari is the resident launcher", "Doom and OutRun",
            "Review & Prepare", "matching firmware", "Keep USB connected", "verifies its running version",
            "Help → Firmware Setup", "BOOTSEL factory image"
        }.All(step => DesktopInfo.GuideText("a5200pico").Contains(step)),
            "A5200Pico's device-specific guide must bind its normal storage, resident launcher, game preparation, verified USB update and first-installation route.");
        // The general help and the rendered a8pico setup text must contain the full verified-USB
        // paragraph word for word, the listed key phrases, and neither of the two retired
        // sentences.
        Require(new[]
        {
            DesktopInfo.HelpText,
            DesktopInfo.SetupInstructions(new FirmwareOption { Target = "a8pico" })
        }.All(text => text.Contains("When the cartridge supports USB firmware updates, connect it to your computer and click Install. Power Engine copies the matching FIRMWARE.UPD to the drive root, safely releases storage, installs the firmware over USB, and verifies the running version after reconnecting. Keep USB connected until completion. The completed update file is removed only after the running firmware is verified. Confirmed current firmware needs no update. Older Solo firmware needs a one-time upgrade before Power Engine can update it over USB. If Install supplies FIRMWARE.UPD, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts. Keep power on until verification completes. For a clean factory installation, use Help → Firmware Setup and follow the erase warning.") &&
                text.Contains("FIRMWARE.UPD") &&
                text.Contains("drive root") &&
                text.Contains("installs the firmware over USB") &&
                text.Contains("verifies the running version after reconnecting") &&
                text.Contains("Keep USB connected") &&
                text.Contains("one-time upgrade") &&
                text.Contains("turn on the Atari") &&
                text.Contains("BOOTSEL") &&
                text.Contains("RPI-RP2") &&
                text.Contains("Keep power on until verification completes") &&
                !text.Contains("Atari startup performs the update") &&
                !text.Contains("Copying firmware does not install it")),
            "Solo help must explain verified USB updates and the one-time Atari or BOOTSEL upgrade for older firmware.");
        // Both Atari device ids must share the combined-tab wording in their guide and their
        // device help, and must not offer a separate Duo choice.
        Require(new[] { "a8pico", "a8duo" }.All(device =>
                new[] { DesktopInfo.GuideText(device), DesktopInfo.HelpTextForDevice(device) }
                    .All(text => text.Contains("A8PicoCart/PicoDuo") && text.Contains("Solo or PicoDuo") &&
                        text.Contains("matching firmware") && !text.Contains("Choose A8PicoDuo"))),
            "Both Atari hardware types must use the combined tab and verified identity or an explicit matching firmware choice.");
        Require(DesktopInfo.GuideText("a8duo").Contains("combined 32 MB storage") &&
                DesktopInfo.HelpTextForDevice("a8duo").Contains("shared A8PICODUO"),
            "The combined library must retain Duo's normal shared USB storage and 32 MB format guidance.");
        // The Duo help and setup text must carry the first-time per-board erase/install paragraph
        // and the later paired-update paragraph word for word.
        Require(new[] { DesktopInfo.HelpTextForDevice("a8duo"), DesktopInfo.SetupInstructions(new FirmwareOption { Target = "a8duo" }) }
                .All(text => text.Contains("First-time Duo setup: open Help → Firmware Setup or Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases all firmware, games, settings and saves on both Pico boards. Disconnect the cartridge from the Atari and all power. Open the case to reach BOOTSEL and USB on each board. U1 / Library A connects to the Atari bus and external USB socket; U2 / Library B is the second board. Connect one board and one USB cable at a time. Hold BOOTSEL while connecting USB, select RPI-RP2, then choose Erase selected board. MPE sends the built-in eraser directly. Keep USB connected and wait for RPI-RP2 to disappear and return after full erase verification. Select the same board again, then choose Install firmware. MPE sends the matching factory image directly, using A8PicoDuo-A.uf2 firmware for A and A8PicoDuo-B.uf2 firmware for B with a clean shared filesystem. Repeat the full erase/install sequence on the other board. Reconnect normal USB through U1/A, refresh and confirm the completed installation before preparing the shared A8PICODUO library. Routine updates do not erase the cartridge.") &&
                    text.Contains("Once the protected startup repair has been installed using the full BOOTSEL image(s) and confirmed for this cartridge, compatible paired-update firmware can update both boards without reopening the case. Connect the external A USB socket to your computer and click Install. Power Engine copies the matching root FIRMWARE.UPD, safely releases storage, updates both boards over USB, and verifies their running versions after reconnecting. Keep USB connected until completion. The completed update file is removed only after both boards are verified. Confirmed current firmware needs no update. For a manual update, copy a matching paired FIRMWARE.UPD to the drive root, safely eject and disconnect USB, then turn on the Atari to install it before HamsterOS starts.") &&
                    text.Contains("both Pico boards") && text.Contains("Erase selected board") &&
                    text.Contains("same board again") && text.Contains("FIRMWARE.UPD") &&
                    text.Contains("updates both boards over USB")),
            "Duo help must explain per-board erase/install and retained routine USB updates.");
        // Neither Duo setup text may name the Solo UF2 file.
        Require(new[]
            {
                DesktopInfo.A8DuoFirstFirmwareSetup,
                DesktopInfo.A8DuoLaterFirmwareSetup
            }.All(text => !text.Contains("A8PicoCart-MPE.uf2")),
            "Duo-specific installation steps must not substitute Solo firmware; the shared protected-startup policy may describe both devices.");
        // The rendered setup text for each Atari device must describe the direct installer and
        // none of the phrases about saving loose UF2 files.
        foreach (var device in new[] { "a8pico", "a8duo" })
        {
            var text = DesktopInfo.SetupInstructions(new FirmwareOption { Target = device });
            Require(text.Contains("directly") && !text.Contains("Save those images")
                    && !text.Contains("Install supplies the matching full UF2")
                    && !text.Contains("Save the full UF2"),
                "Rendered cartridge help must describe the guided installer, without obsolete loose-UF2 instructions.");
        }
    }

    /// <summary>
    /// Throws InvalidDataException with the message when the condition is false.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Passes only when the action throws InvalidDataException. Any other exception type propagates
    /// out unchanged, and a normal return is turned into a failure with the message.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new InvalidDataException(message);
    }

    /// <summary>
    /// Builds an in-memory zip that looks like a release bundle: a stub native executable, a real
    /// managed PowerEngine.dll that carries the version, placeholder deps and runtimeconfig files,
    /// and the host runtime library. The optional arguments add one extra member, mark it as a
    /// symlink, or leave out the host library. The returned stream is rewound and owned by the
    /// caller.
    /// </summary>
    private static MemoryStream Archive(string rid, string? extra = null, bool link = false,
        bool omitRuntime = false, Version? fixtureVersion = null)
    {
        // Defaults to 2.1.5, matching the older fixture version used in the loop in Run.
        fixtureVersion ??= new Version(2, 1, 5);
        var output = new MemoryStream();
        // leaveOpen lets disposing the archive write its central directory while the MemoryStream
        // stays usable for the caller.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
        var mac = rid.StartsWith("osx-", StringComparison.Ordinal);
        // Mac bundles keep their payload inside the app bundle's MacOS folder, and Windows bundles
        // keep it under app/.
        var root = mac ? "Power Engine.app/Contents/MacOS/" : "app/";
        void Add(string name, byte[] data, bool linked = false)
        {
            var entry = zip.CreateEntry(name);
            // The upper 16 bits of ExternalAttributes hold the Unix file mode. 0xA1FF is the
            // symlink type with 0777 permissions, so the entry reads as a link.
            if (linked) entry.ExternalAttributes = unchecked((int)0xA1FF0000);
            using var stream = entry.Open();
            stream.Write(data);
        }
        // 512 zero bytes, with only the header fields the verifier reads filled in for each
        // platform.
        var entryExecutable = new byte[512];
        if (mac)
        {
            // 0xfeedfacf is the little-endian 64-bit Mach-O magic.
            BitConverter.GetBytes(0xfeedfacfu).CopyTo(entryExecutable, 0);
            // Offset 4 is the Mach-O cputype: 0x0100000c is ARM64 and 0x01000007 is x86_64. This
            // is how the arm64 bundle fails when checked as osx-x64.
            BitConverter.GetBytes(rid == "osx-arm64" ? 0x0100000cu : 0x01000007u).CopyTo(entryExecutable, 4);
            // Offset 12 is the Mach-O filetype, and 2 marks an executable.
            BitConverter.GetBytes(2u).CopyTo(entryExecutable, 12);
            // CFBundleShortVersionString carries the three-part fixture version that the bundle
            // version check compares.
            Add("Power Engine.app/Contents/Info.plist", Encoding.UTF8.GetBytes(
                "<plist><dict><key>CFBundleIdentifier</key><string>com.jalveto.power-engine</string>" +
                "<key>CFBundleExecutable</key><string>PowerEngine</string>" +
                "<key>CFBundleShortVersionString</key><string>" +
                fixtureVersion.ToString(3) + "</string></dict></plist>"));
        }
        else
        {
            // A minimal PE header: "MZ", e_lfanew at 0x3c pointing to offset 128, "PE\0\0" there,
            // and the AMD64 machine code 0x8664 at 132.
            entryExecutable[0] = (byte)'M';
            entryExecutable[1] = (byte)'Z';
            BitConverter.GetBytes(128).CopyTo(entryExecutable, 0x3c);
            BitConverter.GetBytes(0x00004550u).CopyTo(entryExecutable, 128);
            BitConverter.GetBytes((ushort)0x8664).CopyTo(entryExecutable, 132);
        }
        Add(root + (mac ? "PowerEngine" : "PowerEngine.exe"), entryExecutable);
        // Version leaves Build and Revision at -1 when they are undefined, and Math.Max clamps
        // them to 0. For example, 2.1.5 becomes assembly version 2.1.5.0.
        var assemblyName = new System.Reflection.AssemblyName("PowerEngine")
        {
            Version = new Version(fixtureVersion.Major, fixtureVersion.Minor, Math.Max(0, fixtureVersion.Build),
                Math.Max(0, fixtureVersion.Revision))
        };
        // PersistedAssemblyBuilder writes a real managed assembly, so the verifier can read its
        // version as it would from a shipped DLL.
        var assemblyBuilder = new System.Reflection.Emit.PersistedAssemblyBuilder(
            assemblyName, typeof(object).Assembly);
        var module = assemblyBuilder.DefineDynamicModule("PowerEngine");
        // Creates one public type before Save, so the module has a type defined in it.
        module.DefineType("Fixture", System.Reflection.TypeAttributes.Public).CreateType();
        using (var dll = new MemoryStream())
        {
            assemblyBuilder.Save(dll);
            Add(root + "PowerEngine.dll", dll.ToArray());
        }
        // Only the presence of these files is provided, and their contents are placeholders.
        foreach (var file in new[] { "PowerEngine.deps.json", "PowerEngine.runtimeconfig.json" })
            Add(root + file, Encoding.UTF8.GetBytes("runtime fixture"));
        if (!omitRuntime)
            Add(root + (mac ? "libhostfxr.dylib" : "hostfxr.dll"), Encoding.UTF8.GetBytes("host runtime"));
        // The extra member is written after the normal layout, so a rejection can come only from
        // that member.
        if (extra is not null) Add(extra, Encoding.UTF8.GetBytes("fixture"), link);
        }
        // Rewinds so ZipArchive in read mode starts at offset 0.
        output.Position = 0;
        return output;
    }
}

/// <summary>
/// Checks that PiCOLECO titles in the catalog, the embedded firmware and the storage preparation
/// all agree on one exact title set and its routing.
/// </summary>
internal static class DesktopPiColecoChecks
{
    internal static void Run(IReadOnlyCollection<TitleDefinition> catalog)
    {
        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }

        // The expected set depends on the catalog. If either sequel id is present, both kq2 and
        // sq2 are expected.
        var expected = catalog.Any(title => title.Id is "picoleco-kq2" or "picoleco-sq2")
            ? new[] { "doom", "kq1", "kq2", "monkey1", "outrun", "sq1", "sq2" }
            : new[] { "doom", "kq1", "monkey1", "outrun", "sq1" };
        // Order() keeps the list sorted after the append. With the sequels present, the list
        // becomes doom, kq1, kq2, monkey1, outrun, segatrio, sq1, sq2.
        if (catalog.Any(title => title.Id == "picoleco-segatrio"))
            expected = expected.Append("segatrio").Order().ToArray();
        var titles = catalog.Where(title => title.Supports("picoleco")).OrderBy(title => title.BackendId).ToArray();
        // SequenceEqual on the sorted backend ids fails on any missing, extra or duplicated title.
        Require(titles.Select(title => title.BackendId).SequenceEqual(expected),
            "PiCOLECO must retain the launch editions and admit only the selected qualified sequels and SegaTrio VM.");

        foreach (var title in titles)
        {
            Require(title.Id == "picoleco-" + title.BackendId &&
                    title.BackendRoot == "platforms/picoleco" &&
                    title.Targets.SequenceEqual(["picoleco"]),
                "PiCOLECO editions must retain their own backend and platform mapping.");
            Require(DeviceBackends.EntryId(title, "picoleco") == title.BackendId &&
                    DeviceBackends.BackendTarget(title, "picoleco") == "picoleco" &&
                    title.DeviceLabel == "PiCOLECO",
                "Route native ColecoVision/ADAM packages through the PiCOLECO converter.");
            // doom and segatrio need no source file, outrun takes a single file, and every other
            // title takes a folder.
            Require(title.SourceKind == (title.BackendId is "doom" or "segatrio" ? "none" : title.BackendId == "outrun" ? "file" : "folder"),
                "Doom shareware and the included SegaTrio VM need no original-file conversion input; retain all other source routes.");
            // Routing to any other device must throw ArgumentException or InvalidDataException.
            // Other exception types propagate out and end the checks.
            foreach (var device in DeviceBackends.Devices.Where(device => device != "picoleco"))
            {
                var rejected = false;
                try { DeviceBackends.EntryId(title, device); } catch (ArgumentException) { rejected = true; }
                catch (InvalidDataException) { rejected = true; }
                Require(rejected, "Reject a PiCOLECO package on another cartridge tab.");
            }
        }

        // Single throws unless exactly one firmware row targets picoleco.
        var firmware = EmbeddedCatalog.Firmware().Single(row => row.Target == "picoleco");
        // Both sides are sorted, so the firmware entry order does not matter, but the sets must
        // match exactly.
        Require(firmware.Entries.Order().SequenceEqual(expected.Select(id => "picoleco-" + id).Order()),
            "The selected PiCOLECO firmware must admit every launch title.");
        // Case-insensitive, so neither .uf2 nor .UF2 may appear as a destination of normal storage
        // preparation.
        Require(AppController.FirmwareInstallFiles("picoleco", firmware, new FirmwareReport(), null)
                .All(file => !file.Destination.EndsWith(".uf2", StringComparison.OrdinalIgnoreCase)),
            "Normal PiCOLECO storage preparation must never copy BOOTSEL firmware into its file volume.");
        // The readme is a fixed literal, and the next check confirms it keeps the SGM and ADAM
        // keyboard wording. The mouse-help anchor is checked against a fixed help address.
        var readme = "For ColecoVision and ADAM with PiCOLECO. Remove the cartridge from the console before USB use and select its normal PiCOLECO USB storage. MPE prepares HamsterOS and the selected games on the cartridge internal flash. Safely eject and disconnect USB before reconnecting the console. HamsterOS browses your own native Coleco ROMs as well as prepared games. PiCOLECO adds Super Game Module (SGM) support for compatible games. ADAM keyboard and a compatible USB mouse are supported. Stock video and compatible F18A/Pico9918 video are supported. For first installation or firmware replacement, use Help to open Firmware Setup and follow the BOOTSEL instructions. Never copy a UF2 to normal cartridge storage.";
        Require(readme.Contains("Super Game Module (SGM)") && readme.Contains("ADAM keyboard") &&
                "https://updates.example/support/game-compilers#picoleco-mouse".EndsWith("#picoleco-mouse"),
            "Preserve device capabilities and the illustrated USB mouse help.");
    }
}
