using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// The library window's Help dialog and the texts it opens, the options window, the activity log with the
/// restored last report, and the --render-preview mode.
/// </summary>
public class WindowTests
{
    /// <summary>Pumps the dispatcher until the window owns a dialog that matches, and returns it.</summary>
    static Window Dialog(Window owner, Func<Window, bool> match)
    {
        var clock = Stopwatch.StartNew();
        Window? found;
        while ((found = owner.OwnedWindows.FirstOrDefault(match)) is null && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        return found ?? throw new Xunit.Sdk.XunitException("No dialog opened; open: " + string.Join(", ", owner.OwnedWindows.Select(window => window.Title)));
    }

    static Window Dialog(Window owner, string title) => Dialog(owner, window => window.Title == title);

    /// <summary>A button's text, also when its content is a panel (What's New carries a badge).</summary>
    static string Label(Button button) =>
        button.Content as string ?? (button.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";

    static Button[] Buttons(ILogical root) => root.GetLogicalDescendants().OfType<Button>().ToArray();

    static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks one of the library shell's own buttons, found by its Tag.</summary>
    static void Shell(DesktopWindow window, string tag) => Click(Buttons(window).Single(button => Equals(button.Tag, tag)));

    static string Text(Window dialog) => dialog.GetLogicalDescendants().OfType<TextBox>().First().Text ?? "";

    static void Close(Window dialog)
    {
        dialog.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Opens Help from the toolbar, clicks one entry and returns the dialog that entry opens.</summary>
    static Window FromHelp(DesktopWindow window, string entry, Func<Window, bool> opened)
    {
        Shell(window, "Help");
        Click(Buttons(Dialog(window, "Power Engine Help")).Single(button => Label(button) == entry));
        return Dialog(window, opened);
    }

    [AvaloniaFact]
    public void HelpOpensEachOfItsTextsAndAbout()
    {
        var window = new DesktopWindow(true, _ => Task.CompletedTask);
        window.Show();
        try
        {
            // F1 opens the same Help dialog as the toolbar; Close only closes it.
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F1 });
            var help = Dialog(window, "Power Engine Help");
            // The BOOTSEL entry is offered only on Pico cartridges, not on the TeensyROM+ tab.
            Assert.DoesNotContain(Buttons(help), button => Label(button) == "What is BOOTSEL? See the button…");
            Click(Buttons(help).Single(button => Label(button) == "Close"));
            Assert.Empty(window.OwnedWindows);

            var started = FromHelp(window, "Getting Started…", dialog => dialog.Title == "Getting Started");
            Assert.Contains("Choose Options to select Game storage.", Text(started));
            Close(started);

            // Reading What's New marks the release news read.
            var news = FromHelp(window, "What's New…", dialog => dialog.Title == "What's New in Power Engine " + DesktopInfo.DisplayVersion);
            Assert.Contains("Street Fighter II Champion Edition", Text(news));
            Close(news);
            Assert.False(window.LibraryState.HasUnreadNews);

            var usage = FromHelp(window, "Using Power Engine…", dialog => dialog.Title == "Using Power Engine");
            Assert.StartsWith("1. Back up important files", Text(usage));
            Close(usage);

            var picoleco = FromHelp(window, "PiCOLECO mouse & SGM support…", dialog => dialog.Title == "PiCOLECO mouse & SGM support");
            Assert.Equal(DesktopInfo.PiColecoMouseAndSgmHelp, Text(picoleco));
            Assert.Equal(new[] { "Mouse connection photos", "View the mouse adapter", "Close" }, Buttons(picoleco).Select(Label));
            Close(picoleco);

            var about = FromHelp(window, "About Power Engine…", dialog => dialog.Title == "About Brightwood Power Engine for 8-Bits");
            Assert.Contains(about.GetLogicalDescendants().OfType<TextBlock>(),
                text => text.Text == "Version " + DesktopInfo.DisplayVersion + " · " + DesktopUpdateService.CurrentRid);
            Close(about);

            window.SelectTarget("picoleco");
            var bootsel = FromHelp(window, "What is BOOTSEL? See the button…", dialog => dialog.Title == "BOOTSEL: the button inside your cartridge");
            Close(bootsel);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void OptionsWindowListsStorageAndFirmwareAndKeepsTheHamsterOSChoice()
    {
        string root = Directory.CreateTempSubdirectory("power-engine-window-").FullName;
        var card = new CardTarget { Root = root, Label = "TEENSY SD", Identity = "window-test-card", FreeBytes = 8L << 30, TotalBytes = 16L << 30 };
        var window = new DesktopWindow(true, _ => Task.CompletedTask, () => [card]);
        window.Show();
        try
        {
            Shell(window, "Options…");
            var options = Dialog(window, "Cartridge & firmware options");
            var lists = options.GetLogicalDescendants().OfType<ComboBox>().ToArray();
            var storage = lists.Single(list => list.PlaceholderText == "Choose storage");
            var firmware = lists.Single(list => list != storage);
            Assert.Same(card, Assert.Single(storage.ItemsSource!.Cast<object>()));
            Assert.Equal(new AppController(true).GetFirmwareOptions("teensy").Select(option => option.Id),
                firmware.ItemsSource!.Cast<FirmwareOption>().Select(option => option.Id));

            // The storage chosen here becomes the library's destination.
            storage.SelectedItem = card;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(card.ToString(), window.LibraryState.DestinationTitle);

            // The HamsterOS checkbox is the preparation's desktop choice, both ways.
            var desktop = options.GetLogicalDescendants().OfType<CheckBox>().Single(box => box.Content is string text && text.StartsWith("HamsterOS"));
            Assert.True(desktop.IsEnabled);
            desktop.IsChecked = false;
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("HamsterOS is unchecked.", window.LibraryState.PreparationDescription);
            desktop.IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Include HamsterOS.", window.LibraryState.PreparationDescription);

            Click(Buttons(options).Single(button => Label(button) == "Done"));
            Assert.Empty(window.OwnedWindows);
        }
        finally { window.Close(); Directory.Delete(root, true); }
    }

    static string Reports => Path.Combine(SettingsStore.DirectoryPath, "Reports");

    [AvaloniaFact]
    public void LastReportIsRestoredIntoStatusActivityLogAndReportWindow()
    {
        var report = new LibraryPreparationReport
        {
            Outcome = "failed", Summary = "1 of 2 selections failed.", Destination = "/media/TEENSY", Target = "TeensyROM+",
            StartedAt = DateTimeOffset.Now.AddMinutes(-2), FinishedAt = DateTimeOffset.Now, Log = "10:00:00  Converting Monkey Island… failed",
            Items = [new LibraryPreparationItem { Title = "Monkey Island", Status = "Failed", Detail = "Missing files: DISK1.LEC", OutputPath = "" }],
        };
        Directory.CreateDirectory(Reports);
        File.WriteAllText(Path.Combine(Reports, "latest.json"), JsonSerializer.Serialize(report));
        DesktopWindow? window = null, second = null;
        try
        {
            window = new DesktopWindow();
            window.Show();
            Assert.Equal(report.Summary, window.LibraryState.Report!.Summary);
            Assert.True(window.LibraryState.HasFailureLog);
            Assert.Equal(report.Heading + ". " + report.Summary, window.LibraryState.Status);

            Shell(window, "Last report");
            var shown = Dialog(window, dialog => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == report.Summary));
            Close(shown);

            // The activity log holds the restored log; Clear log empties it for the next opening.
            Shell(window, "Activity log");
            var log = Dialog(window, "Activity log");
            Assert.Contains(report.Log, Text(log));
            Click(Buttons(log).Single(button => Label(button) == "Clear log"));
            Close(log);
            Shell(window, "Activity log");
            log = Dialog(window, "Activity log");
            Assert.Equal("No activity yet.", Text(log));
            Close(log);

            // A saved report missing its fields is not shown; the log says why.
            File.WriteAllText(Path.Combine(Reports, "latest.json"), "{\"Outcome\":\"completed\"}");
            second = new DesktopWindow();
            second.Show();
            Assert.Null(second.LibraryState.Report);
            Assert.True(second.LibraryState.HasFailureLog);
            Shell(second, "Activity log");
            log = Dialog(second, "Activity log");
            Assert.Contains("The previous preparation report could not be restored: The saved preparation report is incomplete.", Text(log));
            Close(log);
        }
        finally
        {
            window?.Close();
            second?.Close();
            Directory.Delete(Reports, true);
        }
    }

    /// <summary>
    /// The preview sets Avalonia up for itself (UsePlatformDetect, SetupWithoutStarting), which Avalonia allows
    /// once per process and the test process has already done, so the image is rendered by the built program
    /// in a process of its own (under the test run's display). The refusal comes before that setup and is
    /// checked in process.
    /// </summary>
    [Fact]
    public void RenderPreviewWritesImageAndLayoutAndRefusesExistingOutput()
    {
        string folder = Directory.CreateTempSubdirectory("power-engine-preview-").FullName;
        string output = Path.Combine(folder, "library.png");
        string layout = Path.Combine(folder, "library.layout.json");
        try
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PowerEngine.exe" : "PowerEngine"))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                ArgumentList = { "--render-preview", output, "--device", "teensy", "--theme", "light" },
            };
            using (var process = Process.Start(start)!)
            {
                Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "The preview did not finish.");
                Assert.True(process.ExitCode == 0, "Preview failed: " + error);
                _ = standardOutput.Result;
            }
            byte[] image = File.ReadAllBytes(output);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image[..4]);
            using (var document = JsonDocument.Parse(File.ReadAllText(layout)))
            {
                Assert.True(document.RootElement.GetProperty("ok").GetBoolean());
                Assert.Equal("teensy", document.RootElement.GetProperty("target").GetString());
                Assert.Equal(EmbeddedCatalog.Titles().Count(title => title.Supports("teensy")), document.RootElement.GetProperty("gameCount").GetInt32());
            }

            // An existing image or an existing layout file is refused, and nothing is rewritten.
            var refused = Assert.Throws<IOException>(() => DesktopPreview.Render(["--render-preview", output]));
            Assert.Equal("Use fresh preview and layout output paths.", refused.Message);
            Assert.Equal(image, File.ReadAllBytes(output));
            File.Delete(output);
            Assert.Throws<IOException>(() => DesktopPreview.Render(["--render-preview", output]));
            Assert.False(File.Exists(output));
        }
        finally { Directory.Delete(folder, true); }
    }
}
