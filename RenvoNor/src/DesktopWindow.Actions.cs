/*
 * Window actions tie the device controller's scan state to the visible hints, buttons and dialogs.
 * Most long-running actions (storage scan, BOOTSEL confirmation, USB reclaim, update download,
 * game search, folder export) run their work through WorkAsync, which hands each one a
 * cancellation token. Inside that work, progress is reported against the operationEpoch captured
 * when the work began. Shared flags such as operation, scanning and refreshingStorage decide which
 * controls are enabled, and UpdateAvailability recomputes them. SetStatus and SetError feed a
 * timestamped activity buffer that the log window shows, and most paths end in RenderLibrary to
 * redraw the library view.
 */
using JalveTo.DesktopLibrary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RenvoNor;

sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// Counts are not updated separately; a full RenderLibrary pass redraws them along with the
    /// rest of the library view.
    /// </summary>
    private void UpdateCount() => RenderLibrary();
    private void UpdateAvailability()
    {
        // With no device chosen, nothing is recomputed, including the closing RenderLibrary call.
        if (string.IsNullOrEmpty(Device))
        {
            return;
        }
        // The scan result is not read while a scan is in progress, so during scanning `scan` is
        // null and the hint below shows the scanning text instead.
        var scan = scanning ? null : controller.ScanFor(Device);
        // Scanning takes priority. Next, with storage selected, the text depends on whether a scan
        // result exists yet. With nothing selected, the user gets device-specific insertion
        // instructions.
        storageHint.Text = scanning
            ? "Scanning drive…"
            : storage.SelectedItem is not null
                ? scan is null ? "Refresh checks storage. Prepare checks your selection before the final installation review." : "Firmware: " + controller.FirmwareStatusText(Device)
            : DeviceBackends.IsAtari(Device)
                ? "Remove the cartridge from the Atari, connect USB, then refresh."
                : "Insert your SD card, then refresh.";
        // The extra hint appears only when the device's firmware options cover more than one
        // distinct Target. For example, a Solo target plus a Duo target gives a count of 2, which
        // is greater than 1.
        if (!scanning && DeviceBackends.IsAtari(Device) && controller.GetLibraryFirmwareOptions(Device).Select(option => option.Target).Distinct().Count() > 1)
        {
            storageHint.Text += " If the cartridge cannot be identified, choose A8PicoCart (Solo) or PicoDuo in Firmware. PicoDuo keeps its combined 32 MB storage format.";
        }
        // Only the text is refreshed here; whether the hint is visible is decided elsewhere.
        if (atariDesktopHint.IsVisible)
        {
            atariDesktopHint.Text = controller.AtariDesktopOptedOut(Device, firmware.SelectedItem as FirmwareOption)
                ? "HamsterOS is skipped because HAMSTEROS.OLD is present. Restore the original name to use HamsterOS again."
                : "This release installs the matching HamsterOS and its bundled apps. To keep the text menu, rename the root HAMSTEROS.MPE to HAMSTEROS.OLD.";
        }
        // All three conditions must hold: a firmware option is selected, that option requires
        // confirmation, and the status string is exactly "Needs BOOTSEL".
        confirmBootsel.IsVisible = firmware.SelectedItem is FirmwareOption option
            && ProtectedStartupMigration.RequiresConfirmation(option)
            && controller.FirmwareStatus(Device) == "Needs BOOTSEL";
        bootselHelp.IsVisible = BootselGuide.AppliesTo(Device);
        factorySetup.IsVisible = BootselGuide.AppliesTo(Device);
        // Factory setup needs an idle window (no operation, scan or storage refresh) and a
        // selected firmware option marked Available. A null selection disables the button.
        factorySetup.IsEnabled = operation == null && !scanning && !refreshingStorage && firmware.SelectedItem is FirmwareOption selectedFirmware && selectedFirmware.Available;
        repairDuoPeer.IsVisible = CanOfferDuoPeerRepair();
        repairDuoPeer.IsEnabled = operation == null && !scanning && !refreshingStorage;
        confirmBootsel.IsEnabled = operation == null && !scanning && controller.CanConfirmBootsel(Device);
        // RenderLibrary runs last so the library view reflects all the visibility and enabled
        // states set above.
        RenderLibrary();
    }
    private static string SpaceDetail(InstallSpace space)
    {
        // The shortfall is turned into MB, rounded up to hundredths, because 10_485.76 is
        // 1,048,576 divided by 100. For example, a shortfall of 1,500,000 bytes gives 143.05, the
        // ceiling makes that 144, and dividing by 100 shows "1.44". Rounding up means the figure
        // is never below the real shortfall.
        return space.Fits
            ? string.Empty
            : "Clear " + (Math.Ceiling(space.ShortfallBytes / 10_485.76) / 100.0).ToString("0.00") + " MB more before installing.";
    }

    private async Task ScanStorageAsync()
    {
        // A scan is refused while another operation is running.
        if (operation is not null)
        {
            return;
        }
        processingRequests++;
        // The device is captured before any await, so changing the selection mid-scan does not
        // redirect the scan.
        var device = Device;
        await WorkAsync(async token =>
        {
            // The scanning flag is set inside the work, and availability is recomputed right away,
            // so the hint switches to "Scanning drive…" before the refresh starts.
            scanning = true;
            UpdateAvailability();
            Report("Refreshing storage…", null);
            try
            {
                await RefreshStorageAsync(token);
                // In preview mode, or when the refresh leaves no storage selected, the flow stops
                // after the storage list is refreshed.
                if (preview || storage.SelectedItem is null)
                {
                    SetStatus("Storage refreshed. Choose your SD card or cartridge storage.");
                    return;
                }
                Report("Scanning drive…", null);
                await controller.ScanAsync(device, token);
                // For Atari devices, reconciliation may report a different device id than the one
                // scanned; other devices keep their own id.
                var identified = DeviceBackends.IsAtari(device) ? controller.ReconcileAtariCartridge(device) : device;
                // When the cartridge turns out to be another model, that id is rescanned and
                // stored as pending, and the method returns. Built-ins, firmware preference and
                // the library are left unchanged on this path.
                if (identified != device)
                {
                    pendingAtariDevice = identified;
                    await controller.ScanAsync(identified, token);
                    // Only the id "a8duo" is labelled PicoDuo; any other reconciled id is labelled
                    // A8PicoCart (Solo).
                    SetStatus("Cartridge identified as " + (identified == "a8duo" ? "PicoDuo" : "A8PicoCart (Solo)") + ". Its matching firmware options are selected.");
                    return;
                }
                // These steps only run when the scanned device was confirmed as is. Built-ins are
                // captured before the firmware preference is applied, and the library is refreshed
                // last.
                LogAtariUsbDiagnostic(controller.ScanFor(device));
                CaptureBuiltIns(device);
                ApplyFirmwarePreference();
                RefreshLibrary();
            }
            finally
            {
                // The flag is cleared in finally, so a cancelled or failed scan does not leave the
                // window stuck in the scanning state.
                scanning = false;
            }
        });
    }
    /// <summary>
    /// Drops the cached preparation progress, space estimate and space plan so they are recomputed.
    /// When no storage is selected, any leftover scanning flag is cleared too.
    /// </summary>
    private void InvalidatePlan()
    {
        preparationProgress = null;
        spaceEstimate = null;
        spacePlan = null;
        spacePending = false;
        if (storage.SelectedItem is null)
        {
            scanning = false;
        }
        UpdateAvailability();
    }
    private async Task ConfirmBootselAsync()
    {
        var device = Device;
        var scan = controller.ScanFor(device);
        // Confirmation needs a scan result, controller approval and an idle window.
        if (scan is null || !controller.CanConfirmBootsel(device) || operation is not null)
        {
            return;
        }
        // The device id and identity are read before the dialog opens, so the confirmation applies
        // to the cartridge as it was scanned at that moment.
        var deviceId = scan.Firmware.Get("DeviceId");
        var identity = scan.Identity;
        var dialog = new Window { Title = "Confirm completed BOOTSEL installation", Width = 540, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var body = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 18 };
        body.Children.Add(new TextBlock { Text = controller.BootselConfirmationText(device), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
        // "Not yet" is both the default and the cancel button, so Enter and Escape both decline;
        // only a click on the confirm button continues.
        var cancel = new Button { Content = "Not yet", IsDefault = true, IsCancel = true };
        cancel.Click += (_, _) => dialog.Close(false);
        buttons.Children.Add(cancel);
        var confirm = new Button { Content = "I completed BOOTSEL" };
        confirm.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(confirm);
        body.Children.Add(buttons);
        dialog.Content = body;
        if (!await dialog.ShowDialog<bool>(this))
        {
            return;
        }
        await WorkAsync(async token =>
        {
            // The captured id and identity are passed along with an explicit true, recording that
            // the user confirmed.
            await controller.ConfirmBootselAsync(device, true, deviceId, identity, token);
            SetStatus("BOOTSEL installation confirmed by you for this cartridge. Running firmware matches.");
        });
    }

    /// <summary>
    /// Returns null for Cancel, false for Delete and true for Keep. Keep is the default button, and
    /// closing the window without a choice yields null.
    /// </summary>
    private async Task<bool?> ChooseSavedDataAsync()
    {
        var dialog = new Window { Title = "Saves and settings", Width = 500, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var body = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 18 };
        body.Children.Add(new TextBlock { Text = "Saved data was found for items you unchecked. Keep their saves and settings for a future reinstall?", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
        var cancel = new Button { Content = "Cancel" }; cancel.Click += (_, _) => dialog.Close(null); buttons.Children.Add(cancel);
        var delete = new Button { Content = "Delete saves & settings" }; delete.Click += (_, _) => dialog.Close(false); buttons.Children.Add(delete);
        var keep = new Button { Content = "Keep saves & settings", IsDefault = true }; keep.Classes.Add("accent"); keep.Click += (_, _) => dialog.Close(true); buttons.Children.Add(keep);
        body.Children.Add(buttons); dialog.Content = body;
        return await dialog.ShowDialog<bool?>(this);
    }

    private async Task ReclaimAsync()
    {
        var scan = controller.ScanFor(Device);
        // Reclaim needs live firmware that advertises the "usb-reclaim" capability in the current
        // scan.
        if (scan is null || !scan.Firmware.Live || !scan.Firmware.Has("usb-reclaim"))
        {
            SetStatus("Connect current A8PicoCart or A8Duo firmware and refresh storage first.");
            return;
        }
        // The eject instructions are awaited first, so reclaim starts only after the user closes
        // the message.
        await DesktopInfo.ShowTextAsync(this, "Safely eject cartridge storage", "Safely eject every cartridge storage volume in Windows. Leave USB connected. Close this message after Windows confirms ejection. The firmware will refuse maintenance while a volume is still in use.");
        await WorkAsync(async token =>
        {
            // The reclaim call runs on the thread pool with the operation token, keeping the UI
            // responsive, and the string it returns becomes the status.
            var status = await Task.Run(() => AtariUsbStatus.Reclaim(scan.Firmware, token), token);
            SetStatus(status);
        });
    }
    /// <summary>
    /// The About view gets the current update status and a callback that runs a non-silent update
    /// check.
    /// </summary>
    internal Task ShowProductAboutAsync() => DesktopInfo.ShowAboutAsync(this, updateStatus, () => CheckForUpdatesAsync(false));
    private Task<string?> FolderAsync(string title) => filePicker.PickFolderAsync(title);
    private void SetStatus(string message)
    {
        // The status is always stored. Only non-blank messages are logged, each as one line of
        // HH:mm:ss time, two spaces, then the message.
        statusText = message;
        if (!string.IsNullOrWhiteSpace(message))
        {
            activity.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  ").AppendLine(message);
        }
        RenderLibrary();
    }
    /// <summary>
    /// Marks that a failure was logged and shows the exception message as the status. The full
    /// exception text follows that timestamped line in the log.
    /// </summary>
    private void SetError(Exception error)
    {
        hasFailureLog = true;
        SetStatus(error.Message);
        activity.AppendLine(error.ToString());
        RenderLibrary();
    }
    private Task ShowActivityLogAsync()
    {
        return CreateActivityLogWindow().ShowDialog(this);
    }

    private Window CreateActivityLogWindow()
    {
        var dialog = new Window
        {
            Title = "Activity log",
            Width = 700,
            Height = 570,
            MinWidth = 460,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Avalonia.Thickness(24) };
        // The text box takes a snapshot of the log when the window opens; lines appended later do
        // not appear in it.
        var text = new TextBox { Text = activity.Length == 0 ? "No activity yet." : activity.ToString(), IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, BorderThickness = new Avalonia.Thickness(0) };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        var clear = new Button { Content = "Clear log" };
        // Clearing empties both the shared activity buffer and the visible text.
        clear.Click += (_, _) => { activity.Clear(); text.Text = string.Empty; };
        buttons.Children.Add(clear);
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => dialog.Close();
        buttons.Children.Add(close);
        // The buttons are docked to the bottom and added before the text box, so the text box, as
        // the last child, fills the remaining space.
        DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(text);
        dialog.Content = root;
        return dialog;
    }
    private void SetBusy(bool busy)
    {
        // One flag locks storage choice, firmware choice and refresh together. Firmware preference
        // and availability are then recomputed for the new state.
        storage.IsEnabled = firmware.IsEnabled = refreshStorage.IsEnabled = !busy;
        ApplyFirmwarePreference();
        UpdateAvailability();
    }

    private async Task ShowGuideAsync(bool automatic = false)
    {
        // The guide gets "already dismissed" when it opens automatically or was dismissed before.
        // Whatever it returns replaces the setting, which is then saved.
        controller.Settings.FirstRunGuideDismissed = await DesktopInfo.ShowGuideAsync(this, Device, automatic || controller.Settings.FirstRunGuideDismissed);
        controller.SaveSettings();
    }
    private void RefreshUpdateAction() => RenderLibrary();
    private async Task CheckForUpdatesAsync(bool silent)
    {
        // Overlapping checks, and checks during an operation, are ignored.
        if (checkingUpdates || operation is not null) return;
        checkingUpdates = true;
        RefreshUpdateAction();
        try
        {
            var latest = await DesktopUpdateService.CheckAsync(lifetime.Token);
            // If the window's lifetime ended during the request, the method leaves without
            // touching state; finally still clears the checking flag.
            if (lifetime.IsCancellationRequested) return;
            // An update is offered only when the latest release is newer. A null result means
            // nothing was published for this runtime id.
            availableUpdate = DesktopUpdateService.IsNewer(latest) ? latest : null;
            updateStatus = latest is null
                ? "No release has been published for " + DesktopUpdateService.CurrentRid + " yet."
                : availableUpdate is null
                    ? "Version " + DesktopUpdateService.CurrentVersion.ToString(3) + " is current."
                    : "Version " + latest.Version.ToString(3) + " is available.";
            RefreshUpdateAction();
            if (!silent)
                await DesktopInfo.ShowTextAsync(this, "Application updates", updateStatus + (latest is not null && !string.IsNullOrWhiteSpace(latest.Notes) ? "\n\nWhat's New in " + latest.Version.ToString(3) + "\n\n" + latest.Notes : ""));
        }
        catch (Exception error)
        {
            // Failures after the lifetime ends are swallowed. Otherwise the status changes and the
            // bare message goes into the activity buffer with no timestamp.
            if (!lifetime.IsCancellationRequested)
            {
                updateStatus = "Updates unavailable";
                activity.AppendLine(error.Message);
                if (!silent)
                    await DesktopInfo.ShowTextAsync(this, "Check for updates", "The update service is unavailable. You can check again later.\n\n" + error.Message);
            }
        }
        finally
        {
            checkingUpdates = false;
            if (!lifetime.IsCancellationRequested) RefreshUpdateAction();
        }
    }
    private async Task DownloadUpdateAsync()
    {
        if (availableUpdate is null || operation is not null) return;
        // The candidate is captured because availableUpdate could change during the dialog and
        // folder-picker awaits.
        var candidate = availableUpdate;
        await DesktopInfo.ShowTextAsync(this, "Application update", "Version " + candidate.Version.ToString(3) + "\n\n" + candidate.Notes + "\n\nChoose a folder to download the complete application archive. MPE checks its size, hash, architecture and contents before keeping the download. Close MPE, extract the archive, then replace the application. Your settings stay in your user profile.");
        // Cancelling the folder picker aborts the download before any work starts.
        var folder = await FolderAsync("Save the verified application update"); if (folder is null) return;
        await WorkAsync(async token =>
        {
            // The epoch is captured once, so every progress report from this download is tagged
            // with this operation's epoch.
            var epoch = operationEpoch;
            var archivePath = await DesktopUpdateService.DownloadAsync(candidate, folder, new InlineProgress<int>(value => Report(epoch, "Downloading update… " + value + "%", value)), token);
            SetStatus("Verified update saved to " + archivePath);
            await DesktopInfo.ShowTextAsync(this, "Verified update ready", "The complete update is saved at:\n\n" + archivePath + "\n\nClose Power Engine, extract the archive and replace the application.");
        });
    }
    private void SetProgress(int? value)
    {
        // Values are clamped, so 130 shows as 100 and -5 as 0; null stays null.
        progressValue = value is null ? null : Math.Clamp(value.Value, 0, 100);
        RenderLibrary();
    }
    private void Report(string message, int? value = null)
    {
        // This overload tags the report with the epoch current at call time. Work delegates
        // instead call the epoch overload with the value they captured at start.
        Report(operationEpoch, message, value);
    }
    private async Task SearchAsync()
    {
        if (operation is not null) return;
        var folder = await FolderAsync("Scan a folder for supported games");
        if (folder is null) return;
        // The folder is only recorded after the user also confirms the review dialog.
        if (!await ConfirmSearchAsync(folder)) return;
        processingRequests++;
        // The search root changes in memory before the search runs, but it is saved only after the
        // search completes without throwing.
        controller.Settings.SearchRoot = folder;
        await WorkAsync(async token =>
        {
            var epoch = operationEpoch;
            var search = await controller.SearchAllGamesAsync(folder, (value, message) => Report(epoch, message, value), token);
            controller.SaveSettings();
            SetStatus("Located " + search.Matches.Count + " matching titles.");
        });
    }
    private Task<bool> ConfirmSearchAsync(string folder)
    {
        return CreateSearchReview(folder).ShowDialog<bool>(this);
    }

    /// <summary>
    /// Only "Start scan" closes the dialog with true. Cancel, Escape or closing the window yield
    /// false.
    /// </summary>
    private Window CreateSearchReview(string folder)
    {
        var dialog = new Window { Title = "Scan for game files", Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var body = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 18 };
        body.Children.Add(new TextBlock
        {
            Text = "Scan this location for supported original game files?\n\n" + folder + "\n\nChoosing this location has not started a scan. Originals stay where they are; games are prepared only when you choose Prepare.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
        var cancel = LibraryShell.MakeButton("Cancel");
        cancel.IsCancel = true;
        cancel.Click += (_, _) => dialog.Close(false);
        buttons.Children.Add(cancel);
        var confirm = LibraryShell.MakeButton("Start scan", "folder", true);
        confirm.IsDefault = true;
        confirm.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(confirm);
        body.Children.Add(buttons);
        dialog.Content = body;
        return dialog;
    }
    private async Task ExportAsync()
    {
        var folder = await FolderAsync("Choose a folder for prepared content"); if (folder is null) return;
        var device = Device;
        // The selection is every catalog item that supports the device and whose id is among that
        // device's selected entries.
        var selected = controller.Catalog.Where(item => item.Supports(device) && controller.Settings.Devices[device].SelectedEntries.Contains(item.Id)).ToArray();
        if (selected.Length == 0) { SetStatus("Select at least one title."); return; }
        // Export is blocked while any selected title still has a non-empty pending source, that
        // is, newly chosen files not yet checked.
        if (selected.Any(title => PendingSource(device, title.Id).Length > 0)) { SetStatus("Check newly chosen game files before preparing a folder."); return; }
        // The review reuses the library state as a copy with the destination, description and
        // preparation flags overridden. Declining the review aborts before the work starts.
        if (!await shell.ShowReviewAsync(this, LibraryState with { DestinationTitle = folder, DestinationSubtitle = "A new Power Engine folder will be created here.", CanPrepare = true, AllowEmptyPreparation = false, PreparationDescription = "Prepare these games in a folder for " + DeviceLabel(device) + ". Your cartridge storage will not be changed. Original game files stay where they are." })) return;
        processingRequests++;
        // The run record is created before the work and passed to WorkAsync along with it,
        // starting from the current length of the activity buffer.
        var report = new PreparationRun(DeviceLabel(device), folder, selected, activity.Length);
        await WorkAsync(async token =>
        {
            var epoch = operationEpoch;
            var payload = await Payload.EnsureAsync(token);
            // The folder name is "Power Engine ", a local yyyyMMdd-HHmmss stamp, a dash, and the
            // first six hex digits of a new GUID. That suffix keeps two exports in the same second
            // in separate folders.
            var output = Path.Combine(folder, "Power Engine " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(output);
            report.Destination = output;
            // Titles are prepared one at a time, each into a subfolder named by its id.
            // Cancellation is checked before each title, so a cancel leaves the titles already
            // prepared in place.
            foreach (var title in selected)
            {
                token.ThrowIfCancellationRequested();
                // Each title is observed before its backend run and marked prepared only after the
                // run returns.
                report.Observe(title.Id);
                var target = Path.Combine(output, title.Id);
                await LibraryBackend.RunAsync(payload, title.Id, device, controller.GetSource(device, title.Id), target, (message, value) => Report(epoch, message, value), token);
                report.Prepared(title.Id, target);
            }
            var message = "Prepared " + selected.Length + " titles in " + output;
            // The run is completed before the status is set, using the same message text.
            report.Complete(message);
            SetStatus(message);
        }, report);
    }
}
