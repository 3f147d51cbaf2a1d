/*
 * Checks original game files end to end. Each test writes small text files into a fresh temporary
 * folder and builds SourceRule entries whose size and SHA-256 digest come from the same texts. It
 * then asserts either the exact path returned on acceptance or the wording of the guided refusal.
 * Put and Original form a pair: Put writes a text to disk and Original describes that same text as
 * a rule entry, so changing one text means changing the other. The last three tests drive
 * DesktopWindow and AppController, which read the bundled catalogue instead of these helpers.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;
using JalveTo.GameFiles;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// Original game files: checking a chosen file or folder against its rule, the folder-tree search
/// with remembered choices, the AGI media handed to the converter, Check files in the window and
/// the scan across every tab. Each test makes its own made-up originals and the rules that match
/// them; the window and scan tests use the bundled stand-in catalogue (Cave Quest, Pixel Run).
/// </summary>
public class GameFilesTests
{
    /// <summary>
    /// A GUID in the folder name gives every call its own folder, so tests running in parallel do
    /// not share files.
    /// </summary>
    static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mpe-gamefiles-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Creates any missing parent folders first, so a nested name such as "disks/__MACOSX/game.adf"
    /// builds the whole tree in one call. It returns the full path for later asserts or edits.
    /// </summary>
    static string Put(string folder, string name, string text)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Bytes is the UTF-8 byte count and Hash is the SHA-256 of the same UTF-8 bytes, so a file
    /// written by Put with identical text matches this entry. For example, "quest data" gives Bytes
    /// 10.
    /// </summary>
    static SourceFile Original(string name, string text) => new()
    {
        Name = name, Bytes = Encoding.UTF8.GetByteCount(text), Hash = FileIntegrity.Sha256(new MemoryStream(Encoding.UTF8.GetBytes(text)))
    };

    static SourceRule FolderRule()
    {
        var rule = new SourceRule { Id = "quest", Title = "Made-up Quest" };
        // Adds a single edition made of both files, so a folder matches it only when both names
        // are present with these exact contents.
        rule.Editions.Add([Original("QUEST.DAT", "quest data"), Original("QUEST.EXE", "quest program")]);
        return rule;
    }

    /// <summary>
    /// Runs the preflight for the "teensy" target and returns the message of the
    /// OriginalFilesRequiredException it must throw. Assert.Throws fails the test if the path is
    /// accepted or if any other exception type escapes.
    /// </summary>
    static string Guided(string path, SourceRule rule) =>
        Assert.Throws<OriginalFilesRequiredException>(() => OriginalFilesPreflight.Validate("teensy", rule.Id, path, rule, CancellationToken.None)).Message;

    [Fact]
    public void FolderRuleAcceptsTheEditionAndNamesMissingOrChangedFiles()
    {
        string folder = TempFolder();
        // Lower-case names on disk, and macOS metadata beside them that must not count.
        string data = Put(folder, "quest.dat", "quest data");
        Put(folder, "quest.exe", "quest program");
        Put(folder, "._quest.dat", "metadata");
        Put(folder, ".DS_Store", "metadata");
        SourceRule rule = FolderRule();
        // With ExactAgiSet on, the rule refuses extra files, yet the two metadata files written
        // above still leave the folder acceptable.
        rule.ExactAgiSet = true;

        Assert.Equal(folder, GameSourceSearch.ValidateSelectedPath(folder, rule, CancellationToken.None));
        // A chosen original file stands for the folder the build reads.
        Assert.Equal(folder, GameSourceSearch.ValidateSelectedPath(data, rule, CancellationToken.None));

        // "QUEST DATA" has the same 10 bytes as "quest data", so only the digest differs and the
        // file is listed as changed rather than missing.
        File.WriteAllText(data, "QUEST DATA");
        string changed = Guided(folder, rule);
        Assert.StartsWith("Please provide the required files for Made-up Quest.", changed);
        Assert.Contains("Files that do not match the supported edition: QUEST.DAT.", changed);
        // Removing the file moves it from the changed list to the missing list.
        File.Delete(data);
        Assert.Contains("Missing files: QUEST.DAT.", Guided(folder, rule));
        // Restores the original text so the folder matches again before the extra-file check.
        File.WriteAllText(data, "quest data");
        // An exact set refuses a folder with anything beside the edition's files.
        Put(folder, "EXTRA.TXT", "x");
        Assert.Contains("not part of the supported edition: EXTRA.TXT", Guided(folder, rule));

        // A path that does not exist still surfaces as OriginalFilesRequiredException, carrying
        // the FileNotFoundException as its InnerException.
        Assert.IsType<FileNotFoundException>(Assert.Throws<OriginalFilesRequiredException>(() =>
            OriginalFilesPreflight.Validate("teensy", rule.Id, Path.Combine(folder, "missing"), rule, CancellationToken.None)).InnerException);
        // Choosing a "._" metadata file directly is refused with an IOException instead of being
        // mapped to its folder.
        Assert.Contains("macOS metadata", Assert.Throws<IOException>(() =>
            GameSourceSearch.ValidateSelectedPath(Path.Combine(folder, "._quest.dat"), rule, CancellationToken.None)).Message);
        // The token is cancelled before the call; ThrowsAny accepts OperationCanceledException or
        // any subtype of it.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => GameSourceSearch.ValidateSelectedPath(folder, rule, cancelled.Token));
    }

    [Fact]
    public void FileRuleChecksTheChosenFileItsTypeSizeAndDigest()
    {
        string folder = TempFolder();
        string valid = Put(folder, "Game.ADF", "disk");
        string changed = Put(folder, "changed.adf", "dusk");
        string large = Put(folder, "large.adf", "disk image");
        string other = Put(folder, "game.txt", "disk");
        // MaximumBytes 8 sits between the 4-byte valid file and the 10-byte "disk image", so
        // large.adf fails on size. changed.adf ("dusk") has the right size and extension but a
        // different digest.
        var rule = new SourceRule
        {
            Id = "disk", Title = "Disk Game", Extensions = ["adf"], MaximumBytes = 8,
            QualifiedFiles = [new SourceFile { Bytes = 4, Hash = FileIntegrity.Sha256(valid) }]
        };

        // The extension test ignores case, since Game.ADF passes against "adf". For a file rule
        // the file path itself is returned, not its folder.
        Assert.Equal(valid, GameSourceSearch.ValidateSelectedPath(valid, rule, CancellationToken.None));
        Assert.Contains("not a supported original edition of Disk Game", Guided(changed, rule));
        Assert.Contains("larger than the 8 bytes", Guided(large, rule));
        // game.txt holds the qualified content but has the wrong extension; the message lists the
        // allowed extension in upper case.
        Assert.Contains("(.ADF)", Guided(other, rule));
        // A file rule never takes a folder, even one holding the right file.
        Assert.Contains("not a folder", Guided(folder, rule));
    }

    [Fact]
    public void ArchiveRuleFindsItsRomSetAmongTheMembers()
    {
        string folder = TempFolder();
        string zip = Path.Combine(folder, "arcade.zip");
        // Deletes any earlier archive first, because ZipFile.Open in Create mode refuses to
        // overwrite an existing file; each call therefore leaves exactly the listed members.
        void Pack(params (string Name, string Text)[] members)
        {
            File.Delete(zip);
            using ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            foreach (var (name, text) in members)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        }
        // ArchiveMembersByName makes member names count alongside digests, while MaximumBytes and
        // MaximumMembers bound the archive's size and member count.
        var rule = new SourceRule { Id = "arcade", Title = "Arcade Game", Archive = true, ArchiveMembersByName = true, MaximumBytes = 4096, MaximumMembers = 3 };
        rule.Editions.Add([Original("a.rom", "rom one"), Original("b.rom", "rom two")]);

        // B.ROM in upper case still matches the rule's b.rom, and the __MACOSX metadata entry does
        // not spoil the set.
        Pack(("a.rom", "rom one"), ("B.ROM", "rom two"), ("__MACOSX/._a.rom", "metadata"));
        Assert.Equal(zip, GameSourceSearch.ValidateSelectedPath(zip, rule, CancellationToken.None));
        // c.rom carries b.rom's content, but matching by name finds no b.rom, so b.rom is
        // reported.
        Pack(("a.rom", "rom one"), ("c.rom", "rom two"));
        Assert.Contains("Missing or changed ROMs: b.rom.", Guided(zip, rule));
        // Without names only size and digest count.
        rule.ArchiveMembersByName = false;
        // With names ignored, the same archive now passes because c.rom's size and digest equal
        // b.rom's.
        Assert.Equal(zip, GameSourceSearch.ValidateSelectedPath(zip, rule, CancellationToken.None));
        // Four members exceed MaximumMembers 3 even though both required ROMs are present.
        Pack(("a.rom", "rom one"), ("b.rom", "rom two"), ("c.rom", ""), ("d.rom", ""));
        Assert.Contains("more than 3 files", Guided(zip, rule));
        // A loose ROM file is not an archive, so it is refused and the message names the required
        // .ZIP extension.
        Assert.Contains("(.ZIP)", Guided(Put(folder, "a.rom", "rom one"), rule));
    }

    [Fact]
    public void FindReturnsMatchesAndKeepsRejectedRememberedChoicesApart()
    {
        string root = TempFolder();
        string quest = Path.Combine(root, "games", "quest");
        Put(quest, "QUEST.DAT", "quest data");
        Put(quest, "QUEST.EXE", "quest program");
        string disk = Put(root, "disks/game.adf", "disk");
        // These two copies sit under a __MACOSX folder and a "._" name; the exact Matches
        // comparison below shows that neither adds a match.
        Put(root, "disks/__MACOSX/game.adf", "disk");
        Put(root, "disks/._game2.adf", "disk");
        // old holds QUEST.DAT but no QUEST.EXE, so the remembered folder for quest fails its rule.
        string stale = Put(root, "old/QUEST.DAT", "quest data");
        SourceRule folderRule = FolderRule();
        var fileRule = new SourceRule { Id = "disk", Title = "Disk Game", Extensions = ["adf"], QualifiedFiles = [Original("", "disk")] };
        // No file in the tree has a .crt extension, so this rule finds nothing and is absent from
        // Matches.
        var unknown = new SourceRule { Id = "none", Title = "Absent Game", Extensions = ["crt"] };
        string outside = TempFolder();
        // quest remembers the incomplete old folder under root, disk remembers a separate
        // temporary folder outside root, and none remembers an empty string.
        var previous = new Dictionary<string, string> { ["quest"] = Path.GetDirectoryName(stale)!, ["disk"] = outside, ["none"] = "" };
        var reports = new List<int>();

        // The callback's first argument is a percentage, and the last one reported must be 100;
        // the second argument is ignored here.
        SourceSearchResult result = GameSourceSearch.Find(root, [folderRule, fileRule, unknown], previous, (percent, _) => reports.Add(percent), CancellationToken.None);

        // OrderBy on the bool puts quest (false) before disk (true), so the comparison does not
        // depend on the order in which Find returns matches.
        Assert.Equal(new[] { ("quest", quest), ("disk", disk) }, result.Matches.Select(match => (match.Id, match.Path)).OrderBy(item => item.Id == "disk"));
        // Only the remembered choice inside the searched tree is judged.
        Assert.Equal(Path.GetDirectoryName(stale), Assert.Single(result.RejectedRemembered).Path);
        Assert.Equal(100, reports.Last());
        // The tree holds games, games/quest, disks, disks/__MACOSX and old, five folders below
        // root, so FoldersScanned is at least five.
        Assert.True(result.FoldersScanned >= 5);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // Cancellation is checked with no remembered choices and no progress callback, so both of
        // these may be null.
        Assert.ThrowsAny<OperationCanceledException>(() => GameSourceSearch.Find(root, [folderRule], null, null, cancelled.Token));
    }

    [Fact]
    public void AgiMediaIsVerifiedForTheFingerprintAndStagedForTheConverter()
    {
        string payload = TempFolder();
        // Builds a minimal payload for the "sq1" title: an integrity file, an empty runtime
        // manifest and a catalogue entry pointing at the profile written below.
        Put(payload, "platforms/c64/library-integrity.json", "{}");
        Put(payload, "platforms/c64/games/runtime/manifest.json", """{"games":{}}""");
        Put(payload, "platforms/c64/library-catalog.json", """{"entries":[{"id":"sq1","profile":"profiles/sq1.json"}]}""");
        string source = TempFolder();
        // The disk holds vol.0 in lower case, LOGDIR, and README.TXT, which the profile does not
        // list.
        string vol = Put(source, "vol.0", "volume zero");
        Put(source, "LOGDIR", "logic directory");
        Put(source, "README.TXT", "not part of the game");
        // Each profile row pairs an upper-case path with the SHA-256 of the text written to that
        // file above.
        var rows = new[] { ("VOL.0", "volume zero"), ("LOGDIR", "logic directory") }
            .Select(file => $$"""{"path":"{{file.Item1}}","sha256":"{{FileIntegrity.Sha256(new MemoryStream(Encoding.UTF8.GetBytes(file.Item2)))}}"}""");
        Put(payload, "platforms/c64/profiles/sq1.json", """{"editions":[""" + string.Join(",", rows) + "]}");
        var title = new TitleDefinition { Id = "sq1", Title = "Space Quest", SourceKind = "folder", BackendRoot = "platforms/c64", Targets = ["teensy"] };

        // Load turns the title's profile into SourceRules for the "teensy" target; Single fails
        // unless there is exactly one.
        SourceRule rule = GameSearchCatalog.Load(payload, [title], "teensy").Single();
        IReadOnlyDictionary<string, byte[]> media = GameSourceSearch.ReadVerifiedAgiMedia(source, rule, CancellationToken.None);
        // Only the profiled files are returned, keyed by the profile's names: README.TXT is left
        // out and vol.0 appears as VOL.0.
        Assert.Equal(["LOGDIR", "VOL.0"], media.Keys.Order(StringComparer.Ordinal));
        // The fingerprint reads the same media itself when none is passed.
        Assert.Equal(LibraryBackend.Fingerprint(payload, title, "teensy", source, CancellationToken.None, media),
            LibraryBackend.Fingerprint(payload, title, "teensy", source, CancellationToken.None));
        string staged;
        // Staged writes the verified media into a temporary folder exposed as Path; disposing it
        // removes that folder, which the assert after the block confirms.
        using (var copy = new LibraryAgiDiskSource.Staged(media, CancellationToken.None))
        {
            staged = copy.Path;
            Assert.Equal("volume zero", File.ReadAllText(Path.Combine(staged, "VOL.0")));
            Assert.Equal(2, Directory.GetFiles(staged).Length);
        }
        Assert.False(Directory.Exists(staged));

        // "volume 0" no longer matches the profiled digest, so the next fingerprint must throw an
        // InvalidDataException naming VOL.0.
        File.WriteAllText(vol, "volume 0");
        Assert.Contains("VOL.0", Assert.Throws<InvalidDataException>(() =>
            LibraryBackend.Fingerprint(payload, title, "teensy", source, CancellationToken.None)).Message);
    }

    [AvaloniaFact]
    public void SourceChooserClosesOnAChosenFolderAndKeepsCancelAndFailuresApart()
    {
        // The first commit's own check of the chooser, on the TeensyROM+ tab (Cave Quest is a folder title).
        var window = new DesktopWindow(true);
        window.SelectTarget("teensy");
        // The method is non-public, so reflection finds it; Invoke wraps anything it throws in a
        // TargetInvocationException, which fails the test.
        typeof(DesktopWindow).GetMethod("VerifySourceChooserLifecycle", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(window, []);
    }

    [AvaloniaFact]
    public void CheckFilesAcceptsTheStagedChoiceAndTheCardTurnsReady()
    {
        var window = new DesktopWindow(true);
        var shell = (LibraryShell)window.Content!;
        TitleDefinition title = EmbeddedCatalog.Titles().Single(item => item.Id == "cave-quest");
        string folder = TempFolder();
        Put(folder, "CAVE.DAT", "Cave Quest stand-in original data\n");
        window.SelectTarget("teensy");
        // Looks the card up afresh on every call, so each assert sees the current state rather
        // than a reference captured earlier.
        LibraryCard Card() => window.LibraryState.Games.Single(card => card.Id == title.Id);
        // Opens the title's details so its buttons exist, then clicks the button whose content
        // equals text. It pumps the UI dispatcher every 5 ms until done holds and the window is no
        // longer busy, giving up after 60 seconds. The final assert then names the action that did
        // not finish.
        void Press(string text, Func<LibraryCard, bool> done)
        {
            shell.ShowDetails(title.Id);
            shell.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, text))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!(done(Card()) && !window.LibraryState.Busy) && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(5);
            }
            Assert.True(done(Card()), "The window did not finish " + text + ".");
        }
        // "Locate files" stages the picked location; the picker itself is the platform's.
        void Stage() => typeof(DesktopWindow).GetMethod("SetPendingSource", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(window, ["teensy", title, folder]);

        // Only CAVE.DAT exists at this point, so the check is expected to fail.
        Stage();
        Assert.Equal(folder, Card().PendingSourcePath);
        Press("Check files", card => card.CheckFailed);
        Assert.Contains("Missing files: CAVE.EXE.", Card().CheckMessage);
        Assert.Contains("Cave Quest", Card().CheckMessage);
        Assert.False(Card().FilesReady);

        Put(folder, "CAVE.EXE", "Cave Quest stand-in original program\n");
        // The location is staged again so the next check reads the now complete folder. After
        // success the path moves to SourcePath and the pending path is cleared.
        Stage();
        Press("Check files", card => card.FilesReady);
        Assert.Equal(folder, Card().SourcePath);
        Assert.Equal("", Card().PendingSourcePath);

        // Forget files clears SourcePath, and FilesReady drops with it.
        Press("Forget files", card => card.SourcePath.Length == 0);
        Assert.False(Card().FilesReady);
    }

    [Fact]
    public async Task ScanGivesEveryTabTheMatchesForItsEditions()
    {
        var controller = new AppController(true);
        string root = TempFolder();
        string cave = Path.Combine(root, "Cave Quest");
        Put(cave, "CAVE.DAT", "Cave Quest stand-in original data\n");
        Put(cave, "CAVE.EXE", "Cave Quest stand-in original program\n");
        // A changed cartridge image: any .crt serves the Teensy rule, but not RAD's qualified one.
        string image = Put(root, "old/PIXELRUN.CRT", "Pixel Run changed cartridge image\n");
        // The "rad" device remembers the changed image. After the scan, that choice is cleared
        // because the image fails the qualified file for "rad", while the "teensy" tab takes the
        // same path.
        controller.Settings.Devices["rad"].SourceLocations["rad-pixel-run"] = image;

        // One scan sets the remembered path for each tab whose rule a found folder or file
        // satisfies, so the cave folder serves titles on four devices.
        SourceSearchResult search = await controller.SearchAllGamesAsync(root, (_, _) => { }, CancellationToken.None);

        Assert.Equal(cave, controller.GetSource("teensy", "cave-quest"));
        Assert.Equal(cave, controller.GetSource("kff2", "cave-quest"));
        Assert.Equal(cave, controller.GetSource("teensy128", "c128-cave-quest"));
        Assert.Equal(cave, controller.GetSource("ti99", "ti99-cave-quest"));
        Assert.Equal(image, controller.GetSource("teensy", "pixel-run"));
        Assert.Equal("", controller.GetSource("rad", "rad-pixel-run"));
        Assert.Contains(search.Matches, match => match.Title == "Cave Quest" && match.Path == cave);

        // A fresh, empty folder yields no matches at all.
        Assert.Empty((await controller.SearchAllGamesAsync(TempFolder(), (_, _) => { }, CancellationToken.None)).Matches);
    }
}
