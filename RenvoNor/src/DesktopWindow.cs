/*
 * Hosts the library shell for the active platform and ties it to storage selection, firmware
 * choice and the HamsterOS desktop checkbox, all read from and written back to the controller's
 * per-device settings. The constructor builds the controller, falls back to default
 * implementations for any delegate not passed in, then calls ShowDevice to fill the combo boxes
 * for the saved platform. The refreshing flag is shared state: while it is set, RefreshLibrary
 * returns at once and RefreshStorage skips InvalidatePlan, so filling several controls triggers
 * one library refresh at the end. A non-null operation marks running work; it blocks ShowDevice
 * and changes how the window closes. VerifyC128Library is a preview-only self-check that drives
 * the real UI through the C128 tab and then puts back the state it changed.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using JalveTo.DesktopLibrary;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace RenvoNor;

internal sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// Owns the settings, catalog, scans and card targets; every per-device lookup here goes
    /// through controller.Settings.Devices keyed by Device.
    /// </summary>
    private readonly AppController controller;
    private readonly LibraryStoragePicker filePicker;
    /// <summary>
    /// When no delegate is passed in, preview returns the controller's current CardTargets and a
    /// normal run enumerates real cards; RefreshStorageAsync runs this on the thread pool.
    /// </summary>
    private readonly System.Func<List<CardTarget>> discoverCards;
    /// <summary>
    /// When no delegate is passed in, this uses the controller's own ScanAsync.
    /// </summary>
    private readonly System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task> scanStorageForPreparation;
    /// <summary>
    /// When no delegate is passed in, this uses this window's ConfirmBootselAsync.
    /// </summary>
    private readonly Func<Task> requestBootselConfirmation;
    /// <summary>
    /// Items and selection are replaced by RefreshStorage; the selected card is matched by both
    /// root and identity.
    /// </summary>
    private readonly ComboBox storage = new()
    {
        MinWidth = 240,
        MinHeight = 36,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        PlaceholderText = "Choose storage"
    };
    /// <summary>
    /// Filled by ShowDevice from the library firmware options of the active device.
    /// </summary>
    private readonly ComboBox firmware = new()
    {
        MinWidth = 240,
        MinHeight = 36,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    /// <summary>
    /// ApplyFirmwarePreference rewrites its checked state, label, visibility and enabled state on
    /// every firmware change.
    /// </summary>
    private readonly CheckBox desktop = new()
    {
        Content = "Include HamsterOS desktop",
        Margin = new Thickness(16, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Shown in place of the desktop checkbox when the selected firmware has a matched Atari
    /// desktop.
    /// </summary>
    private readonly TextBlock atariDesktopHint = new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false
    };
    private readonly Button confirmBootsel = new()
    {
        Content = "Confirm BOOTSEL…",
        HorizontalAlignment = HorizontalAlignment.Right,
        IsVisible = false
    };
    private readonly Button bootselHelp = new()
    {
        Content = "What is BOOTSEL? See the button…",
        HorizontalAlignment = HorizontalAlignment.Left,
        IsVisible = false
    };
    private readonly Button factorySetup = new()
    {
        Content = "First-time install / erase cartridge…",
        HorizontalAlignment = HorizontalAlignment.Left,
        IsVisible = false
    };
    private readonly Button repairDuoPeer = new()
    {
        Content = "Repair Library B (keep files)…",
        HorizontalAlignment = HorizontalAlignment.Left,
        IsVisible = false
    };
    private readonly Button refreshStorage = new()
    {
        Content = "Refresh storage",
        MinHeight = 36
    };
    /// <summary>
    /// Two columns (label and control) and nine auto-sized rows.
    /// </summary>
    private readonly Grid firmwareRow = new()
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
        RowSpacing = 12,
        ColumnSpacing = 14
    };
    private readonly TextBlock storageHint = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12
    };
    /// <summary>
    /// Activity log; the file picker appends one "HH:mm:ss  message" line per message.
    /// </summary>
    private readonly StringBuilder activity = new();
    /// <summary>
    /// Cancelled and disposed when the window closes; RefreshStorageAsync checks it before touching
    /// busy state.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly bool preview;
    private readonly Func<string, Task> openWebsite;
    private Bitmap applicationLogo;
    private LibraryShell shell;
    private string activeDevice;
    private string pendingAtariDevice;
    private string statusText = "";
    private int? progressValue;
    private DesktopUpdate availableUpdate;
    private bool checkingUpdates;
    /// <summary>
    /// Re-entrancy guard set while controls are being filled programmatically, so change handling
    /// and plan invalidation are deferred.
    /// </summary>
    private bool refreshing;
    private bool spacePending;
    private bool scanning;
    /// <summary>
    /// Prevents a second RefreshStorageAsync from starting while one is still discovering cards.
    /// </summary>
    private bool refreshingStorage;
    private InstallSpace spaceEstimate;
    private ManagedPlan spacePlan;
    private SetupProgress preparationProgress;
    /// <summary>
    /// Shows the current version to three components, for example "Version 2.4.1".
    /// </summary>
    private string updateStatus = "Version " + DesktopUpdateService.CurrentVersion.ToString(3);
    /// <summary>
    /// Non-null only while an operation runs; ShowDevice does nothing and closing the window is
    /// refused during that time.
    /// </summary>
    private CancellationTokenSource operation;
    /// <summary>
    /// These dictionaries compare keys ordinally, so ids that differ only in case are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, (string Source, long Bytes)> checkedOptionalSizes = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by SourceKey(device, entry id), so a chosen source path stays scoped to one platform.
    /// </summary>
    private readonly Dictionary<string, string> pendingSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> checkedSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> sourceCheckErrors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Signature, string Message)> rejectedRememberedSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by device id; holds the scan, firmware id and built-in entry ids used to display
    /// cached built-ins.
    /// </summary>
    private readonly Dictionary<string, DisplayBuiltIns> displayBuiltIns = new(StringComparer.Ordinal);
    private Window optionsWindow;
    private readonly Button optionsCancel = new()
    {
        Content = "Cancel operation",
        IsVisible = false
    };
    private readonly TextBlock optionsStatus = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12
    };
    /// <summary>
    /// The C128 self-check requires this to be zero when it finishes, as proof that no request was
    /// processed.
    /// </summary>
    private int processingRequests;
    private bool choosingSource;
    internal const string AtariLibraryLabel = "A8PicoCart/PicoDuo";
    private LibraryPreparationReport lastReport;
    private bool hasFailureLog;
    private long operationEpoch;
    private PreparationRun preparationRun;
    /// <summary>
    /// Runs only in an isolated preview with the ordinary Teensy platform active. It clicks the
    /// real C128 header, checks the rendered cards and notice, toggles the desktop both through the
    /// checkbox and through its card, sets a pending source, confirms that a busy operation blocks
    /// platform changes, and then removes every piece of state it injected.
    /// </summary>
    private void VerifyC128Library(string root)
    {
        // Turns each failed expectation into an InvalidDataException carrying the message, which
        // stops the check at the first failure.
        void Require(bool value, string message)
        {
            if (!value) throw new System.IO.InvalidDataException(message);
        }
        // Guards against running the check against real settings or from another starting
        // platform.
        Require(preview && Device == "teensy", "C128 checks start in an isolated ordinary Teensy preview.");
        // The second Get argument is true for the missing-file artwork, per the message, so both
        // states must resolve for every C128 entry.
        foreach (string entryId in DesktopC128Checks.EntryIds)
            Require(LibraryArtwork.Get(entryId) is not null && LibraryArtwork.Get(entryId, true) is not null, "Every C128 card must have its real screenshot in ready and missing-file states: " + entryId);
        // Snapshots the ordinary Teensy preferences so the check can prove later that C128
        // activity left them untouched.
        DeviceSettings ordinarySettings = controller.Settings.Devices["teensy"];
        string[] ordinaryEntries = ordinarySettings.SelectedEntries.ToArray();
        string ordinaryFirmware = ordinarySettings.FirmwareId;
        bool ordinaryDesktop = ordinarySettings.IncludeHamsterOS;

        // Click the real C128 tab header, then change platform while an operation
        // is actually busy.
        Button tabHeader = shell.GetLogicalDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Teensy ROM + C128, platform");
        // Raising the Click event goes through the shell's normal action path, exactly like a user
        // click.
        tabHeader.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Require(Device == "teensy128" && controller.Settings.ActiveDevice == Device && LibraryState.ActiveTargetId == Device, "Clicking the C128 header must select and remember its distinct platform.");
        Require(LibraryState.Games.Select(card => card.Id).Order().SequenceEqual(DesktopC128Checks.EntryIds.Order()) && LibraryState.Targets.Single(target => target.Id == Device).Label == "Teensy ROM + C128", "The C128 tab must render exactly its five variants and exact label.");
        // Render the real library with its ready artwork and keep this same view
        // active while exercising the distinct C128 preferences and file choices.
        Require(LibraryState.TargetNotice == "Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab." && shell.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == "Special VDC Versions of the Games and Software below. Requires a C128 with 64 KB VDC RAM and an RGBI display. You can also enjoy the C64 software on your C128 in C64 mode—choose the TeensyROM+ tab."), "Render the C128 64 KB VDC and RGBI requirement above its library.");
        // Injects a synthetic scan and a built-ins record that lists the C128 desktop, so
        // KnownBuiltIn treats it as already on the card without scanning any storage.
        DeviceSettings c128Settings = controller.Settings.Devices[Device];
        TitleDefinition c128Desktop = Offered("c128-hamsteros");
        CardScan c128Scan = new() { Root = c128Settings.CardRoot, Identity = c128Settings.CardIdentity };
        controller.Scans[Device] = c128Scan;
        displayBuiltIns[Device] = new DisplayBuiltIns(c128Scan, c128Settings.FirmwareId, new(new[] { c128Desktop.Id }, StringComparer.Ordinal));
        // Reconciles missing files with the injected built-in before the card assertions read
        // LibraryState.
        RefreshLibrary();
        Require(KnownBuiltIn(Device, c128Desktop.Id) && LibraryState.Games.Single(card => card.Id == c128Desktop.Id).CanToggleInclude, "A cached built-in C128 desktop must remain removable through its own card.");
        Require(c128Settings.IncludeHamsterOS && c128Settings.SelectedEntries.Contains(c128Desktop.Id) && LibraryState.Games.Single(card => card.Id == c128Desktop.Id).Included, "The C128 desktop card must agree with the default desktop checkbox.");
        // The next check expects that setting IsChecked alone updates both the settings and the
        // desktop card.
        desktop.IsChecked = false;
        Require(!c128Settings.IncludeHamsterOS && !c128Settings.SelectedEntries.Contains(c128Desktop.Id) && !LibraryState.Games.Single(card => card.Id == c128Desktop.Id).Included, "Unchecking HamsterOS128 must clear the desktop card.");
        // Drives the same change from the card side; the checkbox must follow the card.
        ToggleIncluded(c128Desktop, true);
        Require(c128Settings.IncludeHamsterOS && desktop.IsChecked == true && c128Settings.SelectedEntries.Contains(c128Desktop.Id) && !c128Settings.DeselectedEntries.Contains(c128Desktop.Id), "Including the C128 desktop card must enable the desktop checkbox.");
        ToggleIncluded(c128Desktop, false);
        Require(!c128Settings.IncludeHamsterOS && desktop.IsChecked == false && !c128Settings.SelectedEntries.Contains(c128Desktop.Id), "Excluding the C128 desktop card must disable its desktop installation.");
        desktop.IsChecked = true;
        Require(c128Settings.IncludeHamsterOS && c128Settings.SelectedEntries.Contains(c128Desktop.Id) && desktop.Content.ToString().StartsWith("HamsterOS128", System.StringComparison.Ordinal), "Rechecking HamsterOS128 must restore its card and platform-specific desktop label.");

        TitleDefinition c128 = Offered("c128-sq1");
        string c128Path = System.IO.Path.Combine(root, "c128-selected-originals");
        // Records the choice under the C128 key only; the check then confirms the ordinary
        // settings gained no source for this entry.
        SetPendingSource(Device, c128, c128Path);
        Require(LibraryState.Games.Single(card => card.Id == c128.Id).PendingSourcePath == c128Path && !ordinarySettings.SourceLocations.ContainsKey(c128.Id), "C128 original-file choices must stay scoped to the C128 platform.");
        // Browsing other platforms keeps their own independent selections and
        // visible library while C128's distinct state remains intact.
        operation = new();
        SetBusy(true);
        try
        {
            HandleLibraryAction(new LibraryAction("target", "teensy", false));
            Require(Device == "teensy128" && LibraryState.Busy, "An active operation must block C128 platform changes.");
        }
        finally
        {
            operation.Dispose();
            operation = null;
            SetBusy(false);
        }
        // Round trip C64 then C128: each platform must come back with its own selections and its
        // own library.
        SelectTarget("teensy");
        Require(ordinarySettings.SelectedEntries.SequenceEqual(ordinaryEntries) && ordinarySettings.FirmwareId == ordinaryFirmware && ordinarySettings.IncludeHamsterOS == ordinaryDesktop && LibraryState.Games.All(card => !card.Id.StartsWith("c128-", System.StringComparison.Ordinal)) && LibraryState.TargetNotice.Length == 0, "Returning to C64 must restore its unmodified preferences and C64-only library.");
        SelectTarget("teensy128");
        Require(LibraryState.Games.Single(card => card.Id == c128.Id).PendingSourcePath == c128Path && c128Settings.SelectedEntries.Contains(c128Desktop.Id), "Returning to C128 must restore its own choices.");
        // Cleanup removes the pending source, scan and built-ins injected above, then refreshes so
        // no C128 test state remains.
        pendingSources.Remove(SourceKey(Device, c128.Id));
        controller.Scans.Remove(Device);
        displayBuiltIns.Remove(Device);
        RefreshLibrary();
        SelectTarget("teensy");
        // Ends on Teensy and proves nothing scanned storage or left an operation or space estimate
        // pending.
        Require(processingRequests == 0 && operation is null && controller.Scans.Count == 0 && !spacePending, "C128 tab, card and option checks must not scan, convert or prepare storage.");
    }

    private string Device => activeDevice;
    /// <summary>
    /// An unknown saved platform id falls back to "teensy"; for example "oldboard" → "teensy",
    /// while a listed id is kept.
    /// </summary>
    internal static string InitialDevice(string saved) => DeviceBackends.Devices.Contains(saved) ? saved : "teensy";
    public DesktopWindow(bool preview = false, Func<string, Task> openWebsite = null, Func<System.Collections.Generic.List<CardTarget>> discoverCards = null, Func<string, System.Threading.CancellationToken, Task> scanStorageForPreparation = null, Func<Task> requestBootselConfirmation = null)
    {
        this.preview = preview;
        // Without a supplied opener, links open through DesktopInfo with this window as owner.
        this.openWebsite = openWebsite ?? (url => DesktopInfo.OpenLinkAsync(this, url));
        controller = new AppController(preview);
        this.discoverCards = discoverCards ?? (() => preview ? controller.CardTargets : CardDiscovery.List());
        this.scanStorageForPreparation = scanStorageForPreparation ?? controller.ScanAsync;
        this.requestBootselConfirmation = requestBootselConfirmation ?? ConfirmBootselAsync;
        filePicker = new LibraryStoragePicker(this, message => activity.Append(System.DateTime.Now.ToString("HH:mm:ss")).Append("  ").AppendLine(message));
        // Chosen before ShowDevice runs, because ShowDevice reads Device to fill every control.
        activeDevice = InitialDevice(controller.Settings.ActiveDevice);

        // The same resource is opened twice because each using block disposes its stream; a
        // missing resource leaves the default icon or a null logo.
        using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("mhs-logo.png"))
            if (icon is not null) Icon = new WindowIcon(icon);
        using (var logo = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("mhs-logo.png"))
            if (logo is not null) applicationLogo = new Bitmap(logo);

        Title = "JalveTo Power Engine for 8-Bits";
        Width = 1220;
        Height = 900;
        MinWidth = 840;
        MinHeight = 620;
        // Advanced options are configured before the shell is created and set as content.
        ConfigureAdvancedOptions();
        shell = new LibraryShell(this);
        shell.ActionRequested += HandleLibraryAction;
        Content = shell;
        // Fills the combo boxes and library for the initial platform; the last report is restored
        // afterwards, and only outside preview.
        ShowDevice();
        if (!preview) RestoreLastReport();
        // Set after ShowDevice so this settings warning is the status that stays on screen.
        if (!string.IsNullOrEmpty(controller.SettingsWarning)) SetStatus(controller.SettingsWarning);

        KeyDown += async (_, args) =>
        {
            if (args.Key == Avalonia.Input.Key.F1)
            {
                args.Handled = true;
                await ShowHelpAsync();
            }
        };
        // While an operation runs the close is refused. A firmware update is never cancelled here;
        // any other operation gets a cancel request, and the user must close again once it ends.
        // Settings are saved only on a close that goes through.
        Closing += (_, args) =>
        {
            if (operation is not null)
            {
                args.Cancel = true;
                if (controller.FirmwareUpdating)
                {
                    SetStatus("Updating firmware… Keep USB connected until verification finishes.");
                    return;
                }
                operation.Cancel();
                SetStatus("Cancelling safely. Close Power Engine when the operation finishes.");
            }
            else controller.SaveSettings();
        };
        // Cancels background work tied to the window's lifetime before disposing it, then releases
        // the logo bitmap.
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            lifetime.Dispose();
            applicationLogo?.Dispose();
        };
    }

    /// <summary>
    /// Pico platforms hide BOOTSEL storage from the list. The saved card is reselected by root and
    /// identity; if none matches, the selection becomes null. Plan invalidation runs only when the
    /// caller was not already refreshing.
    /// </summary>
    private void RefreshStorage(bool enumerate = true)
    {
        if (enumerate) controller.RefreshCards();
        var cards = controller.CardTargets.Where(card => !DeviceBackends.IsPico(Device) || !card.IsBootselStorage).ToArray();
        // Saves the previous flag so a nested call inside ShowDevice does not clear the outer
        // guard early.
        bool previousRefresh = refreshing;
        refreshing = true;
        try
        {
            storage.ItemsSource = cards;
            var settings = controller.Settings.Devices[Device];
            storage.SelectedItem = cards.FirstOrDefault(x => x.Root == settings.CardRoot && x.Identity == settings.CardIdentity);
        }
        finally { refreshing = previousRefresh; }
        UpdateAvailability();
        if (!refreshing) InvalidatePlan();
    }

    /// <summary>
    /// Discovery runs on the thread pool, and cancellation is checked again after the await so
    /// stale results are never applied. Any exception, including cancellation, propagates after the
    /// finally block resets state.
    /// </summary>
    private async Task RefreshStorageAsync(CancellationToken cancel)
    {
        if (refreshingStorage) return;
        refreshingStorage = true;
        SetBusy(true);
        try
        {
            var targets = await Task.Run(discoverCards, cancel);
            cancel.ThrowIfCancellationRequested();
            controller.CardTargets = targets;
            RefreshStorage(enumerate: false);
        }
        finally
        {
            refreshingStorage = false;
            // Busy state is restored to match any operation still running, rather than forced off;
            // this is skipped once the window has closed.
            if (!lifetime.IsCancellationRequested) SetBusy(operation is not null);
        }
    }

    private void ShowDevice()
    {
        // Switching platforms during an operation is ignored, which leaves every control on the
        // current device.
        if (operation is not null) return;
        refreshing = true;
        try
        {
            // Atari reconciliation can switch activeDevice between cartridge variants, so settings
            // are read only after it.
            if (DeviceBackends.IsAtari(Device)) activeDevice = controller.ReconcileAtariCartridge(Device);
            // Scan and space-estimate state belongs to the previous platform and is discarded.
            scanning = false;
            spaceEstimate = null;
            spacePlan = null;
            spacePending = false;
            var settings = controller.Settings.Devices[Device];
            controller.Settings.ActiveDevice = Device;
            var firmwareOptions = controller.GetLibraryFirmwareOptions(Device);
            firmware.ItemsSource = firmwareOptions;
            firmware.PlaceholderText = DeviceBackends.IsAtari(Device) ? "Choose A8PicoCart (Solo) or PicoDuo" : "Choose firmware";
            // Atari's first-run prompt keeps the firmware choice empty.
            firmware.SelectedItem = DeviceBackends.IsAtari(Device) && controller.AtariCartridgeChoiceRequired(Device)
                ? null
                : firmwareOptions.FirstOrDefault(x => x.Target == Device && x.Id == settings.FirmwareId)
                  ?? firmwareOptions.FirstOrDefault(option => option.Target == Device && option.Available && (settings.IncludeHamsterOS ? option.SupportsDesktop : !option.RequiresDesktop))
                  ?? firmwareOptions.FirstOrDefault(option => option.Target == Device);
            // The selection tries the saved firmware id first, then the first available option
            // that fits the desktop flag, then any option for the device. The winner is written
            // back, so a stale saved id is replaced.
            if (firmware.SelectedItem is FirmwareOption selectedFirmware) settings.FirmwareId = selectedFirmware.Id;
            ApplyFirmwarePreference();
            // Uses cached card targets without enumerating again; the refreshing flag stops it
            // from invalidating the plan here.
            RefreshStorage(enumerate: false);
        }
        finally { refreshing = false; }
        // Runs after the flag is cleared, so the library is reconciled once for the new platform
        // before settings are saved.
        RefreshLibrary();
        controller.SaveSettings();
    }

    /// <summary>
    /// Skipped while controls are being filled; the caller refreshes once afterwards.
    /// </summary>
    private void RefreshLibrary()
    {
        if (refreshing) return;
        // Reconcile missing routes before rendering or change hash/space work.
        controller.SynchronizeMissingFiles(Device, KnownBuiltIn);
        InvalidatePlan();
    }

    /// <summary>
    /// Derives the desktop checkbox from the selected firmware and prunes settings that firmware
    /// cannot support. It keeps any outer refreshing flag so nested calls do not end the caller's
    /// guard.
    /// </summary>
    private void ApplyFirmwarePreference()
    {
        bool previous = refreshing;
        refreshing = true;
        try
        {
            var settings = controller.Settings.Devices[Device];

            var selected = firmware.SelectedItem as FirmwareOption;
            // An Atari platform still waiting for its cartridge choice hides both the checkbox and
            // the hint and changes no settings.
            if (DeviceBackends.IsAtari(Device) && selected is null && controller.AtariCartridgeChoiceRequired(Device))
            {
                desktop.IsVisible = desktop.IsEnabled = atariDesktopHint.IsVisible = false;
                return;
            }
            bool atariDesktop = AppController.HasMatchedAtariDesktop(selected);

            // Desktop-bearing firmware requests HamsterOS; firmware without
            // desktop support clears it along with desktop-only selections.
            if (!atariDesktop)
            {
                // Firmware that requires the desktop forces it on; firmware without desktop
                // support, or no selection, forces it off; otherwise the user's choice is kept.
                // When the desktop is off, desktop-only entries for this device are removed from
                // the selection.
                if (selected is not null && selected.RequiresDesktop) settings.IncludeHamsterOS = true;
                else if (selected is not { SupportsDesktop: true }) settings.IncludeHamsterOS = false;
                if (!settings.IncludeHamsterOS)
                    settings.SelectedEntries.RemoveAll(id => controller.Catalog.Any(item => item.Id == id && item.Supports(Device) && item.RequiresDesktop));
            }

            // The C128 checkbox is backed by a real catalog title.
            if (DeviceBackends.IsC128(Device) && controller.Catalog.Any(title => title.Id == "c128-hamsteros" && title.Supports(Device)))
                controller.SetSelected(Device, "c128-hamsteros", settings.IncludeHamsterOS, KnownBuiltIn);
            desktop.IsChecked = settings.IncludeHamsterOS;
            string headline = DeviceBackends.IsC128(Device) ? "HamsterOS128" : "HamsterOS";
            // For example, DesktopBytes of 51200 gives "HamsterOS · 50 KB"; firmware that requires
            // the desktop shows "· built in" instead.
            desktop.Content = selected is not null && selected.RequiresDesktop
                ? headline + " · built in"
                : headline + " · " + (controller.DesktopBytes(Device) / 1024.0).ToString("0.#") + " KB";
            var firmwareChoices = controller.GetFirmwareOptions(Device).Where(option => option.Available).ToArray();
            desktop.IsVisible = !atariDesktop;
            // Enabled only when the choice is real: idle, with a usable firmware selected, and at
            // least one available firmware that supports the desktop and one that does not require
            // it.
            desktop.IsEnabled = !atariDesktop && operation is null && selected is not null && selected.Available
                && firmwareChoices.Any(option => option.SupportsDesktop)
                && firmwareChoices.Any(option => !option.RequiresDesktop);
            atariDesktopHint.IsVisible = atariDesktop;
        }
        finally { refreshing = previous; }
    }
}
