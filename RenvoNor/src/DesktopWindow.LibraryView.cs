/*
 * Builds the library view for the active device and wires the advanced options that feed it.
 * RenderLibrary gathers cards, targets, storage, firmware and preparation state into a snapshot
 * and hands it to the shell, and the option handlers save settings and then re-render. Per-title
 * source state lives in dictionaries keyed by tab id and title id. Checked and rejected entries
 * only count while they still equal the controller's remembered source. Built-in detection is
 * cached per device with the scan object and firmware id it came from, so a rescan or firmware
 * change makes the cache stale. A self-check drives the source chooser through the UI dispatcher
 * and then restores the status, log flag and activity text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalveTo.DesktopLibrary;
namespace RenvoNor;
sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// Drives the source chooser with injected pickers: the folder picker returns a task that this
    /// method completes by hand, and the file picker faults at once. The first unmet expectation
    /// throws InvalidDataException. The finally block still closes the window, restores the saved
    /// state and re-renders.
    /// </summary>
    void VerifySourceChooserLifecycle()
    {
        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidDataException(message);
        }
        // Picker continuations run on the UI dispatcher, so this loop runs queued jobs about every
        // millisecond for up to five seconds. It then fails if the condition still does not hold.
        static void PumpUntil(Func<bool> finished)
        {
            DateTime timeout = DateTime.UtcNow.AddSeconds(5);
            while (!finished() && DateTime.UtcNow < timeout)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(1);
            }
            Require(finished(), "The file-choice interaction must finish through the UI dispatcher.");
        }
        // First throws if no folder-sourced title supports the current device. The remembered
        // source is captured so the last check can prove that choosing a path leaves it unchanged.
        TitleDefinition title = controller.Catalog.First(item => item.Supports(Device) && item.SourceKind == "folder");
        string rememberedSource = controller.GetSource(Device, title.Id);
        bool oldLog = hasFailureLog;
        string oldStatus = statusText;
        // Only the activity buffer's length is saved, because restoring the length truncates
        // anything appended during the check.
        int oldActivity = activity.Length;
        var request = new TaskCompletionSource<string?>();
        int folderRequests = 0, fileRequests = 0;
        Window sourceChoices = CreateSourceChooser(
            title,
            () => { folderRequests++; return request.Task; },
            () => { fileRequests++; return Task.FromException<string?>(new IOException("Picker fixture failure")); });
        StackPanel content = (StackPanel)sourceChoices.Content!;
        Button folder = content.Children.OfType<Button>().Single(button => Equals(button.Content, "Choose folder…"));
        Button file = content.Children.OfType<Button>().Single(button => Equals(button.Content, "Choose file…"));
        Button cancel = content.Children.OfType<Button>().Single(button => Equals(button.Content, "Cancel"));
        bool closed = false;
        sourceChoices.Closed += (_, _) => closed = true;
        try
        {
            // Simulate the user's gesture, including the native picker remaining outstanding.
            folder.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The click must count one request and disable all three buttons before the picker
            // task completes, and the window must stay open as the picker's owner.
            Require(folderRequests == 1 && !closed && !folder.IsEnabled && !file.IsEnabled && !cancel.IsEnabled,
                "Keep the choice window alive as native owner until its picker completes, and prevent duplicate requests.");
            // While the folder request is outstanding, both this click and the Close call must be
            // ignored: fileRequests stays 0 and closed stays false.
            file.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            sourceChoices.Close();
            Require(fileRequests == 0 && !closed,
                "Do not start another picker or destroy its owner while a native sheet remains outstanding.");
            // A null result stands for a cancelled picker. The buttons re-enable only after the
            // dispatcher runs the continuation, hence the pump.
            request.SetResult(null);
            PumpUntil(() => folder.IsEnabled);
            Require(!closed && file.IsEnabled && cancel.IsEnabled && controller.GetSource(Device, title.Id) == rememberedSource,
                "Cancelling the native picker returns to the choice window without losing remembered originals.");
            // The file picker's task is already faulted, so its message must reach a visible
            // TextBlock in the chooser and the activity log.
            file.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            PumpUntil(() => file.IsEnabled);
            Require(fileRequests == 1 && !closed && content.Children.OfType<TextBlock>().Any(text => text.IsVisible && (text.Text?.Contains("Picker fixture failure") ?? false)) &&
                activity.ToString().Contains("Picker fixture failure"),
                "A picker failure must be visible in the active chooser and retained in the activity log.");
            // A new TaskCompletionSource is needed because the old one is already complete. The
            // folder lambda reads the captured variable, so the next click receives this new task.
            request = new TaskCompletionSource<string?>();
            folder.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Require(folderRequests == 2 && !closed, "Allow a fresh request after cancellation or failure.");
            // A real path closes the chooser. The remembered source, processing count, operation
            // and scans must all stay as they were.
            request.SetResult(Path.Combine(Path.GetTempPath(), "chosen originals"));
            PumpUntil(() => closed);
            Require(controller.GetSource(Device, title.Id) == rememberedSource && processingRequests == 0 &&
                operation == null && controller.Scans.Count == 0,
                "Choosing a path must not validate originals, convert, scan storage or replace the remembered source.");
        }
        finally
        {
            sourceChoices.Close();
            hasFailureLog = oldLog;
            statusText = oldStatus;
            // Setting Length cuts off activity lines added during the check and keeps the earlier
            // text.
            activity.Length = oldActivity;
            RenderLibrary();
        }
    }
    internal LibrarySnapshot LibraryState { get; private set; } = null!;
    /// <summary>
    /// Every device that DeviceBackends reports as Atari shares the single "a8pico" tab id, and
    /// every other device is its own tab id.
    /// </summary>
    internal static string LibraryTargetId(string device) => DeviceBackends.IsAtari(device) ? "a8pico" : device;
    /// <summary>
    /// Seven fixed targets, plus an a5200pico target only when some catalog title supports that
    /// device. An empty catalog therefore yields the seven.
    /// </summary>
    internal static LibraryTarget[] LibraryTargets(IEnumerable<TitleDefinition> catalog) =>
        (new[]
        {
            new LibraryTarget("teensy", "TeensyROM+"),
            new LibraryTarget("teensy128", "Teensy ROM + C128"),
            new LibraryTarget("kff2", "Kung Fu Flash 2"),
            new LibraryTarget("a8pico", AtariLibraryLabel),
            new LibraryTarget("rad", "RAD"),
            new LibraryTarget("ti99", "TI-99/4A + PicoPEB"),
            new LibraryTarget("picoleco", "PiCOLECO")
        }).Concat(catalog.Any(title => title.Supports("a5200pico")) ? new[] { new LibraryTarget("a5200pico", "A5200Pico") } : Array.Empty<LibraryTarget>()).ToArray();
    /// <summary>
    /// Because the key uses the tab id, Atari devices that share a tab also share pending, checked,
    /// error and rejection entries for a title.
    /// </summary>
    static string SourceKey(string device, string id) => $"{LibraryTargetId(device)}|{id}";
    /// <summary>
    /// Single throws if no supported title has this id or if two do.
    /// </summary>
    TitleDefinition Offered(string id) => controller.Catalog.Single(title => title.Id == id && title.Supports(Device));
    /// <summary>The active tab lists the titles that support the current device.</summary>
    bool SupportsActiveDevice(TitleDefinition title) => title.Supports(Device);
    /// <summary>
    /// An empty string means no pending path was recorded for this device and title.
    /// </summary>
    string PendingSource(string device, string id) => pendingSources.TryGetValue(SourceKey(device, id), out string? value) ? value : "";
    /// <summary>
    /// A checked entry is valid only while it equals the controller's current source. If the source
    /// changes elsewhere, the stale entry simply stops matching and is not removed.
    /// </summary>
    bool HasCheckedSource(string device, string id) =>
        checkedSources.TryGetValue(SourceKey(device, id), out string? checkedValue) && checkedValue == controller.GetSource(device, id);
    /// <summary>
    /// The same staleness rule applies to rejections: a reason recorded for an older remembered
    /// path is ignored.
    /// </summary>
    bool HasRejectedRememberedSource(string device, string id) =>
        rejectedRememberedSources.TryGetValue(SourceKey(device, id), out (string Source, string Reason) value) &&
        value.Source == controller.GetSource(device, id);
    /// <summary>
    /// Clears the checked mark, joins the error message with help text (special text for
    /// rad-atlantis), and stores and returns the reason in sourceCheckErrors.
    /// </summary>
    string RecordSourceCheckFailure(string device, TitleDefinition title, string selected, Exception error)
    {
        string key = SourceKey(device, title.Id);
        checkedSources.Remove(key);
        string help = title.Id == "rad-atlantis"
            ? "Provide your own supported MT32_CONTROL.ROM and MT32_PCM.ROM in the same folder as ATLANTIS.000, ATLANTIS.001 and monster.sof. Use Change game files to locate another folder, then choose Check files."
            : "Provide the required original files in the selected folder, or use Change game files to locate them. Then choose Check files.";
        string reason = $"{error.Message}\n\n{help}";
        // Only a failure of the path already remembered marks it rejected. A freshly picked,
        // unsaved path shows its error without touching the remembered one.
        if (selected == controller.GetSource(device, title.Id)) rejectedRememberedSources[key] = (selected, reason);
        return sourceCheckErrors[key] = reason;
    }
    /// <summary>
    /// SetSource runs before checkedSources is written, so HasCheckedSource compares against the
    /// new value. Pending, error and rejection entries are then cleared and settings saved.
    /// </summary>
    void RememberCheckedSource(string device, TitleDefinition title, string normalized)
    {
        string key = SourceKey(device, title.Id);
        controller.SetSource(device, title.Id, normalized, KnownBuiltIn);
        checkedSources[key] = normalized;
        pendingSources.Remove(key);
        sourceCheckErrors.Remove(key);
        rejectedRememberedSources.Remove(key);
        controller.SaveSettings();
    }
    /// <summary>
    /// The cache counts only if it came from the very same scan object (reference equality) and the
    /// same firmware id. After a rescan or firmware change this returns false until CaptureBuiltIns
    /// runs again.
    /// </summary>
    bool KnownBuiltIn(string device, string entry) =>
        displayBuiltIns.TryGetValue(device, out DisplayBuiltIns value) && ReferenceEquals(value.Scan, controller.ScanFor(device)) &&
        value.FirmwareId == controller.Settings.Devices[device].FirmwareId && value.Entries.Contains(entry);
    /// <summary>
    /// With no scan the cache entry is dropped. Otherwise it records the scan, firmware id and the
    /// ordinal set of supported titles the controller reports as built in.
    /// </summary>
    void CaptureBuiltIns(string device)
    {
        CardScan? scan = controller.ScanFor(device);
        if (scan == null) { displayBuiltIns.Remove(device); return; }
        displayBuiltIns[device] = new(scan, controller.Settings.Devices[device].FirmwareId,
            controller.Catalog.Where(title => title.Supports(device) && controller.IsBuiltIn(device, title.Id)).Select(title => title.Id).ToHashSet(StringComparer.Ordinal));
    }
    /// <summary>
    /// Labels sit in column 0 and controls in column 1 across rows 0 to 8, and desktop and
    /// atariDesktopHint share row 4. The handlers check the refreshing flag, so programmatic
    /// selection changes do not save settings.
    /// </summary>
    void ConfigureAdvancedOptions()
    {
        firmwareRow.Children.Add(new TextBlock { Text = "Storage", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(storage, 1);
        firmwareRow.Children.Add(storage);
        Grid.SetRow(refreshStorage, 1); Grid.SetColumn(refreshStorage, 1);
        firmwareRow.Children.Add(refreshStorage);
        Grid.SetRow(storageHint, 2); Grid.SetColumnSpan(storageHint, 2);
        firmwareRow.Children.Add(storageHint);
        var firmwareLabel = new TextBlock { Text = "Firmware", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(firmwareLabel, 3);
        firmwareRow.Children.Add(firmwareLabel);
        Grid.SetRow(firmware, 3); Grid.SetColumn(firmware, 1);
        firmwareRow.Children.Add(firmware);
        desktop.Margin = new Thickness();
        Grid.SetRow(desktop, 4); Grid.SetColumnSpan(desktop, 2);
        firmwareRow.Children.Add(desktop);
        Grid.SetRow(atariDesktopHint, 4); Grid.SetColumnSpan(atariDesktopHint, 2);
        firmwareRow.Children.Add(atariDesktopHint);
        Grid.SetRow(confirmBootsel, 5); Grid.SetColumnSpan(confirmBootsel, 2);
        firmwareRow.Children.Add(confirmBootsel);
        Grid.SetRow(bootselHelp, 6); Grid.SetColumnSpan(bootselHelp, 2);
        firmwareRow.Children.Add(bootselHelp);
        Grid.SetRow(factorySetup, 7); Grid.SetColumnSpan(factorySetup, 2);
        firmwareRow.Children.Add(factorySetup);
        Grid.SetRow(repairDuoPeer, 8); Grid.SetColumnSpan(repairDuoPeer, 2);
        firmwareRow.Children.Add(repairDuoPeer);
        factorySetup.Click += async (_, _) => await ShowPicoFactorySetupAsync();
        repairDuoPeer.Click += async (_, _) => await ShowDuoPeerRepairAsync();
        bootselHelp.Click += async (_, _) => await BootselGuide.ShowAsync(optionsWindow ?? this, Device, firmware.SelectedItem as FirmwareOption);
        refreshStorage.Click += async (_, _) => await ScanStorageAsync();
        confirmBootsel.Click += async (_, _) => await ConfirmBootselAsync();
        // Only a user choice writes card root and identity. Atari devices rebuild the whole device
        // view while others refresh the library, and UpdateAvailability runs either way.
        storage.SelectionChanged += (_, _) => {
            if (!refreshing && storage.SelectedItem is CardTarget target) {
                DeviceSettings state = controller.Settings.Devices[Device];
                state.CardRoot = target.Root; state.CardIdentity = target.Identity; controller.SaveSettings();
                if (DeviceBackends.IsAtari(Device)) ShowDevice(); else RefreshLibrary();
            }
            UpdateAvailability();
        };
        // For Atari devices the controller may pick a different device for this firmware. In that
        // case the active device switches, built-ins are recaptured and the view rebuilt without
        // writing the firmware id. Any exception is shown through SetError and the device view is
        // redrawn.
        firmware.SelectionChanged += (_, _) => { if (!refreshing && firmware.SelectedItem is FirmwareOption option) {
            try {
                if (DeviceBackends.IsAtari(Device)) {
                    string target = controller.SelectAtariFirmwareTarget(Device, option);
                    if (target != Device) { activeDevice = target; CaptureBuiltIns(Device); ShowDevice(); return; }
                }
                controller.Settings.Devices[Device].FirmwareId = option.Id; ApplyFirmwarePreference(); controller.SaveSettings(); RefreshLibrary();
            } catch (Exception ex) { SetError(ex); ShowDevice(); }
        } UpdateAvailability(); };
        // Skipped when the selected firmware has a matched desktop. If the selection conflicts
        // with the box, for example checking it while the firmware lacks desktop support, the
        // first available compatible firmware is selected under refreshing. If none exists, the
        // preference is reapplied and nothing is saved.
        desktop.IsCheckedChanged += (_, _) => { if (!refreshing && !AppController.HasMatchedAtariDesktop(firmware.SelectedItem as FirmwareOption)) {
            DeviceSettings state = controller.Settings.Devices[Device]; bool wanted = desktop.IsChecked == true;
            if (firmware.SelectedItem is FirmwareOption selected && (wanted ? !selected.SupportsDesktop : selected.RequiresDesktop)) {
                var compatible = controller.GetFirmwareOptions(Device).FirstOrDefault(option => option.Available && (wanted ? option.SupportsDesktop : !option.RequiresDesktop));
                if (compatible == null) { ApplyFirmwarePreference(); return; }
                refreshing = true; try { firmware.SelectedItem = compatible; state.FirmwareId = compatible.Id; }
                finally { refreshing = false; }
            }
            state.IncludeHamsterOS = wanted; ApplyFirmwarePreference(); controller.SaveSettings(); RefreshLibrary();
        } };
    }
    /// <summary>
    /// Returns before the shell exists or during a refresh. Cards cover the titles supporting the
    /// device, ordered by FeaturedRank and then by title, ignoring case.
    /// </summary>
    void RenderLibrary() {
        if (shell is null || refreshing) return;
        optionsCancel.IsVisible = operation != null; optionsCancel.IsEnabled = operation != null && !controller.FirmwareUpdating;
        optionsStatus.Text = statusText;
        string device = Device; DeviceSettings state = controller.Settings.Devices[device];
        FirmwareOption? option = firmware.SelectedItem as FirmwareOption;
        bool includeDesktop = controller.IncludeDesktopForPreparation(device, option);
        string release = DesktopUpdateService.CurrentVersion.ToString(3);
        LibraryCard[] cards = controller.Catalog.Where(SupportsActiveDevice).OrderBy(FeaturedRank).ThenBy(title => title.Title, StringComparer.OrdinalIgnoreCase)
            .Select(title => Card(device, title, state, includeDesktop, option, release)).ToArray();
        CardScan? scan = controller.ScanFor(device);
        // Free space is divided by 2^30 and formatted with "0.##", so 32,212,254,720 bytes shows
        // "30 GB available". CanPrepare needs no running operation, update check or storage
        // refresh, selected storage, an available firmware, a resolved Atari cartridge choice, and
        // no included card with a pending path or unready files.
        LibraryState = new()
        {
            ProductTitle = "JalveTo Power Engine", Version = DesktopInfo.DisplayVersion,
            Logo = applicationLogo,
            HasUnreadNews = LibraryReleaseNews.IsUnread(controller.Settings.LastReadNewsVersion, DesktopUpdateService.CurrentVersion.ToString(3)),
            Targets = LibraryTargets(controller.Catalog),
            ActiveTargetId = LibraryTargetId(device),
            LibrarySubtitle = device == "rad" ? "For RAD with Pi 3A, Pi 3B or Pi Zero 2 W and SD card" : "Choose a few favourites for your machine.",
            TargetNotice = device == "a5200pico" ? "For Atari 5200 with a 16 MB purple RP2040 A5200Pico cartridge. Tritari starts from the cartridge firmware." :
                DeviceBackends.IsC128(device) ? "Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab." :
                DeviceBackends.IsAtari(device) ? "Solo and Duo share the same game library. PicoDuo supports the combined 32 MB file format." :
                device == "picoleco" ? "For ColecoVision and ADAM with PiCOLECO. Includes Super Game Module (SGM) support for compatible games, plus stock and F18A/Pico9918 video." :
                device == "ti99" ? "For TI-99/4A with PicoPEB. Stock video and compatible F18A/Pico9918 video are supported." : "",
            DestinationTitle = storage.SelectedItem is CardTarget selectedTarget ? selectedTarget.ToString() : "Choose cartridge storage",
            DestinationSubtitle = scan != null ? $"{scan.FreeBytes / 1_073_741_824.0:0.##} GB available · Change…" : "Change…", Status = statusText,
            Busy = operation != null || checkingUpdates || refreshingStorage, CanCancel = operation != null && !controller.FirmwareUpdating,
            CancellationRequested = operation?.IsCancellationRequested == true, Report = lastReport, HasFailureLog = hasFailureLog,
            AllowEmptyPreparation = true,
            SpaceReport = EstimateStorage(cards, device), Games = cards,
            Progress = operation != null ? progressValue : null,
            CanPrepare = operation == null && !checkingUpdates && !refreshingStorage && storage.SelectedItem != null &&
                firmware.SelectedItem is FirmwareOption selectedFirmware && selectedFirmware.Available &&
                (!DeviceBackends.IsAtari(device) || !controller.AtariCartridgeChoiceRequired(device)) &&
                !cards.Any(card => card.Included && (card.PendingSourcePath.Length > 0 || !card.FilesReady)),
            PreparationDescription = "Prepare these selections for " + DeviceLabel(device) + ". Firmware: " + (option?.ToString() ?? "Choose firmware") + ". " +
                (device == "a5200pico" ? "Tritari is the resident launcher." :
                 AppController.HasMatchedAtariDesktop(option) ? includeDesktop ? "This release installs the matching HamsterOS and its bundled apps." : "HamsterOS is skipped because HAMSTEROS.OLD is present." :
                 includeDesktop ? "Include " + (DeviceBackends.IsC128(device) ? "HamsterOS128." : "HamsterOS.") : (DeviceBackends.IsC128(device) ? "HamsterOS128" : "HamsterOS") + " is unchecked.") +
                " Your original files stay where they are. Exact output sizes and storage are checked after you choose Prepare. Existing saves and settings are preserved unless you explicitly choose otherwise."
        };
        shell.Show(LibraryState);
    }
    /// <summary>
    /// Atari devices fall through to the shared default label.
    /// </summary>
    static string DeviceLabel(string device) => device switch { "a5200pico" => "A5200Pico", "teensy128" => "Teensy ROM + C128", "rad" => "RAD", "ti99" => "TI-99/4A + PicoPEB", "picoleco" => "PiCOLECO", "teensy" => "TeensyROM+", "kff2" => "Kung Fu Flash 2", _ => AtariLibraryLabel };
    /// <summary>
    /// BackendId is preferred over Id, and "monkey1" counts as "monkey". The three featured ids
    /// rank 0–2, games rank 10 (Sierra category 20), "Virtual Machines" ranks 30 and the rest rank
    /// 40. For example, BackendId "loom" gives 2.
    /// </summary>
    static int FeaturedRank(TitleDefinition title) {
        string[] rads = ["atlantis", "monkey", "loom"];
        string id = string.IsNullOrEmpty(title.BackendId) ? title.Id : title.BackendId; int index = Array.IndexOf(rads, id == "monkey1" ? "monkey" : id); if (index >= 0) return index;
        return AppController.GameTitle(title) ? (string.Equals(title.Category, "Sierra Games", StringComparison.OrdinalIgnoreCase) ? 20 : 10) : title.Category == "Virtual Machines" ? 30 : 40;
    }
    /// <summary>
    /// Three ids have fixed art keys. Titles under the four listed backend roots use BackendId,
    /// with a few ids renamed (for example "kq2" becomes "kq2-64" and "outrun" becomes
    /// "cannonball"). Everything else uses the title id.
    /// </summary>
    static string Artwork(TitleDefinition title) {
        if (title.Id == "rad-street-fighter-2") return title.Id;
        if (title.Id == "rad-atlantis-standard") return "atlantis";
        if (title.Id == "teensy-space-ace") return "space-ace";
        if (title.BackendRoot == "platforms/a5200pico" || title.BackendRoot == "platforms/rad" || title.BackendRoot == "platforms/ti99" || title.BackendRoot == "platforms/picoleco")
            return title.BackendId switch {
                "kq1" => "kq1-64", "kq2" => "kq2-64", "kq3" => "kq3-64", "kq4" => "kq4-64",
                "sq1" => "sq1-64", "sq2" => "sq2-64", "pq1" => "pq1-64", "outrun" => "cannonball", "monkey1" => "monkey", _ => title.BackendId
            };
        return title.Id;
    }
}
