using System.Text;

namespace RenvoNor;

/// <summary>
/// The earlier qualified Solo and Duo releases and the status report a cartridge running one of
/// them gives, plus the checks that preparation and Confirm BOOTSEL decide correctly on them.
/// </summary>
internal static class AtariPreparationChecks
{
    /// <summary>
    /// Solo is the runtime-capture release 1.6.39 and Duo the generic release 1.6.38, both built
    /// from the qualified constants in ProtectedStartupMigration, so ValidateOption accepts them.
    /// </summary>
    internal static FirmwareOption Option(bool duo)
    {
        // Duo takes the generic release and Solo the runtime-capture release. Id, Title and
        // FirmwareVersion all follow from this one value.
        var version = duo ? ProtectedStartupMigration.GenericFirmwareVersion : ProtectedStartupMigration.RuntimeCaptureVersion;
        var option = new FirmwareOption
        {
            Id = (duo ? "a8duo-" : "a8pico-") + version, Title = "MPE firmware " + version, Description = "",
            Target = duo ? "a8duo" : "a8pico", FirmwareVersion = version, DesktopArchitecture = "pico-arm", Available = true,
            FirmwareBuild = duo ? ProtectedStartupMigration.GenericDuoApplication : ProtectedStartupMigration.RuntimeCaptureSoloApplication,
            PeerBuild = duo ? ProtectedStartupMigration.GenericDuoPeerApplication : ""
        };
        // A Duo release carries two factory images, A and B, and a Solo release carries one; check
        // 73 relies on these counts.
        if (duo)
        {
            option.Files.Add(new BundleFile { Destination = "Firmware/A8PicoDuo-A.uf2", Bytes = ProtectedStartupMigration.GenericDuoAUf2Bytes, Sha256 = ProtectedStartupMigration.GenericDuoAUf2 });
            option.Files.Add(new BundleFile { Destination = "Firmware/A8PicoDuo-B.uf2", Bytes = ProtectedStartupMigration.GenericDuoBUf2Bytes, Sha256 = ProtectedStartupMigration.GenericDuoBUf2 });
        }
        else option.Files.Add(new BundleFile { Destination = "Firmware/A8PicoCart-MPE.uf2", Bytes = ProtectedStartupMigration.RuntimeCaptureSoloUf2Bytes, Sha256 = ProtectedStartupMigration.RuntimeCaptureSoloUf2 });
        return option;
    }

    /// <summary>
    /// The INFO reply of a ready cartridge running option, with DeviceId 0011223344556677. A Duo
    /// also reports its peer at the same version.
    /// </summary>
    internal static string Reply(FirmwareOption option)
    {
        // Duo is recognised by the Target that Option sets, so Reply only describes options built
        // the same way.
        var duo = option.Target == "a8duo";
        var text = new StringBuilder()
            .Append("Schema=1\nPlatform=").Append(option.Target)
            .Append("\nFirmwareVersion=").Append(option.FirmwareVersion)
            .Append("\nFirmwareBuild=").Append(option.FirmwareBuild)
            .Append("\nBootloaderAbi=1\nCapabilities=").Append(duo ? "auto-root-update,usb-update,usb-update-cooperative,usb-update-dma-rx" : "auto-root-update,usb-update")
            .Append("\nDeviceId=0011223344556677\nRecoveryState=ready\n");
        // Host and desktop lines appear only when the option names those builds.
        if (option.HostBuild.Length > 0) text.Append("HostVersion=").Append(option.HostVersion).Append("\nHostBuild=").Append(option.HostBuild).Append('\n');
        if (option.DesktopBuild.Length > 0) text.Append("DesktopBuild=").Append(option.DesktopBuild).Append('\n');
        if (duo) text.Append("PeerVersion=").Append(option.FirmwareVersion).Append("\nPeerBuild=").Append(option.PeerBuild).Append("\nPeerState=ready\n");
        // The extra newline leaves an empty line after the last field.
        return text.Append('\n').ToString();
    }

    /// <summary>
    /// live marks a report read over USB; without it the same fields stand for a copy read from
    /// cartridge storage.
    /// </summary>
    internal static FirmwareReport Report(FirmwareOption option, bool live) => FirmwareReport.Parse(Reply(option), live);

    /// <summary>
    /// Runs every check for Solo and then Duo and returns how many passed. The first failure throws
    /// InvalidDataException, so a returned count means all checks passed.
    /// </summary>
    internal static int Run(string root)
    {
        var checks = 0;
        // Counts only passing checks. A failure throws before the increment, and no later check
        // runs.
        void Check(bool ok, string message) { if (!ok) throw new InvalidDataException("Atari preparation check failed: " + message); checks++; }
        var storage = Path.Combine(root, "atari-preparation");
        Directory.CreateDirectory(storage);
        // The process-wide USB host is swapped for a fixture below. The finally block puts this
        // one back even when a check throws.
        var original = AtariFirmwareUsb.Host;
        try
        {
            foreach (var duo in new[] { false, true })
            {
                var option = Option(duo);
                var device = option.Target;
                // Expects 2 images for Duo and 1 for Solo, the same counts Option adds.
                Check(ProtectedStartupMigration.InstallImages(option).Count == (duo ? 2 : 1), device + ": the earlier qualified release keeps its exact factory images.");
                var target = new CardTarget { Root = storage, Identity = "preparation-" + device, Label = "Normal storage" };
                // Every decision scans the same storage target, so only the report differs between
                // the checks below.
                CardScan Scan(FirmwareReport report) => new() { Root = target.Root, Identity = target.Identity, Firmware = report };
                AtariPreparationAction Decide(FirmwareReport report, params BootselAttestation[] confirmations) =>
                    AtariPreparationPolicy.Inspect(option, Scan(report), confirmations).Action;
                var live = Report(option, true);
                Check(live.Live && live.HasFirmwareIdentity && live.Matches(option) && AppController.IdentifiedAtariTarget(live) == device, device + ": the running report names the option.");
                Check(Decide(live) == AtariPreparationAction.Continue && AppController.FirmwareInstallFiles(device, option, live, target.Identity, []).Count == 0,
                    device + ": matching running firmware prepares games without BOOTSEL or firmware files.");
                Check(Decide(Report(option, false)) == AtariPreparationAction.LibraryOnly, device + ": firmware that was not read over USB allows the library only.");
                // Option(!duo) is the other cartridge's release, read live, so only the platform
                // mismatch can cause the stop.
                Check(Decide(Report(Option(!duo), true)) == AtariPreparationAction.Stop, device + ": the other cartridge's firmware stops preparation.");
                // A report that otherwise matches, with one field changed after parsing, so that
                // field alone causes the stop.
                var pending = Report(option, true); pending.Values["RecoveryState"] = "pending";
                Check(Decide(pending) == AtariPreparationAction.Stop, device + ": a pending recovery stops preparation.");
                var unidentified = Report(option, true); unidentified.Values["DeviceId"] = "unknown";
                Check(Decide(unidentified) == AtariPreparationAction.Stop, device + ": a running cartridge without hardware identity stops preparation.");

                // The same decisions through the USB seam: Prepare reads INFO and never sends.
                var host = new ReplyHost(target, Reply(option));
                // Read and Prepare go through AtariFirmwareUsb.Host, so the fixture must be
                // installed before either call.
                AtariFirmwareUsb.Host = host;
                var read = AtariFirmwareUsb.Read(target.Root, CancellationToken.None, out var diagnostic);
                Check(read is not null && read.Matches(option) && diagnostic.StartsWith("INFO verified", StringComparison.Ordinal), device + ": the USB status read verifies the running firmware.");
                // With no attestations, a matching running cartridge must still be sent to BOOTSEL
                // setup.
                var plan = AtariFirmwareUsb.Prepare(target, device, option, CancellationToken.None);
                Check(plan.NeedsProtectedStartupConfirmation && !plan.CanUpdate && plan.Reason.StartsWith("One-time BOOTSEL setup required.", StringComparison.Ordinal),
                    device + ": an unconfirmed cartridge is sent to the guided BOOTSEL setup.");
                // The confirmed id equals the DeviceId in Reply, so this attestation belongs to
                // the running cartridge.
                var attestation = ProtectedStartupMigration.CreateAttestation(option, plan.Report, target.Identity, "0011223344556677", target.Identity, true, CancellationToken.None);
                plan = AtariFirmwareUsb.Prepare(target, device, option, CancellationToken.None, [attestation]);
                Check(!plan.NeedsProtectedStartupConfirmation && !plan.CanUpdate && plan.Reason == "Firmware " + option.FirmwareVersion + " is already up to date.",
                    device + ": a confirmed matching cartridge is already up to date.");
                // A DeviceId other than the confirmed 0011223344556677, so CreateAttestation must
                // refuse with IOException.
                var changed = Report(option, true); changed.Values["DeviceId"] = "8899aabbccddeeff";
                var refused = false;
                try { ProtectedStartupMigration.CreateAttestation(option, changed, target.Identity, "0011223344556677", target.Identity, true, CancellationToken.None); }
                catch (IOException) { refused = true; }
                // A new host is created for each device, so Sent covers every step of this
                // device's run.
                Check(refused && !host.Sent, device + ": a confirmation for another cartridge is refused and nothing is sent.");
            }
        }
        finally { AtariFirmwareUsb.Host = original; }
        return checks;
    }

    /// <summary>
    /// Answers INFO with a fixed reply for one storage volume; any other command fails the check.
    /// </summary>
    private sealed class ReplyHost(CardTarget target, string reply) : IAtariFirmwareUsbHost, IAtariUsbConnection
    {
        /// <summary>
        /// Set by Send, so a send attempt is still seen when the caller catches the exception.
        /// </summary>
        internal bool Sent;
        public void Verify(string root, string identity, string device)
        {
            // Throws when the root or identity differs from the fixture target.
            if (root != target.Root || identity != target.Identity) throw new IOException("The selected storage changed.");
        }
        /// <summary>
        /// Returns an endpoint only for the fixture root and null for any other root.
        /// </summary>
        public AtariUsbEndpoint Resolve(string root, CancellationToken cancel) => root == target.Root ? new() { PortName = "fixture-port", UsbIdentity = "USB\\VID_CAFE&PID_4005\\0011223344556677" } : null;
        public AtariUsbEndpoint Reconnect(string usbIdentity, CancellationToken cancel) => null;
        public IAtariUsbConnection Open(AtariUsbEndpoint endpoint) => this;
        public void Eject(AtariUsbEndpoint endpoint, CancellationToken cancel) => throw new IOException("Preparation checks never eject.");
        public CardTarget FindVolume(string identity, string usbIdentity, CancellationToken cancel) => null;
        public string Query(string command, int timeoutMs, CancellationToken cancel) =>
            command == "INFO" ? reply : throw new IOException("Preparation checks only read INFO.");
        /// <summary>
        /// Sent is set before the throw, so the attempt is recorded either way.
        /// </summary>
        public void Send(string command) { Sent = true; throw new IOException("Preparation checks never send commands."); }
        public string AwaitUpdateReply(int timeoutMs) => "";
        public void Dispose() { }
    }
}
