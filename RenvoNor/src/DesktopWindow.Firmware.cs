/*
 * Adds the desktop window's firmware and storage flows, plus two self-checks that drive a real
 * window instance. The checks build a window with a card-list callback they control. They push it
 * through source-rejection or hot-plug scenarios and throw InvalidDataException at the first
 * broken expectation. The Duo repair flow checks the cartridge over USB twice on worker threads
 * before handing an endpoint to the wizard. The Atari preparation check runs inside WorkAsync and
 * may then ask for BOOTSEL confirmation outside it.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// Exercises the failure, retry and forget paths for a remembered originals folder on the rad
    /// target. The folder and its marker file exist throughout, so each check shows that failure
    /// state, not a missing folder, decides readiness.
    /// </summary>
    static void VerifyRejectedRememberedSources(string root)
    {
        // Assertion helper: the first false condition aborts the whole check with its message.
        static void Require(bool value, string message) { if (!value) throw new InvalidDataException(message); }
        // Pumps the Avalonia UI queue for up to five seconds, so continuations posted to the UI
        // thread can run on this same thread. GetResult then rethrows the task's own exception,
        // not an AggregateException.
        static void Complete(Task task)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Thread.Sleep(1);
            }
            Require(task.IsCompleted, "Original-file preflight failure must finish while the UI dispatcher remains responsive.");
            task.GetAwaiter().GetResult();
        }
        var cards = new List<CardTarget>();
        // The lambda returns a fresh copy of cards on each call, so later additions to the list
        // change what the next discovery sees.
        var window = new DesktopWindow(true, null, () => [.. cards]);
        try
        {
            window.SelectTarget("rad");
            var title = window.controller.Catalog.Single(item => item.Id == "rad-atlantis");
            var sourceRoot = Path.Combine(root, "remembered-atlantis");
            Directory.CreateDirectory(sourceRoot);
            var marker = Path.Combine(sourceRoot, "ATLANTIS.000");
            File.WriteAllText(marker, "UI-state fixture; no commercial original data");
            window.controller.SetSource("rad", title.Id, sourceRoot);
            window.controller.SetSelected("rad", title.Id, true);
            var target = new CardTarget { Root = Path.Combine(root, "rad-card"), Identity = "rad-source-check", Label = "RAD test storage", FreeBytes = 1_000_000_000L, TotalBytes = 2_000_000_000L };
            cards.Add(target);
            window.controller.CardTargets.Add(target);
            window.RefreshStorage();
            window.storage.SelectedItem = target;
            var key = SourceKey("rad", title.Id);
            // Marks the folder as already checked, so the failure below has a remembered success
            // to revoke.
            window.checkedSources[key] = sourceRoot;
            // The work fails at once with a missing-ROM error naming two files. Complete rethrows
            // any fault, so this line passes only if WorkAsync finishes without faulting.
            Complete(window.WorkAsync(_ => Task.FromException(new OriginalFilesRequiredException("rad", title.Id, "Missing files: MT32_CONTROL.ROM, MT32_PCM.ROM.", new InvalidDataException("Original-file preflight fixture")))));
            window.RenderLibrary();
            var card = window.LibraryState.Games.Single(item => item.Id == title.Id);
                Require(!window.HasCheckedSource("rad", title.Id) && !card.FilesReady && card.CheckFailed && card.AvailabilityText == "Originals needed",
                    "A failed recheck must revoke the remembered folder's checked state and Files found readiness even while the folder exists.");
                Require(card.CheckMessage.Contains("MT32_CONTROL.ROM") && card.CheckMessage.Contains("MT32_PCM.ROM")
                    && card.CheckMessage.Contains("Provide your own") && card.CheckMessage.Contains("Check files"),
                    "Missing MT-32 ROMs must show both required filenames and ask the user to provide and check them.");
                // The title stays included and can still be toggled, but preparation is blocked
                // until the source is repaired or the title excluded.
                Require(card.Included && card.CanToggleInclude && !window.LibraryState.CanPrepare,
                    "A failed source must stop preparation without silently removing an included title or preventing its explicit exclusion.");
                // Turning the title off is allowed; turning it back on must be refused while the
                // failure stands.
                window.ToggleIncluded(title, false);
                window.ToggleIncluded(title, true);
                Require(!window.LibraryState.Games.Single(item => item.Id == title.Id).Included,
                    "Include must reject a remembered source whose file check failed.");
                // A replacement path that is chosen and then discarded must leave the rejected
                // source in the controller and keep it not ready.
                window.SetPendingSource("rad", title, Path.Combine(root, "replacement-atlantis"));
                window.HandleLibraryAction(new("discard-pending", title.Id));
                card = window.LibraryState.Games.Single(item => item.Id == title.Id);
                Require(card.PendingSourcePath.Length == 0 && card.CheckFailed && !card.FilesReady && !card.CanToggleInclude
                    && window.controller.GetSource("rad", title.Id) == sourceRoot,
                    "Choosing and cancelling a replacement must not make a previously rejected remembered folder ready again.");
                // Holds the marker with FileShare.None during rendering and tab switches. The
                // checks then require that no processing request or operation started, so these
                // views must not reread the folder.
                using (new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    window.RenderLibrary();
                    window.SelectTarget("teensy");
                    window.SelectTarget("rad");
                    Require(window.processingRequests == 0 && window.operation == null
                        && !window.LibraryState.Games.Single(item => item.Id == title.Id).FilesReady,
                        "Rejected-source display and tab changes must remain cheap and must not reopen or hash original files.");
                }
                // Recording a successful check for the same path is the step here that clears the
                // failure.
                window.RememberCheckedSource("rad", title, sourceRoot);
                window.ToggleIncluded(title, true);
                card = window.LibraryState.Games.Single(item => item.Id == title.Id);
                Require(window.HasCheckedSource("rad", title.Id) && !card.CheckFailed && card.FilesReady && card.Included && window.LibraryState.CanPrepare,
                    "A successful explicit recheck of the same repaired folder must clear its failure and restore inclusion/preparation.");
            // Builds a scan where the title is installed, managed and Current on the device's
            // remembered card. It then records a source failure and clears the source path
            // entirely.
            var device = window.controller.Settings.Devices["rad"];
            var scan = new CardScan { Root = device.CardRoot, Identity = device.CardIdentity };
            scan.Entries[title.Id] = new ScannedEntry { Id = title.Id, Installed = true, Managed = true, Status = "Current" };
            window.controller.Scans["rad"] = scan;
            window.RecordSourceCheckFailure("rad", title, sourceRoot, new InvalidDataException("Missing files: MT32_CONTROL.ROM."));
            window.controller.SetSource("rad", title.Id, "");
            window.RefreshLibrary();
            card = window.LibraryState.Games.Single(item => item.Id == title.Id);
            Require(card.Included && card.FilesReady && card.AvailabilityText == "Current on storage" && window.LibraryState.CanPrepare,
                "An intact Current installation must remain usable without originals after a failed source recheck.");
            // Forgetting must drop the SourceKey entry from both failure maps.
            window.ForgetSource(title);
            Require(!window.sourceCheckErrors.ContainsKey(key) && !window.rejectedRememberedSources.ContainsKey(key),
                "Forgetting originals must clear the task-owned failure state.");
        }
        finally
        {
            // Runs even when a Require throws, so a failed check still closes the window.
            window.Close();
        }
    }

    /// <summary>
    /// Checks discovery against cards that appear, vanish and are swapped at one mount path in the
    /// same window. The callback counts its calls and blocks on discoveryGate, so the test can hold
    /// a refresh mid-flight.
    /// </summary>
    static void VerifyStorageHotplug()
    {
        static void Require(bool value, string message) { if (!value) throw new InvalidDataException(message); }
        static void Complete(Task task)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Thread.Sleep(1);
            }
            Require(task.IsCompleted, "Storage refresh must finish while the UI dispatcher stays responsive.");
            task.GetAwaiter().GetResult();
        }
        // Starts signaled, so discovery returns immediately until the test resets it.
        using var discoveryGate = new ManualResetEventSlim(true);
        var calls = 0;
        var cards = new List<CardTarget>();
        var window = new DesktopWindow(true, null, () => { Interlocked.Increment(ref calls); discoveryGate.Wait(); return [.. cards]; });
        try
        {
            window.SelectTarget("kff2");
            Complete(window.RefreshStorageAsync(CancellationToken.None));
            Require(window.storage.Items.Count == 0, "Start with no mounted card in this same running application.");
            var first = new CardTarget { Root = "/Volumes/KFF2 SD", Identity = "sd-one", Label = "KFF2 SD", FreeBytes = 1_000_000_000L, TotalBytes = 2_000_000_000L };
            cards.Add(first);
            // Closing the gate makes the next discovery block inside the callback, which leaves
            // the refresh pending.
            discoveryGate.Reset();
            var pending = window.RefreshStorageAsync(CancellationToken.None);
            Require(window.LibraryState.Busy && !window.storage.IsEnabled && !window.refreshStorage.IsEnabled,
                "Keep refresh state visible and freeze destination changes while discovery waits for a newly mounted card.");
            var serviced = false;
            // A posted job runs while discovery is still blocked, which shows discovery is not
            // holding the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => serviced = true);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Require(serviced && !pending.IsCompleted, "Slow volume metadata must not block the UI event loop.");
            discoveryGate.Set();
            Complete(pending);
            Require(window.storage.Items.Count == 1 && window.storage.Items[0] == first, "A hot-inserted SD card must appear without restarting the app.");
            window.storage.SelectedItem = first;
            cards.Clear();
            // ScanStorageAsync is the Refresh action's path. When the card vanishes from the list,
            // the selection must also become null.
            Complete(window.ScanStorageAsync());
            Require(window.storage.Items.Count == 0 && window.storage.SelectedItem == null,
                "The actual Refresh action must remove a disconnected card and clear the live selection.");
            // Same root and label as the first card but a new identity, so only the identity tells
            // them apart.
            var replacement = new CardTarget { Root = first.Root, Identity = "sd-two", Label = first.Label, FreeBytes = first.FreeBytes, TotalBytes = first.TotalBytes };
            cards.Add(replacement);
            Complete(window.ScanStorageAsync());
            // Settings still name sd-one, so the replacement must not be selected automatically.
            Require(window.storage.Items.Count == 1
                && window.storage.SelectedItem == null && window.controller.Settings.Devices["kff2"].CardIdentity == first.Identity,
                "A reinserted replacement at the same path must appear and require a fresh selection, not inherit the old card's authorization.");
            using var cancellation = new CancellationTokenSource();
            // The token is canceled before the refresh starts. The refresh must surface
            // OperationCanceledException and leave no busy flag, operation or scan behind.
            cancellation.Cancel();
            var canceled = window.RefreshStorageAsync(cancellation.Token);
            var observedCancellation = false;
            try { Complete(canceled); }
            catch (OperationCanceledException) { observedCancellation = true; }
            Require(observedCancellation && !window.LibraryState.Busy && window.operation == null && window.controller.Scans.Count == 0 && calls >= 4,
                "Cancellation must leave refresh idle without scanning contents, converting games or writing settings/storage.");
        }
        finally
        {
            // Reopens the gate before Close so no discovery call stays blocked in Wait.
            discoveryGate.Set();
            window.Close();
        }
    }

    /// <summary>
    /// Offered only on a8duo, and only when the last scan's firmware passes the normal-firmware
    /// guard. The guard's IOException becomes false; other exceptions propagate.
    /// </summary>
    bool CanOfferDuoPeerRepair()
    {
        if (Device != "a8duo") return false;
        try { PicoDuoPeerRepairGuard.ValidateNormal(controller.ScanFor(Device)?.Firmware); return true; }
        catch (IOException) { return false; }
    }

    async Task ShowDuoPeerRepairAsync()
    {
        // Returns silently while another operation runs or when a different device is selected.
        if (operation != null || Device != "a8duo") return;
        var verified = false;
        // verified is set inside the work delegate and read after WorkAsync returns, to decide
        // whether to rescan.
        await WorkAsync(async token =>
        {
            var settings = controller.Settings.Devices["a8duo"];
            var card = CardDiscovery.Describe(settings.CardRoot);
            // Rereads the card at the saved root and stops if its identity differs from the one
            // stored in settings.
            if (card.Identity != settings.CardIdentity) 
                throw new IOException("The selected cartridge changed. Refresh before Library B repair.");
            var host = new NativeAtariFirmwareUsbHost();
            // USB work runs on the thread pool. Verify runs before resolving and again after the
            // INFO reply, so the card check brackets the exchange. A null endpoint means normal
            // USB is not connected.
            var endpoint = await Task.Run(() =>
            {
                host.Verify(card.Root, card.Identity, "a8duo");
                var value = host.Resolve(card.Root, token)
                    ?? throw new IOException("Connect the Duo's normal USB through U1 / Library A and refresh first.");
                using var connection = host.Open(value);
                var liveNormal = PicoDuoPeerRepairGuard.ValidateNormal(
                    AtariFirmwareUsb.ParseReply(connection.Query("INFO", AtariFirmwareUsb.InfoTimeoutMilliseconds, token), value.PortName));
                host.Verify(card.Root, card.Identity, "a8duo");
                return (liveNormal, value);
            }, token);
            var checkedFreshNormal = endpoint.liveNormal;
            SetStatus("Checking the preserving Library B repair…");
            var payload = await Payload.EnsureAsync(token);
            var recipe = PicoDuoPeerRepairRecipe.Load(payload); 
            // Progress messages are posted to the UI dispatcher, so SetStatus runs there whichever
            // thread reports them.
            var tool = await PicoDuoPeerRepairTools.EnsureAsync(recipe.CurrentTool(), message => Dispatcher.UIThread.Post(() => SetStatus(message)), token); 
            token.ThrowIfCancellationRequested();
            // Second USB pass before the wizard: the endpoint must keep the same UsbIdentity. The
            // INFO device id must also match the first reply, ignoring case, or an IOException
            // stops the flow. Eject happens only after those checks and a final Verify.
            var bootselEndpoint = await Task.Run(() =>
            {
                host.Verify(card.Root, card.Identity, "a8duo");
                var value = host.Resolve(card.Root, token);
                if (value == null || value.UsbIdentity != endpoint.value.UsbIdentity)
                    throw new IOException("The cartridge changed while checking the repair reader. Refresh before continuing.");
                using var connection = host.Open(value);
                var current = AtariFirmwareUsb.ParseReply(connection.Query("INFO", AtariFirmwareUsb.InfoTimeoutMilliseconds, token), value.PortName);
                var verifiedNormal = PicoDuoPeerRepairGuard.ValidateNormal(current);
                if (!string.Equals(verifiedNormal.DeviceId, checkedFreshNormal.DeviceId,
                    StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The cartridge identity changed. No firmware was sent.");
                host.Verify(card.Root, card.Identity, "a8duo");
                host.Eject(value, token);
                return value;
            }, token);
            // The options window owns the wizard when one is open. Wizard log lines go to the
            // activity log with an HH:mm:ss prefix.
            verified = await PicoDuoPeerRepairWizard.ShowAsync(optionsWindow ?? this, checkedFreshNormal, tool,
                recipe.FirmwareBytes(payload), card.Identity, bootselEndpoint.UsbIdentity, new NativePicoBootselHost(),
                host, message => { activity.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  ").AppendLine(message); }, token); 
            SetStatus(verified
                ? "Library B repair verified. Refresh before preparing the paired firmware."
                : "Library B repair closed. Reconnect normal USB through U1 / Library A and refresh. No pair-setup confirmation was recorded.");
        });
        // Rescans only after a verified repair; a closed wizard leaves the storage list as it was.
        if (verified) await ScanStorageAsync();
    }

    /// <summary>
    /// Appends the scan's USB diagnostic with a timestamp. It skips a null scan, blank text, and
    /// text equal to previous. The caller here passes no previous, so any non-blank diagnostic is
    /// logged.
    /// </summary>
    void LogAtariUsbDiagnostic(CardScan scan, string previous = null)
    {
        var value = scan?.FirmwareUsbDiagnostic;
        if (!string.IsNullOrWhiteSpace(value) && value != previous)
            activity.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  Atari USB: ").AppendLine(value);
    }

    async Task<bool> CheckAtariPreparationAsync(string device)
    {
        var token = CancellationToken.None;
        // Captured before the work starts, so a firmware selection that changes in the meantime
        // aborts the check.
        var checkedFirmware = controller.Settings.Devices[device].FirmwareId;
        AtariPreparationDecision decision = null;

        await WorkAsync(async workToken => 
        { 
            // Keeps the cached scan when BootselGuide counts its firmware as preparationless;
            // otherwise it refreshes the card first.
            var current = controller.ScanFor(device);
            if (!BootselGuide.Preparationless(current?.Firmware))
                current = controller.RefreshCard(device);
            if (controller.Settings.Devices[device].FirmwareId != checkedFirmware)
                throw new InvalidOperationException("The selected firmware changed. No files were changed.");
            SetStatus("Checking the Atari USB path…");
            decision = await controller.CheckAtariPreparationAsync(device, current, workToken);
            // Reads the scan again after the check, so the log shows what the controller holds
            // once the check ends.
            LogAtariUsbDiagnostic(controller.ScanFor(device));
            SetStatus(decision.Message);
        });

        // decision stays null when the work delegate never reached the check, and that counts as
        // not ready.
        if (decision == null || token.IsCancellationRequested) return false;
        if (decision.Action == AtariPreparationAction.ConfirmBootsel)
        {
            // Confirmation happens outside WorkAsync. Afterwards the decision is rebuilt
            // synchronously by InspectAtariPreparation rather than rerunning the async check.
            await requestBootselConfirmation();
            if (token.IsCancellationRequested) return false;
            decision = controller.InspectAtariPreparation(device);
            SetStatus(decision.Message);
        }
        // Only Continue and LibraryOnly let preparation go on. Any other action returns false,
        // including a ConfirmBootsel still reported after confirmation.
        return decision.Action == AtariPreparationAction.Continue
            || decision.Action == AtariPreparationAction.LibraryOnly;
    }

    async Task ShowPicoFactorySetupAsync()
    {
        if (operation != null) return;
        var device = Device;
        var option = firmware.SelectedItem as FirmwareOption;
        // Atari devices need a selected firmware option and a settled cartridge choice before
        // either setup path is offered.
        if (DeviceBackends.IsAtari(device) && (option == null || controller.AtariCartridgeChoiceRequired(device)))
        {
            SetStatus("Choose A8PicoCart (Solo) or PicoDuo in Cartridge & firmware options before starting firmware setup.");
            return;
        }
        // Devices outside BootselGuide's scope get the guided setup dialog directly, without going
        // through WorkAsync.
        if (!BootselGuide.AppliesTo(device))
        {
            await BootselGuide.ShowFirmwareSetupAsync(this, device, option);
            return;
        }
        // Pico devices get the factory wizard: it erases each board and sends the matching
        // factory firmware from the payload's BootselInstaller.
        await WorkAsync(token => new FactorySetupRun { window = this, device = device, option = option }.RunFactorySetupAsync(token));
    }
}
