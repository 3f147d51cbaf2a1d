/*
 * Builds the library cards the window shows for each title, and holds small helper classes that
 * drive dialogs, help actions, preparation scenarios and Atari readiness checks. Card merges the
 * controller's source and status lookups, pending and rejected source checks and the chosen
 * firmware option into one LibraryCard whose flags decide whether a title can be included.
 * SourceChoice runs a chooser dialog, locking its buttons while a picker is open and refusing to
 * close mid-pick. AtariReadinessCheck scans the cartridge before Atari preparation and keeps that
 * scan so it can later confirm the result still applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

internal sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// Two failure flags are kept apart: currentCheckFailed only drives the shown message, while
    /// checkFailed also blocks readiness, and only when the entry is not already "Current" on
    /// storage.
    /// </summary>
    LibraryCard Card(string device, TitleDefinition title, DeviceSettings state, bool includeDesktop, FirmwareOption? option, string? releaseVersion)
    {
        var entryPath = controller.GetSource(device, title.Id);
        var pending = PendingSource(device, title.Id);
        var included = state.SelectedEntries.Contains(title.Id);
        var status = controller.GetEntryStatus(device, title.Id, KnownBuiltIn);
        var built = KnownBuiltIn(device, title.Id);
        var currentCheckFailed = sourceCheckErrors.TryGetValue(SourceKey(device, title.Id), out var currentCheckError);
        // A rejected remembered source counts as a failed check only when no fresh check error is
        // recorded, so a newer error message takes precedence.
        if (!currentCheckFailed && HasRejectedRememberedSource(device, title.Id))
        {
            currentCheckFailed = true;
            currentCheckError = rejectedRememberedSources[SourceKey(device, title.Id)].Item2;
        }
        // Example: a failed check with status "Current" gives checkFailed false, so the card can
        // still be ready and reads "Current on storage", yet CheckMessage still shows the error.
        var checkFailed = currentCheckFailed && status != "Current";
        // Titles with no source, or an optional source, are ready without a selectable source; any
        // non-current check failure overrides all three cases.
        var ready = !checkFailed && (title.SourceKind == "none" || title.SourceOptional || controller.CanSelect(device, title.Id, KnownBuiltIn));
        var supported = !title.RequiresDesktop || includeDesktop;
        // Built-in firmware entries are matched by BackendId when one is set and by Id otherwise,
        // and only when the desktop is included and an option exists.
        var builtIn = includeDesktop && option != null && option.BuiltInEntries.Contains(title.BackendId ?? title.Id);
        var adventureEdition = LibrarySummary.AdventureEditionFor(title, device);
        var estimate = EstimateTitle(title, device, builtIn);
        var (featuredPriority, isNew) = DesktopLibraryHighlights.For(releaseVersion, device, title.Id);
        // SourceHint and AvailabilityText are first-match chains, so order matters: a pending
        // location outranks the apple2vm ROM hint. A card that is already included stays
        // toggleable without being ready, so it can be removed. A card that is not included needs
        // ready files and no pending path. The c128-hamsteros title on a C128 skips the built-in
        // block. Built-in cards count 0 files, and titles without an estimate count 1.
        return new LibraryCard
        {
            Id = title.Id,
            Title = LibrarySummary.TitleFor(title, device),
            Subtitle = LibrarySummary.For(title, device),
            Category = title.Category,
            Section = adventureEdition == "Standard" ? standardAdventure
                : adventureEdition == "Super Adventure" ? superAdventure
                : null,
            ArtworkKey = Artwork(title),
            SourcePath = entryPath,
            PendingSourcePath = pending,
            FeaturedPriority = featuredPriority,
            IsNew = isNew,
            CheckMessage = currentCheckFailed ? currentCheckError : "",
            CheckFailed = currentCheckFailed,
            SourceHint = checkFailed ? "Provide the required original files, then choose Check files."
                : pending.Length > 0 ? "Location chosen. Click Check files before including."
                : title.Id == "apple2vm" && entryPath.Length == 0 ? "Apple firmware ROMs are required to run the VM. Game disks are separate. You can add your ROMs here or supply them on the cartridge."
                : title.SourceKind == "none" ? "Included with Power Engine"
                : title.SourceOptional && entryPath.Length == 0 ? "Your own files are optional"
                : HasCheckedSource(device, title.Id) ? "Files checked"
                : entryPath.Length > 0 ? "Remembered game files"
                : "Locate your original game files",
            Edition = adventureEdition.Length > 0 ? adventureEdition : title.SourceKind == "none" ? "Included runtime" : title.SourceOptional ? "Your optional game files" : "Original game edition",
            FilesReady = ready && pending.Length == 0, Included = included,
            CanToggleInclude = ((DeviceBackends.IsC128(device) && title.Id == "c128-hamsteros") || !built) && supported && (included || ready && pending.Length == 0),
            RequiresFiles = title.SourceKind != "none" && !title.SourceOptional,
            CanLocateFiles = title.SourceKind != "none",
            EstimatedBytes = estimate.Item1,
            EstimateIsPartial = estimate.Item2,
            EstimatedSizeNote = estimate.Item3,
            EstimatedFileCount = builtIn ? 0 : DesktopEstimates.Find(title, device)?.Files ?? 1,
            AvailabilityText = !supported ? "Requires HamsterOS"
                : built ? "Built in"
                : status == "Current" ? "Current on storage"
                : checkFailed || status == "Needs Files" ? "Originals needed"
                : status,
            ExperimentalNote = LibrarySummary.ExperimentalNoteFor(title)
        };
    }

    void AppendActivityLine(string message)
    {
        // Each activity line is prefixed with the local time and two spaces.
        activity.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  ").AppendLine(message);
    }

    /// <summary>
    /// Creators fill in the public fields before wiring the handlers; picking is the one flag
    /// shared by the pick handlers and OnClosing.
    /// </summary>
    sealed class SourceChoice
    {
        public bool picking;
        public Button folder;
        public Button file;
        public Button cancel;
        public TextBlock errorText;
        public Window choose;
        public DesktopWindow window;
        public Func<Task<string?>>? chooseFolder;
        public TitleDefinition title;
        public Func<Task<string?>>? chooseFile;

        internal async Task ChooseSourceAsync(Func<Task<string?>> pick)
        {
            // Ignores a second click while a picker is already open.
            if (picking) return;
            picking = true;
            // Cancel is disabled too, so the dialog cannot be dismissed underneath an open picker.
            folder.IsEnabled = file.IsEnabled = cancel.IsEnabled = false;
            errorText.IsVisible = false;
            try
            {
                // A null or empty pick leaves the dialog open for another try. picking is cleared
                // before Close so OnClosing does not veto this close.
                if (await pick() is { Length: > 0 } chosen)
                { picking = false; choose.Close(chosen); }
            }
            catch (Exception ex)
            {
                window.SetError(ex);
                // The inline error text is shown alongside the window-level error, so the dialog
                // explains the failure where the user is looking.
                errorText.Text = "Could not open the file chooser. " + ex.Message + " See Help → Activity log for details.";
                errorText.IsVisible = true;
            }
            finally
            {
                // Always runs, restoring the buttons and the flag whether the pick succeeded, was
                // empty or threw.
                picking = false;
                folder.IsEnabled = file.IsEnabled = cancel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses an injected chooser when one is set and falls back to the window's folder picker
        /// otherwise.
        /// </summary>
        internal async void OnChooseFolder(object? sender, RoutedEventArgs e) => await ChooseSourceAsync(chooseFolder ?? ChooseFolderAsync);

        Task<string?> ChooseFolderAsync() => window.FolderAsync($"Choose files for {LibrarySummary.TitleFor(title, window.Device)}");

        internal async void OnChooseFile(object? sender, RoutedEventArgs e) => await ChooseSourceAsync(chooseFile ?? ChooseFileAsync);

        Task<string?> ChooseFileAsync() => window.PickSourceFileAsync(title);

        /// <summary>
        /// Cancel closes with an empty string, distinct from the non-empty path that
        /// ChooseSourceAsync passes to Close.
        /// </summary>
        internal void OnCancel(object? sender, RoutedEventArgs e) => choose.Close("");

        internal void OnClosing(object? sender, WindowClosingEventArgs args)
        {
            // Vetoes any close attempt, including the window's own close button, while a picker is
            // open.
            if (picking) args.Cancel = true;
        }
    }

    sealed class HelpActions
    {
        public Window dialog;
        public StackPanel panel;
        public DesktopWindow window;

        /// <summary>
        /// The dialog is closed before the action is awaited, so whatever the action opens does not
        /// sit behind the help dialog.
        /// </summary>
        internal Button AddAction(string label, Func<Task> action)
        {
            var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += async (_, _) =>
            {
                dialog.Close();
                await action();
            };
            panel.Children.Add(button);
            return button;
        }

        internal Task ShowGuideAsync() => window.ShowGuideAsync(false);

        internal Task ShowUsingAsync() => DesktopInfo.ShowTextAsync(window, "Using Power Engine", DesktopInfo.HelpTextForDevice(window.Device), null);

        internal Task ShowMouseSupportAsync() => DesktopInfo.ShowTextAsync(window, "PiCOLECO mouse & SGM support",
            "PiCOLECO adds Super Game Module (SGM) support for compatible games.\n\nUSB mouse adapter\nJadebones USB-C to USB OTG Cable and Charger Adapter (grey).\n\nSam confirmed this adapter works with HamsterOS, Monkey Island and the Sierra games on PiCOLECO.",
            [("Mouse connection photos", "https://support.example/game-compilers#picoleco-mouse"), ("View the mouse adapter", "https://www.amazon.com/dp/B0DS7ZHZDF")]);

        /// <summary>
        /// Passes the current firmware selection, or null when the selected item is not a
        /// FirmwareOption.
        /// </summary>
        internal Task ShowBootselGuideAsync() => BootselGuide.ShowAsync(window, window.Device, window.firmware.SelectedItem as FirmwareOption);

        internal Task ReportBugAsync() => DesktopInfo.OpenLinkAsync(window, DesktopInfo.BugReportUrl);

        internal Task OpenSupportPageAsync() => DesktopInfo.OpenLinkAsync(window, "https://buymeacoffee.com/example-author");

        /// <summary>
        /// The About view receives CheckForUpdatesAsync as a callback, so it can start an update
        /// check itself.
        /// </summary>
        internal Task ShowAboutAsync() => DesktopInfo.ShowAboutAsync(window, window.updateStatus, CheckForUpdatesAsync);

        internal Task CheckForUpdatesAsync() => window.CheckForUpdatesAsync(false);
    }

    /// <summary>
    /// Records each URL instead of opening it and completes synchronously.
    /// </summary>
    sealed class LinkRecorder
    {
        public List<string> supportLinks;
        public DesktopWindow window;

        internal Task OpenAsync(string url)
        {
            supportLinks.Add(url);
            return Task.CompletedTask;
        }
    }

    sealed class PreparationScenario
    {
        public TitleDefinition title;
        public TitleDefinition atariTitle;
        public CardScan scan;
        public LibraryCard[] estimatedCards;
        public CardTarget cardTarget;
        public DeviceSettings kffState;
        public FirmwareOption option;
        public PreparationRun activeRun;
        public string completedOutput;
        public byte[] completedBytes;
        public bool actionStarted;
        public Task activeTask;
        public LinkRecorder links;

        internal bool IsTitle(LibraryCard item) => item.Id == title.Id;

        /// <summary>
        /// True for every other card; for the tracked title, only when it has no pending source
        /// path.
        /// </summary>
        internal bool HasNoPendingTitleSource(LibraryCard item) => item.Id != title.Id || item.PendingSourcePath.Length == 0;

        internal bool IsAtariTitle(LibraryCard item) => item.Id == atariTitle.Id;

        /// <summary>
        /// Sizes the whole group from its first file's byte count, rounded by the scan's allocation
        /// unit.
        /// </summary>
        internal long AllocatedBytes(IGrouping<string, BundleFile> group) =>
            DesktopEstimates.Allocated(group.First().Bytes, scan.AllocationBytes);

        /// <summary>
        /// Example: systemBytes 100000 expects an empty estimate of 100000, one of 108192 for the
        /// cards, and FreeAfterBytes equal to the target's free bytes minus 108192.
        /// </summary>
        internal void CheckMountedEstimate(long systemBytes, string note)
        {
            var empty = links.window.EstimateStorage(Array.Empty<LibraryCard>(), "a8duo");
            var estimate = links.window.EstimateStorage(estimatedCards, "a8duo");
            Expect(empty.EstimatedWriteBytes == systemBytes
                && estimate.EstimatedWriteBytes == systemBytes + 8192L
                && !estimate.HasUnknownSizes
                && estimate.FreeAfterBytes == cardTarget.FreeBytes - estimate.EstimatedWriteBytes
                && estimate.Note.Contains("Firmware setup is skipped")
                && estimate.Note.Contains(note),
                "Mounted storage estimates must count the game and applicable HamsterOS files without staging firmware.");
        }

        internal bool IsKffFirmware(FirmwareOption item) => item.Id == kffState.FirmwareId;

        /// <summary>
        /// Indexes the first built-in entry, so option must list at least one.
        /// </summary>
        internal bool IsFirstBuiltIn(LibraryCard item) => item.Id == option.BuiltInEntries[0];

        /// <summary>
        /// Marks "first" as prepared with real output, starts "second" and then waits until the
        /// token is cancelled, so activeTask completes only through cancellation.
        /// </summary>
        internal async Task RunFirstPreparationAsync(CancellationToken token)
        {
            activeRun.Observe("first");
            File.WriteAllBytes(completedOutput, completedBytes);
            activeRun.Prepared("first", completedOutput);
            activeRun.Observe("second");
            actionStarted = true;
            await Task.Delay(Timeout.Infinite, token);
        }

        internal bool ActionStarted() => actionStarted;

        internal bool ActiveTaskCompleted() => activeTask.IsCompleted;
    }

    sealed class TargetSupportCheck
    {
        public KeyValuePair<string, int> target;
        public PreparationScenario scenario;

        /// <summary>
        /// Single requires exactly one catalog title with the card's id and throws otherwise.
        /// </summary>
        internal bool SupportsTarget(LibraryCard card) =>
            scenario.links.window.controller.Catalog.Single(title => title.Id == card.Id).Supports(target.Key);

        /// <summary>
        /// Exempts whole targets, or specific titles, from the support expectation.
        /// </summary>
        internal bool IsKnownException(LibraryCard card) =>
            target.Key is "a8pico" or "a8duo" or "rad" or "ti99" or "picoleco" or "a5200pico"
            || card.Id is "xevious" or "coco3vm" or "monkey2" or "teensy-space-ace" or "sidewinder";
    }

    sealed class AtariReadinessCheck
    {
        public CancellationToken readinessToken;
        public DesktopWindow window;
        public string device;
        public CardScan? checkedScan;
        public string checkedFirmware;
        public AtariPreparationDecision decision;

        /// <summary>
        /// Refreshes storage, checks that the same device and a normal storage target are still
        /// selected, and rescans. It switches device if the cartridge turns out to be a different
        /// Atari model, possibly preselects the firmware the scan reports, and finally records the
        /// preparation decision.
        /// </summary>
        internal async Task CheckAsync(CancellationToken token)
        {
            // Stored so IsStillCurrent can tell later whether this check was cancelled.
            readinessToken = token;
            // scanning is set here and not cleared on any return path in this method.
            window.scanning = true;
            window.UpdateAvailability();
            window.Report("Checking the cartridge's running firmware…", null);
            await window.RefreshStorageAsync(token);
            if (window.Device != device || window.storage.SelectedItem is not CardTarget)
            {
                window.SetStatus("Choose the cartridge's normal USB storage, then press Prepare again. RPI-RP2 is only for firmware setup.");
                return;
            }
            await window.scanStorageForPreparation(device, token);
            token.ThrowIfCancellationRequested();
            // If the scan identifies a different cartridge, the new device is rescanned and the
            // user must press Prepare again. No decision is recorded on that path.
            var resolvedDevice = window.controller.ReconcileAtariCartridge(device);
            if (resolvedDevice != device)
            {
                window.pendingAtariDevice = resolvedDevice;
                await window.scanStorageForPreparation(resolvedDevice, token);
                window.SetStatus("Cartridge identified as " + (resolvedDevice == "a8duo" ? "PicoDuo" : "A8PicoCart (Solo)") + ". Review its matching firmware options and choose Prepare again.");
                return;
            }
            checkedScan = window.controller.ScanFor(device);
            // Fills the firmware choice only when nothing is selected and the live identity, or
            // the reported firmware, maps to this device.
            if (window.firmware.SelectedItem == null
                && AppController.IdentifiedAtariTarget(checkedScan?.LiveAtariIdentity ?? checkedScan?.Firmware) == device)
            {
                var options = window.controller.GetLibraryFirmwareOptions(device);
                var checkedOption = options.FirstOrDefault(IsCheckedFirmware);
                if (checkedOption != null)
                {
                    var wasRefreshing = window.refreshing;
                    // Sets refreshing around the assignments so selection handlers treat them as a
                    // refresh, then restores the earlier value instead of false so an outer
                    // refresh stays marked.
                    window.refreshing = true;
                    try
                    {
                        window.firmware.ItemsSource = options;
                        window.firmware.SelectedItem = checkedOption;
                    }
                    finally { window.refreshing = wasRefreshing; }
                }
            }
            window.LogAtariUsbDiagnostic(checkedScan, null);
            window.CaptureBuiltIns(device);
            decision = window.controller.InspectAtariPreparation(device);
            window.SetStatus(decision.Message);
        }

        /// <summary>
        /// Accepts only an available option for this device whose id matches checkedFirmware.
        /// </summary>
        internal bool IsCheckedFirmware(FirmwareOption option) =>
            option.Target == device && option.Id == checkedFirmware && option.Available;

        internal bool IsStillCurrent()
        {
            // Reference equality means any rescan replaces the scan object and invalidates the
            // check, even if the contents match. Changing the device or the firmware id, or
            // cancelling either token, also invalidates it.
            if (readinessToken.IsCancellationRequested || window.lifetime.IsCancellationRequested
                || window.Device != device
                || window.controller.Settings.Devices[device].FirmwareId != checkedFirmware
                || checkedScan == null
                || !ReferenceEquals(checkedScan, window.controller.ScanFor(device)))
                return false;
            // The selected storage must still be the scanned card, matched by both root and
            // identity.
            return window.storage.SelectedItem is CardTarget target
                && target.Root == checkedScan.Root
                && target.Identity == checkedScan.Identity;
        }
    }
}
