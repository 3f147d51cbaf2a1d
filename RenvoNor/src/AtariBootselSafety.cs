/*
 * Decides whether game preparation may go ahead on a cartridge by checking the selected firmware
 * option against the card scan and its live firmware report. Inspect runs its checks in a fixed
 * order and returns the first verdict that applies: Stop with a message, LibraryOnly when the live
 * firmware cannot be verified, or Continue. HasMatchingLiveFirmware, HasQualifiedDuoRamPeer and
 * RequiresDuoPeerRecovery read report fields such as Platform, DeviceId, RecoveryState, PeerState
 * and PeerBuild, and the Duo recovery test is built from the other two. ProtectedStartupMigration
 * supplies option validation, the confirmation requirement, and the current or confirmed checks
 * against attestations.
 */
using System;
using System.Text.RegularExpressions;

namespace RenvoNor {
/// <summary>
/// Result of Inspect; every path through Inspect sets Message, including Continue and LibraryOnly.
/// </summary>
sealed class AtariPreparationDecision { internal AtariPreparationAction Action; internal string Message; }

static class AtariPreparationPolicy {
    /// <summary>
    /// Returned by Inspect when the report is missing, not live or lacks firmware identity, after
    /// the platform, recovery and version checks have passed.
    /// </summary>
    internal const string LibraryOnlyMessage =
        "Running firmware could not be verified over USB. You can still install games and HamsterOS. Firmware setup is skipped. See Help → Activity log for USB details.";
    /// <summary>
    /// Used only when the report names a non-empty Platform that differs from option.Target.
    /// </summary>
    internal const string WrongCartridgeMessage =
        "The connected cartridge does not match the selected firmware. Refresh its storage and choose the matching Solo or PicoDuo firmware in Cartridge & firmware options. No firmware was sent.";
    internal const string KnownLegacyDuoPeerBuild = "08e7499d9d5ac8db56ed01433e7634c9f542da0b42be19ad18470f788d3cad58";
    internal const string QualifiedDuoRamPeerBuild = "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f";
    internal const string DuoPeerRecoveryMessage = "The connected Duo firmware does not match the selected update. Library B needs one-time setup before another paired update. Use Repair Library B (keep files) when it is offered. For other versions, contact support for matching pair setup. First-time install / erase cartridge is a separate action.";
    /// <summary>
    /// Peer builds that count as qualified; they are compared against PeerBuild ignoring case.
    /// </summary>
    static readonly string[] QualifiedDuoRamPeerBuilds = {
        "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f"
    };
    static AtariPreparationDecision Stop(string message) { return new AtariPreparationDecision { Action = AtariPreparationAction.Stop, Message = message }; }
    /// <summary>
    /// Accepts exactly these three lowercase words, so empty, null or differently cased states are
    /// not ready.
    /// </summary>
    static bool Ready(string value) { return value == "ready" || value == "normal" || value == "committed"; }

    /// <summary>
    /// True only for a live a8duo report with firmware identity, a 16-hex-digit DeviceId, ready
    /// RecoveryState and PeerState, and a PeerBuild in the qualified list. For example, an
    /// uppercase PeerBuild still matches because the comparison ignores case.
    /// </summary>
    internal static bool HasQualifiedDuoRamPeer(FirmwareReport report) {
        return report != null && report.Live && report.HasFirmwareIdentity &&
            report.Get("Platform") == "a8duo" && Regex.IsMatch(report.Get("DeviceId"), "^[0-9a-fA-F]{16}$") &&
            Ready(report.Get("RecoveryState")) && Ready(report.Get("PeerState")) && Array.Exists(
                QualifiedDuoRamPeerBuilds, build => string.Equals(report.Get("PeerBuild"), build, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Has the same health preconditions as HasQualifiedDuoRamPeer, plus an a8duo option. It is
    /// true only when a healthy Duo is neither running a qualified peer build nor already running
    /// the selected firmware on both boards.
    /// </summary>
    internal static bool RequiresDuoPeerRecovery(FirmwareOption option, FirmwareReport report) {
        return option != null && option.Target == "a8duo" && report != null &&
            report.Live && report.HasFirmwareIdentity &&
            report.Get("Platform") == "a8duo" &&
            Regex.IsMatch(report.Get("DeviceId"), "^[0-9a-fA-F]{16}$") &&
            Ready(report.Get("RecoveryState")) && Ready(report.Get("PeerState")) &&
            !HasQualifiedDuoRamPeer(report) && !HasMatchingLiveFirmware(option, report);
    }

    /// <summary>
    /// Null or non-Atari options return false before ValidateOption runs; for Atari options
    /// ValidateOption is called even when report is null. For a8duo the peer must also be ready and
    /// report a PeerVersion equal to option.FirmwareVersion, while other targets ignore the peer
    /// fields.
    /// </summary>
    internal static bool HasMatchingLiveFirmware(FirmwareOption option, FirmwareReport report) {
        if (option == null || !DeviceBackends.IsAtari(option.Target)) { return false; }
        ProtectedStartupMigration.ValidateOption(option);
        return report != null && report.Live && report.HasFirmwareIdentity && report.Matches(option) &&
            Regex.IsMatch(report.Get("DeviceId"), "^[0-9a-fA-F]{16}$") && Ready(report.Get("RecoveryState")) &&
            (option.Target != "a8duo" || (Ready(report.Get("PeerState")) && report.Get("PeerVersion") == option.FirmwareVersion));
    }

    /// <summary>
    /// The order matters: option and scan sanity come first, then Duo peer recovery, then the
    /// confirmation shortcut. Only options that require confirmation go on to the detailed firmware
    /// checks below.
    /// </summary>
    internal static AtariPreparationDecision Inspect(FirmwareOption option, CardScan scan, System.Collections.Generic.IEnumerable<BootselAttestation> confirmations) {
        if (option == null || !DeviceBackends.IsAtari(option.Target)) {
            return Stop("Choose matching Atari cartridge firmware first.");
        }
        if (scan == null || scan.IsBootselStorage || string.IsNullOrWhiteSpace(scan.Root) || string.IsNullOrWhiteSpace(scan.Identity)) {
            return Stop("Choose the cartridge's normal USB storage, then refresh. RPI-RP2 is only for firmware setup; preparing games will not erase or reflash the cartridge.");
        }
        // Any scan warning blocks preparation and is shown to the user unchanged.
        if (!string.IsNullOrEmpty(scan.Warning)) { return Stop(scan.Warning); }
        if (RequiresDuoPeerRecovery(option, scan.Firmware)) { return Stop(DuoPeerRecoveryMessage); }
        // Options that need no confirmation continue without their firmware being inspected here,
        // although the peer recovery check above has already run for them.
        if (!ProtectedStartupMigration.RequiresConfirmation(option)) {
            return new AtariPreparationDecision { Action = AtariPreparationAction.Continue, Message = "Firmware can be checked during preparation." };
        }

        FirmwareReport f = scan.Firmware;
        // An empty Platform is not treated as a mismatch; only a reported, different platform
        // stops here.
        if (f != null && f.Get("Platform").Length > 0 && f.Get("Platform") != option.Target) {
            return Stop(WrongCartridgeMessage);
        }
        if (f != null) {
            // Empty states pass; only a non-empty state other than ready, normal or committed
            // blocks.
            if (BlockedRecovery(f.Get("RecoveryState")) || (option.Target == "a8duo" && BlockedRecovery(f.Get("PeerState")))) {
                return Stop("Finish the cartridge's pending firmware recovery, then reconnect normal USB storage and refresh. Do not start another erase or factory installation.");
            }
        }
        // This check only trips when both versions are reported. The later PeerVersion check repeats
        // it after liveness is known, so that one also stops when only one side is empty.
        if (option.Target == "a8duo" && f != null && f.Get("FirmwareVersion").Length > 0 &&
            f.Get("PeerVersion").Length > 0 && f.Get("PeerVersion") != f.Get("FirmwareVersion")) {
            return Stop("The Duo boards report different firmware versions. Finish the matching paired update and refresh normal USB storage. No erase or factory installation was started.");
        }
        // The checks above apply even to reports that are not live. Only after they pass does
        // unverifiable firmware fall back to library-only work.
        if (f == null || !f.Live || !f.HasFirmwareIdentity) {
            return new AtariPreparationDecision { Action = AtariPreparationAction.LibraryOnly, Message = LibraryOnlyMessage };
        }
        // DeviceId must be exactly 16 hex digits. For example, 0123456789abcdef passes, while a
        // 15-digit value or a 0x-prefixed value fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(f.Get("DeviceId"), "^[0-9a-fA-F]{16}$")) {
            return Stop("The running cartridge's hardware identity could not be verified. Reconnect normal USB storage and refresh before preparing. No firmware was sent.");
        }
        if (option.Target == "a8duo" && f.Get("PeerVersion") != f.Get("FirmwareVersion")) {
            return Stop("The Duo boards report different firmware versions. Finish the matching paired update and refresh normal USB storage. No erase or factory installation was started.");
        }
        // Continues when the live firmware already matches, or when ProtectedStartupMigration
        // accepts this identity and these attestations as current.
        if (HasMatchingLiveFirmware(option, f) || ProtectedStartupMigration.IsCurrent(option, f, scan.Identity, confirmations)) {
            return new AtariPreparationDecision { Action = AtariPreparationAction.Continue, Message = "Running firmware matches this cartridge. Games can be prepared without another BOOTSEL installation." };
        }
        // A confirmed cartridge may continue only when its running version differs from the
        // selected one. An equal version that failed both checks above falls through to Stop.
        if (f.Get("FirmwareVersion") != option.FirmwareVersion &&
            ProtectedStartupMigration.IsConfirmed(option, f, scan.Identity, confirmations)) {
            return new AtariPreparationDecision { Action = AtariPreparationAction.Continue, Message = "The confirmed cartridge can use its normal firmware update." };
        }
        return Stop("The running firmware does not match the selected release" + (option.Target == "a8duo" ? " on both Duo boards" : string.Empty) + ". Check Cartridge & firmware options and refresh after completing the matching installation. First-time install / erase cartridge is a separate action; Prepare will not erase it automatically.");
    }
    static bool BlockedRecovery(string value) {
        return value.Length > 0 && !Ready(value);
    }
}
}
