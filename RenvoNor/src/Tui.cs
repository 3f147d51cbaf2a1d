/*
 * Parses a key=value firmware report and checks it against device rules and firmware options, and
 * holds the data gathered from scanning a card. Parse fills a FirmwareReport's Values, which every
 * later check reads through Get. HasFirmwareIdentity, CanQueueRootUpdate and Matches each compare
 * those values with schema, platform, build digests and recovery states. CardScan and ScannedEntry
 * only hold fields, carrying such reports alongside entries and hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvoNor {
internal sealed class FirmwareReport {
    internal bool Live;
    internal string PortName = "";
    internal readonly Dictionary<string, string> Values =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A missing key yields an empty string, so the checks compare strings without null tests.
    /// </summary>
    internal string Get(string key) { string value; return Values.TryGetValue(key, out value) ? value : ""; }
    internal bool Has(string capability) {
        // Capabilities is a comma-separated list, and a capability counts only when one split
        // entry equals it, ignoring case.
        return Get("Capabilities").Split(',').Contains(capability, StringComparer.OrdinalIgnoreCase);
    }
    private static bool Ready(string state) { return state == "ready" || state == "normal" || state == "committed"; }
    internal bool HasFirmwareIdentity {
        get {
            // Requires schema 1, a known platform, a version, a 64-hex-digit build and a recovery
            // state; an a8duo must also report a peer build and peer state.
            return (Get("Schema") == "1" &&
                    Array.IndexOf(DeviceBackends.Devices, Get("Platform")) >= 0 &&
                    Get("FirmwareVersion").Length > 0 &&
                    Regex.IsMatch(Get("FirmwareBuild"), "^[0-9a-fA-F]{64}$") &&
                    Get("RecoveryState").Length > 0 &&
                    (Get("Platform") != "a8duo" ||
                     (Regex.IsMatch(Get("PeerBuild"), "^[0-9a-fA-F]{64}$") &&
                      Get("PeerState").Length > 0)));
        }
    }
    internal bool CanQueueRootUpdate(string device) {
        // The report's platform must equal the requested device, and an a8duo needs both its own
        // state and its peer state to pass Ready.
        return HasFirmwareIdentity && Get("Platform") == device && DeviceBackends.IsAtari(device) &&
                Has("auto-root-update") && Ready(Get("RecoveryState")) &&
                (device != "a8duo" || Ready(Get("PeerState")));
    }
    internal bool Matches(FirmwareOption option) {
        if (option == null || string.IsNullOrEmpty(option.FirmwareBuild) ||
            Get("Schema") != "1" || Get("Platform") != option.Target ||
            Get("FirmwareBuild") != option.FirmwareBuild || Get("FirmwareVersion") != option.FirmwareVersion)
            return false;
        if (!Ready(Get("RecoveryState"))) return false;
        // Host build and version are compared only when the option names a host build.
        if (option.HostBuild.Length > 0 && (Get("HostBuild") != option.HostBuild || Get("HostVersion") != option.HostVersion))
            return false;
        // Only a8duo targets need a peer build match, using the same three states as Ready.
        return option.Target != "a8duo" || (!string.IsNullOrEmpty(option.PeerBuild) &&
            Get("PeerBuild") == option.PeerBuild &&
            (Get("PeerState") == "ready" || Get("PeerState") == "committed" ||
             Get("PeerState") == "normal"));
    }
    internal static FirmwareReport Parse(string text, bool live = false) {
        var report = new FirmwareReport { Live = live };
        // Null or oversized text gives an empty report that still keeps the Live flag.
        if (text == null || text.Length > 8192) return report;
        foreach (string raw in text.Replace("\r", "").Split('\n')) {
            int i = raw.IndexOf('=');
            // Lines with no '=' or a leading '=' are skipped, so blank lines pass.
            if (i <= 0) continue;
            string key = raw.Substring(0, i).Trim();
            string value = raw.Substring(i + 1).Trim();
            // A bad key, a value over 256 characters or a repeated key (ignoring case, so "schema"
            // after "Schema") empties the whole report.
            if (!Regex.IsMatch(key, "^[A-Za-z][A-Za-z0-9]{0,31}$") || value.Length > 256 ||
                report.Values.ContainsKey(key)) { report.Values.Clear(); return report; }
            report.Values.Add(key, value);
        }
        // A report that parsed cleanly is still emptied unless it has schema 1 and a listed
        // platform.
        if (report.Get("Schema") != "1" || Array.IndexOf(DeviceBackends.Devices, report.Get("Platform")) < 0)
            report.Values.Clear();
        return report;
    }
}
internal sealed class ScannedEntry {
    internal string Id, Status, Detail = "", PrimaryPath = "";
    internal bool Installed, Managed, UnverifiedDiscovery, AmbiguousLocations;
    internal readonly List<InstalledFile> Files = new List<InstalledFile>();
    internal readonly HashSet<string> VerifiedAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
internal sealed class CardScan {
    internal string Root, Identity, Warning = "", FirmwareTraceSha256 = "", FirmwareUsbDiagnostic = "";
    internal bool IsBootselStorage;
    internal long FreeBytes, AllocationBytes = 4096;
    internal InstallationRecord Record;
    internal FirmwareReport Firmware = new FirmwareReport();
    internal FirmwareReport LiveAtariIdentity;
    internal readonly Dictionary<string, ScannedEntry> Entries = new Dictionary<string, ScannedEntry>();
    /// <summary>
    /// Hash lookups ignore case, while Entries uses the default comparer.
    /// </summary>
    internal readonly Dictionary<string, string> Hashes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

}
