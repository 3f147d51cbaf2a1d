using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// The storage path from choosing a card to the written card: storage list and refresh, a title converted,
/// planned and written with its journal and firmware files, removal with saves kept or deleted, recovery of
/// an interrupted install, and what these machines (neither Windows nor macOS) show. The card is a temporary
/// folder reached through the code's own seams; finding and describing a volume (CardDiscovery.List, Describe,
/// Verify) and the allocation unit (CardScanner.AllocationUnit) exist only for Windows and macOS, so a path
/// that reaches them stops there.
/// </summary>
public class StorageTests
{
    const string Device = "teensy";
    const string MacOnly = "Storage setup in this desktop build requires macOS.";

    static void Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        Assert.True(done(), what);
    }

    static Window Dialog(Window owner, string title)
    {
        Until(() => owner.OwnedWindows.Any(window => window.Title == title), "No dialog " + title);
        return owner.OwnedWindows.First(window => window.Title == title);
    }

    static Button Find(ILogical root, string tag) => root.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Tag, tag) || Equals(button.Content, tag));

    static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    static bool Shows(ILogical root, string text) => root.GetLogicalDescendants().OfType<TextBlock>().Any(block => block.Text == text);

    static string Folder(string name) => Directory.CreateTempSubdirectory("power-engine-" + name + "-").FullName;

    /// <summary>
    /// Window tests start from default settings and no saved report; the run's own settings file and report
    /// folder are put back afterwards, so the windows here leave nothing behind for other tests.
    /// </summary>
    sealed class FreshProfile : IDisposable
    {
        readonly byte[]? settings = File.Exists(SettingsStore.SettingsPath) ? File.ReadAllBytes(SettingsStore.SettingsPath) : null;
        readonly string reports = Path.Combine(SettingsStore.DirectoryPath, "Reports"), aside = Path.Combine(SettingsStore.DirectoryPath, "Reports.storage-tests");

        internal FreshProfile()
        {
            File.Delete(SettingsStore.SettingsPath);
            if (Directory.Exists(reports)) Directory.Move(reports, aside);
        }

        public void Dispose()
        {
            if (settings is null) File.Delete(SettingsStore.SettingsPath); else File.WriteAllBytes(SettingsStore.SettingsPath, settings);
            if (Directory.Exists(reports)) Directory.Delete(reports, true);
            if (Directory.Exists(aside)) Directory.Move(aside, reports);
        }
    }

    /// <summary>A card folder and a recovery folder of its own for the journals this computer keeps.</summary>
    sealed class Card : IDisposable
    {
        internal readonly string Root = Folder("card");
        readonly string previousRecovery = CardInstaller.RecoveryDirectory;
        internal Card() => CardInstaller.RecoveryDirectory = Folder("transactions");
        internal string Read(string path) => File.ReadAllText(FileIntegrity.ChildPath(Root, path));
        internal bool Has(string path) => File.Exists(FileIntegrity.ChildPath(Root, path));
        public void Dispose()
        {
            Directory.Delete(CardInstaller.RecoveryDirectory, true);
            CardInstaller.RecoveryDirectory = previousRecovery;
            Directory.Delete(Root, true);
        }
    }

    static FirmwareOption Firmware => EmbeddedCatalog.Firmware().Single(option => option.Target == Device && option.Available);
    static TitleDefinition CaveQuest => EmbeddedCatalog.Titles().Single(title => title.Id == "cave-quest");

    /// <summary>Converts Cave Quest from stand-in originals with the bundled payload, through the build cache.</summary>
    static Task<string> ConvertAsync(string originals, string text, CancellationToken cancel, Action<string, int?>? progress = null)
    {
        File.WriteAllText(Path.Combine(originals, "CAVE.DAT"), text);
        File.WriteAllText(Path.Combine(originals, "CAVE.EXE"), "Cave Quest stand-in original program\n");
        return LibraryBackend.PrepareAsync(Payload.Ensure(cancel), CaveQuest, Device, originals, progress, cancel);
    }

    /// <summary>
    /// The card files AppController.PreparePlanAsync assembles: the firmware's desktop file, the firmware
    /// files FirmwareInstallFiles chooses, and each converted file at its install path.
    /// </summary>
    static List<CardFile> Files(string? built)
    {
        string payload = Payload.Ensure(CancellationToken.None);
        var option = Firmware;
        var files = option.Files.Where(file => file.DesktopOnly || !AppController.FirmwarePayload(file.Destination))
            .Concat(AppController.FirmwareInstallFiles(Device, option, new FirmwareReport()))
            .Select(file => new CardFile { Source = FileIntegrity.ChildPath(payload, file.Source), Path = file.Destination, Sha256 = file.Sha256, Bytes = file.Bytes, EntryId = file.DesktopOnly ? "__desktop" : "__firmware", DesktopOnly = file.DesktopOnly, ComponentBuild = file.DesktopOnly ? option.DesktopBuild : option.FirmwareBuild })
            .ToList();
        if (built is not null)
            foreach (string path in FileIntegrity.Files(built).Where(path => Path.GetFileName(path) != ".build-record.json"))
                files.Add(new CardFile { Source = path, Path = AppController.InstallPath(Device, CaveQuest, Path.GetRelativePath(built, path).Replace('\\', '/')), Bytes = new FileInfo(path).Length, Sha256 = FileIntegrity.Sha256(path), EntryId = CaveQuest.Id, ComponentBuild = CaveQuest.BuildFor(Device) });
        return files;
    }

    /// <summary>Plans as AppController does; the 4 KiB allocation unit stands in for CardScanner.AllocationUnit.</summary>
    static ManagedPlan Plan(Card card, List<CardFile> files, long free, IEnumerable<string>? remove = null, IList<InstalledFile>? removeData = null, IEnumerable<string>? preserved = null) =>
        ManagedInstaller.Plan(card.Root, Device, Firmware.Id, true, files, remove ?? [], removeData ?? [], CardInstaller.ReadRecord(card.Root, Device), free, 4096, Firmware.WorkingBytes, preserved);

    static SetupResult Apply(Card card, ManagedPlan plan, Action? verify = null, CancellationToken cancel = default, Action<int>? afterChange = null, long free = 1L << 30) =>
        ManagedInstaller.Apply(card.Root, "card-identity", plan, verify ?? (() => { }), cancel, null, afterChange, () => free);

    [AvaloniaFact]
    public void StorageListHintAndRefreshRefuseACardThatChangedIdentity()
    {
        using var profile = new FreshProfile();
        string root = Folder("storage");
        var card = new CardTarget { Root = root, Label = "TEENSY SD", Identity = "card-one", FreeBytes = 8L << 30, TotalBytes = 16L << 30 };
        var cards = new List<CardTarget> { card };
        var window = new DesktopWindow(false, _ => Task.CompletedTask, () => [.. cards]);
        window.Show();
        try
        {
            // Options refreshes storage through discoverCards; nothing is chosen yet.
            Click(Find(window, "Options…"));
            var options = Dialog(window, "Cartridge & firmware options");
            var storage = options.GetLogicalDescendants().OfType<ComboBox>().Single(list => list.PlaceholderText == "Choose storage");
            Assert.Equal([card], storage.ItemsSource!.Cast<CardTarget>());
            Assert.Null(storage.SelectedItem);
            Assert.True(Shows(options, "Insert your SD card, then refresh."));

            storage.SelectedItem = card;
            Dispatcher.UIThread.RunJobs();
            Assert.True(Shows(options, "Refresh checks storage. Prepare checks your selection before the final installation review."));
            Assert.Equal(card.ToString(), window.LibraryState.DestinationTitle);
            var saved = SettingsStore.Load(SettingsStore.SettingsPath).Devices[Device];
            Assert.Equal((root, "card-one"), (saved.CardRoot, saved.CardIdentity));

            // Refresh storage scans the chosen card: AppController.ScanAsync → CardDiscovery.Verify, which needs
            // the volume's description (WMI or diskutil). Here the scan stops there, and the window says so.
            Click(Find(options, "Refresh storage"));
            Until(() => window.LibraryState.Status == MacOnly && !window.LibraryState.Busy, "Refresh did not stop at the volume description.");

            // The same folder now holds a card of another identity: it is listed, but not chosen, and the saved
            // choice keeps the old identity, so Prepare stays off until it is selected again. (The written
            // "Select it again before continuing." is CardDiscovery.Verify's, after Describe, which needs macOS.)
            var other = new CardTarget { Root = root, Label = card.Label, Identity = "card-two", FreeBytes = card.FreeBytes, TotalBytes = card.TotalBytes };
            cards[0] = other;
            Click(Find(options, "Refresh storage"));
            Until(() => window.LibraryState.Status == "Storage refreshed. Choose your SD card or cartridge storage." && !window.LibraryState.Busy, "Refresh did not finish.");
            Assert.Equal([other], storage.ItemsSource!.Cast<CardTarget>());
            Assert.Null(storage.SelectedItem);
            Assert.True(Shows(options, "Insert your SD card, then refresh."));
            Assert.Equal("card-one", SettingsStore.Load(SettingsStore.SettingsPath).Devices[Device].CardIdentity);
            Assert.Equal("Choose cartridge storage", window.LibraryState.DestinationTitle);
            Assert.False(window.LibraryState.CanPrepare);
            Click(Find(options, "Done"));
        }
        finally { window.Close(); Directory.Delete(root, true); }
    }

    [Fact]
    public async Task ATitleIsConvertedPlannedAndWrittenWithItsFirmwareAndRecord()
    {
        using var card = new Card();
        string originals = Folder("originals");
        try
        {
            string built = await ConvertAsync(originals, "Cave Quest stand-in original data\n", CancellationToken.None);
            var files = Files(built);
            string package = "GAMES/Adventures/CAVEQST.MPE";
            Assert.Equal(["Firmware/TEENSYROM.HEX", package, "SYS/HAMSTEROS.PRG"], files.Select(file => file.Path).Order(StringComparer.Ordinal));

            // A card too small is refused by the space review and again by Apply before anything is written.
            var small = Plan(card, files, 16384);
            Assert.False(small.Space.Fits);
            Assert.Equal(small.Space.Detail, Assert.Throws<IOException>(() => Apply(card, small, free: 16384)).Message);
            Assert.StartsWith("Clear ", small.Space.Detail);
            Assert.Empty(FileIntegrity.AllFiles(card.Root));

            // Cancelling while the card is written rolls the card back through the journal; the converted
            // output is kept, and the next preparation reuses it.
            using (var cancel = new CancellationTokenSource())
            {
                Assert.ThrowsAny<OperationCanceledException>(() => Apply(card, Plan(card, files, 1L << 30), cancel: cancel.Token, afterChange: done => { if (done == 1) cancel.Cancel(); }));
                Assert.Empty(FileIntegrity.AllFiles(card.Root));
                Assert.Empty(Directory.EnumerateFiles(CardInstaller.RecoveryDirectory));
            }
            var reuse = new List<string>();
            Assert.Equal(built, await ConvertAsync(originals, "Cave Quest stand-in original data\n", CancellationToken.None, (message, _) => reuse.Add(message)));
            Assert.Equal(["Using verified prepared files"], reuse);

            var plan = Plan(card, files, 1L << 30);
            Assert.True(plan.Space.Fits);
            Assert.Equal(1, plan.Space.Installs);
            var result = Apply(card, plan);
            Assert.Equal(3, result.FilesCopied);
            Assert.Equal("Installed and verified. Firmware updates take effect after the device completes its update.", result.Message);
            foreach (var file in files) Assert.Equal(file.Sha256, FileIntegrity.Sha256(FileIntegrity.ChildPath(card.Root, file.Path)));
            Assert.Contains("Cave Quest stand-in original data", card.Read(package));
            Assert.False(card.Has(".mpe/pending-install.json"));
            Assert.Empty(Directory.EnumerateFiles(CardInstaller.RecoveryDirectory));

            // .mpe/installation.json records every file with its owner, the firmware and the title's build.
            var record = CardInstaller.ReadRecord(card.Root, Device);
            Assert.Equal(Firmware.Id, record.Firmware);
            Assert.True(record.Desktop);
            Assert.Equal(CaveQuest.BuildFor(Device), record.Components[CaveQuest.Id]);
            Assert.Equal(files.Select(file => (file.Path, file.EntryId, file.Sha256)).OrderBy(row => row.Path, StringComparer.Ordinal),
                record.Files.Select(file => (file.Path, file.EntryId, file.Sha256)).OrderBy(row => row.Path, StringComparer.Ordinal));

            // Planned again, nothing needs writing.
            Assert.False(Plan(card, files, 1L << 30).NeedsWrite);
        }
        finally { Directory.Delete(originals, true); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UncheckingAnInstalledTitleRemovesItAndKeepsOrDeletesItsSaves(bool keepSaves)
    {
        using var card = new Card();
        string originals = Folder("originals");
        try
        {
            string built = await ConvertAsync(originals, "Cave Quest stand-in original data\n", CancellationToken.None);
            Apply(card, Plan(card, Files(built), 1L << 30));
            string save = "GAMES/Adventures/CAVEQST.SAV";
            File.WriteAllText(FileIntegrity.ChildPath(card.Root, save), "the player's save");

            // The saves AppController finds for the removed title (CardScanner.SavedData), from a scan of the card
            // made by hand: CardScanner.Scan itself stops at the allocation unit here.
            var scan = new CardScan { Root = card.Root, Identity = "card-identity", Record = CardInstaller.ReadRecord(card.Root, Device) };
            // A package among the title's files that is cut short gives no save id, and the gathering goes on.
            File.WriteAllBytes(FileIntegrity.ChildPath(card.Root, "GAMES/Adventures/CAVEQST.A8P"), [.. "A8P1"u8, .. new byte[60]]);
            scan.Entries[CaveQuest.Id] = new ScannedEntry { Id = CaveQuest.Id, Files = { new InstalledFile { Path = "GAMES/Adventures/CAVEQST.A8P" } } };
            var saves = CardScanner.SavedData(scan, [CaveQuest], false);
            Assert.Equal([save], saves.Select(file => file.Path));

            // Cave Quest is no longer selected: only the firmware files are supplied, and its removal is
            // planned with the saves preserved (Keep) or removed with it (Delete), as PreparePlanAsync does.
            var plan = Plan(card, Files(null), 1L << 30, [CaveQuest.Id], keepSaves ? [] : saves, keepSaves ? saves.Select(file => file.Path) : null);
            Assert.Equal(1, plan.Space.Removals);
            var result = Apply(card, plan);

            Assert.Equal("Removed. Saved data was kept unless you chose to remove it.", result.Message);
            Assert.False(card.Has("GAMES/Adventures/CAVEQST.MPE"));
            Assert.Equal(keepSaves, card.Has(save));
            Assert.True(card.Has("Firmware/TEENSYROM.HEX"));
            var record = CardInstaller.ReadRecord(card.Root, Device);
            Assert.DoesNotContain(record.Files, file => CardScanner.OwnedBy(file, CaveQuest.Id) || file.Path == save);
            Assert.False(record.Components.ContainsKey(CaveQuest.Id));
        }
        finally { Directory.Delete(originals, true); }
    }

    [Fact]
    public async Task AnInterruptedInstallIsRecoveredFromItsJournal()
    {
        using var card = new Card();
        string originals = Folder("originals");
        try
        {
            Apply(card, Plan(card, Files(await ConvertAsync(originals, "first edition\n", CancellationToken.None)), 1L << 30));
            string package = "GAMES/Adventures/CAVEQST.MPE", installed = card.Read(package), record = card.Read(".mpe/installation.json");

            // The card goes away just after the old files were deleted: the journals stay on the card and on
            // this computer, and the card holds neither edition.
            var update = Plan(card, Files(await ConvertAsync(originals, "second edition\n", CancellationToken.None)), 1L << 30);
            bool gone = false;
            Action verify = () => { if (gone) throw new IOException("The card was removed."); };
            Assert.Equal("The card was removed.", Assert.Throws<IOException>(() => Apply(card, update, verify, afterChange: done => gone = done == 0)).Message);
            Assert.True(card.Has(".mpe/pending-install.json"));
            Assert.False(card.Has(package));
            Assert.NotEmpty(Directory.EnumerateFiles(CardInstaller.RecoveryDirectory));

            // Another card identity does not get this journal; the card that started it is put back as it was.
            gone = false;
            Assert.Equal("Recover this installation on the computer and card that started it. Files were preserved.",
                Assert.Throws<IOException>(() => ManagedInstaller.Recover(card.Root, "another-card", verify)).Message);
            ManagedInstaller.Recover(card.Root, "card-identity", verify);
            Assert.Equal(installed, card.Read(package));
            Assert.Equal(record, card.Read(".mpe/installation.json"));
            Assert.False(card.Has(".mpe/pending-install.json"));
            Assert.Empty(Directory.EnumerateFileSystemEntries(CardInstaller.RecoveryDirectory));
        }
        finally { Directory.Delete(originals, true); }
    }

    [AvaloniaFact]
    public void OnTheseMachinesTheStartShowsNoStorageAndPrepareExplainsWhy()
    {
        using var profile = new FreshProfile();
        // As the user starts it: the real discovery finds no volume (it is written for Windows and macOS).
        var start = new DesktopWindow();
        start.Show();
        try
        {
            Assert.Equal("Choose cartridge storage", start.LibraryState.DestinationTitle);
            Assert.False(start.LibraryState.CanPrepare);
            Click(Find(start, "Options…"));
            var options = Dialog(start, "Cartridge & firmware options");
            Assert.Empty(options.GetLogicalDescendants().OfType<ComboBox>().Single(list => list.PlaceholderText == "Choose storage").ItemsSource!.Cast<object>());
            Assert.True(Shows(options, "Insert your SD card, then refresh."));
            Click(Find(options, "Done"));
        }
        finally { start.Close(); }

        // With a folder offered as storage, Review & Prepare runs until the storage is verified, then reports
        // why it stops; the window stays usable.
        string root = Folder("storage");
        var card = new CardTarget { Root = root, Label = "TEENSY SD", Identity = "card-one", FreeBytes = 8L << 30, TotalBytes = 16L << 30 };
        var window = new DesktopWindow(false, _ => Task.CompletedTask, () => [card]);
        window.Show();
        try
        {
            Click(Find(window, "Options…"));
            var options = Dialog(window, "Cartridge & firmware options");
            options.GetLogicalDescendants().OfType<ComboBox>().Single(list => list.PlaceholderText == "Choose storage").SelectedItem = card;
            Click(Find(options, "Done"));
            Assert.True(window.LibraryState.CanPrepare);

            Click(Find(window, "Prepare"));
            Click(Find(Dialog(window, "Review preparation"), "Prepare"));
            var report = Dialog(window, "Preparation report");
            Assert.Equal("failed", window.LibraryState.Report!.Outcome);
            Assert.Equal(MacOnly, window.LibraryState.Report.Summary);
            Assert.EndsWith(MacOnly, window.LibraryState.Status);
            report.Close();
            Dispatcher.UIThread.RunJobs();
            Assert.False(window.LibraryState.Busy);
            Assert.True(window.LibraryState.CanPrepare);
            Assert.True(window.IsVisible);
            Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        }
        finally { window.Close(); Directory.Delete(root, true); }
    }
}
