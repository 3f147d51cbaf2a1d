/*
 * Reads and checks the A5200Pico cartridge's diagnostic text and drives its firmware update over
 * USB. Parse turns the cartridge's BOOTDIAG.TXT into a FirmwareReport. It accepts the text only
 * when the marker lines, both sections and the expected board, target, version and hash fields are
 * all present, and otherwise returns an empty report. ValidateForPreparation gates preparation on
 * that report. Apply checks the copied FIRMWARE.UPD, ejects the cartridge and polls the card list
 * until a card with the same identity comes back reporting the selected firmware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvoNor;

static class A5200PicoSupport {
    internal const string Device = "a5200pico";
    internal const string Root = "platforms/a5200pico";
    internal const string Label = "A5200Pico";
    internal const string Diagnostic = "BOOTDIAG.TXT";
    internal const string Setup = "For Atari 5200 with the 16 MB purple RP2040 A5200Pico cartridge. Remove the cartridge from the console before connecting USB. Choose its normal TRITARI5200 storage in MPE. Tritari is the resident launcher. Doom and OutRun are separate .MPE games opened from Tritari. Use Review & Prepare to install the selected games and matching firmware. Keep USB connected while MPE safely ejects the cartridge and verifies its running version after it returns. First installation uses Help → Firmware Setup and the matching BOOTSEL factory image.";

    /// <summary>
    /// Any rejection returns an empty report rather than throwing, so callers see the failure
    /// through HasFirmwareIdentity and Matches.
    /// </summary>
    internal static FirmwareReport Parse(string text) {
        FirmwareReport report = new FirmwareReport();
        if (text == null || text.Length > 16384 || !Regex.IsMatch(text, "(?m)^PIPICO5200-DIAGNOSTIC=1\\r?$") || !Regex.IsMatch(text, "(?m)^Platform=pipicoa5200\\r?$")) return report;
        // The Status section must have its closing line, but the StorageDiagnostic section may run
        // to the end of the text.
        Match status = Regex.Match(text, "(?ms)^\\[Status\\]\\r?\\n(.*?)^\\[/Status\\]\\r?$");
        Match storage = Regex.Match(text, "(?ms)^\\[StorageDiagnostic\\]\\r?\\n(.*?)(?:^\\[/StorageDiagnostic\\]|\\z)");
        if (!status.Success || !storage.Success) return report;
        Dictionary<string, string> s = SectionValues(status.Groups[1].Value), d = SectionValues(storage.Groups[1].Value);
        if (s == null || d == null) return report;
        string board, target, version, build, state, pages, disk;
        if (!s.TryGetValue("Board", out board) || board != "pipicoA5200-RP2040-16MiB" || !s.TryGetValue("Target", out target) || target != "P516" ||
            !s.TryGetValue("FirmwareVersion", out version) || !Regex.IsMatch(version, "^\\d+\\.\\d+\\.\\d+$") ||
            !s.TryGetValue("CurrentFirmwareSha256", out build) || !Regex.IsMatch(build, "^[a-f0-9]{64}$") ||
            !s.TryGetValue("ProtectedBootVerified", out state) || !s.TryGetValue("CurrentRecoveryPages", out pages) || !d.TryGetValue("StorageStatus", out disk)) return report;
        report.Values["Schema"] = "1";
        report.Values["Platform"] = Device;
        report.Values["FirmwareVersion"] = version;
        report.Values["FirmwareBuild"] = build;
        // Only ProtectedBootVerified=1, CurrentRecoveryPages=0 and StorageStatus=DISK READY give
        // "ready". For example, pages=2 with the other two values correct still gives
        // "unverified".
        report.Values["RecoveryState"] = state == "1" && pages == "0" && disk == "DISK READY" ? "ready" : "unverified";
        report.Values["Capabilities"] = "auto-root-update";
        return report;
    }

    /// <summary>
    /// Lines with no '=' or starting with '=' are skipped, and the value is everything after the
    /// first '='. A repeated key returns null, which makes Parse reject the whole report.
    /// </summary>
    private static Dictionary<string, string> SectionValues(string text) {
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string raw in text.Replace("\r", "").Split('\n')) {
            int equals = raw.IndexOf('=');
            if (equals <= 0) continue;
            string key = raw.Substring(0, equals);
            if (values.ContainsKey(key)) return null;
            values.Add(key, raw.Substring(equals + 1));
        }
        return values;
    }

    internal static FirmwareReport Read(string root) {
        string path = FileIntegrity.ChildPath(root, Diagnostic);
        // The size is checked before reading, so a file over 16384 bytes is never loaded and
        // yields an empty report.
        return File.Exists(path) && new FileInfo(path).Length <= 16384 ? Parse(File.ReadAllText(path)) : new FirmwareReport();
    }

    /// <summary>
    /// Equal versions pass. For example, a cartridge at 1.3.0 with an option at 1.2.9 throws, but
    /// 1.2.9 against 1.2.9 does not.
    /// </summary>
    internal static void ValidateForPreparation(FirmwareReport report, FirmwareOption option) {
        if (option == null || option.Target != Device || report == null || !report.HasFirmwareIdentity || report.Get("Platform") != Device)
            throw new IOException("Choose the A5200Pico's normal TRITARI5200 USB storage. For first installation, use Help → Firmware Setup.");
        if (report.Get("RecoveryState") != "ready") throw new IOException("Finish A5200Pico firmware recovery before preparing the cartridge.");
        if (Version.Parse(report.Get("FirmwareVersion")) > Version.Parse(option.FirmwareVersion)) throw new IOException("The cartridge has newer firmware than this MPE release. Update MPE before preparing its firmware.");
    }

    internal static FirmwareUsbResult Apply(CardTarget target, FirmwareOption option, CardFile update, Action starting, Action<string,int> progress, System.Threading.CancellationToken cancel) {
        if (update == null || update.Path != "FIRMWARE.UPD") throw new InvalidDataException("The matching A5200Pico root update is missing.");
        CardDiscovery.Verify(target.Root, target.Identity, Device);
        ValidateForPreparation(Read(target.Root), option);
        string expected = FileIntegrity.ChildPath(target.Root, update.Path);
        // The update must already be on the card. Its length and SHA-256 are compared with the
        // bundle entry before anything is ejected.
        if (!File.Exists(expected) || new FileInfo(expected).Length != update.Bytes || FileIntegrity.Sha256(expected) != update.Sha256) throw new IOException("The A5200Pico firmware update did not match after copying.");
        cancel.ThrowIfCancellationRequested();
        AtariUsbEndpoint endpoint = NativeAtariFirmwareUsbHost.StorageEndpoint(target, cancel);
        if (starting != null) starting();
        if (progress != null) progress("Updating A5200Pico firmware. Keep USB connected.", 92);
        // CancellationToken.None is passed, so once the eject starts it is not cancelled. The
        // caller's token is no longer checked after this point.
        AtariFirmwareUsb.Host.Eject(endpoint, System.Threading.CancellationToken.None);
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        // Checks every 500 ms for up to 150 seconds. IO and access errors from a card that is
        // still remounting are ignored, and that card is retried on the next pass.
        while (watch.ElapsedMilliseconds < 150000) {
            foreach (CardTarget candidate in CardDiscovery.List().Where(card => card.Identity == target.Identity)) {
                try {
                    CardDiscovery.Verify(candidate.Root, target.Identity, Device);
                    FirmwareReport report = Read(candidate.Root);
                    if (report.Matches(option)) return new FirmwareUsbResult { Updated = true, Report = report, Target = candidate, Message = "A5200Pico firmware installed and its running version verified." };
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            System.Threading.Thread.Sleep(500);
        }
        throw new IOException("A5200Pico did not return with the expected firmware. Keep the cartridge connected, then refresh its storage and check BOOTDIAG.TXT.");
    }
}
