/*
 * Exercises the update code through two seams: RunMain for the --verify-update-archive
 * command-line mode, and the static DesktopUpdateService.Handler, which tests replace with a
 * Handler that answers requests in process. Manifests are anonymous Entry objects serialized as
 * JSON and keyed by runtime identifier under "platforms". The archive comes from
 * DesktopMigrationChecks' non-public static Archive method, called by reflection. Tests that set
 * Handler reset it to null in finally, because it is static state that later tests also read. The
 * window tests click a shell button found by its tag and pump the dispatcher until a dialog opens.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// Application updates: the --verify-update-archive mode, the update check and download through the
/// service's handler seam (no request leaves the process), and the window's "updates" action.
/// Console output is captured, so the class shares the "Console" collection with other capturing tests.
/// </summary>
[Collection("Console")]
public class UpdateTests
{
    /// <summary>A complete win-x64 application archive of version 2.1.5, built by the program's own check fixture.</summary>
    static byte[] WindowsArchive() =>
        ((MemoryStream)typeof(DesktopMigrationChecks).GetMethod("Archive", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, ["win-x64", null, false, false, null])!).ToArray();

    /// <summary>
    /// Gives the lowercase hex SHA-256, the form the tests write into manifests and compare with
    /// the mode's "sha256" output.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The url and file both come from the version, so "2.1.5" gives file "MPE-2.1.5.zip". The JSON
    /// property names are the parameter names as written, so renaming a parameter changes the
    /// manifest.
    /// </summary>
    static object Entry(string version, string sha256, long size, string notes = "Faster previews") => new
    {
        version, url = "https://updates.example/downloads/power-engine/MPE-" + version + ".zip",
        file = "MPE-" + version + ".zip", sha256, size, notes,
    };

    /// <summary>
    /// Places the entry under "platforms" keyed by rid. A manifest built for one rid has no entry
    /// for any other.
    /// </summary>
    static string Manifest(string rid, object entry) =>
        JsonSerializer.Serialize(new { platforms = new Dictionary<string, object> { [rid] = entry } });

    /// <summary>Answers every request with the given content, or throws what the callback throws.</summary>
    sealed class Handler(Func<HttpRequestMessage, HttpContent> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Every answer is 200 OK. If the callback throws, SendAsync throws directly instead of
        /// returning a faulted task.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = answer(request) });
    }

    /// <summary>
    /// Keeps each reported progress value in order, so a test can check the last one.
    /// </summary>
    sealed class Percent : IProgress<int>
    {
        internal readonly List<int> Values = [];
        public void Report(int value) => Values.Add(value);
    }

    /// <summary>
    /// Each call creates a new, uniquely named temporary folder, which the test deletes itself.
    /// </summary>
    static string NewFolder() => Directory.CreateTempSubdirectory("power-engine-update-").FullName;

    [Fact]
    public void VerifyUpdateArchivePrintsTheMatchingRelease()
    {
        string folder = NewFolder();
        byte[] archive = WindowsArchive();
        File.WriteAllBytes(Path.Combine(folder, "update.zip"), archive);
        // The single-platform manifest shape, which the mode wraps under --rid.
        File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(Entry("2.1.5", Hash(archive), archive.Length)));

        // RunMain redirects Console.Out and Console.Error, so output holds only what the mode
        // printed. That text is parsed below as a single JSON object.
        var (code, output, _) = TestApp.RunMain("--verify-update-archive", Path.Combine(folder, "update.zip"),
            "--manifest", Path.Combine(folder, "manifest.json"), "--rid", "win-x64");

        Assert.Equal(0, code);
        using var result = JsonDocument.Parse(output);
        Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("win-x64", result.RootElement.GetProperty("rid").GetString());
        Assert.Equal("2.1.5", result.RootElement.GetProperty("version").GetString());
        Assert.Equal(Hash(archive), result.RootElement.GetProperty("sha256").GetString());
        Assert.Equal(archive.Length, result.RootElement.GetProperty("size").GetInt64());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void VerifyUpdateArchiveRefusesAWrongHashSizeArchitectureOrOversizedManifest()
    {
        string folder = NewFolder();
        byte[] archive = WindowsArchive();
        string zip = Path.Combine(folder, "update.zip"), manifest = Path.Combine(folder, "manifest.json");
        File.WriteAllBytes(zip, archive);
        // Each manifest differs from the matching one in exactly one way: a hash other than the
        // archive's, a size one byte larger, an entry only for osx-arm64, or 131072 characters of
        // notes that make the file oversized. Every case must exit with 1 and print nothing to
        // standard output.
        foreach (string json in new[]
        {
            Manifest("win-x64", Entry("2.1.5", new string('0', 64), archive.Length)),
            Manifest("win-x64", Entry("2.1.5", Hash(archive), archive.Length + 1)),
            Manifest("osx-arm64", Entry("2.1.5", Hash(archive), archive.Length)),
            Manifest("win-x64", Entry("2.1.5", Hash(archive), archive.Length, new string('n', 131072))),
        })
        {
            File.WriteAllText(manifest, json);
            var (code, output, _) = TestApp.RunMain("--verify-update-archive", zip, "--manifest", manifest, "--rid", "win-x64");
            Assert.Equal(1, code);
            Assert.Equal("", output);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task CheckOffersOnlyANewerReleaseForThisArchitecture()
    {
        var current = DesktopUpdateService.CurrentVersion;
        // Adds one to the running version's major number, so 2.1.5 gives "3.0.0". ToString(3)
        // keeps the three components the manifest uses.
        string newer = new Version(current.Major + 1, 0, 0).ToString(3);
        string manifest = Manifest(DesktopUpdateService.CurrentRid, Entry(newer, new string('a', 64), 1234, "New HamNet pages"));
        // Besides answering, the handler asserts that the check's request goes to updates.example.
        DesktopUpdateService.Handler = new Handler(request =>
        {
            Assert.Equal("updates.example", request.RequestUri!.Host);
            return new StringContent(manifest);
        });
        try
        {
            var update = await DesktopUpdateService.CheckAsync(CancellationToken.None);
            Assert.NotNull(update);
            Assert.Equal(newer, update.Version.ToString(3));
            Assert.Equal("New HamNet pages", update.Notes);
            Assert.True(DesktopUpdateService.IsNewer(update));
            // The with expression copies the record with the running version, and an equal version
            // must not count as newer.
            Assert.False(DesktopUpdateService.IsNewer(update with { Version = current }));

            // The handler lambda captures manifest, so reassigning it changes what the same
            // handler serves. Only another rid is listed now, so the check returns null.
            manifest = Manifest("other-rid", Entry(newer, new string('a', 64), 1234));
            Assert.Null(await DesktopUpdateService.CheckAsync(CancellationToken.None));
        }
        finally { DesktopUpdateService.Handler = null; }
    }

    [Fact]
    public async Task CheckReportsAnUnreachableService()
    {
        DesktopUpdateService.Handler = new Handler(_ => throw new HttpRequestException("No route to updates.example"));
        // CheckAsync lets the handler's HttpRequestException reach its caller.
        try { await Assert.ThrowsAsync<HttpRequestException>(() => DesktopUpdateService.CheckAsync(CancellationToken.None)); }
        finally { DesktopUpdateService.Handler = null; }
    }

    [Fact]
    public async Task DownloadKeepsOnlyAVerifiedArchive()
    {
        string folder = NewFolder();
        byte[] archive = WindowsArchive();
        var update = new DesktopUpdate(new Version(2, 1, 5), new Uri("https://updates.example/downloads/power-engine/MPE-2.1.5-win-x64.zip"),
            "MPE-2.1.5-win-x64.zip", Hash(archive), archive.Length, "", "win-x64");
        DesktopUpdateService.Handler = new Handler(_ => new ByteArrayContent(archive));
        try
        {
            var percent = new Percent();
            // The archive is saved in the folder under the update's file name, and progress must
            // end at 100.
            string saved = await DesktopUpdateService.DownloadAsync(update, folder, percent, CancellationToken.None);
            Assert.Equal(Path.Combine(folder, "MPE-2.1.5-win-x64.zip"), saved);
            Assert.Equal(archive, File.ReadAllBytes(saved));
            Assert.Equal(100, percent.Values.Last());
            File.Delete(saved);

            // The served archive no longer matches the pinned hash: refused, and no file is left behind.
            await Assert.ThrowsAsync<InvalidDataException>(() => DesktopUpdateService.DownloadAsync(update with { Sha256 = new string('0', 64) },
                folder, new Percent(), CancellationToken.None));
            // After the hash refusal the folder is empty, so nothing written during that download
            // stays on disk.
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
        finally { DesktopUpdateService.Handler = null; Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Runs the program's own migration checks. The test passes when Run returns without throwing.
    /// </summary>
    [Fact]
    public void MigrationChecksPass() => DesktopMigrationChecks.Run();

    /// <summary>
    /// Clicks the library's "Check for updates" button (action "updates") and returns the title and
    /// text of the dialog it opens, then closes that dialog.
    /// </summary>
    static (string Title, string Text) RunUpdatesAction(DesktopWindow window)
    {
        // The button is found by its Tag, not its text. Raising Click only starts the action, and
        // the dialog opens later through the dispatcher.
        window.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Tag, "Check for updates"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var clock = Stopwatch.StartNew();
        // Runs pending UI jobs every 5 ms until the window owns a dialog or 10 seconds pass. If no
        // dialog opened, Assert.Single fails.
        while (window.OwnedWindows.Count == 0 && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        var dialog = Assert.Single(window.OwnedWindows);
        string text = dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text ?? "";
        string title = dialog.Title ?? "";
        dialog.Close();
        // Running the jobs after Close lets the dialog finish closing before the caller continues.
        Dispatcher.UIThread.RunJobs();
        return (title, text);
    }

    [AvaloniaFact]
    public void UpdatesActionReportsAnUnavailableServiceAndKeepsTheWindowOpen()
    {
        var window = new DesktopWindow(true, _ => Task.CompletedTask);
        window.Show();
        // The handler throws, so the action has to report the failure in a dialog rather than
        // close the window.
        DesktopUpdateService.Handler = new Handler(_ => throw new HttpRequestException("No route to updates.example"));
        try
        {
            var (title, text) = RunUpdatesAction(window);
            Assert.Equal("Check for updates", title);
            Assert.Contains("The update service is unavailable", text);
            Assert.True(window.IsVisible);
        }
        finally { DesktopUpdateService.Handler = null; window.Close(); }
    }

    [AvaloniaFact]
    public void UpdatesActionOffersANewerReleaseWithItsNotes()
    {
        var window = new DesktopWindow(true, _ => Task.CompletedTask);
        window.Show();
        // Derived the same way as in the check test, so the manifest always lists a release newer
        // than the running one.
        string newer = new Version(DesktopUpdateService.CurrentVersion.Major + 1, 0, 0).ToString(3);
        DesktopUpdateService.Handler = new Handler(_ => new StringContent(
            Manifest(DesktopUpdateService.CurrentRid, Entry(newer, new string('a', 64), 1234, "New HamNet pages"))));
        try
        {
            var (title, text) = RunUpdatesAction(window);
            Assert.Equal("Application updates", title);
            // The dialog text includes the manifest's version and its notes.
            Assert.Contains("Version " + newer + " is available.", text);
            Assert.Contains("New HamNet pages", text);
        }
        finally { DesktopUpdateService.Handler = null; window.Close(); }
    }
}
