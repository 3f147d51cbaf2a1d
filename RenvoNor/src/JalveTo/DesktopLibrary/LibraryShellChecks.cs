/*
 * Builds a real owner window and LibraryShell, records every LibraryAction the shell raises
 * through ActionRequested, and drives it the way a user would: it finds controls by automation
 * name or button tag, raises Click events, sets check boxes and search text, and pushes new
 * snapshots with Show. Each step is then checked against the recorded actions or the visible
 * controls. The review and report windows are built from the same shell. Every window the checks
 * create is closed at the end, whether they pass or fail.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
namespace JalveTo.DesktopLibrary;

/// <summary>
/// Self-checks of the shell's own rules (platform switcher, cards, details, busy state, review,
/// report), run by the desktop self-test on a shell fed with a synthetic snapshot. The first
/// failed requirement throws InvalidDataException; Run returns how many requirements passed.
/// </summary>
public static class LibraryShellChecks
{
    public static int Run()
    {
        int checks = 0;
        void Require(bool value, string message)
        {
            // Require counts a requirement only after it holds, so checks counts the requirements
            // passed before any failure.
            if (!value) throw new InvalidDataException(message);
            checks++;
        }
        var owner = new Window();
        // Every created window joins this list, so the finally block can close the review and
        // report windows even when a later requirement throws.
        var windows = new List<Window> { owner };
        try
        {
            var actions = new List<LibraryAction>();
            var shell = new LibraryShell(owner);
            // Later checks read actions.Last(), so each one sees only the request made by the step
            // just before it.
            shell.ActionRequested += actions.Add;
            // Single throws when no control, or more than one, carries the name, so a missing or
            // doubled automation name also fails the run.
            T Named<T>(string name) where T : Control => shell.GetLogicalDescendants().OfType<T>().Single(control => AutomationProperties.GetName(control) == name);
            Button Tagged(string text) => shell.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Tag, text));
            void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // A card's id comes from its Border's Tag, read in display order across every
            // WrapPanel under the library panel.
            string[] Cards() => Named<StackPanel>("Game library").Children.OfType<WrapPanel>().SelectMany(grid => grid.Children.OfType<Border>()).Select(card => (string)card.Tag!).ToArray();

            // 3L << 20 is 3 MB; pending's 1L << 20 is 1 MB and marked partial, which the size-text
            // check below relies on.
            var ready = new LibraryCard { Id = "ready", Title = "Ready Arcade", Category = "Arcade Games", FilesReady = true, CanToggleInclude = true, EstimatedBytes = 3L << 20 };
            var pending = new LibraryCard
            {
                Id = "pending", Title = "Pending Adventure", Category = "Sierra Games", RequiresFiles = true, CanLocateFiles = true,
                SourcePath = "/originals/old", PendingSourcePath = "/originals/new", EstimatedBytes = 1L << 20, EstimateIsPartial = true
            };
            var featured = new LibraryCard { Id = "featured", Title = "Featured Runtime", Category = "Arcade Games", FeaturedPriority = -300, IsNew = true, FilesReady = true, CanToggleInclude = true };
            // The space report is consistent: 64 MB free before, minus a 4 MB write, leaves 60 MB
            // free after.
            var idle = new LibrarySnapshot
            {
                Targets = [new("teensy", "TeensyROM+"), new("a8pico", "A8PicoCart/PicoDuo")], ActiveTargetId = "teensy",
                Games = [ready, pending, featured], CanPrepare = true, DestinationTitle = "Check storage",
                SpaceReport = new() { FreeBeforeBytes = 64L << 20, EstimatedWriteBytes = 4L << 20, FreeAfterBytes = 60L << 20, WorkingBytes = 64 << 10, Note = "Check note" }
            };
            shell.Show(idle);

            Click(Named<Button>("A8PicoCart/PicoDuo, platform"));
            Require(actions.Last() == new LibraryAction("target", "a8pico"), "A platform tab must ask for its own target id.");
            // Setting IsChecked raises the toggle's request, but no new snapshot follows, so the
            // next check expects the box back at false and only two actions so far: target, then
            // include.
            Named<CheckBox>("Include Ready Arcade").IsChecked = true;
            Require(actions.Last() == new LibraryAction("include", "ready", true), "The include toggle must report the game and its wanted state.");
            Require(Named<CheckBox>("Include Ready Arcade").IsChecked == false && actions.Count == 2, "An include the owner did not apply must show the unchanged state again, without asking twice.");
            Require(!Named<CheckBox>("Include Pending Adventure").IsEnabled, "A game that cannot be toggled must show a disabled include toggle.");
            Require(Cards().SequenceEqual(["featured", "ready", "pending"]), "Featured games lead the library and every game appears once.");
            // The text "  adventure " must match only "Pending Adventure" once it is trimmed and
            // compared without regard to case.
            Named<TextBox>("Find a game").Text = "  adventure ";
            Require(Cards().SequenceEqual(["pending"]), "The search box must filter cards by title, ignoring case and outer spaces.");
            // The search is cleared so later steps see every card.
            Named<TextBox>("Find a game").Text = "";

            shell.ShowDetails("pending");
            Click(Tagged("Keep previous files"));
            Require(actions.Last() == new LibraryAction("discard-pending", "pending"), "Details must offer to keep the previous files of a pending choice.");
            Click(Tagged("Change game files…"));
            Require(actions.Last() == new LibraryAction("locate", "pending"), "Details must offer to change the game files.");
            Click(Named<Button>("Pending Adventure edition"));
            Require(actions.Last() == new LibraryAction("game-options", "pending"), "Details must open the game's edition options.");
            // Only ActiveTargetId changes, yet the details page opened above must be gone.
            shell.Show(idle with { ActiveTargetId = "a8pico" });
            Require(!shell.GetLogicalDescendants().OfType<Button>().Any(button => Equals(button.Tag, "Keep previous files")), "Changing platform must close the details page.");

            shell.Show(idle with { Busy = true, CanCancel = true });
            Require(!Named<Button>("TeensyROM+, platform").IsEnabled && !Tagged("Prepare").IsVisible && Tagged("Cancel").IsVisible, "Busy work must freeze the tabs and replace Prepare with Cancel.");
            Click(Tagged("Cancel"));
            Require(actions.Last().Kind == "cancel", "Cancel must reach the owner.");
            // The Cancel button is expected to read "Cancelling…" and be disabled once the
            // snapshot says cancellation was requested.
            shell.Show(idle with { Busy = true, CanCancel = true, CancellationRequested = true });
            Require(!Tagged("Cancelling…").IsEnabled, "A requested cancellation must show a disabled Cancelling state.");
            // There are three cases. A lone game that is not included gives false. The same game
            // gives true when AllowEmptyPreparation is set. It also gives true once the game is
            // included.
            Require(!LibraryShell.CanStart(idle with { Games = [ready] }) && LibraryShell.CanStart(idle with { Games = [ready], AllowEmptyPreparation = true }) && LibraryShell.CanStart(idle with { Games = [ready with { Included = true }] }),
                "Prepare needs an included game unless empty preparation is allowed.");
            // Pending's 1 MB estimate is partial, so it must read "At least 1 MB". A null estimate
            // must read "Size unknown until prepared".
            Require(LibraryShell.SizeText(pending) == "At least 1 MB" && LibraryShell.SizeText(ready with { EstimatedBytes = null }) == "Size unknown until prepared",
                "Partial and unknown sizes must not look precise.");

            var review = shell.CreateReviewWindow(idle with { Games = [ready with { Included = true }] });
            windows.Add(review);
            // Null texts become "" so Contains can scan every TextBlock.
            string[] reviewTexts = review.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();
            // "About 4 MB" is expected from the space report's EstimatedWriteBytes of 4L << 20.
            Require(reviewTexts.Contains("Free before") && reviewTexts.Contains("Free after") && reviewTexts.Contains("About 4 MB") && reviewTexts.Contains("Ready Arcade"),
                "The review must list the included games and the space before and after.");
            var report = new LibraryPreparationReport
            {
                Outcome = "failed", Summary = "Check summary", Destination = "", Target = "Check target", Log = "",
                StartedAt = DateTimeOffset.Now, FinishedAt = DateTimeOffset.Now, Items = [new() { Title = "Check title", Status = "Failed", Detail = "Check detail", OutputPath = "" }]
            };
            var reportWindow = shell.CreateReportWindow(report);
            windows.Add(reportWindow);
            string[] reportTexts = reportWindow.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();
            // Heading is derived from Outcome. The checks cover failed, completed and cancelled
            // through with-copies of one report.
            Require(report.Heading == "Preparation failed" && (report with { Outcome = "completed" }).Heading == "Preparation complete" && (report with { Outcome = "cancelled" }).Heading == "Preparation cancelled",
                "The report heading must follow its outcome.");
            Require(reportTexts.Contains(report.Heading) && reportTexts.Contains("Check summary") && reportTexts.Contains("Check title"), "The report must show its heading, summary and titles.");
            // The third case needs a numeric comparison. As plain strings "2.3.9" sorts after
            // "2.3.19", but as version numbers 9 is less than 19, so the 2.3.19 notes are still
            // unread.
            Require(LibraryReleaseNews.IsUnread("", "2.3.19") && !LibraryReleaseNews.IsUnread("2.3.19", "2.3.19") && LibraryReleaseNews.IsUnread("2.3.9", "2.3.19"),
                "Release notes are unread until the running version's notes are read, comparing versions by number.");
        }
        finally
        {
            foreach (var window in windows) window.Close();
        }
        // Reached only when every requirement held.
        return checks;
    }
}
