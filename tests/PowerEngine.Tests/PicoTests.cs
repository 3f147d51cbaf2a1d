/*
 * Tests the Pico BOOTSEL firmware setup from several sides: the program's verify command against
 * an extracted payload and tampered copies of it, the factory wizard driven through a
 * folder-backed BOOTSEL host, the wizard opened from the main window, preview images rendered in a
 * separate process, and the Duo repair guard's checks. StagePayload gives each test its own
 * extracted copy of the embedded payload, so tests that change files do not disturb one another.
 * FolderHost stands in for the computer's view of boards: every copy removes the board's folder,
 * and a board that took the eraser is mounted again under a new folder name once Present is asked
 * about it. Until pumps the Avalonia dispatcher between checks, so UI work and background
 * continuations both make progress while a test waits.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// Pico BOOTSEL firmware setup: --verify-pico-factory, the program's own Pico checks (--self-test-pico),
/// the factory wizard driven through its IPicoBootselHost seam, the wizard and BOOTSEL help opened from the
/// window, the --render-preview factory and bootsel views, and the Library B repair guard.
/// </summary>
public class PicoTests
{
    /// <summary>Extracts the payload the program carries into a fresh folder.</summary>
    static string StagePayload()
    {
        // Each call makes a new temporary folder, so the manifest and eraser changes made by one
        // test stay in that test's copy.
        string root = Directory.CreateTempSubdirectory("power-engine-pico-payload-").FullName;
        // The payload is read from the program assembly's manifest resources; with no such
        // resource the stream is null and the test stops with InvalidDataException.
        using var zip = typeof(DesktopProgram).Assembly.GetManifestResourceStream("payload.zip")
            ?? throw new InvalidDataException("The program carries no payload.zip.");
        ZipFile.ExtractToDirectory(zip, root);
        return root;
    }

    /// <summary>
    /// Single throws unless the catalog holds exactly one firmware option for the device.
    /// </summary>
    static FirmwareOption PicoOption(string device) => EmbeddedCatalog.Firmware().Single(option => option.Target == device);

    /// <summary>
    /// Raising the routed Click event runs the button's handlers directly, without pointer input.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Exactly one button must carry this string content; buttons whose Content is not a string
    /// never match.
    /// </summary>
    static Button ButtonOf(ILogical root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == content);

    /// <summary>
    /// All text blocks joined with " | ", used as the failure message that shows what the window
    /// displays.
    /// </summary>
    static string Texts(ILogical root) =>
        string.Join(" | ", root.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));

    /// <summary>Runs the UI jobs until the condition holds; the failure names what the window shows.</summary>
    static async Task Until(Func<bool> done, Func<string> state)
    {
        // The loop allows 60 seconds. Each pass runs pending UI jobs and then yields for 20 ms, so
        // work that continues off the UI thread can finish.
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // The state text is built only when the wait times out.
            if (watch.Elapsed > TimeSpan.FromSeconds(60)) throw new Xunit.Sdk.XunitException("Timed out; the window shows: " + state());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    [Fact]
    public void VerifyPicoFactoryLoadsEveryRecipeAndRefusesAChangedPayload()
    {
        string payload = StagePayload();
        // The expected recipe count is the number of catalog options that BootselGuide.AppliesTo
        // accepts. With none, the check below would prove nothing, hence the guard.
        int picoOptions = EmbeddedCatalog.Firmware().Count(option => BootselGuide.AppliesTo(option.Target));
        Assert.True(picoOptions > 0);

        // RunMain runs the program's entry point in this process. Exit code 0 comes with a JSON
        // report on standard output.
        var (code, output, error) = TestApp.RunMain("--verify-pico-factory", payload);
        Assert.True(code == 0, error);
        using (var result = JsonDocument.Parse(output))
        {
            Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal(picoOptions, result.RootElement.GetProperty("factoryRecipes").GetInt32());
            // Verification must not write a cartridge.
            Assert.False(result.RootElement.GetProperty("cartridgeWritten").GetBoolean());
        }

        // A manifest naming another firmware build than the option it is loaded for.
        string manifestFile = Path.Combine(payload, "BootselInstaller", "manifest.json");
        string manifest = File.ReadAllText(manifestFile);
        var changed = JsonNode.Parse(manifest)!;
        // A 64-character build id that cannot match the option's build, written back into the
        // first device entry.
        changed["devices"]![0]!["firmwareBuild"] = new string('b', 64);
        File.WriteAllText(manifestFile, changed.ToJsonString());
        (code, _, error) = TestApp.RunMain("--verify-pico-factory", payload);
        Assert.Equal(1, code);
        Assert.Contains("does not match the selected firmware", error);

        // The same size, one byte different: only the manifest's hash can tell.
        File.WriteAllText(manifestFile, manifest);
        string eraser = Path.Combine(payload, JsonNode.Parse(manifest)!["devices"]![0]!["eraser"]!["source"]!.GetValue<string>());
        byte[] bytes = File.ReadAllBytes(eraser);
        // Flipping every bit of the first byte keeps the file length. The mismatch can only be
        // found by hashing.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(eraser, bytes);
        (code, _, error) = TestApp.RunMain("--verify-pico-factory", payload);
        Assert.Equal(1, code);
        Assert.Contains("missing or changed", error);
    }

    [AvaloniaTheory]
    [InlineData("a8pico")]
    [InlineData("a8duo")]
    public async Task WizardErasesEachBoardSeesItReturnAndInstallsItsMatchingFirmware(string device)
    {
        string payload = StagePayload();
        var recipe = PicoFactoryRecipe.Load(payload, device, PicoOption(device));
        var host = new FolderHost(Directory.CreateTempSubdirectory("power-engine-bootsel-").FullName);
        // Only the Duo compares boards by flash identity, which the test reader takes from the host.
        var wizard = new PicoFactoryWizard(payload, recipe, host, null, device == "a8duo" ? new FlashIdReader(host) : null);
        var consent = wizard.GetLogicalDescendants().OfType<CheckBox>().Single();
        var drives = wizard.GetLogicalDescendants().OfType<ComboBox>().Single();
        var refresh = ButtonOf(wizard, "Refresh BOOTSEL drives");
        var next = ButtonOf(wizard, "Erase selected board");
        var close = ButtonOf(wizard, "Cancel");
        (string Serial, string FlashId)[] serials = [("E6616407E38D8C22", "50436360607d561c"), ("E6616407E38D8C23", "1023456789abcdef")];
        wizard.Show();
        try
        {
            // Each board goes through the same cycle: connect, refresh, select, erase, wait for it
            // to return, then install.
            for (int index = 0; index < recipe.Boards!.Count; index++)
            {
                // Connecting mounts a new folder. Example: the first mount is "RPI-RP2", the next
                // ones are "RPI-RP2 2", "RPI-RP2 3".
                var board = host.Connect(serials[index].Serial, serials[index].FlashId);
                await Until(() => refresh.IsEnabled, () => Texts(wizard));
                Click(refresh);
                // Waits for the refresh to finish and for exactly the one connected board to be
                // listed.
                await Until(() => refresh.IsEnabled && drives.ItemCount == 1, () => Texts(wizard));
                drives.SelectedIndex = 0;
                // The erase stays locked until the warning is accepted.
                if (index == 0)
                {
                    Assert.False(next.IsEnabled);
                    consent.IsChecked = true;
                }
                // From the second board on, the consent given for the first board still enables
                // the erase.
                Assert.True(next.IsEnabled);
                Click(next);
                // The eraser restarts the board; it returns to BOOTSEL as a new drive.
                await Until(() => next.Content as string == "Install firmware" && refresh.IsEnabled && drives.ItemCount == 1, () => Texts(wizard));
                // The eraser arrives as MPE-ERASE.uf2, byte for byte the recipe's eraser source.
                Assert.Equal(["MPE-ERASE.uf2"], board.Received.Select(file => file.Name));
                Assert.Equal(File.ReadAllBytes(Path.Combine(payload, recipe.Eraser!.Source!)), board.Received[0].Bytes);
                drives.SelectedIndex = 0;
                Click(next);
                // Two end states are accepted: the wizard finished (Close reads Done), or it reset
                // to erase the next board. Both require the install file to have been received.
                await Until(() => close.IsEnabled && board.Received.Count == 2 &&
                    (close.Content as string == "Done" || next.Content as string == "Erase selected board" && refresh.IsEnabled), () => Texts(wizard));
                Assert.Equal("MPE-INSTALL.uf2", board.Received[1].Name);
                // Each board receives the firmware listed for it at the same index in
                // recipe.Boards.
                Assert.Equal(File.ReadAllBytes(Path.Combine(payload, recipe.Boards[index].Firmware!.Source!)), board.Received[1].Bytes);
            }
            // Only after the last board does the cancel button become Done.
            Assert.Equal("Done", close.Content);
            Assert.Contains("Firmware sent", Texts(wizard));
        }
        finally { wizard.Close(); }
    }

    [AvaloniaFact]
    public async Task FactorySetupOpensFromThePicoButtonAndFromHelpAndBootselHelpOpensItsGuide()
    {
        var window = new DesktopWindow(true, null, () => []);
        window.SelectTarget("ti99");
        window.Show();
        try
        {
            // The buttons are private fields read by reflection. If a field is renamed, GetField
            // returns null and the test fails here.
            var factorySetup = (Button)typeof(DesktopWindow).GetField("factorySetup", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
            var bootselHelp = (Button)typeof(DesktopWindow).GetField("bootselHelp", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
            // The factory button must become visible and enabled for ti99 before it is clicked.
            await Until(() => factorySetup.IsVisible && factorySetup.IsEnabled, () => window.LibraryState.Status);
            // There are two ways to open the wizard: the Pico button, or F1 help followed by its
            // "Firmware Setup…" button. Each is checked with a fresh wizard.
            Action[] openers =
            [
                () => Click(factorySetup),
                () =>
                {
                    window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F1 });
                    Click(ButtonOf(window.OwnedWindows.Single(owned => owned.Title == "Power Engine Help"), "Firmware Setup…"));
                },
            ];
            foreach (var open in openers)
            {
                open();
                PicoFactoryWizard? wizard = null;
                // The lambda assigns the found wizard to the outer variable, so it can be used
                // after the wait.
                await Until(() => (wizard = window.OwnedWindows.OfType<PicoFactoryWizard>().SingleOrDefault()) != null, () => window.LibraryState.Status);
                // Consent first, then the drive list, which is empty on a machine without BOOTSEL drives.
                await Until(() => Texts(wizard!).Contains("No BOOTSEL drive found"), () => Texts(wizard!));
                // Each newly opened wizard starts with consent unchecked.
                Assert.False(wizard!.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked == true);
                Assert.Equal(0, wizard.GetLogicalDescendants().OfType<ComboBox>().Single().ItemCount);
                Assert.False(ButtonOf(wizard, "Erase selected board").IsEnabled);
                Click(ButtonOf(wizard, "Cancel"));
                // Cancelling must close every owned window and leave a status that starts with
                // "Factory setup closed".
                await Until(() => !window.OwnedWindows.Any() && window.LibraryState.Status.StartsWith("Factory setup closed"), () => window.LibraryState.Status);
            }

            Click(bootselHelp);
            Window? guide = null;
            await Until(() => (guide = window.OwnedWindows.SingleOrDefault(owned => owned.Title == "BOOTSEL: the button inside your cartridge")) != null, () => window.LibraryState.Status);
            guide!.Close();

            // A device the BOOTSEL flow does not apply to keeps its written setup text and gets no wizard.
            await Until(() => !window.OwnedWindows.Any(), () => window.LibraryState.Status);
            // Switching to teensy hides the factory button. Help then opens the plain "Firmware
            // setup" window and no wizard.
            window.SelectTarget("teensy");
            Assert.False(factorySetup.IsVisible);
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F1 });
            Click(ButtonOf(window.OwnedWindows.Single(owned => owned.Title == "Power Engine Help"), "Firmware Setup…"));
            Window? setup = null;
            await Until(() => (setup = window.OwnedWindows.SingleOrDefault(owned => owned.Title == "Firmware setup")) != null, () => window.LibraryState.Status);
            Assert.Empty(window.OwnedWindows.OfType<PicoFactoryWizard>());
            setup!.Close();
        }
        finally
        {
            // ToArray takes a snapshot first, because closing an owned window changes OwnedWindows
            // while it is being enumerated.
            foreach (var owned in window.OwnedWindows.ToArray()) owned.Close();
            window.Close();
        }
    }

    /// <summary>
    /// Runs the built program in its own process (Avalonia can be set up once per process), under Xvfb when
    /// no display is set.
    /// </summary>
    static (int Code, string Output, string Error) RunProgram(params string[] args)
    {
        string directory = AppContext.BaseDirectory;
        // DOTNET_HOST_PATH is used when the test host sets it; otherwise "dotnet" is resolved from
        // PATH.
        string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        // PowerEngine.dll is started with the test project's runtimeconfig and deps files, so its
        // dependencies resolve from the test output folder.
        string[] command = [dotnet, "exec", "--runtimeconfig", Path.Combine(directory, "PowerEngine.Tests.runtimeconfig.json"),
            "--depsfile", Path.Combine(directory, "PowerEngine.Tests.deps.json"), Path.Combine(directory, "PowerEngine.dll"), .. args];
        // On Linux with no DISPLAY, xvfb-run -a wraps the command on a free virtual display.
        if (OperatingSystem.IsLinux() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) command = ["xvfb-run", "-a", .. command];
        var start = new ProcessStartInfo(command[0]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so paths containing spaces need no
        // quoting.
        foreach (string argument in command.Skip(1)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before waiting. Otherwise a full output pipe could
        // stall the child until the timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The child process gets 120 seconds.
        Assert.True(process.WaitForExit(120_000), "The preview did not finish.");
        return (process.ExitCode, output.Result, error.Result);
    }

    [Theory]
    [InlineData("factory", "a8duo")]
    [InlineData("bootsel", "ti99")]
    public void RenderPreviewWritesTheFactoryAndBootselImages(string view, string device)
    {
        // The layout file is derived from the image path: factory.png becomes factory.layout.json
        // next to it.
        string image = Path.Combine(Directory.CreateTempSubdirectory("power-engine-pico-preview-").FullName, view + ".png");
        var (code, output, error) = RunProgram("--render-preview", image, "--view", view, "--device", device);
        Assert.True(code == 0, error);
        // A PNG file starts with 0x89 followed by "PNG".
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(image).Take(4));
        using var layout = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(image, ".layout.json")));
        Assert.Equal(device, layout.RootElement.GetProperty("device").GetString());
        // The factory layout names the view under "mode"; the bootsel layout names it under
        // "kind".
        Assert.Equal(view, layout.RootElement.GetProperty(view == "factory" ? "mode" : "kind").GetString());
        // Standard output must also carry the device, as compact JSON.
        Assert.Contains("\"device\":\"" + device + "\"", output);
    }

    /// <summary>
    /// Builds a live a8duo report that the guard accepts. A non-empty key overrides one value, as
    /// in DuoStatus("PeerStateNumber", "0").
    /// </summary>
    static FirmwareReport DuoStatus(string key = "", string value = "")
    {
        var report = new FirmwareReport { Live = true };
        foreach (var (name, text) in new[]
        {
            ("Schema", "1"), ("Platform", "a8duo"), ("FirmwareVersion", PicoDuoPeerRepairGuard.Version),
            ("PeerVersion", PicoDuoPeerRepairGuard.Version), ("FirmwareBuild", PicoDuoPeerRepairGuard.RequiredA),
            ("PeerBuild", PicoDuoPeerRepairGuard.LegacyB), ("BootloaderAbi", "1"), ("RecoveryState", "ready"),
            ("PeerState", "ready"), ("PeerStateNumber", "6"), ("DeviceId", "E6616407E38D8C22"),
        }) report.Values[name] = text;
        // With the default empty key, the baseline report is returned unchanged.
        if (key.Length > 0) report.Values[key] = value;
        return report;
    }

    [Fact]
    public void RepairGuardAcceptsOnlyAReadyCheckedA65WithTheOlderLibraryB()
    {
        // Peer state numbers 6, 0 and empty all pass. Each pass must yield a proof carrying the
        // device id and the older Library B build.
        foreach (string peerState in new[] { "6", "0", "" })
        {
            var proof = PicoDuoPeerRepairGuard.ValidateNormal(DuoStatus("PeerStateNumber", peerState));
            Assert.Equal("E6616407E38D8C22", proof.DeviceId);
            Assert.Equal(PicoDuoPeerRepairGuard.LegacyB, proof.PeerBuild);
            PicoDuoPeerRepairGuard.ValidateProof(proof);
        }
        var offline = DuoStatus();
        offline.Live = false;
        // A missing report and a report that is not live are both refused with IOException.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateNormal(null));
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateNormal(offline));
        // Each pair changes one field from the accepted baseline, and each change alone must be
        // refused. DeviceId is tried twice: all zeros, and a serial one character short.
        foreach (var (key, value) in new[]
        {
            ("Platform", "a8pico"), ("FirmwareVersion", "1.6.67"), ("PeerVersion", "1.6.38"),
            ("FirmwareBuild", new string('a', 64)),
            // Library B already carries the repaired application.
            ("PeerBuild", PicoDuoPeerRepairGuard.TargetB), ("BootloaderAbi", "2"), ("RecoveryState", "updating"),
            ("PeerState", "missing"), ("PeerStateNumber", "3"), ("DeviceId", "0000000000000000"), ("DeviceId", "E6616407E38D8C2"),
        })
            Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateNormal(DuoStatus(key, value)));
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateProof(null));
        // A proof whose peer build is already TargetB is refused, just as in the normal check.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateProof(new PicoDuoPeerRepairNormalProof(
            "E6616407E38D8C22", PicoDuoPeerRepairGuard.RequiredA, PicoDuoPeerRepairGuard.TargetB, PicoDuoPeerRepairGuard.Version)));
    }

    [Fact]
    public void RepairGuardBindsOnlyTheSoleSelectedBoardAndTheExactRepairInputs()
    {
        var host = new FolderHost(Directory.CreateTempSubdirectory("power-engine-bootsel-").FullName);
        host.Connect("E6616407E38D8C23", "1023456789abcdef");
        var selected = host.List().Single();
        // With one board connected, binding returns the same root and identity that were selected.
        var bound = PicoDuoPeerRepairGuard.BindSole(host, selected);
        Assert.Equal((selected.Root, selected.Identity), (bound.Root, bound.Identity));
        // Same root but a different identity: the board there is not the one chosen, so binding
        // fails.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.BindSole(host, new PicoBootselVolume
            { Root = selected.Root, Identity = "RP2040:0000000000000000", BoardId = "RPI-RP2" }));
        // The other Duo board connected as well: the write could land on either.
        host.Connect("E6616407E38D8C22", "50436360607d561c");
        // Once a second board is connected, BindSole refuses even the volume it accepted before.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.BindSole(host, selected));

        // A zero-filled image of exactly FirmwareBytes is refused, so the right size alone does
        // not pass.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateFirmware(new byte[PicoDuoPeerRepairGuard.FirmwareBytes]));
        // A readback one byte short of ReadbackBytes is refused.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ValidateReadback(new byte[PicoDuoPeerRepairGuard.ReadbackBytes - 1]));
        string output = Path.Combine(Directory.CreateTempSubdirectory("power-engine-readback-").FullName, "b.bin");
        // The picotool argument list is compared exactly, with the given output path in the
        // middle.
        Assert.Equal(["save", "-r", "0x10000000", "0x1006a000", output, "-t", "bin", "--vid", "0x2e8a", "--pid", "0x0003"],
            PicoDuoPeerRepairGuard.ReadArguments(output));
        // A relative output path is refused, and so is an absolute path that already holds a file.
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ReadArguments("b.bin"));
        File.WriteAllText(output, "");
        Assert.Throws<IOException>(() => PicoDuoPeerRepairGuard.ReadArguments(output));
        // The picotool runtimes exist only for Windows and macOS.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            Assert.Throws<PlatformNotSupportedException>(() => new PicoDuoPeerRepairRecipe
            {
                Tools = [new PicoDuoPeerRepairToolRecipe { Runtime = "win-x64" }, new PicoDuoPeerRepairToolRecipe { Runtime = "osx-universal" }]
            }.CurrentTool());
    }

    /// <summary>
    /// The computer's view of Pico boards in BOOTSEL: each connected board is a folder named RPI-RP2… holding
    /// INFO_UF2.TXT. A copied UF2 restarts the board, so its drive goes away; after the eraser, the board comes
    /// back in BOOTSEL shortly after its absence was seen, under a new folder name, as a remount would.
    /// </summary>
    sealed class FolderHost(string root) : IPicoBootselHost, IPicoBootselBoundCopyHost
    {
        /// <summary>
        /// ParseBoardInfo reads BoardId from this text whenever a volume is inspected.
        /// </summary>
        const string Info = "UF2 Bootloader v3.0\r\nModel: Raspberry Pi RP2\r\nBoard-ID: RPI-RP2\r\n";

        /// <summary>
        /// A board's Drive is null while it is not mounted. Erasing marks a board that took the
        /// eraser and has not yet been mounted again.
        /// </summary>
        internal sealed class Board
        {
            internal string Serial = "", FlashId = "";
            internal string? Drive;
            internal bool Erasing;
            internal readonly List<(string Name, byte[] Bytes)> Received = [];
        }

        /// <summary>
        /// The gate guards the board list and the mount counter, because remounts run on
        /// thread-pool tasks. The lock is reentrant, so Mount may run inside Connect's lock.
        /// </summary>
        readonly object gate = new();
        readonly List<Board> boards = [];
        int mounts;

        internal Board Connect(string serial, string flashId)
        {
            var board = new Board { Serial = serial, FlashId = flashId };
            lock (gate) { boards.Add(board); Mount(board); }
            return board;
        }

        void Mount(Board board)
        {
            lock (gate)
            {
                // mounts++ == 0 is true only for the first mount. Example: later mounts see 1, 2 …
                // and produce "RPI-RP2 2", "RPI-RP2 3", so a returning board always gets a new
                // folder name.
                board.Drive = Path.Combine(root, mounts++ == 0 ? "RPI-RP2" : "RPI-RP2 " + mounts);
                Directory.CreateDirectory(board.Drive);
                File.WriteAllText(Path.Combine(board.Drive, "INFO_UF2.TXT"), Info);
            }
        }

        Board? At(string drive)
        {
            // Drives are compared as full paths. Unmounted boards have a null Drive and never
            // match.
            lock (gate) return boards.SingleOrDefault(board => board.Drive == Path.GetFullPath(drive));
        }

        /// <summary>
        /// Throws IOException when no board is mounted at the drive.
        /// </summary>
        internal string FlashIdAt(string drive) => (At(drive) ?? throw new IOException("The board left BOOTSEL.")).FlashId;

        public IReadOnlyList<PicoBootselVolume> List()
        {
            // Folders are listed in ordinal name order, and each one is inspected. A matching
            // folder that belongs to no board makes the whole listing throw.
            lock (gate) return Directory.EnumerateDirectories(root, "RPI-RP2*").Order(StringComparer.Ordinal).Select(Inspect).ToArray();
        }

        public PicoBootselVolume Inspect(string drive)
        {
            lock (gate)
            {
                var board = At(drive) ?? throw new IOException("No BOOTSEL board is mounted at " + drive + ".");
                return new PicoBootselVolume
                {
                    Root = board.Drive!, Identity = "RP2040:" + board.Serial,
                    BoardId = NativePicoBootselHost.ParseBoardInfo(File.ReadAllText(Path.Combine(board.Drive!, "INFO_UF2.TXT"))),
                };
            }
        }

        public bool Present(PicoBootselVolume volume)
        {
            lock (gate)
            {
                // Being asked whether a volume is present is what brings an erased board back. The
                // board is mounted again 300 ms later on the thread pool; Erasing is cleared
                // first, so the remount is scheduled once.
                var erased = boards.SingleOrDefault(board => board is { Drive: null, Erasing: true } && "RP2040:" + board.Serial == volume.Identity);
                if (erased != null)
                {
                    erased.Erasing = false;
                    _ = Task.Delay(300).ContinueWith(_ => Mount(erased), TaskScheduler.Default);
                }
                // Present is true only if the same board identity is still mounted at that root.
                return At(volume.Root) is { } present && "RP2040:" + present.Serial == volume.Identity;
            }
        }

        public void Copy(PicoBootselVolume volume, byte[] uf2, string destination) => CopyBound(volume, uf2, destination, null);

        public void CopyBound(PicoBootselVolume volume, byte[] uf2, string destination, Action? beforeFirstByte)
        {
            lock (gate)
            {
                var board = At(volume.Root);
                // The identity is checked again under the lock before anything is written.
                if (board == null || "RP2040:" + board.Serial != volume.Identity) throw new IOException("The BOOTSEL board changed.");
                // The callback runs under the lock after the identity check and before the file is
                // written.
                beforeFirstByte?.Invoke();
                File.WriteAllBytes(Path.Combine(board.Drive!, destination), uf2);
                board.Received.Add((destination, uf2));
                // Removing the folder models the restart. Only the eraser sets Erasing, so after
                // the install the board stays away.
                Directory.Delete(board.Drive!, true);
                board.Drive = null;
                board.Erasing = destination == "MPE-ERASE.uf2";
            }
        }
    }

    /// <summary>Gives the Duo flow the flash identity of the board mounted at the selected drive.</summary>
    sealed class FlashIdReader(FolderHost host) : IPicoFactoryUidReader
    {
        public Task<PicoBootselVolume> BindAsync(IPicoBootselHost bootsel, PicoBootselVolume selected, CancellationToken cancel)
        {
            // The reader inspects the selected drive again and adds the flash id FolderHost holds
            // for the board mounted there.
            var volume = bootsel.Inspect(selected.Root);
            volume.PhysicalIdentity = host.FlashIdAt(selected.Root);
            return Task.FromResult(volume);
        }
    }
}
