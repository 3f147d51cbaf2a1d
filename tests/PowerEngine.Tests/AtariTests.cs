/*
 * Tests the program's Atari cartridge paths: the command-line self-test and support-capture
 * checks, BOOTSEL confirmation, preparation decisions, support capture and saved reports, reclaim
 * refusal and the USB host rules. Cartridge builds a controller with one firmware option, a fresh
 * temporary card folder with its own identity, and a CartridgeHost installed in the static
 * AtariFirmwareUsb.Host; tests then change the host's INFO Reply to act as other running firmware.
 * Each test that touches the host saves the previous host first and restores it in finally,
 * together with deleting its temporary folders. Since the host is shared static state, the
 * collection runs without parallelism.
 */
using System.Reflection;
using System.Text.Json;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// Atari cartridges over USB: the self-test and support-capture modes, Confirm BOOTSEL, support
/// capture and saved reports, and the preparation check. The cartridge is driven through the
/// program's own seam, AtariFirmwareUsb.Host, by a host that answers the serial INFO request.
/// The seam is static, so these tests run apart from the other test classes.
/// </summary>
[Collection("Atari USB host")]
public class AtariTests
{
    /// <summary>
    /// Ends the USB identity that Resolve reports and is the device id passed to
    /// ConfirmBootselAsync, so the confirmed device and the resolved endpoint agree.
    /// </summary>
    const string DeviceId = "0011223344556677";

    /// <summary>Answers INFO with Reply for the one fixture card; never ejects or updates.</summary>
    sealed class CartridgeHost(CardTarget card) : IAtariFirmwareUsbHost, IAtariUsbConnection
    {
        /// <summary>
        /// Text returned for INFO; an empty string acts as a cartridge that gives no serial reply,
        /// which the preparation test expects to end in an INFO timeout.
        /// </summary>
        internal string Reply = "";
        internal int Verified;
        public void Verify(string root, string identity, string device)
        {
            Verified++;
            // Throws IOException when the root or identity differs from the fixture card, so a
            // card swapped after it was chosen fails through this host.
            if (root != card.Root || identity != card.Identity) throw new IOException("The selected storage changed.");
        }
        /// <summary>
        /// Only the fixture card's root resolves, to COM7 with an identity ending in DeviceId; any
        /// other root gets null.
        /// </summary>
        public AtariUsbEndpoint Resolve(string root, CancellationToken cancel) =>
            root == card.Root ? new() { PortName = "COM7", UsbIdentity = "USB\\VID_CAFE&PID_4005\\" + DeviceId } : null;
        public AtariUsbEndpoint Reconnect(string usbIdentity, CancellationToken cancel) => null;
        /// <summary>
        /// The host is also the connection, so Query on the opened connection answers from the same
        /// Reply.
        /// </summary>
        public IAtariUsbConnection Open(AtariUsbEndpoint endpoint) => this;
        /// <summary>
        /// Eject and Send throw, and Reconnect and FindVolume return null, so any path that would
        /// reset or write the device over USB fails here rather than appearing to succeed.
        /// </summary>
        public void Eject(AtariUsbEndpoint endpoint, CancellationToken cancel) => throw new IOException("not ejected in tests");
        public CardTarget FindVolume(string identity, string usbIdentity, CancellationToken cancel) => null;
        /// <summary>
        /// Only INFO is answered; every other command gets an empty reply.
        /// </summary>
        public string Query(string command, int timeoutMs, CancellationToken cancel) => command == "INFO" ? Reply : "";
        public void Send(string command) => throw new IOException("nothing is sent in tests");
        public string AwaitUpdateReply(int timeoutMs) => "";
        public void Dispose() { }
    }

    /// <summary>
    /// A controller whose selected Solo firmware is the earlier qualified release, on a fresh card
    /// folder with an identity of its own, with the test host in place. The host is restored by the caller's finally.
    /// </summary>
    static (AppController Controller, CardTarget Card, CartridgeHost Host, FirmwareOption Option) Cartridge(bool duo = false)
    {
        // Passing false gives the Solo option; true gives the Duo option used to show where
        // metadata verification is unsupported.
        var option = AtariPreparationChecks.Option(duo);
        var controller = new AppController();
        ((List<FirmwareOption>)typeof(AppController).GetField("firmware", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(controller)!).Add(option);
        // Identity is the first eight GUID hex digits in upper case plus ":16777216", e.g.
        // "3F9A0C1B:16777216", so each test's card differs and attestations saved by one test
        // cannot match another's card.
        var card = new CardTarget { Root = Directory.CreateTempSubdirectory("power-engine-atari-").FullName, Identity = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() + ":16777216", Label = "A8PICO" };
        var state = controller.Settings.Devices[option.Target];
        // The device state must point at the card before the firmware is selected for that target.
        state.CardRoot = card.Root; state.CardIdentity = card.Identity;
        controller.SelectAtariFirmwareTarget(option.Target, option);
        // The host starts with the reply of firmware matching the selected option.
        var host = new CartridgeHost(card) { Reply = AtariPreparationChecks.Reply(option) };
        AtariFirmwareUsb.Host = host;
        return (controller, card, host, option);
    }

    /// <summary>The reply of the same cartridge running an older, unqualified Solo release.</summary>
    static string OlderReply(FirmwareOption option) =>
        AtariPreparationChecks.Reply(option).Replace("FirmwareVersion=" + option.FirmwareVersion, "FirmwareVersion=1.6.20")
            .Replace(option.FirmwareBuild, new string('d', 64));

    [Fact]
    public void SelfTestPicoRunsBootselAndFactoryChecksWithAtariPreparation()
    {
        // Kept so the test can check that the self-test leaves the installed host as it found it.
        var original = AtariFirmwareUsb.Host;
        // Runs the program's entry point with --self-test-pico; success is exit code 0 and JSON
        // with ok true, a positive check count and cartridgeWritten false.
        var (code, output, error) = TestApp.RunMain("--self-test-pico");
        Assert.True(code == 0, error);
        using var result = JsonDocument.Parse(output);
        Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
        Assert.True(result.RootElement.GetProperty("checks").GetInt32() > 0);
        Assert.False(result.RootElement.GetProperty("cartridgeWritten").GetBoolean());
        Assert.Same(original, AtariFirmwareUsb.Host);
    }

    [Fact]
    public void VerifySupportCaptureRunsFixtureChecksThenRefusesTheStandInCatalogue()
    {
        // A8SupportCaptureChecks accepts only fresh folders under its two build roots.
        var created = new List<string>();
        // Only missing folders are created and recorded, so finally removes just those; if one
        // cannot be created the test returns early without running the check.
        foreach (var folder in new[] { "/Volumes", "/Volumes/External", "/Volumes/External/ChatGPT" })
            if (!Directory.Exists(folder))
            {
                try { Directory.CreateDirectory(folder); created.Add(folder); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
            }
        // A random subfolder, so the fixture folder is always fresh.
        var fixture = "/Volumes/External/ChatGPT/" + Guid.NewGuid().ToString("N");
        try
        {
            var (code, output, error) = TestApp.RunMain("--verify-support-capture", fixture);
            // The fixture checks ran (they create the folder); the release's Atari firmware rows
            // are then checked and the stand-in catalogue is refused.
            Assert.True(Directory.Exists(Path.Combine(fixture, "fixture-storage")));
            // Exit code 1, nothing on standard output and an error beginning "Runtime-capture
            // startup" are the expected refusal.
            Assert.Equal(1, code);
            Assert.Equal("", output);
            Assert.StartsWith("Runtime-capture startup", error);
        }
        finally
        {
            if (Directory.Exists(fixture)) Directory.Delete(fixture, true);
            // Reversed so the deepest folder is removed first, since a non-recursive delete needs
            // an empty folder.
            foreach (var folder in Enumerable.Reverse(created)) Directory.Delete(folder);
        }
    }

    [Fact]
    public async Task ConfirmBootselRecordsMatchingLiveFirmwareAndRefusesAnother()
    {
        var original = AtariFirmwareUsb.Host;
        var (controller, card, host, option) = Cartridge();
        try
        {
            // Matching firmware confirms and records one attestation for this card, carrying the
            // option's policy id and DeviceId, and it is also found when settings are reloaded
            // from disk.
            Assert.True(await controller.ConfirmBootselAsync("a8pico", true, DeviceId, card.Identity, CancellationToken.None));
            var attestation = Assert.Single(controller.Settings.BootselAttestations, row => row.CardIdentity == card.Identity);
            Assert.Equal(ProtectedStartupMigration.PolicyId(option), attestation.PolicyId);
            Assert.Equal(DeviceId, attestation.DeviceId);
            // Saved to the profile's settings, so it outlasts this session.
            Assert.Contains(SettingsStore.Load(controller.SettingsPath).BootselAttestations, row => row.CardIdentity == card.Identity && row.PolicyId == attestation.PolicyId);

            // Cleared first so the later Assert.Empty shows that the refused confirmation recorded
            // nothing.
            controller.Settings.BootselAttestations.Clear();
            host.Reply = OlderReply(option);
            await Assert.ThrowsAsync<IOException>(() => controller.ConfirmBootselAsync("a8pico", true, DeviceId, card.Identity, CancellationToken.None));
            Assert.Empty(controller.Settings.BootselAttestations);
            // The statement is bound to the card shown to the user.
            await Assert.ThrowsAsync<IOException>(() => controller.ConfirmBootselAsync("a8pico", true, DeviceId, "another-card", CancellationToken.None));
        }
        finally { AtariFirmwareUsb.Host = original; Directory.Delete(card.Root, true); }
    }

    [Fact]
    public async Task CheckAtariPreparationContinuesOnMatchingFirmwareAndAsksOlderForBootsel()
    {
        var original = AtariFirmwareUsb.Host;
        var (controller, card, host, option) = Cartridge();
        try
        {
            // Storage alone (no live report): the check reads the running firmware over USB.
            var scan = new CardScan { Root = card.Root, Identity = card.Identity };
            // Each step uses a new scan registered under "a8pico", so results from the previous
            // reply cannot carry over.
            controller.Scans["a8pico"] = scan;
            var decision = await controller.CheckAtariPreparationAsync("a8pico", scan, CancellationToken.None);
            Assert.Equal(AtariPreparationAction.Continue, decision.Action);
            // Continue needs live firmware that matches the option and is stored as the live
            // identity, and it must not add a BOOTSEL attestation.
            Assert.True(scan.Firmware.Live && scan.Firmware.Matches(option) && scan.LiveAtariIdentity == scan.Firmware);
            Assert.StartsWith("INFO verified", scan.FirmwareUsbDiagnostic);
            Assert.DoesNotContain(controller.Settings.BootselAttestations, row => row.CardIdentity == card.Identity);

            host.Reply = OlderReply(option);
            scan = new CardScan { Root = card.Root, Identity = card.Identity };
            controller.Scans["a8pico"] = scan;
            decision = await controller.CheckAtariPreparationAsync("a8pico", scan, CancellationToken.None);
            // Older firmware asks for BOOTSEL with the migration's required message.
            Assert.Equal(AtariPreparationAction.ConfirmBootsel, decision.Action);
            Assert.Equal(ProtectedStartupMigration.RequiredMessage, decision.Message);

            // A newer release than the selected one is not sent to BOOTSEL; preparation stops.
            host.Reply = AtariPreparationChecks.Reply(option).Replace("FirmwareVersion=1.6.39", "FirmwareVersion=1.6.99");
            scan = new CardScan { Root = card.Root, Identity = card.Identity };
            controller.Scans["a8pico"] = scan;
            // The replace assumes the option's version is 1.6.39; a newer running release leads to
            // Stop.
            Assert.Equal(AtariPreparationAction.Stop, (await controller.CheckAtariPreparationAsync("a8pico", scan, CancellationToken.None)).Action);

            // No serial reply: library-only preparation with the reason kept for the activity log.
            host.Reply = "";
            scan = new CardScan { Root = card.Root, Identity = card.Identity };
            controller.Scans["a8pico"] = scan;
            // With no INFO reply the decision is LibraryOnly and the diagnostic keeps the timeout
            // reason.
            Assert.Equal(AtariPreparationAction.LibraryOnly, (await controller.CheckAtariPreparationAsync("a8pico", scan, CancellationToken.None)).Action);
            Assert.StartsWith("INFO timeout", scan.FirmwareUsbDiagnostic);
        }
        finally { AtariFirmwareUsb.Host = original; Directory.Delete(card.Root, true); }
    }

    [Fact]
    public async Task SupportCapturePreparesReadsAndTurnsOffOnTheCardFolder()
    {
        var original = AtariFirmwareUsb.Host;
        var (controller, card, host, option) = Cartridge();
        var directory = Directory.CreateTempSubdirectory("power-engine-atari-profile-").FullName;
        try
        {
            // Stored metadata verification holds for the Solo option but not for the Duo option.
            Assert.True(controller.FirmwareStoredMetadataVerificationSupported("a8pico", option));
            Assert.False(controller.FirmwareStoredMetadataVerificationSupported("a8pico", AtariPreparationChecks.Option(true)));
            var config = Path.Combine(card.Root, A8SupportCapture.ConfigName);

            // Another running build: nothing is written to the cartridge.
            host.Reply = OlderReply(option);
            // Older running firmware is refused with IOException before the capture config reaches
            // the card.
            await Assert.ThrowsAsync<IOException>(() => controller.PrepareSupportCaptureAsync("a8pico", card, null, directory, () => { }, CancellationToken.None));
            Assert.False(File.Exists(config));

            host.Reply = AtariPreparationChecks.Reply(option);
            var verified = 0;
            // The callback counts verification calls; at least three are expected during one
            // preparation.
            await controller.PrepareSupportCaptureAsync("a8pico", card, null, directory, () => verified++, CancellationToken.None);
            var ticket = A8SupportCapture.LoadTicket(directory, card.Identity);
            // The card's config must equal the bytes built from the ticket saved in the profile
            // directory for this card identity.
            Assert.Equal(A8SupportCapture.Config(ticket), File.ReadAllBytes(config));
            Assert.True(verified >= 3);

            // A complete report carrying the ticket's session and the matching firmware version
            // and build.
            var report = "A8PICO-RUNTIME-CAPTURE=1\nPlatform=a8pico\nDiagnosticMode=runtime-capture-opt-in\nSession=" + ticket.Session +
                "\nFirmwareVersion=" + option.FirmwareVersion + "\nFirmwareBuild=" + option.FirmwareBuild + "\nPackageId=MONKEY\nCaptureComplete=1\n";
            File.WriteAllText(Path.Combine(card.Root, A8SupportCapture.ReportName), report);
            // Reading returns the report, saves a copy as support-captures/<session>.txt, removes
            // the config and leaves the report on the card.
            Assert.Equal(report, await controller.ReadSupportReportAsync("a8pico", card, directory, () => { }, CancellationToken.None));
            Assert.Equal(report, File.ReadAllText(Path.Combine(directory, "support-captures", ticket.Session + ".txt")));
            Assert.False(File.Exists(config));
            Assert.True(File.Exists(Path.Combine(card.Root, A8SupportCapture.ReportName)));

            await controller.PrepareSupportCaptureAsync("a8pico", card, null, directory, () => { }, CancellationToken.None);
            Assert.True(File.Exists(config));
            // Reset after a fresh preparation removes the config again.
            await controller.ResetSupportReportAsync("a8pico", card, directory, () => { }, CancellationToken.None);
            Assert.False(File.Exists(config));
            // A card that changed since it was chosen is refused before anything is read.
            var swapped = new CardTarget { Root = card.Root, Identity = "other-card" };
            await Assert.ThrowsAsync<IOException>(() => controller.ResetSupportReportAsync("a8pico", swapped, directory, () => { }, CancellationToken.None));
        }
        finally { AtariFirmwareUsb.Host = original; Directory.Delete(card.Root, true); Directory.Delete(directory, true); }
    }

    [Fact]
    public void AutomaticReportsAreReadFromTheCardOrRefusedWithTheirReason()
    {
        var original = AtariFirmwareUsb.Host;
        var (_, card, _, option) = Cartridge();
        try
        {
            // The dialog shows only InvalidDataException; a card without reports gives one.
            var none = Assert.Throws<InvalidDataException>(() => DiagnosticExchange.CaptureRecords(card));
            Assert.Contains("No saved runtime report", none.Message);
            var checkpoint = "A8PICO-RUNTIME-CAPTURE=1\nPlatform=a8pico\nDiagnosticMode=runtime-automatic\nReportType=launch-checkpoint\n" +
                "FirmwareVersion=" + option.FirmwareVersion + "\nFirmwareBuild=" + option.FirmwareBuild + "\nPackageId=DOOM\nCaptureComplete=0\n";
            // The fault report is the checkpoint with its type and completion flag changed.
            var fault = checkpoint.Replace("launch-checkpoint", "runtime-fault").Replace("CaptureComplete=0", "CaptureComplete=1");
            File.WriteAllText(Path.Combine(card.Root, A8SupportCapture.ReportName), checkpoint);
            File.WriteAllText(Path.Combine(card.Root, A8SupportCapture.LastFailureName), fault);
            // Both files are read; the first entry's display text is its file name, a newline,
            // then the file content.
            var snapshot = DiagnosticExchange.CaptureRecords(card);
            Assert.Equal(2, snapshot.Reports.Count);
            Assert.Equal(A8SupportCapture.ReportName + "\n" + checkpoint, snapshot.Reports[0].DisplayText);
            Assert.Contains("runtime-fault", snapshot.Reports[1].DisplayText);
            // The same folder under another identity is refused.
            Assert.Throws<InvalidDataException>(() => DiagnosticExchange.CaptureRecords(new CardTarget { Root = card.Root, Identity = "other-card" }));
        }
        finally { AtariFirmwareUsb.Host = original; Directory.Delete(card.Root, true); }
    }

    [Fact]
    public void ReclaimRefusesAReportWithoutLiveReclaimSupportBeforeOpeningAPort()
    {
        var option = AtariPreparationChecks.Option(false);
        var live = AtariPreparationChecks.Report(option, true);
        live.PortName = "COM7";
        // A live report with COM7 set is refused with IOException.
        Assert.Throws<IOException>(() => AtariUsbStatus.Reclaim(live, CancellationToken.None));
        var stored = FirmwareReport.Parse(AtariPreparationChecks.Reply(option).Replace("usb-update", "usb-update,usb-reclaim"));
        stored.PortName = "COM7";
        // Even a stored report whose capabilities add usb-reclaim is refused, with a message
        // asking to refresh the storage first.
        var refusal = Assert.Throws<IOException>(() => AtariUsbStatus.Reclaim(stored, CancellationToken.None));
        Assert.StartsWith("Refresh connected cartridge storage first.", refusal.Message);
    }

    [Fact]
    public void UsbHostMatchingRulesHold()
    {
        var root = Directory.CreateTempSubdirectory("power-engine-atari-usb-").FullName;
        // The host matching checks run in a temporary folder and must report a positive number of
        // checks.
        try { Assert.True(AtariFirmwareUsbTests.Run(root) > 0); }
        finally { Directory.Delete(root, true); }
        // The rest runs only where the native host has no USB support.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) return;
        // Elsewhere the native host refuses clearly, and a status read reports it as an I/O error.
        var host = new NativeAtariFirmwareUsbHost();
        Assert.Contains("Windows or macOS", Assert.Throws<IOException>(() => host.Resolve("/tmp", CancellationToken.None)).Message);
        var original = AtariFirmwareUsb.Host;
        AtariFirmwareUsb.Host = host;
        try
        {
            // A status read through that host returns null and reports an I/O error on the USB
            // endpoint.
            Assert.Null(AtariFirmwareUsb.Read("/tmp", CancellationToken.None, out var diagnostic));
            Assert.StartsWith("USB endpoint: I/O error", diagnostic);
        }
        finally { AtariFirmwareUsb.Host = original; }
    }
}

/// <summary>
/// Parallel runs are disabled for this collection because its tests replace the static
/// AtariFirmwareUsb.Host.
/// </summary>
[CollectionDefinition("Atari USB host", DisableParallelization = true)]
public class AtariUsbHostCollection { }
