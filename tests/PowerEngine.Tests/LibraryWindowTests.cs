/*
 * Drives the library window headlessly. Controls are found by automation name, by Tag or by button
 * content in the logical tree, and buttons are pressed by raising Click events directly rather
 * than by simulating input. Dialogs open through the UI dispatcher, so Dialog pumps queued jobs
 * until the expected owned window appears. Most tests use DesktopWindow with a shared test profile
 * whose saved state carries over between windows. Tests that change saved choices undo them before
 * finishing, and every window is closed in a finally block.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;
using RenvoNor;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// The library window's jobs that go through its LibraryShell: the platform tabs, include and
/// exclude, a title's details and edition, Prepare's review, Cancel while busy, the preparation
/// report, the application menu and the shell's own checks.
/// </summary>
public class LibraryWindowTests
{
    /// <summary>
    /// Assert.IsType fails unless the window's content is exactly a LibraryShell, and it returns
    /// the shell typed.
    /// </summary>
    static LibraryShell Shell(DesktopWindow window) => Assert.IsType<LibraryShell>(window.Content);

    /// <summary>
    /// Single fails if no control of type T, or more than one, carries that automation name, so
    /// names must be unique within root.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(control => AutomationProperties.GetName(control) == name);

    /// <summary>
    /// The Tag is compared with Equals, so a string tag matches by value; Single demands exactly
    /// one such button.
    /// </summary>
    static Button Tagged(Control root, string tag) =>
        root.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Tag, tag));

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A TextBlock with null Text is reported as an empty string, so callers can use StartsWith
    /// without a null check.
    /// </summary>
    static string[] Texts(Control root) => root.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();

    /// <summary>The game ids of the cards in the shell's "Game library" panel, in display order.</summary>
    static string[] CardIds(LibraryShell shell) =>
        Named<StackPanel>(shell, "Game library").Children.OfType<WrapPanel>()
            .SelectMany(grid => grid.Children.OfType<Border>()).Select(card => (string)card.Tag!).ToArray();

    /// <summary>Runs the dispatcher until owner owns a window with the given title (10 s at most).</summary>
    static Window Dialog(Window owner, string? title = null)
    {
        // Polls every 5 ms and pumps dispatcher jobs between checks; with no title, any owned
        // window ends the wait. After ten seconds it stops, and the Single below throws if no
        // matching window, or more than one, is open.
        var clock = Stopwatch.StartNew();
        while (!owner.OwnedWindows.Any(window => title is null || window.Title == title) && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        return owner.OwnedWindows.Single(window => title is null || window.Title == title);
    }

    static void Close(Window window)
    {
        window.Close();
        // Pumps the dispatcher so the close has been processed before the test goes on.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void WindowOpensWithThePlatformTabsAndRemembersTheChosenTab()
    {
        var window = new DesktopWindow();
        DesktopWindow? reopened = null;
        try
        {
            var shell = Shell(window);
            // Platform tabs are the buttons whose automation name ends in ", platform". The
            // expected array fixes both which tabs exist and their order.
            string?[] tabs = shell.GetLogicalDescendants().OfType<Button>().Select(AutomationProperties.GetName)
                .Where(name => name?.EndsWith(", platform", StringComparison.Ordinal) == true).ToArray();
            Assert.Equal(new[] { "TeensyROM+, platform", "Teensy ROM + C128, platform", "Kung Fu Flash 2, platform", "A8PicoCart/PicoDuo, platform",
                "RAD, platform", "TI-99/4A + PicoPEB, platform", "PiCOLECO, platform", "A5200Pico, platform" }, tabs);

            Click(Named<Button>(shell, "Teensy ROM + C128, platform"));
            Assert.Equal("teensy128", window.LibraryState.ActiveTargetId);
            string[] shown = CardIds(shell);
            Assert.NotEmpty(shown);
            // Both sides are sorted, so this compares the set of ids, not the display order.
            Assert.Equal(EmbeddedCatalog.Titles().Where(title => title.Supports("teensy128")).Select(title => title.Id).Order(), shown.Order());

            // A second window reads the saved settings, so this confirms that the tab choice was
            // persisted.
            reopened = new DesktopWindow();
            Assert.Equal("teensy128", reopened.LibraryState.ActiveTargetId);
        }
        finally
        {
            // The reopened window saves on closing, so it closes before the first one restores the
            // shared test profile's ordinary tab.
            reopened?.Close();
            Click(Named<Button>(Shell(window), "TeensyROM+, platform"));
            window.Close();
        }
    }

    [AvaloniaFact]
    public void IncludingAndExcludingATitleIsSaved()
    {
        var window = new DesktopWindow();
        try
        {
            var shell = Shell(window);
            Click(Named<Button>(shell, "TeensyROM+, platform"));
            // Picks the first card that can be toggled and is not yet included, so the test works
            // whatever the profile holds; First throws if none qualifies.
            var card = window.LibraryState.Games.First(item => item.CanToggleInclude && !item.Included);

            // Setting IsChecked alone is enough: both the card state and the settings file change,
            // as the reload from disk confirms.
            Named<CheckBox>(shell, "Include " + card.Title).IsChecked = true;
            Assert.True(window.LibraryState.Games.Single(item => item.Id == card.Id).Included);
            Assert.Contains(card.Id, SettingsStore.Load(SettingsStore.SettingsPath).Devices["teensy"].SelectedEntries);

            // Unchecking reverses both changes and leaves the profile as it was.
            Named<CheckBox>(shell, "Include " + card.Title).IsChecked = false;
            Assert.False(window.LibraryState.Games.Single(item => item.Id == card.Id).Included);
            Assert.DoesNotContain(card.Id, SettingsStore.Load(SettingsStore.SettingsPath).Devices["teensy"].SelectedEntries);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void DetailsOpenFromTheCardAndShowTheTitlesEdition()
    {
        var window = new DesktopWindow(preview: true);
        window.Show();
        try
        {
            var shell = Shell(window);
            var card = window.LibraryState.Games.First();
            // The catalogue entry supplies the expected dialog title and description for the
            // "teensy" target.
            var title = EmbeddedCatalog.Titles().Single(item => item.Id == card.Id && item.Supports("teensy"));
            Click(Named<Button>(shell, card.Title + " details"));
            Click(Named<Button>(shell, card.Title + " edition"));

            var edition = Dialog(window);
            Assert.Equal(LibrarySummary.TitleFor(title, "teensy") + " edition", edition.Title);
            Assert.Contains(LibrarySummary.DescriptionFor(title, "teensy"), edition.GetLogicalDescendants().OfType<TextBox>().Single().Text);
            Close(edition);

            Click(Tagged(shell, "Back to library"));
            // After Back to library, the edition button is no longer in the logical tree.
            Assert.DoesNotContain(shell.GetLogicalDescendants().OfType<Button>(), button => AutomationProperties.GetName(button) == card.Title + " edition");
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void ReviewListsTheSelectionWithSpaceBeforeAndAfter()
    {
        var window = new DesktopWindow(preview: true);
        var review = window.CreateEstimateReviewPreview();
        try
        {
            string[] texts = Texts(review);
            Assert.Contains("Free before", texts);
            Assert.Contains("Free after", texts);
            Assert.Contains("64 MB", texts);
            Assert.Contains(texts, text => text.StartsWith("About ", StringComparison.Ordinal));
            // Cards with a partial or zero estimate are skipped; up to three of the others must
            // each appear as a text starting with their title.
            foreach (var card in window.LibraryState.Games.Where(card => card.EstimatedBytes > 0 && !card.EstimateIsPartial).Take(3))
                Assert.Contains(texts, text => text.StartsWith(card.Title, StringComparison.Ordinal));
        }
        finally { review.Close(); window.Close(); }
    }

    [AvaloniaFact]
    public void PrepareAsksForTheReviewAndOnlyItsConfirmationPrepares()
    {
        var owner = new Window();
        // A bare Window hosts a new LibraryShell, so the test records only the actions the shell
        // raises, with no DesktopWindow behind it.
        var shell = new LibraryShell(owner);
        owner.Content = shell;
        owner.Show();
        var actions = new List<LibraryAction>();
        shell.ActionRequested += actions.Add;
        try
        {
            // The snapshot has one included game of 1 << 20 = 1,048,576 bytes and has Prepare
            // enabled, so the Prepare button opens the review.
            shell.Show(new LibrarySnapshot
            {
                Targets = [new("teensy", "TeensyROM+")], ActiveTargetId = "teensy", CanPrepare = true, SpaceReport = new(),
                Games = [new LibraryCard { Id = "one", Title = "One", Included = true, EstimatedBytes = 1 << 20 }]
            });
            Click(Tagged(shell, "Prepare"));
            // Cancelling the review must raise no action at all.
            Click(Tagged(Dialog(owner, "Review preparation"), "Cancel"));
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(actions);

            Click(Tagged(shell, "Prepare"));
            Click(Tagged(Dialog(owner, "Review preparation"), "Prepare"));
            Dispatcher.UIThread.RunJobs();
            // Only the confirmed review raises anything, and it raises exactly one "prepare"
            // action with a null second value.
            Assert.Equal(new[] { new LibraryAction("prepare", null) }, actions);
        }
        finally { owner.Close(); }
    }

    [AvaloniaFact]
    public void CancelWhileBusyReachesTheOperationAndShowsCancelling()
    {
        var window = new DesktopWindow(preview: true);
        var shell = Shell(window);
        // Puts the window into the busy state that the asserts below rely on: Prepare hidden and
        // the platform tabs disabled.
        window.SetPreparationPreviewState(false);
        try
        {
            Assert.False(Tagged(shell, "Prepare").IsVisible);
            Assert.False(Named<Button>(shell, "TeensyROM+, platform").IsEnabled);
            Click(Tagged(shell, "Cancel"));
            Assert.True(window.LibraryState.CancellationRequested);
            // After the request, a button tagged "Cancelling…" is present and disabled.
            Assert.False(Tagged(shell, "Cancelling…").IsEnabled);
        }
        finally { window.ClearPreparationPreviewState(); window.Close(); }
    }

    [AvaloniaFact]
    public void ReportShowsTheOutcomeAndOpensTheActivityLog()
    {
        var window = new DesktopWindow(preview: true);
        window.Show();
        // An empty Destination is what leaves Open destination disabled below, and the "failed"
        // Outcome yields the heading "Preparation failed".
        var report = new LibraryPreparationReport
        {
            Outcome = "failed", Summary = "One game could not be prepared.", Destination = "", Target = "TeensyROM+",
            StartedAt = DateTimeOffset.Now.AddMinutes(-1), FinishedAt = DateTimeOffset.Now, Log = "fixture log",
            Items =
            [
                new() { Title = "First game", Status = "Prepared", Detail = "Prepared locally.", OutputPath = "" },
                new() { Title = "Second game", Status = "Failed", Detail = "See the activity log.", OutputPath = "" }
            ]
        };
        var dialog = window.CreatePreparationReportPreview(report);
        try
        {
            dialog.Show(window);
            string[] texts = Texts(dialog);
            Assert.Contains("Preparation failed", texts);
            Assert.Contains(report.Summary, texts);
            Assert.Contains("Second game", texts);
            Assert.Contains("Failed", texts);
            Assert.False(Tagged(dialog, "Open destination").IsEnabled);

            // The Activity log button opens a window of that title owned by the main window;
            // Dialog fails the test if it never appears.
            Click(Tagged(dialog, "Activity log"));
            Close(Dialog(window, "Activity log"));
        }
        finally { dialog.Close(); window.Close(); }
    }

    [AvaloniaFact]
    public void ApplicationMenuCarriesTheProductsAbout()
    {
        Assert.Equal("JalveTo Power Engine for 8-Bits", Application.Current!.Name);
        Assert.Equal(new[] { "About JalveTo Power Engine for 8-Bits" }, NativeMenu.GetMenu(Application.Current)!.Items.OfType<NativeMenuItem>().Select(item => item.Header));
    }

    /// <summary>
    /// Run returns a count, and the test asserts only that it is positive.
    /// </summary>
    [AvaloniaFact]
    public void ShellChecksPass() => Assert.True(LibraryShellChecks.Run() > 0);
}
