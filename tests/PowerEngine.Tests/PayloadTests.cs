/*
 * Runs the application's command-line entry through TestApp.RunMain and checks the exit code,
 * standard output and standard error; it also calls the payload helpers directly. Build output is
 * one JSON object per line, with the last line carrying the result. Payload.Ensure returns the
 * extracted payload folder under the settings directory. The test that alters payload files works
 * on a copy, so the shared folder stays unchanged.
 */
using System.Text.Json;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// The bundled payload: --build through the converter stand-in, --verify-package, the refusal of a
/// changed payload and the About dialog's source offer. The profile folder is the test run's own
/// (TestApp), so the payload is extracted there.
/// </summary>
public class PayloadTests
{
    /// <summary>
    /// A GUID in the name gives each call its own folder, so parallel tests do not share files.
    /// </summary>
    static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mpe-payload-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void BuildStreamsProgressAndWritesTheConvertedFiles()
    {
        string source = TempFolder();
        File.WriteAllText(Path.Combine(source, "CAVE.DAT"), "Cave Quest stand-in original data\n");
        File.WriteAllText(Path.Combine(source, "CAVE.EXE"), "Cave Quest stand-in original program\n");
        // The SD folder is not created here; the build must create it.
        string output = Path.Combine(TempFolder(), "SD");

        var (code, stdout, stderr) = TestApp.RunMain("--build", "--entry", "cave-quest", "--target", "teensy", "--source", source, "--output", output);

        Assert.True(code == 0, stderr);
        // Each non-empty stdout line is parsed as its own JSON document, so any line that is not
        // JSON fails the test.
        var lines = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // lines[..^1] is every line but the last, and one of them must be a progress line at 100
        // percent; lines[^1] is the final result object.
        Assert.Contains(lines[..^1], line => line.GetProperty("stage").GetString() == "progress" && line.GetProperty("percent").GetInt32() == 100);
        Assert.True(lines[^1].GetProperty("ok").GetBoolean());
        Assert.Equal(output, lines[^1].GetProperty("output").GetString());
        // The title's installed path holds the package made from both original files.
        string package = File.ReadAllText(Path.Combine(output, "GAMES", "Adventures", "CAVEQST.MPE"));
        Assert.Contains("Cave Quest stand-in original data", package);
        Assert.Contains("Cave Quest stand-in original program", package);
        // The build must write exactly one file anywhere under output.
        Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("pixel-run", "folder", "Choose the original file for Pixel Run.")]
    [InlineData("pixel-run", "wrong-extension", "Pixel Run needs an original .crt file.")]
    [InlineData("no-such-entry", "none", "Choose an entry from the selected device's library.")]
    public void BuildRefusesAWrongSourceOrAnUnknownEntryWithOneMessage(string entry, string sourceKind, string message)
    {
        string folder = TempFolder();
        File.WriteAllText(Path.Combine(folder, "PIXELRUN.TXT"), "Pixel Run stand-in original cartridge image\n");
        // Maps each case to a source: the folder itself, the .TXT file inside it, or an empty
        // string for the unknown entry.
        string source = sourceKind == "folder" ? folder : sourceKind == "wrong-extension" ? Path.Combine(folder, "PIXELRUN.TXT") : "";
        string output = Path.Combine(TempFolder(), "SD");

        var (code, stdout, stderr) = TestApp.RunMain("--build", "--entry", entry, "--target", "teensy", "--source", source, "--output", output);

        Assert.Equal(1, code);
        // TrimEnd drops the trailing newline, so stderr must equal the message exactly, with
        // nothing else written.
        Assert.Equal(message, stderr.TrimEnd());
        Assert.DoesNotContain("\"ok\"", stdout);
        // Output may exist only if empty, so a refusal leaves no files behind.
        Assert.False(Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any());
    }

    /// <summary>
    /// An AGI title's disk files are checked against its profile before the converter runs: the matching
    /// set is staged and built into the title's qualified package, a changed file ends the build.
    /// </summary>
    [Fact]
    public void BuildChecksAnAgiTitlesDiskFilesAgainstItsProfile()
    {
        string source = TempFolder();
        File.WriteAllText(Path.Combine(source, "LOGDIR"), "Crown Quest stand-in logic directory\n");
        File.WriteAllText(Path.Combine(source, "VOL.0"), "Crown Quest stand-in volume 0\n");
        File.WriteAllText(Path.Combine(source, "WORDS.TOK"), "Crown Quest stand-in word list\n");
        // Both runs use the same arguments; only the output folder changes.
        string[] Build(string output) => ["--build", "--entry", "rad-kq1", "--target", "rad", "--source", source, "--output", output];
        string output = Path.Combine(TempFolder(), "SD");

        var (code, _, stderr) = TestApp.RunMain(Build(output));
        Assert.True(code == 0, stderr);
        // BuildFor("rad") holds the expected SHA-256 of the built package, so the output is
        // compared by digest.
        Assert.Equal(EmbeddedCatalog.Titles().Single(title => title.Id == "rad-kq1").BuildFor("rad"),
            FileIntegrity.Sha256(Path.Combine(output, "GAMES", "Adventures", "KQ1.MPE")));

        File.WriteAllText(Path.Combine(source, "VOL.0"), "Crown Quest changed volume 0\n");
        string refused = Path.Combine(TempFolder(), "SD");
        (code, _, stderr) = TestApp.RunMain(Build(refused));
        Assert.Equal(1, code);
        Assert.Equal("The selected folder does not hold a supported edition of Crown Quest. Files that do not match the supported edition: VOL.0.", stderr.TrimEnd());
        // The refusal happens before any output folder is created.
        Assert.False(Directory.Exists(refused));
    }

    [Fact]
    public void VerifyPackagePrintsItsSummary()
    {
        var (code, stdout, stderr) = TestApp.RunMain("--verify-package");

        Assert.True(code == 0, stderr);
        var summary = JsonDocument.Parse(stdout).RootElement;
        Assert.True(summary.GetProperty("ok").GetBoolean());
        Assert.Equal(EmbeddedCatalog.Titles().Count, summary.GetProperty("titles").GetInt32());
        // The summary counts must match the bundled catalogue: one per title, and one per firmware
        // entry that HasMatchedAtariDesktop accepts.
        Assert.Equal(EmbeddedCatalog.Firmware().Count(AppController.HasMatchedAtariDesktop), summary.GetProperty("atariUpdates").GetInt32());
        string payload = summary.GetProperty("payload").GetString()!;
        Assert.Equal(Payload.Ensure(CancellationToken.None), payload);
        // GetFullPath normalises both sides before the prefix check, so the payload must lie
        // inside the settings directory.
        Assert.StartsWith(Path.GetFullPath(SettingsStore.DirectoryPath), Path.GetFullPath(payload));
    }

    [Fact]
    public void ValidateRefusesAChangedOrAddedPayloadFileAndAMissingRoot()
    {
        string root = Payload.Ensure(CancellationToken.None);
        // A copy keeps the run's own payload intact for tests running alongside.
        string copy = TempFolder();
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(copy, Path.GetRelativePath(root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The unmodified copy must pass first, so the later failures come only from the edits.
        Payload.Validate(copy, CancellationToken.None);

        string rules = Path.Combine(copy, "platforms", "rad", "source-rules.json");
        // One appended space changes the file's digest, and the message names the file by its
        // forward-slash relative path.
        File.AppendAllText(rules, " ");
        Assert.Contains("platforms/rad/source-rules.json", Assert.Throws<InvalidDataException>(() => Payload.Validate(copy, CancellationToken.None)).Message);
        // Removing the added space restores the original content, so validation passes again.
        File.WriteAllText(rules, File.ReadAllText(rules).TrimEnd(' '));
        Payload.Validate(copy, CancellationToken.None);

        // An added file is refused too, even an empty one.
        File.WriteAllText(Path.Combine(copy, "platforms", "c64", "extra.exe"), "");
        Assert.Throws<InvalidDataException>(() => Payload.Validate(copy, CancellationToken.None));
        Assert.Throws<DirectoryNotFoundException>(() => Payload.Validate(Path.Combine(copy, "missing"), CancellationToken.None));
    }

    [Fact]
    public void AboutShowsTheSourceOfferFromThePayload()
    {
        string offer = DesktopInfo.ReadSourceOffer();

        Assert.StartsWith("Written source offer", offer);
        // The offer must equal the payload's Source-offer.txt exactly.
        Assert.Equal(File.ReadAllText(Path.Combine(Payload.Ensure(CancellationToken.None), "Source-offer.txt")), offer);
    }
}
