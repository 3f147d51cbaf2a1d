/*
 * Shows a dialog that reads the cartridge's saved diagnostic reports over the USB connection, and
 * tracks a library preparation run item by item. PreparationRun is built from the selected titles.
 * Progress ids can be queued from any thread and are applied by DrainProgress. PlanReady then
 * reconciles each item against the computed plan. Installed, Cancel or Fail settles the statuses.
 * CreateReport snapshots the result, recording a cancellation first if no outcome was set.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

internal sealed partial class DesktopWindow
{
    private async Task ShowAutomaticSupportReportsAsync(CardTarget card)
    {
        var dialog = new Window { Title = "A8PicoCart support reports", Width = 610, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var busy = false;
        // While a read is running, closing the dialog is refused so the handler never updates a
        // closed window.
        dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };
        var read = new Button { Content = "Read saved reports", HorizontalAlignment = HorizontalAlignment.Stretch };
        read.Click += async (_, _) =>
        {
            busy = true; read.IsEnabled = false; status.Foreground = null; status.Text = "Reading the firmware's saved A8PicoCart observations…";
            try
            {
                // Yielding returns control to the UI loop once, so the disabled button and status
                // text can appear before the capture call runs.
                await Task.Yield();
                // A missing connection is raised as InvalidDataException so it reaches the same
                // catch and USB guidance as a failed read.
                var snapshot = DiagnosticExchange.CaptureRecords(a8Connection ?? throw new InvalidDataException("The A8PicoCart USB interface is unavailable."));
                var diagnostics = new StackPanel();
                foreach (var record in snapshot.Reports)
                    diagnostics.Children.Add(new TextBox { Text = record.DisplayText, IsReadOnly = true, });
                // Each successful read appends another Expander, so repeated reads add panels
                // beside earlier ones.
                if (dialog.Content is StackPanel panel) panel.Children.Add(new Expander { Header = "Technical diagnostics", Content = diagnostics });
                // For example, 1 report gives "Read 1 automatic A8PicoCart report." and 3 gives
                // "...3 automatic A8PicoCart reports."
                status.Text = snapshot.Reports.Count == 0 ? "No automatic reports are saved. Launch a game and refresh later to read any fault it records." : $"Read {snapshot.Reports.Count} automatic A8PicoCart report{(snapshot.Reports.Count == 1 ? "" : "s")}.";
            }
            catch (InvalidDataException exception) { status.Foreground = Brushes.Firebrick; status.Text = exception.Message + " Connect the cartridge over USB to Windows; saved reports cannot be read through the Atari."; }
            finally { read.IsEnabled = true; busy = false; }
        };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new Thickness(24), Spacing = 12, Children =
        {
            new TextBlock { Text = "The firmware records launch information automatically and saves runtime evidence when it detects a supported fault. No capture setup is needed, and healthy games are not stopped after a fixed time.\n\nRun the affected game normally. Power off the Atari before connecting the cartridge to USB, then read the saved reports here. A launch checkpoint identifies the last safe launch; it does not prove a game crash. The last-failure report is kept separately.", TextWrapping = TextWrapping.Wrap },
            status, read, close
        } };
        await dialog.ShowDialog(this);
    }

    private static readonly LibrarySection standardAdventure = new("Standard", "");
    private static readonly LibrarySection superAdventure = new("Super Adventure", "Sampled soundtracks and speech where available.");
    /// <summary>
    /// Both the extension and the prefix are compared case-insensitively. For example, "game.bin"
    /// returns true, while "sys/boot.uf2" returns false because of the SYS/ prefix.
    /// </summary>
    internal static bool IsInternalFirmwareReportName(string path) => new[] { ".UF2", ".UPD", ".HEX", ".BIN", ".TRH" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) && !path.StartsWith("SYS/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// These three helpers behave the same way: a false check becomes an InvalidDataException
    /// carrying the given message.
    /// </summary>
    internal static void Require(bool value, string message) { if (!value) throw new InvalidDataException(message); }
    internal static void RequireUposRelease(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
    internal static void RequireJediSdkMedal(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }

    private sealed record DisplayBuiltIns(CardScan Scan, string FirmwareId, HashSet<string> Entries);

    /// <summary>
    /// Calls the delegate directly on whichever thread reports, with no posting to a captured
    /// context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> action) : IProgress<T>
    {
        public void Report(T value) => action(value);
    }

    private sealed class PreparationRun
    {
        /// <summary>
        /// Status moves through "Not attempted", "Preparing", "Prepared", "Current", "Installed",
        /// "Removal pending", "Removed", "Skipped", "Failed", "Unconfirmed" and "Cancelled".
        /// Changed marks items whose files the plan rewrites.
        /// </summary>
        private sealed class Item { internal string Id = ""; internal string Title = ""; internal bool Changed; internal string Status = "Not attempted"; internal string Detail = ""; internal string OutputPath = ""; }
        private readonly List<Item> items; private readonly string target; private readonly bool installation;
        private readonly ConcurrentQueue<string> progressEntries = new();
        /// <summary>
        /// active holds the id currently being prepared, or is empty. outcome stays empty until
        /// Complete, Cancel or Fail sets it.
        /// </summary>
        internal readonly int LogStart; private string active = "", outcome = "", summary = "";
        internal string? Destination; internal bool InstallationStarted; internal readonly DateTimeOffset StartedAt = DateTimeOffset.Now;

        /// <summary>
        /// With systemFiles set, a "__system" item is added and the run counts as an installation,
        /// which changes how Fail assigns blame.
        /// </summary>
        internal PreparationRun(string target, string? destination, IEnumerable<TitleDefinition> titles, int logStart, bool systemFiles = false)
        {
            this.target = target; Destination = destination; LogStart = logStart; installation = systemFiles;
            items = titles.Select(title => new Item { Id = title.Id, Title = title.Title }).ToList();
            if (systemFiles) items.Add(new Item { Id = "__system", Title = "Cartridge setup" });
        }

        /// <summary>
        /// Unknown ids are ignored. Moving to a new id marks the previous active item Prepared:
        /// with active "a", Observe("b") leaves a Prepared and b Preparing.
        /// </summary>
        internal void Observe(string? entry)
        {
            if (string.IsNullOrEmpty(entry) || !items.Any(item => item.Id == entry)) return;
            if (active.Length > 0 && active != entry) Prepared(active);
            // Single throws if the titles supplied two items with the same id.
            active = entry; var item = items.Single(item => item.Id == entry);
            item.Status = "Preparing"; item.Detail = "Preparing files locally. Installation has not completed.";
        }
        /// <summary>
        /// The queue lets producers on other threads record ids. DrainProgress then applies them in
        /// arrival order on the caller's thread.
        /// </summary>
        internal void QueueEntry(string? entry) { if (!string.IsNullOrEmpty(entry)) progressEntries.Enqueue(entry); }
        internal void DrainProgress() { while (progressEntries.TryDequeue(out var entry)) Observe(entry); }
        internal void Prepared(string entry, string output = "")
        { var item = items.Single(item => item.Id == entry); item.Status = "Prepared"; item.OutputPath = output; item.Detail = output.Length == 0 ? "Prepared locally; awaiting installation." : "Prepared and checked in the selected output folder."; if (active == entry) active = ""; }
        internal void Current(string entry, bool builtIn = false) { var item = items.Single(item => item.Id == entry); item.Status = "Current"; item.Detail = builtIn ? "Included in the current HamsterOS desktop." : "Already current on the selected storage."; }

        internal void PlanReady(ManagedPlan plan, IReadOnlyList<TitleDefinition> catalog)
        {
            // Draining first keeps late progress from overwriting plan results. Removing earlier
            // removal and desktop items lets PlanReady run again without duplicates.
            DrainProgress(); items.RemoveAll(item => item.Status == "Removal pending" || item.Id == "__hamsteros");
            // With no separate desktop item, the desktop files count toward "__system" below.
            active = ""; bool separateAtariDesktop = plan.MatchedAtariDesktop != null || plan.AtariDesktopOptOut;
            if (separateAtariDesktop) items.Add(new Item { Id = "__hamsteros", Title = "HamsterOS and bundled apps" });
            var changed = plan.Changes.Where(change => !change.Remove).Select(change => change.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (item.Id == "__hamsteros" && plan.AtariDesktopOptOut) { item.Status = "Skipped"; item.Detail = "HamsterOS is skipped because HAMSTEROS.OLD is present."; continue; }
                // Files are matched to items by EntryId. "__system" takes firmware files, plus
                // desktop files when there is no separate desktop item. The desktop item takes
                // desktop files, and each title takes its own id.
                var files = plan.Files.Values.Where(file => item.Id switch { "__system" => file.EntryId == "__firmware" || (!separateAtariDesktop && file.EntryId == "__desktop"), "__hamsteros" => file.EntryId == "__desktop", _ => file.EntryId == item.Id }).ToArray();
                // A library-only plan with a separate desktop item skips the system item entirely.
                if (item.Id == "__system" && separateAtariDesktop && plan.LibraryOnly) { item.Status = "Skipped"; item.Detail = "Running firmware could not be verified over USB. You can still install games and HamsterOS. Firmware setup is skipped. See Help → Activity log for USB details."; continue; }
                // Changed is true only when one of the item's files appears in a non-removal
                // change.
                item.Changed = files.Any(file => changed.Contains(file.Path));
                // An item already marked Current with no files keeps its existing detail, such as
                // the built-in wording.
                if (files.Length == 0 && item.Status == "Current") continue;
                if (files.Length == 0) { item.Status = "Current"; item.Detail = "No file changes are required for this selection."; }
                else { item.Status = "Prepared"; item.Detail = "Prepared locally; awaiting installation."; item.OutputPath = Path.GetDirectoryName(FileIntegrity.ChildPath(plan.CardRoot, files[0].Path))!; }
            }
            // Removal entries become new items marked Changed, using the catalog title or the raw
            // id if the catalog has none.
            foreach (var entry in plan.RemovalEntries)
            {
                var title = catalog.FirstOrDefault(title => title.Id == entry)?.Title ?? entry;
                items.Add(new Item { Id = entry, Title = title, Status = "Removal pending", Detail = "Unchecked managed item; removal awaits installation.", Changed = true });
            }
        }

        /// <summary>
        /// Prepared items become Installed if changed, otherwise Current. Removal-pending items
        /// become Removed, and all other statuses are left as they are.
        /// </summary>
        internal void Installed(string message) { foreach (var item in items) { if (item.Status == "Removal pending") { item.Status = "Removed"; item.Detail = "Removed by the completed installation."; } else if (item.Status == "Prepared") { item.Status = item.Changed ? "Installed" : "Current"; item.Detail = item.Changed ? "Installed and verified on the selected storage." : "Files verified; no replacement was needed."; } } Complete(message); }
        internal void Complete(string message) { active = ""; outcome = "completed"; summary = message ?? "Preparation completed."; }
        /// <summary>
        /// A cancellation marks the in-progress item Cancelled rather than Failed.
        /// </summary>
        internal void Cancel(string message) { DrainProgress(); outcome = "cancelled"; summary = message; FinishIncomplete(false); }
        internal void Fail(string message)
        {
            DrainProgress(); outcome = "failed"; summary = message;
            // The error message is searched for item titles, and only a single unambiguous match
            // is used.
            var matched = items.Where(item => item.Id != "__system" && message.Contains(item.Title, StringComparison.Ordinal)).ToArray();
            // Before installation starts, that match becomes the active item so it is the one
            // flagged Failed; any previously active item is marked Prepared.
            if (matched.Length == 1 && !InstallationStarted) Observe(matched[0].Id);
            // Non-installation runs always treat the active item as Failed. Installation runs do
            // so only with exactly one title match, otherwise it shows Unconfirmed.
            FinishIncomplete(true, !installation || matched.Length == 1);
        }
        private void FinishIncomplete(bool failed, bool activeFailureKnown = true)
        {
            foreach (var item in items)
                if (item.Id == active) { item.Status = failed ? activeFailureKnown ? "Failed" : "Unconfirmed" : "Cancelled"; item.Detail = failed ? activeFailureKnown ? "This item did not finish. See the activity log for the error." : "Preparation was not confirmed before planning stopped. See the activity log." : "This item's completion was not confirmed before cancellation."; }
                else if (item.Status == "Not attempted") item.Detail = "This item was not attempted after the operation stopped.";
                else if (item.Status == "Prepared") item.Detail = InstallationStarted ? "Prepared locally. Installation was not confirmed; refresh storage before retrying." : "Prepared locally. Not installed on cartridge storage.";
                else if (item.Status == "Removal pending") item.Detail = "Removal was not confirmed; refresh storage before retrying.";
            // Clearing active means a later Observe will not mark the stopped item Prepared.
            active = "";
        }
        internal LibraryPreparationReport CreateReport(string log)
        {
            // A report requested before any outcome records a cancellation first, so every report
            // carries an outcome.
            if (outcome.Length == 0) Cancel("Preparation ended before installation completed.");
            return new LibraryPreparationReport { Outcome = outcome, Summary = summary, Destination = Destination ?? "", Target = target, StartedAt = StartedAt, FinishedAt = DateTimeOffset.Now, Log = log, Items = items.Select(item => new LibraryPreparationItem { Title = item.Title, Status = item.Status, Detail = item.Detail, OutputPath = item.OutputPath }).ToArray() };
        }
    }
}
