/*
 * Runs the install flow for the chosen device and computes the storage estimates shown before
 * preparing. InstallAsync first runs guards that may stop it: an operation already running, the
 * preparation check, unverified or missing sources, or no storage chosen. It then works inside
 * WorkAsync: rescan, build a plan with PreparePlanAsync, settle saved data, confirm through
 * ReviewInstallationAsync, and only then call controller.InstallAsync, recording each outcome on
 * one PreparationRun. EstimateStorage adds per-card estimates to firmware system rows in
 * allocation units and credits removable files from the last scan. EstimateTitle and
 * MeasureOptionalSize supply per-title sizes, and CreateEstimateReviewPreview drives
 * EstimateStorage with sample cards.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;
using System.Text.Json;

namespace RenvoNor;

internal sealed partial class DesktopWindow : Window
{
    private async Task InstallAsync()
    {
        // A second request while an operation is active is ignored without any status message.
        if (operation != null) return;
        string device = Device;
        var state = controller.Settings.Devices[device];
        // The activity length at this moment is handed to the PreparationRun as its starting
        // point.
        int logStart = activity.Length;
        if (DeviceBackends.IsAtari(device) && !await CheckAtariPreparationAsync(device)) return;
        // Read before the fresh scan inside WorkAsync, so LogAtariUsbDiagnostic receives both this
        // earlier diagnostic and the rescanned result.
        string? readinessUsbDiagnostic = controller.ScanFor(device)?.FirmwareUsbDiagnostic;
        // Catch the most common verification miss before firmware work starts.
        var unverified = controller.Catalog.FirstOrDefault(title => title.Supports(device) &&
            state.SelectedEntries.Contains(title.Id) && PendingSource(device, title.Id).Length > 0)?.Id;
        // The unverified title is the first selected, device-supported title whose PendingSource
        // is non-empty. Its details are opened and nothing else runs.
        if (unverified != null)
        {
            shell.ShowDetails(unverified);
            SetStatus("Check the newly chosen files for " + controller.Catalog.First(title => title.Id == unverified).Title + " before preparing.");
            return;
        }
        if (storage.SelectedItem == null) { SetStatus("Choose the cartridge storage first."); return; }
        // Keep new library selections in the catalogue workflow; only remembered custom files are authorized.
        var missing = controller.Catalog.FirstOrDefault(title => title.Supports(device) && state.SelectedEntries.Contains(title.Id) &&
            controller.GetEntryStatus(device, title.Id) != "Current" && !title.SourceOptional && title.SourceKind != "none" &&
            !File.Exists(controller.GetSource(device, title.Id)) && !Directory.Exists(controller.GetSource(device, title.Id)))?.Id;
        // A title counts as missing when it is selected, not "Current", requires a source (not
        // SourceOptional, SourceKind not "none") and its GetSource path is neither an existing
        // file nor a directory.
        if (missing != null) { shell.ShowDetails(missing); SetStatus("Choose original files for " + controller.Catalog.First(entry => entry.Id == missing).Title + " first."); return; }
        // List the exact selected rows before the shared workflow can contact USB or storage.
        var selected = controller.Catalog.Where(title => title.Supports(device) && state.SelectedEntries.Contains(title.Id)).ToArray();
        // The selection is copied into an array here, so the loop and the run keep using these
        // rows even if the selection changes while awaiting.
        var run = new PreparationRun(DeviceLabel(device), state.CardRoot, selected, logStart, true);
        await WorkAsync(async token =>
        {
            Report("Checking storage and preparing your selection…");
            await controller.ScanAsync(device, token);
            LogAtariUsbDiagnostic(controller.ScanFor(device), readinessUsbDiagnostic);
            CaptureBuiltIns(device);
            // Built-in titles and titles already reported "Current" are marked current on the run
            // before planning. The second argument tells the run whether the title was built in.
            foreach (var title in selected)
                if (KnownBuiltIn(device, title.Id) ||
                        controller.GetEntryStatus(device, title.Id, KnownBuiltIn) == "Current")
                    run.Current(title.Id, KnownBuiltIn(device, title.Id));
            // spacePending stays true only while the plan is built. It is cleared with
            // preparationProgress once the plan's Space is stored for the count and availability
            // updates.
            spacePending = true; UpdateAvailability();
            var progress = SetupReporter();
            var plan = await controller.PreparePlanAsync(device, progress, token, true);
            run.PlanReady(plan, controller.Catalog);
            spacePending = false; preparationProgress = null; spacePlan = plan; spaceEstimate = plan.Space;
            UpdateCount(); UpdateAvailability();
            // The space check comes before any prompt, so the user is never asked about saved data
            // for a plan that cannot fit.
            if (!plan.Space.Fits)
            {
                string text = SpaceDetail(plan.Space);
                run.Fail(text); SetStatus(text); return;
            }
            // A plan without actions is reported as installed. The text depends on LibraryOnly and
            // gains a suffix when AtariDesktopOptOut is set.
            if (!plan.HasActions)
            {
                string text = (plan.LibraryOnly ? "Selected files are current. Firmware setup was skipped." : "Current. No changes needed.") +
                    (plan.AtariDesktopOptOut ? " HamsterOS is skipped because HAMSTEROS.OLD is present." : "");
                run.Installed(text); SetStatus(text); return;
            }
            // Data is preserved unless the plan lists saved data and the user declines. A null
            // answer cancels, and false rebuilds the plan with the preserve flag off.
            bool preserveData = true;
            if (plan.SavedData.Count > 0)
            {
                bool? saveChoice = await ChooseSavedDataAsync();
                if (saveChoice is null)
                { run.Cancel("Installation cancelled. Prepared files were not installed."); SetStatus("Installation cancelled."); return; }
                preserveData = saveChoice.Value;
                if (!preserveData)
                {
                    plan = await controller.PreparePlanAsync(device, progress, token, false);
                    run.PlanReady(plan, controller.Catalog);
                }
            }
            // Cancellation is checked after the possible dialog and re-plan, before the second
            // space check and the review.
            token.ThrowIfCancellationRequested();
            // Fits is checked again because the plan may have been rebuilt without preserved data.
            if (!plan.Space.Fits)
            {
                string text = SpaceDetail(plan.Space);
                run.Fail(text); SetStatus(text); return;
            }
            if (!await ReviewInstallationAsync(device, plan, preserveData))
            {
                run.Cancel("Installation cancelled. Prepared files were not installed."); SetStatus("Installation cancelled.");
                return;
            }
            // Marked just before controller.InstallAsync, so every earlier return leaves it false.
            run.InstallationStarted = true;
            var result = await controller.InstallAsync(device, plan, progress, token);
            // Settings are read again after installing, so the run reports the card root as it
            // stands after the install.
            run.Destination = controller.Settings.Devices[device].CardRoot;
            run.Installed(result.Message);
            // Built-ins are captured a second time so they reflect the card after installation.
            CaptureBuiltIns(device); SetStatus(result.Message);
        }, run);
    }

    // Explain which first-party system will change before any backup work begins.
    private async Task<bool> ReviewInstallationAsync(string device, ManagedPlan plan, bool preserveData)
    {
        DeviceSettings settings = controller.Settings.Devices[device];
        var review = new Window { Title = "Review installation", Width = 560, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Match the built-in start dialog: Install is the single highlighted action.
        var install = new Button { Content = "Install", MinWidth = 100 }; install.Classes.Add("accent");
        var cancel = new Button { Content = "Cancel" };
        var panel = new DockPanel { Margin = new Thickness(24) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(install);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // The checks run in order: the opt-out file wins, then a matched desktop, then the
        // IncludeHamsterOS setting. With that setting on, DesktopBytes is shown in KB to one
        // decimal, so 153700 bytes shows as "150.1".
        string system = plan.AtariDesktopOptOut
            ? "HamsterOS is skipped because HAMSTEROS.OLD is present."
            : plan.MatchedAtariDesktop != null
                ? "This release installs the matching HamsterOS and its bundled apps."
                : settings.IncludeHamsterOS
                    ? "HamsterOS (" + (controller.DesktopBytes(device) / 1024.0).ToString("0.#") + " KB)"
                    : "HamsterOS is unchecked.";
        // For LibraryOnly plans, fixed text replaces the firmware status line.
        string device_setup = plan.LibraryOnly
            ? "Running firmware could not be verified over USB. You can still install games and HamsterOS. Firmware setup is skipped. See Help → Activity log for USB details."
            : "Firmware: " + controller.FirmwareStatusText(device);
        string systems = device_setup + "\n" + system;
        panel.Children.Add(new TextBlock
        {
            Text = settings.CardRoot + "\n\n" + plan.Space.Summary + "\n" + plan.Space.Text + "\n" + SpaceDetail(plan.Space) +
                (plan.RecordVerification ? "\n\nAlready verified game files will be kept; Power Engine will save their installation information without copying those files again." : "") + "\n\n" + systems +
                (plan.Space.Removals > 0 ? "\nUnchecked installed items will be removed." : "") +
                (preserveData ? "\nSaves and settings are kept." : "\nVerified saves and settings for unchecked items will be deleted."),
            TextWrapping = TextWrapping.Wrap,
        });
        review.Content = panel;
        // Both buttons close with a result. Closing through the window frame yields the default
        // false, which InstallAsync treats as cancel.
        install.Click += (_, _) => review.Close(true);
        cancel.Click += (_, _) => review.Close(false);
        return await review.ShowDialog<bool>(this);

    }

    /// <summary>
    /// Takes up to three library games with a known, complete estimate, copies them with Included
    /// set and estimates them for the current Device. It then overrides free space with a 64 MiB
    /// example, so a 10 MiB write with no reclaim shows 54 MiB after. If there is no library data,
    /// the preview is empty.
    /// </summary>
    internal Window CreateEstimateReviewPreview()
    {
        // Give the harmless UI check visible mixed values when library data is present.
        var preview = LibraryState.Games.Where(card => card.EstimatedBytes > 0 && !card.EstimateIsPartial)
            .Take(3).Select(card => new LibraryCard
            {
                Id = card.Id, Title = card.Title, Category = card.Category, Edition = card.Edition,
                ArtworkKey = card.ArtworkKey, Included = true, EstimatedBytes = card.EstimatedBytes,
                EstimatedFileCount = card.EstimatedFileCount, EstimatedSizeNote = card.EstimatedSizeNote,
                EstimateIsPartial = card.EstimateIsPartial
            }).ToArray();
        var report = EstimateStorage(preview, Device);
        var state = LibraryState with
        {
            Games = preview, DestinationTitle = "Preview SD / cartridge storage",
            DestinationSubtitle = "Example: 64 MB available. No physical storage was inspected.",
            CanPrepare = true,
            SpaceReport = report with
            {
                FreeBeforeBytes = 64L * 1024 * 1024,
                FreeAfterBytes = report.HasUnknownSizes ? null
                    : 64L * 1024 * 1024 + report.EstimatedReclaimBytes - report.EstimatedWriteBytes
            }
        };
        return shell.CreateReviewWindow(state);
    }

    /// <summary>
    /// Built-in titles cost nothing. Otherwise the DesktopEstimates row is used, then the
    /// catalogue's InstalledBytes for the device, else null. The result is partial when no row
    /// exists and the title requires a source.
    /// </summary>
    private (long? Bytes, bool Partial, string Note) EstimateTitle(TitleDefinition title, string device, bool builtIn)
    {
        if (builtIn) return (0, false, "Included in HamsterOS");
        var row = DesktopEstimates.Find(title, device);
        long? bytes = row?.Bytes ?? (title.InstalledBytes.TryGetValue(device, out long fallback) ? fallback : null);
        bool partial = row == null && title.SourceKind != "none" && !title.SourceOptional;
        string note = partial ? "Runtime estimate; game data varies" : "Approximate prepared output";
        if (title.SourceOptional && title.SourceKind != "none")
        {
            // Only optional-source titles in "Virtual Machines" or with id "zipzork" take optional
            // files into account.
            if (title.Category == "Virtual Machines" || title.Id == "zipzork")
            {
                var source = AppController.SourceForInstall(device, title, controller.GetSource(device, title.Id));
                // A stored measurement counts only when its Source equals the current GetSource
                // path, so a size measured for an earlier choice is ignored.
                if (source.Length > 0 && checkedOptionalSizes.TryGetValue(SourceKey(device, title.Id), out var measured) &&
                    measured.Source == controller.GetSource(device, title.Id))
                {
                    long engine = title.InstalledBytes.TryGetValue(device, out long cataloguedEngine) ? cataloguedEngine : 0;
                    // Takes the larger of the catalogue figure and engine plus measured files.
                    // With a 4 MB row, a 2 MB engine and 5 MB of files, the result is 7 MB. An
                    // overflow throws.
                    bytes = Math.Max(bytes ?? 0, checked(engine + measured.Bytes));
                    note = "Estimate with checked optional files";
                }
                else if (source.Length > 0) { partial = true; note = "Optional files add space; check files to refine"; }
            }
        }
        return (bytes, partial, note);
    }

    /// <summary>
    /// Returns null for titles outside the optional-source group, and when the walk passes 10000
    /// entries. A source file counts whole, without the extension filter. A path that exists as
    /// neither file nor directory gives 0.
    /// </summary>
    private static long? MeasureOptionalSize(TitleDefinition title, string source, CancellationToken token)
    {
        if (!title.SourceOptional || title.SourceKind == "none" ||
            title.Category != "Virtual Machines" && title.Id != "zipzork") return null;
        long total = 0;
        int items = 0;
        var pending = new Queue<string>();
        if (File.Exists(source)) total = new FileInfo(source).Length;
        else if (Directory.Exists(source)) pending.Enqueue(source);
        // Directories are walked breadth-first through the queue, and cancellation is checked for
        // each entry.
        while (pending.Count > 0)
        {
            foreach (string item in Directory.EnumerateFileSystemEntries(pending.Dequeue()))
            {
                token.ThrowIfCancellationRequested();
                // Metadata entries are skipped before the counter, so they never count toward the
                // 10000 limit.
                if (FileIntegrity.IsMacMetadataPath(item)) continue;
                if (++items > 10000) return null;
                var attributes = File.GetAttributes(item);
                // Reparse points are neither followed nor counted, so linked folders cannot loop
                // the walk.
                if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                // With no Extensions every file counts. Otherwise only matching extensions count,
                // compared case-insensitively.
                if (attributes.HasFlag(FileAttributes.Directory)) pending.Enqueue(item);
                else if (title.Extensions.Length == 0 || title.Extensions.Contains(Path.GetExtension(item), StringComparer.OrdinalIgnoreCase))
                    total = checked(total + new FileInfo(item).Length);
            }
        }
        return total;
    }

    /// <summary>
    /// Estimates write and reclaim in allocation units of the last scan, or 4096 bytes when no scan
    /// exists. Free-after is left unknown whenever free space or any size is unknown.
    /// </summary>
    internal LibrarySpaceReport EstimateStorage(IReadOnlyList<LibraryCard> cards, string device)
    {
        var state = controller.Settings.Devices[device];
        var lastScan = controller.ScanFor(device);
        long unit = lastScan?.AllocationBytes ?? 4096;
        var selected = cards.Where(card => card.Included).ToArray();
        // Each included card costs Allocated(bytes, unit) plus one unit per additional file. A
        // 3-file card therefore adds 8192 bytes at 4096 on top of its rounded size. Cards with no
        // positive estimate add 0.
        long estimatedWrite = selected.Sum(card => card.EstimatedBytes > 0
            ? checked(DesktopEstimates.Allocated(card.EstimatedBytes.Value, unit) + Math.Max(0, card.EstimatedFileCount - 1) * unit) : 0);
        bool hasUnknownSizes = selected.Any(card => card.EstimatedBytes == null || card.EstimateIsPartial);
        var estimatedSystemRows = new List<BundleFile>();
        var firmware = this.firmware.SelectedItem as FirmwareOption;
        // LibraryOnly applies only when DeviceBackends.IsAtari accepts the device and the policy
        // for the selected firmware and last scan chooses that action.
        bool libraryOnly = DeviceBackends.IsAtari(device) &&
            AtariPreparationPolicy.Inspect(firmware, lastScan, controller.Settings.BootselAttestations).Action == AtariPreparationAction.LibraryOnly;
        bool includeDesktop = controller.IncludeDesktopForPreparation(device, firmware);
        if (firmware != null)
        {
            // DesktopOnly files follow includeDesktop. Other files are kept only outside
            // LibraryOnly and when they are not firmware payload, and device information files are
            // always left out.
            estimatedSystemRows.AddRange(firmware.Files.Where(file => (file.DesktopOnly ? includeDesktop : !libraryOnly && !AppController.FirmwarePayload(file.Destination)) &&
                !AppController.DeviceInformationFile(file.Destination)));
            if (!libraryOnly)
            {
                try
                {
                    estimatedSystemRows.AddRange(AppController.FirmwareInstallFiles(
                        device, firmware, lastScan?.Firmware ?? new(), state.CardIdentity, controller.Settings.BootselAttestations));
                }
                catch (IOException) { hasUnknownSizes = true; }
            }
        }
        // Rows sharing a destination, ignoring case, count once, and the first row wins.
        var systemRows = estimatedSystemRows.GroupBy(file => file.Destination, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToArray();
        estimatedWrite = checked(estimatedWrite + systemRows.Sum(file => DesktopEstimates.Allocated(file.Bytes, unit)));
        // Identify only removable generated files recorded for known system rows.
        var estimatedReclaim = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (lastScan != null)
        {
            foreach (var entry in lastScan.Entries.Values.Where(entry =>
                         entry.Installed && !entry.AmbiguousLocations && (entry.Managed || entry.VerifiedAliases.Count > 0)))
            {
                var title = cards.FirstOrDefault(card => card.Id == entry.Id);
                // Entries without a card in this list, and known built-ins, get no credit.
                if (title == null || KnownBuiltIn(device, entry.Id)) continue;
                foreach (var file in entry.Files.Where(file => !ManagedInstaller.SavedPath(file.Path) && !ManagedInstaller.ProtectedPath(file.Path) && !CardInstaller.VmOwnerData(file) && !AppController.ManualAtariRomFile(device, file.Path)))
                {
                    var owned = file.Owners?.Count > 0 ? file.Owners : [file.EntryId];
                    // A file is skipped when any owner other than this entry is missing from the
                    // included cards.
                    if (owned.Any(owner => owner != entry.Id &&
                            !selected.Any(item => item.Id == owner)))
                        continue;
                    // Keep checked rows conservative because shared files survive if another owner remains.
                    if (title.Included || controller.GetEntryStatus(device, entry.Id, KnownBuiltIn) != "Needs Files")
                        estimatedReclaim[file.Path] = DesktopEstimates.Allocated(file.Bytes, unit);
                }
            }
            // Recorded system files are credited only when they match a planned system row and
            // their scanned hash equals the recorded Sha256.
            if (lastScan.Record != null)
                foreach (var file in lastScan.Record.Files.Where(file =>
                             systemRows.Any(next => next.Destination.Equals(file.Path, StringComparison.OrdinalIgnoreCase))))
                    if (lastScan.Hashes.TryGetValue(file.Path, out var current) && current == file.Sha256 &&
                        !CardInstaller.VmOwnerData(file) && !ManagedInstaller.SavedPath(file.Path))
                        estimatedReclaim[file.Path] = DesktopEstimates.Allocated(file.Bytes, unit);
        }
        long reclaim = estimatedReclaim.Values.Sum();
        var target = storage.SelectedItem as CardTarget;
        long? free = target?.FreeBytes;
        // Firmware without a value, or no firmware, reserves 64 KiB of working space.
        long working = firmware?.WorkingBytes ?? 64 * 1024;
        return new LibrarySpaceReport
        {
            FreeBeforeBytes = free, EstimatedWriteBytes = estimatedWrite, EstimatedReclaimBytes = reclaim,
            FreeAfterBytes = free == null || hasUnknownSizes ? null : checked(free.Value + reclaim - estimatedWrite),
            WorkingBytes = working, HasUnknownSizes = hasUnknownSizes,
            Note = "Sizes are approximate; editions, optional files and shared files can change the result. " +
                   (libraryOnly ? "Firmware setup is skipped. " : "") +
                   (AppController.HasMatchedAtariDesktop(firmware) ? (includeDesktop
                        ? "This release installs the matching HamsterOS and its bundled apps. "
                        : "HamsterOS is skipped because HAMSTEROS.OLD is present. ") : libraryOnly
                        ? "" : "Firmware and HamsterOS are included. ") +
                      (lastScan == null ? "Existing files have not been inspected, so no replacement or removal space is credited."
                          : "Replacement and removal credits use the last explicit storage scan. Saves, settings and ROM libraries are preserved.")
        };
    }
}
