/*
 * Drives AtariFirmwareUsb's read, prepare and apply steps against a scripted in-memory host and
 * asserts on the reports, plans, results and recorded call order they produce. Run installs one
 * FakeHost per scenario in the static AtariFirmwareUsb.Host. A factory builds each host and
 * re-creates the staged FIRMWARE.UPD if a successful update deleted it. A finally block puts back
 * the previous host and reconnect timeout. FakeHost answers INFO with Initial until UPDATE has
 * been sent and with Final after it, so each scenario sets the device identity before and after
 * flashing by itself. The last checks parse a Mac USB registry plist.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace RenvoNor;

/// <summary>
/// Run returns the assertion count. The first failed assertion throws an exception whose message is
/// the check's name, so a failing run stops at that check.
/// </summary>
internal static class AtariFirmwareUsbTests
{
    /// <summary>
    /// Injected into exception messages and device replies so the checks can prove that status logs
    /// and diagnostics never echo raw error or reply text.
    /// </summary>
    private const string PrivateDiagnosticFixtureText = "fixture private exception or response text";

    /// <summary>
    /// Shared by every helper and reset only at the start of Run. The count includes the assertion
    /// that failed, because it is incremented before the test.
    /// </summary>
    private static int checks;

    /// <summary>
    /// Throws a plain Exception rather than an IOException. A failing Check inside a Reject action
    /// or inside FakeHost therefore escapes Reject instead of counting as a refusal.
    /// </summary>
    private static void Check(bool value, string name)
    {
        checks++;
        if (!value) throw new Exception(name);
    }

    /// <summary>
    /// Only an IOException counts as a refusal. Any other exception type propagates and ends the
    /// run. A normal return makes the Check fail with the given name.
    /// </summary>
    private static void Reject(Action action, string name)
    {
        var refused = false;
        try { action(); }
        catch (IOException) { refused = true; }
        Check(refused, name);
    }

    /// <summary>
    /// Builds a key=value INFO reply. PeerVersion always repeats the version argument, so callers
    /// use string Replace to produce a peer version mismatch. For example, Info("a8pico", "1.5.2",
    /// build, "") yields Schema, Platform, FirmwareVersion, FirmwareBuild, BootloaderAbi,
    /// Capabilities, DeviceId and RecoveryState lines, followed by a blank line.
    /// </summary>
    private static string Info(string device, string version, string build, string peer, string id = "0011223344556677",
        string? capabilities = null, string state = "ready", string peerState = "ready")
    {
        // The default capabilities depend on the platform: only a8duo gets usb-update-cooperative
        // and usb-update-dma-rx. An explicit capabilities argument replaces the default for either
        // platform.
        capabilities ??= device == "a8duo"
            ? "auto-root-update,usb-update,usb-update-cooperative,usb-update-dma-rx"
            : "auto-root-update,usb-update";
        // The peer lines appear only for a8duo, so the peer argument is ignored for a8pico. The
        // final extra newline leaves an empty line that ends the reply.
        return "Schema=1\n" + "Platform=" + device
            + "\nFirmwareVersion=" + version + "\nFirmwareBuild=" + build
            + "\nBootloaderAbi=1\nCapabilities=" + capabilities + "\nDeviceId=" + id
            + "\nRecoveryState=" + state + "\n"
            + (device == "a8duo" ? "PeerVersion=" + version + "\nPeerBuild=" + peer
                + "\nPeerState=" + peerState + "\n" : "") + "\n";
    }

    /// <summary>
    /// The first Check throws if status is null, so the status! dereference below only runs with a
    /// non-null status. The phase match ignores case.
    /// </summary>
    private static FirmwareReport ReadWithDiagnostic(string root, FakeHost host, string phase,
        params string[] expectedEvents)
    {
        AtariFirmwareUsb.Host = host;
        var result = AtariFirmwareUsb.Read(root, CancellationToken.None, out var status);
        Check(status is not null && status.IndexOf(phase, StringComparison.OrdinalIgnoreCase) >= 0,
            "USB status log identifies " + phase);
        // The host's CurrentUsb string and the fixture DeviceId stand in for hardware identifiers
        // that must never reach the log.
        Check(!status!.Contains(PrivateDiagnosticFixtureText) && !status.Contains(host.CurrentUsb)
            && !status.Contains("0011223344556677"), "USB status log excludes raw errors, replies and hardware IDs");
        // The event lists must match exactly, so any eject, update or extra query during Read
        // fails this check.
        Check(host.Events.SequenceEqual(expectedEvents), "USB status diagnostic remains read-only and closes the port after " + phase);
        return result;
    }

    /// <summary>
    /// Each failure mode runs on a new host. The expected events show how far Read got: resolve
    /// only when no endpoint is found, open without close when opening throws because no connection
    /// exists to dispose, and info followed by close for every case where a query ran.
    /// </summary>
    private static void CheckReadDiagnostics(string root, Func<FakeHost> make)
    {
        // MissingEndpoint makes Resolve return null instead of an endpoint.
        var missing = make(); missing.MissingEndpoint = true;
        Check(ReadWithDiagnostic(root, missing, "USB endpoint", "resolve") is null,
            "Missing USB endpoint returns no live report");

        // Resolve throws this IOException; Read must absorb it and return null rather than
        // propagate it.
        var enumerationFailed = make(); enumerationFailed.ResolveError = new IOException(PrivateDiagnosticFixtureText);
        Check(ReadWithDiagnostic(root, enumerationFailed, "USB endpoint", "resolve") is null,
            "USB enumeration failure returns no live report");

        // Open throws before a Connection exists, so the expected events end at open without
        // close.
        var openFailed = make(); openFailed.OpenError = new UnauthorizedAccessException(PrivateDiagnosticFixtureText);
        Check(ReadWithDiagnostic(root, openFailed, "serial open", "resolve", "open") is null,
            "Serial open failure returns no live report");

        // Query throws the TimeoutException after it has recorded "info"; Read must still dispose
        // the connection.
        var timedOut = make(); timedOut.InfoError = new TimeoutException(PrivateDiagnosticFixtureText);
        Check(ReadWithDiagnostic(root, timedOut, "INFO timeout", "resolve", "open", "info", "close") is null,
            "Timed out INFO request returns no live report");

        // An empty reply looks the same as a query whose budget ran out, since Query returns "" in
        // both cases, so the status names the same INFO timeout phase.
        var empty = make(); empty.Initial = "";
        var emptyReport = ReadWithDiagnostic(root, empty, "INFO timeout", "resolve", "open", "info", "close");
        Check(emptyReport is null || !emptyReport.HasFirmwareIdentity, "Empty INFO response has no firmware identity");

        var incomplete = make();
        // This reply lacks FirmwareBuild and DeviceId, and its Unexpected value carries the
        // private text, so the report must stay live but unverified and the log must not echo the
        // value.
        incomplete.Initial = "Schema=1\nPlatform=a8duo\nFirmwareVersion=1.5.1\nUnexpected=fixture private exception or response text";
        var incompleteReport = ReadWithDiagnostic(root, incomplete, "INFO response", "resolve", "open", "info", "close");
        Check(incompleteReport is not null && incompleteReport.Live && !incompleteReport.HasFirmwareIdentity
            && incompleteReport.Get("Platform") == "a8duo",
            "Incomplete INFO preserves the platform without claiming a verified identity");

        // A reply starting with ERROR may yield no report, or a report without identity; either is
        // accepted.
        var invalid = make(); invalid.Initial = "ERROR " + PrivateDiagnosticFixtureText;
        var invalidReport = ReadWithDiagnostic(root, invalid, "INFO response", "resolve", "open", "info", "close");
        Check(invalidReport is null || !invalidReport.HasFirmwareIdentity, "Invalid INFO response has no firmware identity");

        // The factory's default Initial is a complete a8duo reply, so this host reaches the
        // verified phase.
        var verified = make();
        var verifiedReport = ReadWithDiagnostic(root, verified, "INFO verified", "resolve", "open", "info", "close");
        Check(verifiedReport is not null && verifiedReport.Live && verifiedReport.HasFirmwareIdentity
            && verifiedReport.Get("DeviceId") == "0011223344556677",
            "Verified INFO keeps the live report available to firmware checks");

        // Cancellation is the one query failure that Read must not turn into a null report. It has
        // to propagate, and close must still be recorded.
        var cancelled = make(); cancelled.InfoError = new OperationCanceledException();
        AtariFirmwareUsb.Host = cancelled;
        var cancellationPropagated = false;
        try { AtariFirmwareUsb.Read(root, CancellationToken.None, out _); }
        catch (OperationCanceledException) { cancellationPropagated = true; }
        Check(cancellationPropagated && cancelled.Events.SequenceEqual(new[] { "resolve", "open", "info", "close" }),
            "Cancellation during INFO propagates and closes the serial connection");
    }

    /// <summary>
    /// parent receives a usb-update-fixture subdirectory. The subdirectory is not deleted
    /// afterwards, so repeated runs reuse it.
    /// </summary>
    internal static int Run(string parent)
    {
        checks = 0;
        var root = Path.Combine(parent, "usb-update-fixture");
        Directory.CreateDirectory(root);
        // Both static settings are saved so that the finally block can restore them whatever the
        // scenarios changed.
        var original = AtariFirmwareUsb.Host;
        var originalReconnectTimeout = AtariFirmwareUsb.ReconnectTimeoutMilliseconds;
        // Three 64-character values made of a single repeated letter, the length of a hex SHA-256.
        // build is the target build, peer the target peer build and old the running build before
        // the update.
        var build = new string('a', 64);
        var peer = new string('b', 64);
        var old = new string('c', 64);
        // Used as the running peer build in the default Initial reply.
        var duo = "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f";
        // FakeHost.Verify and FindVolume compare against this Root and Identity to decide whether
        // the card is unchanged.
        var target = new CardTarget { Root = root, Identity = "fixture-volume:16777216", Label = "Fixture" };
        // The default host reports version 1.5.1 with old and duo before the update and exactly
        // this option after it, so each default scenario needs and then completes one update.
        var option = new FirmwareOption { Target = "a8duo", FirmwareVersion = "1.5.2", FirmwareBuild = build, PeerBuild = peer };
        var firmware = Path.Combine(root, "FIRMWARE.UPD");
        // Written in ASCII so its length and hash stay fixed; the CardFile below records them, and
        // later scenarios alter the file to break the match.
        File.WriteAllText(firmware, "authored immutable firmware test fixture", Encoding.ASCII);
        // The size and hash are captured now. Any later change to FIRMWARE.UPD makes the staged
        // payload differ from this record.
        var update = new CardFile
        {
            Path = "FIRMWARE.UPD", Source = firmware, Bytes = new FileInfo(firmware).Length,
            Sha256 = FileIntegrity.Sha256(firmware)
        };
        // Non-firmware files that must keep their contents through every update path.
        foreach (var name in new[] { "GAME.MPE", "SAVE.DAT", "HAMSTER.DAT" })
            File.WriteAllText(Path.Combine(root, name), "preserve:" + name);
        Action<string, int> progress = (_, _) => { };
        // Re-creates FIRMWARE.UPD only when it is missing, which happens after a successful update
        // deletes it. A file whose contents changed is left alone, so scenarios that alter it
        // rewrite it explicitly.
        Func<FakeHost> fresh = () =>
        {
            if (!File.Exists(firmware))
                File.WriteAllText(firmware, "authored immutable firmware test fixture", Encoding.ASCII);
            return new FakeHost
            {
                Target = target,
                Initial = Info("a8duo", "1.5.1", old, duo),
                Final = Info("a8duo", "1.5.2", build, peer)
            };
        };
        try
        {
            CheckReadDiagnostics(root, fresh);
            // Shortened for every scenario after the read diagnostics; the finally block restores
            // the saved value.
            AtariFirmwareUsb.ReconnectTimeoutMilliseconds = 5;
            var legacyStartup = fresh();
            // No real delay happens. Query returns the reply only when the caller's timeout is at
            // least 2697, so this tests the size of the budget, not the passage of time.
            legacyStartup.InfoReadyAfterMilliseconds = 2697;
            using (var connection = legacyStartup.Open(legacyStartup.Endpoint()))
            {
                // 2500 is less than 2697, so the fake returns an empty string.
                Check(connection.Query("INFO", 2500, CancellationToken.None) == "",
                    "The old INFO budget expires before the measured healthy reply");
                // 5000 is at least 2697, so Initial comes back and must parse as a verified
                // identity.
                Check(AtariFirmwareUsb.ParseReply(
                        connection.Query("INFO", 5000, CancellationToken.None), "fixture-port").HasFirmwareIdentity,
                    "The shared INFO budget admits the measured healthy reply");
            }
            var delayedInfo = fresh();
            delayedInfo.InfoReadyAfterMilliseconds = 2697;
            AtariFirmwareUsb.Host = delayedInfo;
            var delayedReport = AtariFirmwareUsb.Read(root, CancellationToken.None, out var delayedStatus);
            Check(delayedReport is not null && delayedReport.HasFirmwareIdentity
                && !delayedInfo.Sent && !delayedInfo.Ejected,
                "Delayed INFO discovery verifies identity without mutating storage");
            var delayedPlan = AtariFirmwareUsb.Prepare(target, "a8duo", option,
                CancellationToken.None);
            Check(delayedPlan.CanUpdate && !delayedInfo.Sent && !delayedInfo.Ejected,
                "Delayed INFO preparation remains read-only and permits the verified updater");
            var delayedResult = AtariFirmwareUsb.Apply(delayedPlan, update, progress,
                () => { }, CancellationToken.None);
            // InfoTimeouts collects every query on this host across Read, Prepare and Apply, which
            // makes four entries of 5000 in that order.
            Check(delayedResult.Updated
                && delayedInfo.InfoTimeouts.SequenceEqual(new[] { 5000, 5000, 5000, 5000 }),
                "Discovery, preparation, pre-UPDATE identity and reconnect share the five-second INFO budget");
            // The acknowledgement wait is recorded separately and must be 60000, and it must occur
            // exactly once.
            Check(delayedInfo.AckTimeouts.SequenceEqual(new[] { 60000 }) && delayedInfo.Events.Count(value => value == "update") == 1,
                "Delayed INFO does not change the ACK timeout or replay UPDATE");
            var slowInfo = fresh();
            // 5001 is more than the 5000 budget, so every query returns empty. A single recorded
            // timeout proves that Read did not retry.
            slowInfo.InfoReadyAfterMilliseconds = 5001;
            AtariFirmwareUsb.Host = slowInfo;
            var slowReport = AtariFirmwareUsb.Read(root, CancellationToken.None, out var slowStatus);
            Check(slowReport is not null && !slowReport.HasFirmwareIdentity
                && slowStatus.Contains("within 5 seconds")
                && slowInfo.InfoTimeouts.SequenceEqual(new[] { 5000 }) && !slowInfo.Sent && !slowInfo.Ejected,
                "INFO remains bounded and reports the actual budget without mutation or query retry");
            // Legacy text replies with state 0 under INFO and state 6 under STATUS must both be
            // accepted, including a trailing CRLF.
            Check(AtariFirmwareUsb.LegacyDuoReady("A8DUO INFO A=0,223488,49885819 B=0,387840,fadf4608\r\n"),
                "Ready legacy Duo can update over USB");
            Check(AtariFirmwareUsb.LegacyDuoReady("A8DUO STATUS A=6,223488,49885819 B=6,387840,fadf4608"),
                "Committed legacy Duo can update over USB");
            // Each reply changes one thing: a nonzero A state, B state 4, a zero second field for
            // A, an extra line, and a third field for A that is one character shorter.
            foreach (var reply in new[] {
                "A8DUO INFO A=1,223488,49885819 B=0,387840,fadf4608",
                "A8DUO INFO A=0,223488,49885819 B=4,387840,fadf4608",
                "A8DUO INFO A=0,0,49885819 B=0,387840,fadf4608",
                "A8DUO INFO A=0,223488,49885819 B=0,387840,fadf4608\nMORE",
                "A8DUO INFO A=0,223488,4988581 B=0,387840,fadf4608" })
                Check(!AtariFirmwareUsb.LegacyDuoReady(reply), "Incomplete or pending legacy Duo is refused");
            var host = fresh();
            AtariFirmwareUsb.Host = host;
            var plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            Check(plan.CanUpdate && !plan.NeedsBootstrap && !host.Sent && !host.Ejected, "Preparing a plan is read-only");
            var committed = false;
            // The commit callback writes into the host's event log so that its position relative
            // to eject and update can be asserted.
            var result = AtariFirmwareUsb.Apply(plan, update, progress, () =>
            {
                committed = true;
                host.Events.Add("commit");
            }, CancellationToken.None);
            // Matches(option) requires the post-update report to equal the target option, and the
            // returned target must be the volume FindVolume found again.
            Check(committed && result.Updated && result.Report.Matches(option) && result.Target.Identity == target.Identity,
                "Both board builds and returned volume are verified");
            // The expected order is eject, then commit, then update, with the acknowledgement read
            // before reconnect handling.
            Check(host.Events.IndexOf("eject") < host.Events.IndexOf("commit")
                && host.Events.IndexOf("commit") < host.Events.IndexOf("update")
                && host.Events.IndexOf("ack") < host.Events.IndexOf("reconnect"), "Eject, commit, command, acknowledgement and reconnect are ordered");
            // This flag starts true and is cleared whenever Reconnect, FindVolume or a query after
            // Send receives a cancellable token.
            Check(host.FinalTokensIgnored,
                "Post-commit verification cannot be cancelled");
            foreach (var name in new[] { "GAME.MPE", "SAVE.DAT", "HAMSTER.DAT" })
                Check(File.ReadAllText(Path.Combine(root, name)) == "preserve:" + name,
                    "USB firmware service preserves game, save and settings fixtures");
            // The staged file must be gone after the update. This relies on the default Final
            // matching the option.
            Check(!File.Exists(firmware), "The host removes only the exact completed update after both boards verify");
            host = fresh();
            // The device already reports the target identity, so Prepare must decline with an
            // already-up-to-date reason.
            host.Initial = host.Final;
            AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            Check(!plan.CanUpdate && !plan.NeedsBootstrap && plan.Reason.Contains("already up to date"),
                "A live current firmware prevents a needless update action");
            host = fresh();
            // Reconnect overwrites FIRMWARE.UPD with other content. Apply must then keep the file,
            // because it no longer matches the recorded hash, and say so in its message.
            host.ReplaceUpdateOnReconnect = true;
            AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            result = AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None);
            Check(result.Updated && File.ReadAllText(firmware) == "another update from the user" && result.Message.Contains("preserved"),
                "A replaced update file is preserved after successful firmware verification");
            // The factory only re-creates a missing file, so the changed contents must be restored
            // by hand.
            File.WriteAllText(firmware, "authored immutable firmware test fixture", Encoding.ASCII);
            host = fresh();
            // A legacy text status instead of a key=value reply: Prepare must refuse and must not
            // set RequiresAtariStartup.
            host.Initial = "A8DUO INFO A=0,223488,49885819 B=0,387840,fadf4608\r\n";
            AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            Check(!plan.CanUpdate && !plan.RequiresAtariStartup && !plan.Report.HasFirmwareIdentity
                && plan.Reason == "The connected Duo firmware does not match the selected update. Library B needs one-time setup before another paired update. Use Repair Library B (keep files) when it is offered. For other versions, contact support for matching pair setup. First-time install / erase cartridge is a separate action.",
                "Legacy Duo text status cannot qualify a peer or authorize an Atari fallback");
            // A ManagedPlan built from this refused USB plan plus the staged update must report no
            // actions, file changes or writes.
            var legacyPlan = new ManagedPlan { FirmwareUsb = plan, FirmwareUpdate = update };
            Check(!plan.RequiresAtariStartup && !legacyPlan.HasActions && !legacyPlan.HasFileChanges && !legacyPlan.NeedsWrite,
                "An existing updater file cannot authorize a startup action without a positively qualified peer");
            var missingStartupPlan = new ManagedPlan { FirmwareUpdate = update };
            Check(!missingStartupPlan.HasActions && !new ManagedPlan { FirmwareUsb = plan }.HasActions,
                "Other queued-file profiles and a missing startup update do not gain an installation action");
            // Apply on a refused plan must throw an IOException before any eject or send, which
            // the next Check confirms.
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None),
                "Legacy Duo cannot execute the old unserviced USB update path");
            Check(!host.Sent && !host.Ejected,
                "Legacy migration planning leaves USB mounted and never sends UPDATE");
            host = fresh();
            // This reply stops part-way through FirmwareBuild and has no DeviceId or peer lines,
            // so it must get the same guidance text as the legacy reply.
            host.Initial = "Schema=1\r\nPlatform=a8duo\r\nFirmwareVersion=1.5.1\r\nFirmwareBuild=ba60";
            AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            Check(!plan.CanUpdate && !plan.RequiresAtariStartup
                && plan.Reason == "The connected Duo firmware does not match the selected update. Library B needs one-time setup before another paired update. Use Repair Library B (keep files) when it is offered. For other versions, contact support for matching pair setup. First-time install / erase cartridge is a separate action.",
                "A truncated older Duo reply gives setup guidance without authorizing firmware installation");
            Check(!host.Sent && !host.Ejected,
                "An incomplete Duo identity cannot authorize flashing or ejecting storage");
            // Each capability set lacks usb-update-dma-rx, and the reported version 1.6.59 differs
            // from the option. Prepare must point to Atari startup without asking for
            // protected-startup confirmation.
            foreach (var capabilities in new[]
            {
                "auto-root-update,usb-reclaim",
                "auto-root-update,usb-update",
                "auto-root-update,usb-update,usb-update-cooperative"
            })
            {
                host = fresh();
                host.Initial = Info("a8duo", "1.6.59", old, duo, capabilities: capabilities);
                AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                Check(!plan.CanUpdate && !plan.NeedsProtectedStartupConfirmation && plan.Reason.Contains("Atari startup")
                    && !host.Sent && !host.Ejected,
                    "An older Duo receiver queues a startup update instead of attempting its broken USB handler or repeating BOOTSEL");
            }
            // Four fixed running builds, each paired with version 1.6.60 and with 1.6.64, all with
            // the default capabilities including usb-update-dma-rx. Prepare must refuse them
            // because of the build value, so the capabilities and version alone do not qualify
            // them.
            foreach (var oldSoftware in new[]
            {
                "c8b26549da2bd66c64b76a74aa43c461c670fd4170e191c7ee729a21adf46f5d",
                "ed5701f9e299ceae266e91b7b773252685deac6f96d4143dd977112e050c6b4d",
                "ffa30d7bb6082f0ef6233a42da6a9eba1956a9a28b97f355559f13714be4f889",
                "a8ceb1a9ffbc5a21c8f426946bf78f7d05b01086a4edda959351333889e2f7e0"
            })
                foreach (var admittedSoftware in new[] { "1.6.60", "1.6.64" })
                {
                    host = fresh();
                    host.Initial = Info("a8duo", admittedSoftware, oldSoftware, duo);
                    AtariFirmwareUsb.Host = host;
                    plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                    Check(!plan.CanUpdate && plan.RequiresAtariStartup && !plan.NeedsProtectedStartupConfirmation
                        && plan.Reason.Contains("Atari startup"),
                        "The known failed private receiver cannot authorize USB updating even with a newer target label");
                    Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None),
                        "The failed receiver uses startup migration instead of UPDATE");
                    Check(!host.Sent && !host.Ejected, "The failed receiver remains mounted without a second USB attempt");
                }
            // Same default capabilities as the loop above but with the old build, so this receiver
            // qualifies for a normal USB update.
            host = fresh(); host.Initial = Info("a8duo", "1.6.62", old, duo); AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            Check(plan.CanUpdate && !plan.NeedsBootstrap, "A qualified DMA receiver capability enables normal USB updates");
            // For a8pico the peer argument is unused, because Info emits peer lines only for
            // a8duo. With usb-reclaim and no usb-update, Prepare must ask for a bootstrap upgrade.
            host = fresh(); host.Initial = Info("a8pico", "1.5.1", old, "", capabilities: "auto-root-update,usb-reclaim");
            AtariFirmwareUsb.Host = host;
            var soloOption = new FirmwareOption { Target = "a8pico", FirmwareVersion = "1.5.2", FirmwareBuild = build };
            plan = AtariFirmwareUsb.Prepare(target, "a8pico", soloOption, CancellationToken.None);
            Check(!plan.CanUpdate && plan.NeedsBootstrap && plan.Reason.Contains("one upgrade"),
                "Old Solo explicitly requires one bootstrap upgrade");
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None),
                "Unsupported Solo never receives UPDATE");
            Check(!host.Sent && !host.Ejected, "Unsupported Solo storage remains mounted");
            // The default a8pico capabilities include usb-update. Final changes only the build, to
            // the target value.
            host = fresh(); host.Initial = Info("a8pico", "1.5.2", old, ""); host.Final = Info("a8pico", "1.5.2", build, "");
            AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8pico", soloOption, CancellationToken.None);
            Check(plan.CanUpdate, "New Solo advertises USB update");
            Check(AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None).Updated,
                "New Solo verifies its running build after update");
            // Each bad Final reply differs from the option in one respect: peer build, main build,
            // DeviceId, RecoveryState, PeerState or PeerVersion. The last one is truncated. Apply
            // must throw an IOException after Send, and host.Sent confirms the send happened.
            foreach (var final in new[] {
                Info("a8duo", "1.5.2", build, duo), Info("a8duo", "1.5.2", old, peer), Info("a8duo", "1.5.2", build, peer, "8899aabbccddeeff"),
                Info("a8duo", "1.5.2", build, peer, state: "pending"), Info("a8duo", "1.5.2", build, peer, peerState: "pending"),
                Info("a8duo", "1.5.2", build, peer).Replace("PeerVersion=1.5.2","PeerVersion=1.5.1"), "Schema=1\nPlatform=a8duo\nFirmwareVersion=1.5.2\n" })
            {
                host = fresh(); host.Final = final; AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None),
                    "Wrong, partial or pending post-update identity cannot count as complete");
                Check(host.Sent, "Fixture reaches post-commit verification");
            }
            // Includes a reply that looks successful but is not the recognised acknowledgement.
            // Every one of these must end Apply with an IOException before any reconnect.
            foreach (var ack in new[] { "ERROR eject BOTH drives first", "Error=update-refused", "Result=OK", "unknown" })
            {
                host = fresh(); host.Ack = ack; AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None),
                    "An explicit refusal or unsupported reply remains an error");
                Check(!host.Events.Contains("reconnect"), "A refused command does not enter successful reconnect handling");
            }
            host = fresh();
            // An empty acknowledgement is treated as lost rather than refused. Apply must
            // reconnect and check the identity without sending UPDATE again.
            host.Ack = "";
            AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            result = AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None);
            Check(result.Updated && host.Events.Count(value => value == "update") == 1 && host.Events.Contains("reconnect"),
                "A lost acknowledgement requires exact reconnect verification and never resends UPDATE");
            // Each error comes from AwaitUpdateReply. The default Final is correct, so
            // verification still succeeds, with one update event and no cancellable tokens.
            foreach (var ackError in new Exception[] { new IOException(PrivateDiagnosticFixtureText), new InvalidOperationException(PrivateDiagnosticFixtureText), new TimeoutException(PrivateDiagnosticFixtureText) })
            {
                host = fresh(); host.AckError = ackError; AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                result = AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None);
                Check(result.Updated && host.Events.Count(value => value == "update") == 1 && host.FinalTokensIgnored,
                    "A disconnected acknowledgement cannot interrupt independent firmware verification or resend UPDATE");
            }
            // Send records the update and sets Sent before throwing, which models a command that
            // reached the device even though the send reported an error.
            host = fresh(); host.SendError = new IOException(PrivateDiagnosticFixtureText); AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            result = AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None);
            Check(result.Updated && host.Events.Count(value => value == "update") == 1,
                "A send result lost after command acceptance verifies the device without replaying the command");
            // Each Final differs from the option: it is unchanged, has the wrong peer, has a
            // different DeviceId, or is pending. Combined with a lost acknowledgement, Apply must
            // throw an IOException that names only the failure category.
            foreach (var partial in new[] {
                Info("a8duo", "1.5.1", old, duo), Info("a8duo", "1.5.2", build, duo),
                Info("a8duo", "1.5.2", build, peer, "8899aabbccddeeff"),
                Info("a8duo", "1.5.2", build, peer, state: "pending") })
            {
                host = fresh(); host.AckError = new IOException(PrivateDiagnosticFixtureText); host.Final = partial; AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                string? acknowledgementDiagnostic = null;
                try { AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None); }
                catch (IOException diagnostic) { acknowledgementDiagnostic = diagnostic.Message; }
                Check(acknowledgementDiagnostic is not null
                    && acknowledgementDiagnostic.Contains("USB acknowledgement: io-error")
                    && !acknowledgementDiagnostic.Contains(PrivateDiagnosticFixtureText),
                    "Failed reconnect reports the acknowledgement failure category without exposing raw device errors");
                // The factory does not run again inside this iteration, so File.Exists shows that
                // Apply kept the staged update.
                Check(File.Exists(firmware) && host.Events.Count(value => value == "update") == 1,
                    "Lost acknowledgement plus wrong, partial, swapped or pending firmware preserves the staged update and sends no second command");
            }
            // Eject records its event and then throws before setting Ejected, so the commit
            // callback must never run.
            host = fresh(); host.EjectFails = true; AtariFirmwareUsb.Host = host;
            plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            committed = false;
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => committed = true, CancellationToken.None),
                "Busy storage blocks flashing");
            Check(!committed && !host.Sent, "Eject failure never crosses commit boundary");
            host = fresh(); AtariFirmwareUsb.Host = host; plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            // Changed after Prepare. Endpoint and Reconnect now report another USB identity, which
            // Apply must detect before ejecting.
            host.CurrentUsb = "USB:other";
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None), "Swapped USB physical device is refused");
            Check(!host.Sent && !host.Ejected, "Swapped cartridge receives no update or eject");
            host = fresh(); AtariFirmwareUsb.Host = host; plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            // After Prepare, INFO now returns a different DeviceId on the same port name, so Apply
            // must refuse before ejecting.
            host.Initial = Info("a8duo", "1.5.1", old, duo, "8899aabbccddeeff");
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None), "Reused serial port with different DeviceId is refused");
            Check(!host.Sent && !host.Ejected, "Different DeviceId stops before eject");
            host = fresh(); AtariFirmwareUsb.Host = host; plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            // Makes Verify throw an IOException, which models a different volume at the same path.
            host.ChangedCard = true;
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None), "Changed volume identity is refused");
            Check(!host.Sent && !host.Ejected, "Changed volume stops before eject");
            host = fresh(); AtariFirmwareUsb.Host = host; plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
            // The file's hash no longer matches update.Sha256, so Apply must refuse before
            // ejecting.
            File.AppendAllText(firmware, "changed");
            Reject(() => AtariFirmwareUsb.Apply(plan, update, progress, () => { }, CancellationToken.None), "Changed staged payload is refused");
            Check(!host.Sent && !host.Ejected, "Changed staged payload stops before eject");
            File.WriteAllText(firmware, "authored immutable firmware test fixture", Encoding.ASCII);
            // The commit callback cancels the token that was passed to Apply. The steps after
            // commit must still complete, using non-cancellable tokens.
            using (var cancel = new CancellationTokenSource())
            {
                host = fresh(); host.Cancellation = cancel; AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                result = AtariFirmwareUsb.Apply(plan, update, progress, () => cancel.Cancel(), cancel.Token);
                Check(result.Updated && cancel.IsCancellationRequested && host.FinalTokensIgnored,
                    "Cancellation after commit cannot interrupt flash verification");
            }
            using (var cancel = new CancellationTokenSource())
            {
                host = fresh(); host.AckError = new IOException(PrivateDiagnosticFixtureText); AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                result = AtariFirmwareUsb.Apply(plan, update, progress, () => cancel.Cancel(), cancel.Token);
                Check(result.Updated && cancel.IsCancellationRequested && host.FinalTokensIgnored && host.Events.Count(value => value == "update") == 1,
                    "Cancellation and a lost acknowledgement after commit still verify once without replay");
            }
            using (var cancel = new CancellationTokenSource())
            {
                // Eject succeeds and then cancels the token, so Apply must detect cancellation
                // between eject and commit and throw before Send.
                host = fresh(); host.Cancellation = cancel; host.CancelAtEject = true; AtariFirmwareUsb.Host = host;
                plan = AtariFirmwareUsb.Prepare(target, "a8duo", option, CancellationToken.None);
                var cancelled = false;
                try { AtariFirmwareUsb.Apply(plan, update, progress, () => { }, cancel.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                Check(cancelled && !host.Sent, "Cancellation before commit cannot send UPDATE");
            }
            // One USB device entry holding vendor, product and serial keys, a disk with one
            // partition, and a serial callout device, nested as registry children.
            var usbXml = "<dict><key>idVendor</key><integer>51966</integer><key>idProduct</key><integer>16389</integer>" +
                "<key>USB Serial Number</key><string>0011223344556677</string><key>IORegistryEntryChildren</key><array>" +
                "<dict><key>BSD Name</key><string>disk4</string><key>IORegistryEntryChildren</key><array><dict>" +
                "<key>BSD Name</key><string>disk4s1</string></dict></array></dict>" +
                "<dict><key>IOCalloutDevice</key><string>/dev/cu.usbmodem123</string></dict></array></dict>";
            // Looks up by partition name with no USB identity. The result must carry the callout
            // port and the whole-disk name, not the partition name.
            var macEndpoint = NativeAtariFirmwareUsbHost.ParseMacUsbTree("<plist><array>" + usbXml + "</array></plist>",
                "disk4s1", null);
            Check(macEndpoint is not null && macEndpoint.PortName == "/dev/cu.usbmodem123"
                && macEndpoint.Disks.SequenceEqual(new[] { "disk4" }),
                "Mac correlates a volume and CDC port under one physical USB ancestor");
            Check(NativeAtariFirmwareUsbHost.ParseMacUsbTree("<plist><array>" + usbXml + "</array></plist>", "disk9s1",
                    null) is null,
                "Mac does not take an unrelated cartridge's serial port");
            // The same entry appears twice, so a lookup by USB identity matches two devices and
            // must return null. The macEndpoint dereference is safe because the earlier Check
            // would have thrown on null.
            Check(NativeAtariFirmwareUsbHost.ParseMacUsbTree("<plist><array>" + usbXml + usbXml + "</array></plist>", null,
                    macEndpoint.UsbIdentity) is null,
                "Ambiguous duplicate Mac USB identities are refused");
            // An empty serial-number element leaves no stable identity, so even a matching
            // partition must not resolve.
            Check(NativeAtariFirmwareUsbHost.ParseMacUsbTree("<plist><array>" + usbXml.Replace("<string>0011223344556677</string>", "<string/>") + "</array></plist>", "disk4s1",
                    null) is null,
                "Mac requires a stable USB serial identity");
            // A lookup by identity alone, as used on reconnect, must find the same port.
            Check(NativeAtariFirmwareUsbHost.ParseMacUsbTree("<plist><array>" + usbXml + "</array></plist>", null,
                macEndpoint.UsbIdentity)!.PortName == macEndpoint.PortName,
                "Mac reconnect preserves the physical device binding");
            return checks;
        }
        finally { AtariFirmwareUsb.Host = original; AtariFirmwareUsb.ReconnectTimeoutMilliseconds = originalReconnectTimeout; }
    }

    /// <summary>
    /// Scripted host that records each call as a string in Events. Public fields select failures
    /// and replies, and the flags Sent, Ejected and FinalTokensIgnored let the tests inspect what
    /// happened.
    /// </summary>
    [SuppressMessage("Usage", "CA1859:Use concrete types when possible for improved performance",
        Justification = "The executable fixture assigns the exact host interface consumed by AtariFirmwareUsb.")]
    private sealed class FakeHost : IAtariFirmwareUsbHost
    {
        /// <summary>
        /// The default Ack is the accepted installing reply. Initial and Final are set by the
        /// factory for each scenario.
        /// </summary>
        internal string Initial = "", Final = "", Ack = "INSTALLING both firmwares; wait for reconnect";
        /// <summary>
        /// CurrentUsb is placed in every endpoint, and Reconnect and FindVolume match against it,
        /// so changing it models a swapped device.
        /// </summary>
        internal string Identity = "USB:owner", CurrentUsb = "USB:owner";
        internal CardTarget? Target;
        /// <summary>
        /// FinalTokensIgnored starts true and is only ever cleared, so it stays true only if every
        /// checked call got a non-cancellable token.
        /// </summary>
        internal bool MissingEndpoint, ChangedCard, EjectFails, Sent, Ejected, FinalTokensIgnored = true;
        internal bool CancelAtEject;
        internal bool ReplaceUpdateOnReconnect;
        /// <summary>
        /// Each non-null error is thrown by the matching member: Resolve, Open, Query, Send or
        /// AwaitUpdateReply.
        /// </summary>
        internal Exception? ResolveError, OpenError, InfoError, SendError, AckError;
        internal CancellationTokenSource? Cancellation;
        internal readonly List<int> InfoTimeouts = new();
        internal readonly List<int> AckTimeouts = new();
        /// <summary>
        /// Zero by default, so any timeout returns a reply. A larger value makes shorter budgets
        /// return an empty string.
        /// </summary>
        internal int InfoReadyAfterMilliseconds;
        internal readonly List<string> Events = new();
        /// <summary>
        /// Builds a new endpoint on each call from the current CurrentUsb, so later changes to it
        /// show up immediately.
        /// </summary>
        internal AtariUsbEndpoint Endpoint() => new() { PortName = "fixture-port", UsbIdentity = CurrentUsb };
        /// <summary>
        /// Throws an IOException when ChangedCard is set or when root or identity differ from the
        /// fixture target.
        /// </summary>
        public void Verify(string root, string identity, string device)
        {
            Events.Add("verify");
            if (ChangedCard || root != Target!.Root || identity != Target.Identity) throw new IOException("Card changed");
        }
        public AtariUsbEndpoint? Resolve(string root, CancellationToken cancel)
        {
            // Cancellation is checked before the event is recorded, so a cancelled Resolve leaves
            // no resolve event.
            cancel.ThrowIfCancellationRequested();
            Events.Add("resolve");
            if (ResolveError is not null) throw ResolveError;
            return MissingEndpoint ? null : Endpoint();
        }
        /// <summary>
        /// Returns an endpoint only when the requested identity equals CurrentUsb.
        /// </summary>
        public AtariUsbEndpoint? Reconnect(string identity, CancellationToken cancel)
        {
            FinalTokensIgnored &= !cancel.CanBeCanceled;
            Events.Add("reconnect");
            if (ReplaceUpdateOnReconnect)
                File.WriteAllText(Path.Combine(Target!.Root, "FIRMWARE.UPD"), "another update from the user");
            return identity == CurrentUsb ? Endpoint() : null;
        }
        /// <summary>
        /// The event is recorded before OpenError is thrown, which is why failed opens still show
        /// open.
        /// </summary>
        public IAtariUsbConnection Open(AtariUsbEndpoint endpoint)
        {
            Events.Add("open");
            if (OpenError is not null) throw OpenError;
            return new Connection(this);
        }
        /// <summary>
        /// The event is recorded before the cancellation check and the failure, so a failed or
        /// cancelled eject still appears in Events.
        /// </summary>
        public void Eject(AtariUsbEndpoint endpoint, CancellationToken cancel)
        {
            Events.Add("eject");
            cancel.ThrowIfCancellationRequested();
            if (EjectFails) throw new IOException("Drive busy");
            Ejected = true;
            // Cancels only after a successful eject, which places the cancellation between eject
            // and commit.
            if (CancelAtEject) Cancellation!.Cancel();
        }
        /// <summary>
        /// Returns the fixture target only if both the volume identity and the USB identity still
        /// match.
        /// </summary>
        public CardTarget? FindVolume(string identity, string usb, CancellationToken cancel)
        {
            FinalTokensIgnored &= !cancel.CanBeCanceled;
            Events.Add("volume");
            return identity == Target!.Identity && usb == CurrentUsb ? Target : null;
        }
        private sealed class Connection(FakeHost host) : IAtariUsbConnection
        {
            /// <summary>
            /// The command text is ignored. Every query is logged as "info" and has its timeout
            /// recorded.
            /// </summary>
            public string Query(string command, int timeout, CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                host.Events.Add("info");
                host.InfoTimeouts.Add(timeout);
                if (host.InfoError is not null) throw host.InfoError;
                // Only queries after Send count toward FinalTokensIgnored, since queries before
                // the update may be cancelled.
                if (host.Sent) host.FinalTokensIgnored &= !cancel.CanBeCanceled;
                // For example, with InfoReadyAfterMilliseconds 2697, a query with timeout 5000
                // returns Initial before Send and Final after it, while timeout 2500 returns "".
                return timeout >= host.InfoReadyAfterMilliseconds ? host.Sent ? host.Final : host.Initial : "";
            }
            public void Send(string command)
            {
                // These Checks throw plain Exceptions, so a wrong path or an unejected volume
                // fails the run even inside Reject.
                Check(command == "UPDATE /FIRMWARE.UPD", "Only the verified fixed root update path may be sent");
                Check(host.Ejected, "No UPDATE before successful storage eject");
                host.Events.Add("update");
                // Sent is set before SendError is thrown, so later queries return Final even
                // though the send reported failure.
                host.Sent = true;
                if (host.SendError is not null) throw host.SendError;
            }
            public string AwaitUpdateReply(int timeout)
            {
                host.Events.Add("ack");
                host.AckTimeouts.Add(timeout);
                // A non-null AckError is thrown after the event and timeout are recorded, which
                // models a connection lost while waiting.
                if (host.AckError is not null) throw host.AckError;
                return host.Ack;
            }
            public void Dispose() => host.Events.Add("close");
        }
    }
}
