/*
 * Holds the desktop window's preparation-report plumbing and the self-checks for the Atari
 * preparation gate. The two Verify methods build real windows with scripted discovery, scan and
 * confirmation delegates, run Prepare and readiness checks under many modes, and throw on the
 * first failed expectation. During a live operation, progress is posted to the UI thread and is
 * only applied while the operation's epoch still matches `operationEpoch`. When a run finishes,
 * its report is published from a slice of the activity log and saved as a timestamped history file
 * plus `latest.json`. `latest.json` is read back on restore and rejected if it is unbounded or
 * incomplete. A modal dialog drives the A8PicoCart support capture.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

internal sealed partial class DesktopWindow : Window
{
    /// <summary>Exercises the actual A8 combined-mode gate without asking Avalonia to process native USB I/O on its dispatcher.</summary>
    private static void VerifyAtariPreparationFlow()
    {
        // Pumps the Avalonia dispatcher for up to five seconds so continuations posted to the UI
        // thread can run on this same thread while the test waits. It then requires completion,
        // and `GetAwaiter().GetResult()` rethrows the task's own exception rather than an
        // AggregateException.
        void Complete(Task task)
        {
            var by = DateTime.UtcNow.AddSeconds(5);
            while (!task.IsCompleted && DateTime.UtcNow < by)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Thread.Sleep(1);
            }
            Expect(task.IsCompleted, "The normal-storage readiness check must finish without blocking the UI dispatcher.");
            task.GetAwaiter().GetResult();
        }
        // Each run gets a unique temp root from a 32-digit "N" GUID. Both device loops and the
        // guard checks place their folders under it. It is deleted only after the final line is
        // reached, so a failed expectation leaves it behind.
        var root = Path.Combine(Path.GetTempPath(), "mpe-prepare-firmware-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        foreach (var defaultDevice in new[] { "a8pico", "a8duo" })
        {
            var device = defaultDevice;
            // The target is replaced later with a remounted copy, so the scan delegate reads
            // `target` through the captured variable, not this first instance.
            var target = new CardTarget { Root = Path.Combine(root, device), Identity = device + "-original-volume", Label = "Normal cartridge storage", FreeBytes = 8_000_000, TotalBytes = 16_000_000 };
            Directory.CreateDirectory(target.Root);
            var cards = new List<CardTarget> { target };
            var events = new List<string>();
            // These locals are captured by the delegates below, so changing `mode` between
            // `InstallAsync` calls changes what the next scan reports. `scans` and `confirmations`
            // count delegate calls for the expectations.
            var mode = "matching"; var confirmations = 0; var scans = 0;
            FirmwareOption? runningFirmware = null;
            // The two events let the test freeze the discovery delegate. `finalDiscovery` tells
            // the test that discovery has been entered, and `finishDiscovery` releases it.
            var holdFinalDiscovery = false;
            using var finalDiscovery = new ManualResetEventSlim(false);
            using var finishDiscovery = new ManualResetEventSlim(false);
            // Assigned `null!` first because the scan delegate refers to `window`. That delegate
            // only runs after the constructor has returned and the assignment has completed.
            DesktopWindow window = null!;
            window = new DesktopWindow(true, null, () =>
            {
                events.Add("discover");
                if (holdFinalDiscovery) { finalDiscovery.Set(); finishDiscovery.Wait(); }
                // Returns a copy of `cards`, so replacing the list's contents later changes only
                // what the next discovery sees.
                return [.. cards];
            }, (selectedDevice, token) =>
            {
                token.ThrowIfCancellationRequested();
                var selectedOption = (FirmwareOption)window.firmware.SelectedItem!;
                var scan = new CardScan { Root = target.Root, Identity = target.Identity, Firmware = AtariPreparationChecks.Report(selectedOption, live: true), Record = new InstallationRecord { Device = selectedDevice } };
                if (mode == "unavailable") { scan.Firmware = new FirmwareReport(); scan.FirmwareUsbDiagnostic = "USB endpoint: no COM port on this Pico."; }
                // Replaces the peer build on a Duo, or the firmware build on a Solo, with a
                // 64-character value unlike the selected release. This makes the installed pair
                // disagree with the selection.
                if (mode == "wrong-pair") scan.Firmware.Values[selectedDevice == "a8duo" ? "PeerBuild" : "FirmwareBuild"] = new string('c', 64);
                window.controller.Scans[selectedDevice] = scan;
                scans++;
                events.Add("scan");
                // Returns a task that only ends when the token is cancelled. This keeps
                // `window.operation` in flight so the test can cancel it.
                if (mode == "cancel") return Task.Delay(Timeout.Infinite, token);
                // Arms the next discovery call to block after this scan has succeeded.
                if (mode == "cancel-after-scan") holdFinalDiscovery = true;
                return Task.CompletedTask;
            }, () => { confirmations++; return Task.CompletedTask; });
            try
            {
                // Points the device settings at the temp card and selects the first available
                // firmware option before rendering the device view.
                window.SelectTarget(device);
                var settings = window.controller.Settings.Devices[device];
                settings.CardRoot = target.Root;
                settings.CardIdentity = target.Identity;
                window.controller.SelectAtariFirmwareTarget(device, window.controller.GetFirmwareOptions(device).First(option => option.Available));
                window.ShowDevice();
                // Remembered so a later fresh identification can be checked to restore the same
                // option.
                runningFirmware = (FirmwareOption)window.firmware.SelectedItem!;
                // Takes the first catalog entry whose Id is "action" or "flash64"; `First` throws
                // if the catalog has neither.
                var title = window.controller.Catalog.First(item => item.Id is "action" or "flash64");
                settings.IncludeHamsterOS = true;
                window.controller.SetSource(device, title.Id, root, null);
                settings.SelectedEntries.Clear();
                settings.SelectedEntries.Add(title.Id);
                window.pendingSources[SourceKey(device, title.Id)] = Path.Combine(root, "unchecked-originals");
                // Shows the real window without a taskbar entry or focus, so the check can run
                // unattended.
                window.ShowInTaskbar = false;
                window.ShowActivated = false;
                window.Show();
                Expect(window.controller.ScanFor(device) is null, "Begin with the reported unscanned cartridge state.");
                Complete(window.InstallAsync());
                // Requires discovery to happen before the scan. With "matching" firmware, one scan
                // and zero confirmations must lead to the game-file review status.
                Expect(scans == 1 && confirmations == 0 && events.IndexOf("discover") < events.IndexOf("scan") && window.statusText.StartsWith("Check the newly chosen files for ") && !window.hasFailureLog, "The actual Prepare action must pass matching live firmware with zero attestations and reach ordinary game-file review without a BOOTSEL dialog, factory wizard or payload read.");
                Expect(settings.CardIdentity == target.Identity && window.controller.Settings.BootselAttestations.Count == 0, "Routine game preparation must not create a protected-startup statement or change the cartridge identity.");
                // From here on the scan reports an empty firmware report plus a USB diagnostic
                // string.
                mode = "unavailable";
                events.Clear();
                Complete(window.InstallAsync());
                Expect(scans == 2 && confirmations == 0 && window.statusText.StartsWith("Check the newly chosen files for ") && !window.hasFailureLog, "The actual Prepare action must reach ordinary game-file review when normal storage is mounted and live USB is unavailable.");
                Expect(window.activity.ToString().Contains("Atari USB: USB endpoint: no COM port on this Pico."), "The Activity log must retain the USB diagnostic when Prepare continues without live firmware status.");
                Expect(window.controller.InspectAtariPreparation(device).Action == AtariPreparationAction.LibraryOnly && window.controller.Settings.BootselAttestations.Count == 0, "Missing USB identity must select library-only preparation without recording a BOOTSEL statement.");
                // Packages with a matched desktop show an instruction hint instead of the
                // HamsterOS checkbox. Older packages must keep the checkbox enabled and checked.
                if (AppController.HasMatchedAtariDesktop((FirmwareOption)window.firmware.SelectedItem!))
                {
                    Expect(!window.desktop.IsVisible && window.atariDesktopHint.IsVisible && window.atariDesktopHint.Text!.StartsWith("This release installs the matching HamsterOS and its bundled apps.", StringComparison.Ordinal) && window.atariDesktopHint.Text.Contains("HAMSTEROS.OLD"), "Unavailable USB firmware status must show the matching desktop and text-menu instructions without an optional checkbox.");
                    // A `HAMSTEROS.OLD` file on the card must switch the hint to the skip message
                    // once `UpdateAvailability` re-reads the card. The file is removed again so
                    // later steps see the normal card.
                    var optOutFile = Path.Combine(target.Root, "HAMSTEROS.OLD"); File.WriteAllText(optOutFile, "owner's disabled desktop");
                    window.UpdateAvailability();
                    Expect(window.atariDesktopHint.Text.StartsWith("HamsterOS is skipped because HAMSTEROS.OLD is present.", StringComparison.Ordinal), "A mounted cartridge's .OLD opt-out must be visible during USB fallback.");
                    File.Delete(optOutFile);
                }
                else
                    Expect(window.desktop.IsEnabled && window.desktop.IsChecked == true && settings.IncludeHamsterOS, "Unavailable USB firmware status must keep the selected HamsterOS checkbox enabled for older packages.");
                mode = "wrong-pair";
                Complete(window.InstallAsync());
                Expect(scans == 3 && confirmations == 0 && window.statusText.Contains("does not match") && !window.hasFailureLog, "A mismatched current build or Duo peer must stop without offering confirmation or erasing.");
                // Simulates a factory remount: same root and sizes, but a new volume identity.
                // Only this new target is discoverable.
                mode = "matching";
                var remounted = target;
                target = new CardTarget { Root = remounted.Root, Identity = device + "-factory-remount", Label = remounted.Label, FreeBytes = remounted.FreeBytes, TotalBytes = remounted.TotalBytes };
                cards.Clear(); cards.Add(target);
                Complete(window.InstallAsync());
                // Prepare must stop before scanning. The scan count stays at 3, the storage
                // selection is cleared, and the settings keep the old identity.
                Expect(window.storage.SelectedItem is null && scans == 3 && confirmations == 0 && settings.CardIdentity == remounted.Identity, "A factory remount with a new volume identity requires normal-storage reselection and must not inherit an old authorization.");
                // Reselects the new volume by hand, as a user would.
                window.storage.SelectedItem = target;
                Expect(window.firmware.SelectedItem is null && window.controller.AtariCartridgeChoiceRequired(device), "A new unidentified volume must not inherit its predecessor's explicit Solo or Duo choice before the live scan.");
                // Captured so the next Prepare can be checked not to change the HamsterOS choice.
                var preparedHamsterOS = settings.IncludeHamsterOS;
                Complete(window.InstallAsync());
                Expect(scans == 4 && confirmations == 0 && settings.CardIdentity == target.Identity && window.statusText.StartsWith("Check the newly chosen files for "), "After normal-storage reselection, matching Solo or Duo firmware must reach ordinary game-file review without a BOOTSEL statement. Device=" + window.Device + "; scans=" + scans + "; confirmations=" + confirmations + "; identity=" + settings.CardIdentity + "; expected=" + target.Identity + "; status=" + window.statusText);
                Expect(window.firmware.SelectedItem is FirmwareOption restored && restored.Id == runningFirmware!.Id && settings.IncludeHamsterOS == preparedHamsterOS, "Fresh same-target USB identification must restore the matching option without clearing the user's HamsterOS choice.");
                var attention = window.CheckAtariPreparationAsync(device);
                Complete(attention);
                Expect(attention.Result && scans == 5 && confirmations == 0 && window.controller.Settings.BootselAttestations.Count == 0 && window.controller.FirmwareStatus(device) == "Current", "The same-image live cartridge must pass repeated preparation and appear Current with zero confirmations or firmware installation.");
                // In "cancel" mode the scan never finishes. The loop pumps the dispatcher until
                // the sixth scan has started, and then cancels the pending operation.
                mode = "cancel";
                var pendingCheck = window.CheckAtariPreparationAsync(device);
                var cancelWait = DateTime.UtcNow.AddSeconds(5);
                while (scans < 6 && DateTime.UtcNow < cancelWait) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(1); }
                Expect(scans == 6 && window.operation is not null, "Run the actual cancellable readiness request.");
                window.operation.Cancel();
                Complete(pendingCheck);
                Expect(!pendingCheck.Result && confirmations == 0 && window.operation is null, "Cancellation must leave readiness idle without authorizing preparation or sending firmware.");
                Expect(window.factorySetup.IsVisible && window.factorySetup.IsEnabled, "Factory installation remains available as a separate explicit option.");
                // The scan succeeds and the following discovery blocks. The window lifetime is
                // cancelled while discovery is held, then released, and the check must return
                // false.
                mode = "cancel-after-scan";
                var closingCheck = window.CheckAtariPreparationAsync(device);
                cancelWait = DateTime.UtcNow.AddSeconds(5);
                while (!finalDiscovery.IsSet && DateTime.UtcNow < cancelWait) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); Thread.Sleep(1); }
                Expect(finalDiscovery.IsSet && scans == 7 && window.refreshingStorage, "Hold the final discovery after a successful matching live firmware check.");
                window.lifetime.Cancel(); finishDiscovery.Set();
                Complete(closingCheck);
                Expect(!closingCheck.Result && confirmations == 0 && window.operation is null, "Closing during the final refresh must not reuse the already computed permission to prepare.");
            }
            finally
            {
                // Releases a discovery that may still be blocked when an expectation throws, so
                // `Close` and the event disposal do not wait on it.
                finishDiscovery.Set();
                window.Close();
            }
        }
        // The guard checks reuse the same temp root, so it is deleted only after they pass as
        // well.
        VerifyAtariPreparationGuards(root);
        Directory.Delete(root, true);
    }

    /// <summary>Fails the preparation self-check with the given message when the expectation does not hold.</summary>
    private static void Expect(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Runs every device through a list of modes, each on a new window whose scan delegate changes
    /// one condition while the readiness check is running. Only "matching",
    /// "device-change-blocked", "non-live" and "incomplete-live" may return true. None may ask for
    /// confirmation or record a BOOTSEL attestation.
    /// </summary>
    private static void VerifyAtariPreparationGuards(string root)
    {
        // Same dispatcher-pumping wait as in VerifyAtariPreparationFlow, with a guard-specific
        // message.
        void Complete(Task task)
        {
            var by = DateTime.UtcNow.AddSeconds(5);
            while (!task.IsCompleted && DateTime.UtcNow < by)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Thread.Sleep(1);
            }
            Require(task.IsCompleted, "The preparation guard must finish without blocking the dispatcher.");
            task.GetAwaiter().GetResult();
        }
        foreach (var device in new[] { "a8pico", "a8duo" })
        {
            foreach (var mode in new[] { "matching", "closed", "card-changed", "device-change-blocked", "non-live", "incomplete-live", "recovery", "non-live-recovery", "wrong-tab", "wrong-build", "bad-device-id", "bootsel", "detected-other-target" })
            {
                // Each mode gets its own folder. The "bootsel" mode labels the card "RPI-RP2", and
                // the expected scan count for it is zero.
                var target = new CardTarget { Root = Path.Combine(root, device + "-" + mode), Identity = device + "-continuation", Label = mode == "bootsel" ? "RPI-RP2" : "Normal storage", FreeBytes = 8_000_000, TotalBytes = 16_000_000 };
                Directory.CreateDirectory(target.Root);
                var confirmations = 0; var scans = 0;
                DesktopWindow window = null!;
                window = new DesktopWindow(true, null, () => [target], (selectedDevice, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    scans++;
                    // For "detected-other-target", a scan of the tested device reports the other
                    // board's first available option, and any other scan reports that device's own
                    // option. The first scan identifies the other board, and the rescan then
                    // matches, which gives the expected two scans.
                    var selectedOption = mode == "detected-other-target"
                        ? window.controller.GetFirmwareOptions(selectedDevice == device ? device == "a8pico" ? "a8duo" : "a8pico" : selectedDevice).First(item => item.Available)
                        : (FirmwareOption)window.firmware.SelectedItem!;
                    var scan = new CardScan
                    {
                        Root = target.Root, Identity = target.Identity,
                        Firmware = AtariPreparationChecks.Report(selectedOption, live: true),
                        Record = new InstallationRecord { Device = selectedDevice }
                    };
                    window.controller.Scans[selectedDevice] = scan;
                    // These modes act during the scan: closing the window, swapping the card
                    // identity, or trying to switch device. Switching device must be refused while
                    // the operation runs.
                    if (mode == "closed") window.lifetime.Cancel();
                    if (mode == "card-changed") window.controller.Settings.Devices[device].CardIdentity = "replacement-volume";
                    if (mode == "device-change-blocked")
                    {
                        window.SelectTarget(device == "a8pico" ? "a8duo" : "a8pico");
                        Require(window.Device == device && !window.firmware.IsEnabled, "A readiness operation must prevent changing device or firmware through the normal controls.");
                    }
                    // These modes alter the report after it is built: a non-live report, a missing
                    // build, a pending recovery, a report for the other tab's option, a foreign
                    // build, or an unknown device id.
                    if (mode is "non-live" or "non-live-recovery") scan.Firmware = AtariPreparationChecks.Report(selectedOption, live: false);
                    if (mode == "incomplete-live") scan.Firmware.Values.Remove("FirmwareBuild");
                    if (mode is "recovery" or "non-live-recovery") scan.Firmware.Values["RecoveryState"] = "pending";
                    if (mode == "wrong-tab") scan.Firmware = AtariPreparationChecks.Report(AtariPreparationChecks.Option(device == "a8pico"), live: false);
                    if (mode == "wrong-build") scan.Firmware.Values[device == "a8duo" ? "PeerBuild" : "FirmwareBuild"] = new string('c', 64);
                    if (mode == "bad-device-id") scan.Firmware.Values["DeviceId"] = "unknown";
                    return Task.CompletedTask;
                }, () => { confirmations++; return Task.CompletedTask; });
                try
                {
                    window.SelectTarget(device);
                    var settings = window.controller.Settings.Devices[device];
                    settings.CardRoot = target.Root; settings.CardIdentity = target.Identity;
                    window.controller.SelectAtariFirmwareTarget(device, window.controller.GetFirmwareOptions(device).First(option => option.Available));
                    window.ShowDevice();
                    var check = window.CheckAtariPreparationAsync(device);
                    Complete(check);
                    var expected = mode is "matching" or "device-change-blocked" or "non-live" or "incomplete-live";
                    // Expected scan counts are 0 for "bootsel", 2 for "detected-other-target" and
                    // 1 otherwise.
                    Require(check.Result == expected && confirmations == 0 && scans == (mode == "bootsel" ? 0 : mode == "detected-other-target" ? 2 : 1) && window.controller.Settings.BootselAttestations.Count == 0, device + "/" + mode + ": only the unchanged normal storage may prepare, without asking for BOOTSEL.");
                    if (mode == "detected-other-target")
                    {
                        Require(window.Device == (device == "a8pico" ? "a8duo" : "a8pico") && window.LibraryState.ActiveTargetId == "a8pico" && window.statusText.Contains("choose Prepare again"), "A live identification changes the internal firmware context, rescans it, and requires another explicit Prepare action under the same combined tab.");
                    }
                    if (mode == "matching")
                    {
                        // A second readiness check after a passing one must pass again with one
                        // more scan and still no saved confirmation.
                        var later = window.CheckAtariPreparationAsync(device);
                        Complete(later);
                        Require(later.Result && confirmations == 0 && scans == 2, device + ": a later Prepare request must remain available with zero saved confirmations.");
                    }
                }
                finally
                {
                    window.Close();
                }
            }
        }
    }

    /// <summary>Opens the library's normal preparation report in the real desktop shell.</summary>
    internal Window CreatePreparationReportPreview(LibraryPreparationReport report) => shell.CreateReportWindow(report);

    /// <summary>Accepts progress only from the operation that is still visible; closing or cancelling invalidates it.</summary>
    private bool AcceptProgress(long epoch) => operation is not null && epoch == operationEpoch;

    /// <summary>
    /// Posts to the UI thread and checks the epoch when the job runs, not when it was posted.
    /// Messages queued before a cancel or close are therefore dropped.
    /// </summary>
    private void Report(long epoch, string message, int? value) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        { if (!AcceptProgress(epoch)) return; SetStatus(message); SetProgress(value); });

    /// <summary>
    /// Captures the current epoch and run when the reporter is created. Each report queues its
    /// entry id on the run right away on the reporting thread, then posts the UI update. On the UI
    /// thread the queue is drained only if the epoch is still current.
    /// </summary>
    private IProgress<SetupProgress> SetupReporter()
    {
        var epoch = operationEpoch;
        var run = preparationRun;
        return new InlineProgress<SetupProgress>(value =>
        {
            run?.QueueEntry(value.EntryId);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!AcceptProgress(epoch)) return;
                run?.DrainProgress();
                // Only while a space check is pending does the latest progress get stored and
                // availability recomputed.
                if (spacePending) preparationProgress = value;
                if (spacePending) UpdateAvailability();
                SetStatus(value.Message);
                // Indeterminate progress is passed as null rather than its Percent.
                SetProgress(value.Indeterminate ? null : value.Percent);
            });
        });
    }

    private void PublishPreparationReport(PreparationRun run)
    {
        // Takes the activity text written since the run began. The start is clamped to the current
        // length, so a LogStart of 500 with 300 characters of activity gives an empty slice
        // instead of throwing.
        var start = Math.Clamp(run.LogStart, 0, activity.Length);
        lastReport = run.CreateReport(activity.ToString(start, activity.Length - start));
        // Only a "failed" outcome sets the failure flag; "completed" and "cancelled" clear it.
        if (lastReport.Outcome == "failed") hasFailureLog = true; else hasFailureLog = false;
        SetStatus(lastReport.Heading + ". " + lastReport.Summary);
        // Preview windows publish to the status line but never write report files.
        if (preview) return;
        // Save failures of these two kinds are not rethrown. The warning is appended to the
        // activity log and to the in-memory report's Log so the two stay consistent.
        try { SaveReportRecord(Path.Combine(SettingsStore.DirectoryPath, "Reports"), lastReport); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            var warning = "The report remains available in this window, but could not be saved. " + exception.Message;
            activity.AppendLine(warning);
            lastReport = lastReport with { Log = lastReport.Log + "\n" + warning };
            SetStatus(lastReport.Heading + ". " + lastReport.Summary + " " + warning);
        }
    }

    /// <summary>
    /// Defaults to the Reports folder beside the settings file. A missing `latest.json` leaves the
    /// window's state unchanged.
    /// </summary>
    private void RestoreLastReport(string reportsDirectory = null)
    {
        try
        {
            var report = LoadReportRecord(reportsDirectory ?? Path.Combine(SettingsStore.DirectoryPath, "Reports"));
            if (report is null) return;
            lastReport = report;
            hasFailureLog = report.Outcome == "failed";
            activity.AppendLine(report.Log);
            SetStatus(report.Heading + ". " + report.Summary);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            hasFailureLog = true;
            activity.AppendLine("The previous preparation report could not be restored: " + exception.Message);
            RenderLibrary();
        }
    }

    /// <summary>
    /// Returns null only when `latest.json` does not exist. A reparse point or a file above 32 MiB
    /// (32L &lt;&lt; 20 = 33,554,432 bytes) is rejected before any text is read.
    /// </summary>
    private static LibraryPreparationReport LoadReportRecord(string directory)
    {
        var latest = Path.Combine(directory, "latest.json");
        if (!File.Exists(latest)) return null;
        if ((File.GetAttributes(latest) & FileAttributes.ReparsePoint) != 0 || new FileInfo(latest).Length > 32L << 20)
            throw new InvalidDataException("The saved preparation report is not a regular bounded report file.");
        var report = System.Text.Json.JsonSerializer.Deserialize<LibraryPreparationReport>(File.ReadAllText(latest));
        // Accepts only the outcomes "completed", "failed" and "cancelled", at most 5000 items, and
        // no null text on the report or any item. A JSON null also fails here, through the first
        // test.
        if (report?.Outcome is not ("completed" or "failed" or "cancelled") || report.Items is null || report.Items.Count > 5000 || report.Log is null || report.Summary is null || report.Destination is null || report.Target is null || report.Items.Any(item => item is null || item.Title is null || item.Status is null || item.Detail is null || item.OutputPath is null))
            throw new InvalidDataException("The saved preparation report is incomplete.");
        return report;
    }

    /// <summary>Persists the per-entry report; write-and-rename avoids presenting a truncated recovery file.</summary>
    private static void SaveReportRecord(string directory, LibraryPreparationReport report)
    {
        // Both the folder and an existing `latest.json` are refused when they are reparse points.
        // The 32 MiB cap on the UTF-8 size matches the file-length limit that LoadReportRecord
        // applies on restore.
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a regular application profile folder for preparation reports.");
        var latest = Path.Combine(directory, "latest.json");
        if (File.Exists(latest) && (File.GetAttributes(latest) & FileAttributes.ReparsePoint) != 0) throw new IOException("The previous report is a linked file and was preserved.");
        var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        if (Encoding.UTF8.GetByteCount(json) > 32L << 20) throw new IOException("This report is too large to save automatically.");
        var random = Guid.NewGuid().ToString("N");
        // The history name starts with FinishedAt in a fixed-width format, so names sort by finish
        // time. The random suffix and `FileMode.CreateNew` keep two reports from overwriting each
        // other.
        var historyPath = Path.Combine(directory, report.FinishedAt.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + random + ".json");
        using (var stream = new FileStream(historyPath, FileMode.CreateNew, FileAccess.Write))
        using (var writer = new StreamWriter(stream))
            writer.Write(json);
        // The temporary file shares the history file's random suffix. If the move does not happen,
        // the `finally` block removes the temporary file and leaves the previous `latest.json` in
        // place.
        var temporary = Path.Combine(directory, "latest." + random + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new StreamWriter(stream)) writer.Write(json);
            File.Move(temporary, latest, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Opens the last report's destination folder through the shell. The returned Process handle is
    /// disposed at once because nothing waits on it.
    /// </summary>
    private void OpenReportDestination()
    {
        var target = lastReport?.Destination;
        if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
        {
            SetStatus("The report's destination is not available. Connect its storage or choose another destination.");
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Refuses to start while any operation, scan or storage refresh is active. Other devices get
    /// an explanatory text, and A8PicoCart needs selected normal (non-BOOTSEL) storage. Firmware
    /// reporting "runtime-automatic" diagnostics goes to the automatic reports view; everything
    /// else gets the capture dialog.
    /// </summary>
    private async Task ShowSupportCaptureAsync()
    {
        if (operation is not null || scanning || refreshingStorage) { SetStatus("Finish or cancel the current operation first."); return; }
        if (Device != "a8pico")
        {
            await DesktopInfo.ShowTextAsync(this, "Firmware support reports", Device is "teensy" or "c128"
                ? "TeensyROM+ saves extra details after a firmware failure. Reconnect its SD card and use Open Storage to find MPE-C128 and MPE-LAST-FAIL reports. Send the original text files with your bug report. Normal play does not run a timed capture."
                : "Choose A8PicoCart to prepare an opt-in ten-second support capture, or TeensyROM+ for its saved failure reports.");
            return;
        }
        // Preview windows never read the storage selection, so they always stop at the storage
        // message.
        CardTarget card = null!;
        if (!preview) card = storage.SelectedItem as CardTarget;
        if (preview || card is null || card.IsBootselStorage)
        {
            await DesktopInfo.ShowTextAsync(this, "Support capture", "Choose the cartridge's normal A8PicoCart USB storage first.");
            return;
        }
        if (controller.ScanFor(Device)?.Firmware?.Get("DiagnosticMode") == "runtime-automatic")
        {
            await ShowAutomaticSupportReportsAsync(card);
            return;
        }
        // The firmware option and the settings folder are captured once, when the dialog opens.
        var option = firmware.SelectedItem as FirmwareOption;
        var directory = Path.GetDirectoryName(controller.SettingsPath);
        Window dialog = new()
        {
            Title = "A8PicoCart support capture", Width = 610,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        StackPanel panel = new() { Margin = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text =
                "This optional test intentionally stops the next game after ten seconds and saves a report. It is off during normal play.\n\n" +
                "Remove the cartridge from the Atari before USB use. Prepare the capture, safely eject USB, then start the affected game on your Atari. After it stops, reconnect USB and choose Read captured report. A new capture can replace the previous report.",
            TextWrapping = TextWrapping.Wrap
        });
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        StackPanel buttons = new() { Spacing = 8 };
        // `busy` and `verify` are shared by every button. `verify` hides the buttons when
        // stored-metadata verification is unsupported for this device and option, and shows
        // "Working…" while an action runs.
        bool busy = false;
        Action verify = () => { var supported = controller.FirmwareStoredMetadataVerificationSupported(Device, option); buttons.IsVisible = supported; status.Text = busy ? "Working…" : supported ? "Ready. Command status can be read during this session; the .REP report appears after Atari finishes." : "A8PicoCart USB support capture requires firmware 0.8.0 or newer."; };
        // Disables every button for the duration of one action. The listed exception types are
        // shown in the dialog's status, and the buttons are re-enabled and the status refreshed
        // whatever happens.
        async Task Run(string label, Func<Task> operationTask)
        {
            busy = true; foreach (Button child in buttons.Children) child.IsEnabled = false; verify();
            try { await operationTask(); verify(); }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException or UnauthorizedAccessException) { status.Text = exception.Message; }
            finally { busy = false; foreach (Button child in buttons.Children) child.IsEnabled = true; verify(); }
        }
        Button AddAction(string label, Func<Task> operationTask)
        {
            Button button = new() { Content = label };
            // The click handler discards Run's task, so errors outside the caught types are not
            // reported through this dialog.
            button.Click += (_, _) => _ = Run(label, operationTask);
            buttons.Children.Add(button);
            return button;
        }
        // Each action uses the window lifetime token, so closing the main window cancels a capture
        // step in progress.
        AddAction("Prepare ten-second capture", () => controller.PrepareSupportCaptureAsync(Device, card, Device == "a8duo" ? ((FirmwareOption)firmware.SelectedItem!).PeerRelease.SourceSha256 : null, directory, () => { }, lifetime.Token));
        AddAction("Read captured report", () => controller.ReadSupportReportAsync(Device, card, directory, () => { }, lifetime.Token));
        AddAction("Turn capture off", () => controller.ResetSupportReportAsync(Device, card, directory, () => { }, lifetime.Token));
        panel.Children.Add(buttons);
        Button ok = new() { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => dialog.Close();
        panel.Children.Add(ok);
        dialog.Content = panel;
        // Shown modally over this window; the method returns when the user closes the dialog.
        await dialog.ShowDialog(this);
    }
}
