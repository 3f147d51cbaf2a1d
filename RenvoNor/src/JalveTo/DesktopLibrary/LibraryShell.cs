/*
 * Builds the library window's content once in the constructor and then redraws it from immutable
 * LibrarySnapshot records passed to Show, keeping the last one as the reference for filtering,
 * details and Prepare. Each call to Show compares the new snapshot with the previous one and
 * rebuilds tabs, cards and the details page only when their data or the busy state changed. User
 * input becomes LibraryAction values raised through ActionRequested, except Prepare and Last
 * report, which first open a dialog here. The review and report dialogs are built from static
 * helpers shared with the main view, so buttons and text look alike everywhere.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace JalveTo.DesktopLibrary;

/// <summary>
/// The library window's content: product header and toolbar, platform tabs, the game cards of the
/// active platform, a details page for one game, and the status bar with Prepare and Cancel. The
/// shell only renders snapshots and reports what the user asks for through ActionRequested; the
/// owner window decides what each action does.
/// </summary>
public sealed class LibraryShell : UserControl
{
    /// <summary>
    /// Brush for failed checks, experimental notes, failed report items and a failed report
    /// heading.
    /// </summary>
    private static readonly IBrush Error = Brush.Parse("#A13729");
    /// <summary>
    /// Path data for the optional icons of MakeButton, looked up by the name passed as its icon
    /// argument.
    /// </summary>
    private static readonly Dictionary<string, string> Icons = new(StringComparer.Ordinal)
    {
        ["folder"] = "M2,5 L9,5 L11,7 L22,7 L22,19 L2,19 Z",
        ["update"] = "M11,3 L13,3 L13,13 L16.6,9.4 L18,10.8 L12,16.8 L6,10.8 L7.4,9.4 L11,13 Z M4,18 L20,18 L20,20 L4,20 Z",
        ["prepare"] = "M7,4 L19,12 L7,20 Z"
    };
    /// <summary>
    /// Parent of the review and report dialogs opened by PrepareAsync and ShowReportAsync.
    /// </summary>
    private readonly Window owner;
    private readonly Image logo = new() { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock productTitle = Text("", 20, bold: true);
    private readonly TextBlock version = Text("", 12, LibraryTheme.Secondary);
    private readonly Button scan = MakeButton("Scan folder…", "folder", false);
    private readonly Button updates = MakeButton("Check for updates", "update", false);
    private readonly Button help = MakeButton("Help");
    private readonly Button support = MakeButton("Buy Me a Coffee");
    private readonly WrapPanel tabs = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock librarySubtitle = Text("", 13, LibraryTheme.Secondary);
    private readonly TextBlock targetNotice = Text("", 13);
    private readonly TextBlock destinationTitle = Text("", 13, bold: true);
    private readonly TextBlock destinationSubtitle = Text("", 12, LibraryTheme.Secondary);
    private readonly Button destination = new() { HorizontalContentAlignment = HorizontalAlignment.Left, MinWidth = 220 };
    private readonly Button options = MakeButton("Options…");
    private readonly TextBox search = new() { Watermark = "Find a game", Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly StackPanel library = new() { Margin = new Thickness(24, 8, 10, 24) };
    private readonly ScrollViewer libraryScroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly DockPanel libraryView = new();
    private readonly StackPanel details = new() { Margin = new Thickness(24), Spacing = 12 };
    private readonly ScrollViewer detailsScroll = new() { IsVisible = false, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly TextBlock status = Text("", 13);
    private readonly TextBlock space = Text("", 12, LibraryTheme.Secondary);
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 6, MinHeight = 6, IsVisible = false };
    private readonly Button viewLog = MakeButton("Activity log");
    private readonly Button lastReport = MakeButton("Last report");
    private readonly Button export = MakeButton("Prepare in a folder…");
    private readonly Button cancel = MakeButton("Cancel");
    private readonly Button prepare = MakeButton("Prepare", "prepare", true);
    /// <summary>
    /// Starts as an empty snapshot, so the first Show compares against defaults and the
    /// Children.Count checks there force the first full render.
    /// </summary>
    private LibrarySnapshot snapshot = new();
    /// <summary>
    /// Id of the game whose details page is open, or null while the library grid is visible.
    /// </summary>
    private string? detailsId;
    /// <summary>
    /// Set while the review dialog is awaited, so a second Prepare click cannot open another
    /// review.
    /// </summary>
    private bool reviewing;
    /// <summary>
    /// Set while IncludeBox puts a checkbox back to the owner's state, so that change is not
    /// reported as a user action.
    /// </summary>
    private bool restoring;

    /// <summary>
    /// Raised, on the UI thread and synchronously, for every action the user takes.
    /// </summary>
    public event Action<LibraryAction>? ActionRequested;

    public LibraryShell(Window owner)
    {
        this.owner = owner;
        Background = LibraryTheme.Canvas;
        AutomationProperties.SetName(library, "Game library");
        AutomationProperties.SetName(search, "Find a game");
        libraryScroll.Content = library;
        detailsScroll.Content = details;
        // Most buttons only raise an action by name; the owner decides what each one does.
        scan.Click += (_, _) => Raise("scan");
        updates.Click += (_, _) => Raise("updates");
        help.Click += (_, _) => Raise("help");
        support.Click += (_, _) => Raise("support");
        destination.Click += (_, _) => Raise("destination");
        options.Click += (_, _) => Raise("options");
        viewLog.Click += (_, _) => Raise("view-log");
        // Last report and Prepare are handled here: both open a dialog first, and only Prepare may
        // then raise an action.
        lastReport.Click += async (_, _) => await ShowReportAsync();
        export.Click += (_, _) => Raise("export");
        cancel.Click += (_, _) => Raise("cancel");
        prepare.Click += async (_, _) => await PrepareAsync();
        // Filtering follows every change of the search text, against the last snapshot.
        search.PropertyChanged += (_, args) => { if (args.Property == TextBox.TextProperty) RenderCards(); };
        destination.Content = new StackPanel { Children = { destinationTitle, destinationSubtitle } };

        // Header columns: logo at its own size, the names taking the remaining width, the toolbar
        // at the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        header.Children.Add(logo);
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { productTitle, version } };
        Grid.SetColumn(names, 1);
        header.Children.Add(names);
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { scan, updates, help, support } };
        Grid.SetColumn(toolbar, 2);
        header.Children.Add(toolbar);

        var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16, Margin = new Thickness(24, 16, 24, 8) };
        heading.Children.Add(new StackPanel { Spacing = 4, Children = { Text("Library", 22, bold: true), librarySubtitle, targetNotice, search } });
        var storage = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top, Children = { destination, options } };
        Grid.SetColumn(storage, 1);
        heading.Children.Add(storage);
        // The heading docks at the top of the library view, and the scroll viewer, added last,
        // fills the rest.
        DockPanel.SetDock(heading, Dock.Top);
        libraryView.Children.Add(heading);
        libraryView.Children.Add(libraryScroll);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        footer.Children.Add(new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { status, progress, space } });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { viewLog, lastReport, export, cancel, prepare } };
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);

        // The header and the tab strip stack above the centre, the tab strip with a bottom divider
        // line.
        var top = new StackPanel
        {
            Children =
            {
                new Border { Background = LibraryTheme.Surface, Padding = new Thickness(24, 14), Child = header },
                new Border { Background = LibraryTheme.Surface, BorderBrush = LibraryTheme.Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 0, 20, 10), Child = tabs }
            }
        };
        var bottom = new Border { Background = LibraryTheme.Surface, BorderBrush = LibraryTheme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 12), Child = footer };
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Top and bottom are added before the centre grid because a DockPanel's last child fills
        // the space left over.
        root.Children.Add(top);
        root.Children.Add(bottom);
        // The library and a game's details share the centre; only one of them is visible.
        root.Children.Add(new Grid { Children = { libraryView, detailsScroll } });
        Content = root;
    }

    /// <summary>
    /// Renders the snapshot. The search text and an open details page are kept; the details page
    /// closes when the platform changes or its game is no longer offered.
    /// </summary>
    public void Show(LibrarySnapshot state)
    {
        // Kept so the change checks below can compare the new state with the one last rendered.
        LibrarySnapshot previous = snapshot;
        snapshot = state;
        bool idle = !state.Busy;
        logo.Source = state.Logo;
        // The logo's column collapses when the snapshot has no logo.
        logo.IsVisible = state.Logo is not null;
        productTitle.Text = state.ProductTitle;
        version.Text = "Version " + state.Version;
        // Help stays usable while busy; only its content switches to include the "New" badge when
        // release notes are unread.
        help.Content = state.HasUnreadNews
            ? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new TextBlock { Text = "Help", VerticalAlignment = VerticalAlignment.Center }, NewsBadge() } }
            : "Help";
        // Scan, updates and support start work of their own, so they are disabled while an
        // operation runs.
        scan.IsEnabled = updates.IsEnabled = support.IsEnabled = idle;
        // Tabs and cards are rebuilt only when what they show changed, so status and progress
        // updates keep the user's focus and scroll position.
        bool busyChanged = state.Busy != previous.Busy;
        // Targets and cards are records, so SequenceEqual compares them by value: a fresh but
        // identical list does not trigger a rebuild. A change of Busy forces one because tabs and
        // checkboxes take their enabled state from it.
        if (busyChanged || state.ActiveTargetId != previous.ActiveTargetId || !state.Targets.SequenceEqual(previous.Targets) || tabs.Children.Count == 0)
            RenderTabs();
        librarySubtitle.Text = state.LibrarySubtitle;
        targetNotice.Text = state.TargetNotice;
        targetNotice.IsVisible = state.TargetNotice.Length > 0;
        destinationTitle.Text = state.DestinationTitle;
        destinationSubtitle.Text = state.DestinationSubtitle;
        // The button's text lives in child TextBlocks, so its accessible name is set separately.
        AutomationProperties.SetName(destination, "Storage: " + state.DestinationTitle);
        destination.IsEnabled = options.IsEnabled = idle;
        bool gamesChanged = busyChanged || !state.Games.SequenceEqual(previous.Games);
        // RenderCards always adds at least one child, so an empty library panel means nothing has
        // been rendered yet.
        if (gamesChanged || library.Children.Count == 0) RenderCards();
        if (detailsId is not null)
        {
            // A new platform closes the page; otherwise a changed list redraws it, and
            // RenderDetails itself closes it when the game is gone.
            if (state.ActiveTargetId != previous.ActiveTargetId) CloseDetails();
            else if (gamesChanged) RenderDetails();
        }

        status.Text = state.Status;
        progress.IsVisible = state.Busy;
        // A null progress shows a moving bar; the value then falls back to 0.
        progress.IsIndeterminate = state.Progress is null;
        progress.Value = state.Progress ?? 0;
        space.Text = SpaceSummary(state);
        viewLog.IsVisible = state.HasFailureLog;
        lastReport.IsVisible = state.Report is not null;
        // Opening the report and exporting to a folder both wait until the running operation ends.
        lastReport.IsEnabled = export.IsEnabled = idle;
        // Cancel replaces Prepare while an operation runs; once asked, it stays visible but
        // disabled until the operation ends.
        cancel.Content = cancel.Tag = state.CancellationRequested ? "Cancelling…" : "Cancel";
        // Cancel appears only while busy and when the owner says the operation can be cancelled;
        // Prepare takes the same place while idle.
        cancel.IsVisible = state.Busy && state.CanCancel;
        cancel.IsEnabled = !state.CancellationRequested;
        prepare.IsVisible = idle;
        // Enabled follows CanStart, the same rule PrepareAsync and the review's confirm button
        // use.
        prepare.IsEnabled = CanStart(state);
    }

    /// <summary>
    /// Opens the details page of a game of the current snapshot; an id that is not offered is
    /// ignored.
    /// </summary>
    public void ShowDetails(string id)
    {
        // Checked against the last snapshot, so a card rendered from an older snapshot cannot open
        // a game that is no longer offered.
        if (!snapshot.Games.Any(card => card.Id == id)) return;
        detailsId = id;
        RenderDetails();
    }

    /// <summary>
    /// Shows the review of what Prepare will do; true when the user chooses Prepare.
    /// </summary>
    public Task<bool> ShowReviewAsync(Window owner, LibrarySnapshot state) =>
        CreateReviewWindow(state).ShowDialog<bool>(owner);

    /// <summary>
    /// Shows the report of the last preparation, when there is one.
    /// </summary>
    public async Task ShowReportAsync()
    {
        // Nothing opens when the snapshot has no report; the dialog is modal to the owner window.
        if (snapshot.Report is { } report) await CreateReportWindow(report).ShowDialog(owner);
    }

    /// <summary>
    /// Builds the review dialog: destination, the included games with their sizes, and the space
    /// estimate. The dialog's result is true for Prepare and false for Cancel.
    /// </summary>
    public Window CreateReviewWindow(LibrarySnapshot state)
    {
        // Only included cards are listed; the count sentence and the rows below both come from
        // this array.
        var included = state.Games.Where(card => card.Included).ToArray();
        var window = new Window { Title = "Review preparation", Width = 620, Height = 660, MinWidth = 440, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Text("Review your selection", 20, bold: true));
        body.Children.Add(Text(state.DestinationTitle, 14, bold: true));
        body.Children.Add(Text(state.DestinationSubtitle, 12, LibraryTheme.Secondary));
        body.Children.Add(Text(state.PreparationDescription));
        // For example, no included games and AllowEmptyPreparation false gives the "Select at
        // least one game" line, and three included games give "3 games selected".
        body.Children.Add(Text(included.Length == 0
            ? state.AllowEmptyPreparation ? "No games are selected. Firmware and HamsterOS are prepared without games." : "Select at least one game to prepare."
            : included.Length == 1 ? "1 game selected" : included.Length + " games selected", 14, bold: true));
        var games = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16, RowSpacing = 4 };
        // A card with an edition shows as "Title · Edition"; the size column uses the same
        // SizeText wording as the cards.
        foreach (var card in included)
            AddRow(games, card.Edition.Length > 0 ? card.Title + " · " + card.Edition : card.Title, SizeText(card));
        body.Children.Add(games);
        if (state.SpaceReport is { } report)
        {
            var rows = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16, RowSpacing = 4, Margin = new Thickness(0, 8, 0, 0) };
            // The free-space rows appear only when the snapshot has a space report.
            AddRow(rows, "Free before", report.FreeBeforeBytes is long free ? Bytes(free) : "Unknown until storage is chosen");
            // With unknown sizes the write figure is a lower bound, so " or more" is appended, as
            // in SpaceSummary.
            AddRow(rows, "To write", "About " + Bytes(report.EstimatedWriteBytes) + (report.HasUnknownSizes ? " or more" : ""));
            // The reclaim row is left out when nothing is replaced or removed.
            if (report.EstimatedReclaimBytes > 0) AddRow(rows, "Replaced or removed", Bytes(report.EstimatedReclaimBytes));
            // A negative free-after value is a shortfall: -2048 shows "Not enough space: 2 KB
            // short".
            AddRow(rows, "Free after", report.FreeAfterBytes is long after
                ? after < 0 ? "Not enough space: " + Bytes(-after) + " short" : Bytes(after)
                : "Known after storage is checked");
            AddRow(rows, "Working space", Bytes(report.WorkingBytes));
            body.Children.Add(rows);
            body.Children.Add(Text(report.Note, 12, LibraryTheme.Secondary));
        }
        var close = MakeButton("Cancel");
        // IsCancel and IsDefault let Escape choose Cancel and Enter choose Prepare.
        close.IsCancel = true;
        close.Click += (_, _) => window.Close(false);
        var confirm = MakeButton("Prepare", "prepare", true);
        confirm.IsDefault = true;
        // Prepare in the dialog follows the same rule as the main Prepare button, for the snapshot
        // the review was built from.
        confirm.IsEnabled = CanStart(state);
        confirm.Click += (_, _) => window.Close(true);
        window.Content = Dialog(body, close, confirm);
        return window;
    }

    /// <summary>
    /// Builds the report dialog: the outcome heading and summary, the run's times and each
    /// title's result, with the destination and the activity log one click away.
    /// </summary>
    public Window CreateReportWindow(LibraryPreparationReport report)
    {
        var window = new Window { Title = "Preparation report", Width = 680, Height = 620, MinWidth = 440, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var body = new StackPanel { Spacing = 10 };
        // Only a failed outcome colours the heading with the error brush.
        body.Children.Add(Text(report.Heading, 22, report.Outcome == "failed" ? Error : LibraryTheme.Ink, true));
        body.Children.Add(Text(report.Summary));
        body.Children.Add(Text(report.Target + (string.IsNullOrEmpty(report.Destination) ? "" : " · " + report.Destination), 12, LibraryTheme.Secondary));
        // The duration is truncated to whole seconds and clamped at 0, so a finish time before the
        // start shows "0 s" instead of a negative figure.
        body.Children.Add(Text("Started " + report.StartedAt.LocalDateTime.ToString("g") + " · finished " + report.FinishedAt.LocalDateTime.ToString("g") +
            " (" + Math.Max(0, (int)(report.FinishedAt - report.StartedAt).TotalSeconds) + " s)", 12, LibraryTheme.Secondary));
        // A report read back from the profile may lack Items, and Detail below may be null for the
        // same reason, so both fall back to empty.
        foreach (var item in report.Items ?? [])
        {
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            line.Children.Add(Text(item.Title, 14, bold: true));
            // Failed and unconfirmed items use the error brush, finished states the accent, and
            // any other status the secondary colour.
            var state = Text(item.Status, 13, item.Status is "Failed" or "Unconfirmed" ? Error : item.Status is "Installed" or "Prepared" or "Current" or "Removed" ? LibraryTheme.Accent : LibraryTheme.Secondary, true);
            Grid.SetColumn(state, 1);
            line.Children.Add(state);
            var entry = new StackPanel { Spacing = 3, Children = { line, Text(item.Detail ?? "", 12, LibraryTheme.Secondary) } };
            if (!string.IsNullOrEmpty(item.OutputPath)) entry.Children.Add(Text(item.OutputPath, 11, LibraryTheme.Secondary));
            body.Children.Add(new Border { Background = LibraryTheme.Surface, BorderBrush = LibraryTheme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8), Child = entry });
        }
        var open = MakeButton("Open destination", "folder", false);
        // Without a destination there is nothing to open, so the button stays disabled.
        open.IsEnabled = !string.IsNullOrEmpty(report.Destination);
        // These buttons raise actions through the shell while the modal report stays open.
        open.Click += (_, _) => Raise("open-report-destination");
        var log = MakeButton("Activity log");
        log.Click += (_, _) => Raise("view-log");
        var close = MakeButton("Close");
        close.IsCancel = close.IsDefault = true;
        close.Click += (_, _) => window.Close();
        window.Content = Dialog(body, open, log, close);
        return window;
    }

    /// <summary>
    /// A plain button whose Tag is its text, so checks and previews can name it whatever its
    /// content is.
    /// </summary>
    public static Button MakeButton(string text) => new() { Content = text, Tag = text };

    /// <summary>
    /// A button with an icon before its text; primary buttons use the accent colour. An unknown
    /// icon name leaves the text alone.
    /// </summary>
    public static Button MakeButton(string text, string icon, bool primary)
    {
        Button button = MakeButton(text);
        // An unknown icon name leaves the plain text content from the overload above.
        if (Icons.TryGetValue(icon, out string? data))
            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 7,
                Children = { new PathIcon { Data = Geometry.Parse(data), Width = 14, Height = 14 }, new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } }
            };
        if (primary)
        {
            // Background and border share the accent so a primary button reads as one filled
            // shape.
            button.Background = button.BorderBrush = LibraryTheme.Accent;
            button.Foreground = Brushes.White;
        }
        return button;
    }

    /// <summary>
    /// The small "New" marker for unread release notes and new games.
    /// </summary>
    public static Control NewsBadge()
    {
        var badge = new Border
        {
            Background = LibraryTheme.Accent, CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = "New", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White }
        };
        // The automation name lets assistive tools announce the badge as "New".
        AutomationProperties.SetName(badge, "New");
        return badge;
    }

    // Prepare needs the owner's permission and, unless empty preparation is allowed, at least one
    // included game.
    internal static bool CanStart(LibrarySnapshot state) =>
        !state.Busy && state.CanPrepare && (state.AllowEmptyPreparation || state.Games.Any(card => card.Included));

    // A title matches when its text contains the query, ignoring case; an empty query matches all.
    internal static bool Matches(LibraryCard card, string query) =>
        query.Length == 0 || card.Title.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Binary units with one decimal place below a gigabyte and two from there on: 1536 gives "1.5
    /// KB", 1024 gives "1 KB", and 3,145,728 gives "3 MB".
    /// </summary>
    internal static string Bytes(long bytes) =>
        bytes < 1024 ? bytes + " B"
        : bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0.#") + " KB"
        : bytes < 1L << 30 ? (bytes / 1048576.0).ToString("0.#") + " MB"
        : (bytes / 1073741824.0).ToString("0.##") + " GB";

    // Unknown sizes say so, partial ones are a lower bound, and an estimate of nothing shows its
    // note (for example a title built into the desktop).
    internal static string SizeText(LibraryCard card) =>
        card.EstimatedBytes is not long bytes ? "Size unknown until prepared"
        : bytes == 0 ? (card.EstimatedSizeNote.Length > 0 ? card.EstimatedSizeNote : "No extra space")
        : (card.EstimateIsPartial ? "At least " : "About ") + Bytes(bytes);

    private static string SpaceSummary(LibrarySnapshot state)
    {
        // The count reads from the snapshot passed in, so the footer follows the owner's state,
        // not pending checkbox clicks.
        int count = state.Games.Count(card => card.Included);
        string text = count == 1 ? "1 game selected" : count + " games selected";
        if (state.SpaceReport is not { } report) return text;
        text += " · about " + Bytes(report.EstimatedWriteBytes) + (report.HasUnknownSizes ? " or more" : "") + " to write";
        // With two included games, 3,145,728 bytes to write and a free-after of -1536, this gives
        // "2 games selected · about 3 MB to write · 1.5 KB short".
        return report.FreeAfterBytes is long after ? text + " · " + (after < 0 ? Bytes(-after) + " short" : Bytes(after) + " free after") : text;
    }

    private void Raise(string kind, string? id = null, bool included = false) =>
        ActionRequested?.Invoke(new LibraryAction(kind, id, included));

    private async Task PrepareAsync()
    {
        // The review comes first; only a confirmed review asks the owner to prepare.
        if (reviewing || !CanStart(snapshot)) return;
        // Cleared in finally so a dialog that throws does not leave Prepare blocked for good.
        reviewing = true;
        // The owner only hears "prepare" when the dialog returns true.
        try { if (await ShowReviewAsync(owner, snapshot)) Raise("prepare"); }
        finally { reviewing = false; }
    }

    private void RenderTabs()
    {
        // Rebuilt from scratch; each tab captures its own target id for its click handler.
        tabs.Children.Clear();
        foreach (LibraryTarget target in snapshot.Targets)
        {
            bool active = target.Id == snapshot.ActiveTargetId;
            // The active tab is marked by background, border and weight; all tabs are disabled
            // while busy, so the platform cannot change mid-operation.
            var tab = new Button
            {
                Content = target.Label, Margin = new Thickness(0, 0, 6, 0), IsEnabled = !snapshot.Busy,
                Background = active ? LibraryTheme.AccentSoft : LibraryTheme.Surface,
                BorderBrush = active ? LibraryTheme.SelectedLine : LibraryTheme.Line,
                FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal
            };
            AutomationProperties.SetName(tab, target.Label + ", platform");
            tab.Click += (_, _) => Raise("target", target.Id);
            tabs.Children.Add(tab);
        }
    }

    private void RenderCards()
    {
        library.Children.Clear();
        // Reads the live search text but the snapshot's games, so typing filters without involving
        // the owner.
        string query = (search.Text ?? "").Trim();
        var shown = snapshot.Games.Where(card => Matches(card, query)).ToArray();
        if (shown.Length == 0)
        {
            // An active query gets a "no match" message naming it; otherwise the platform simply
            // has no games.
            library.Children.Add(Text(query.Length > 0 ? "No game matches \u201C" + query + "\u201D." : "No games are offered for this platform yet.", 13, LibraryTheme.Secondary));
            return;
        }
        // Featured games lead, lowest priority value first; the others follow by category, and
        // inside a category by section, each in the order the snapshot lists them.
        var featured = shown.Where(card => card.FeaturedPriority is not null).OrderBy(card => card.FeaturedPriority).ToArray();
        if (featured.Length > 0)
        {
            library.Children.Add(SectionHeading("New and updated"));
            library.Children.Add(CardGrid(featured));
        }
        // Featured cards are left out here so each card appears only once. GroupBy keeps the order
        // in which each category first appears, and the cards inside each group in source order.
        foreach (var category in shown.Where(card => card.FeaturedPriority is null).GroupBy(card => card.Category))
        {
            // Cards with an empty category are grouped under "Other".
            library.Children.Add(SectionHeading(category.Key.Length > 0 ? category.Key : "Other"));
            // Sections group by record value, so equal title and description form one group; cards
            // without a section form a group with no heading.
            foreach (var section in category.GroupBy(card => card.Section))
            {
                if (section.Key is { } named)
                {
                    library.Children.Add(Text(named.Title, 14, bold: true));
                    if (named.Description.Length > 0) library.Children.Add(Text(named.Description, 12, LibraryTheme.Secondary));
                }
                library.Children.Add(CardGrid(section));
            }
        }
    }

    private WrapPanel CardGrid(IEnumerable<LibraryCard> cards)
    {
        // Cards wrap to as many columns as the width allows, since each card has a fixed width.
        var grid = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 10) };
        foreach (var card in cards) grid.Children.Add(CardView(card));
        return grid;
    }

    // The card's Tag is its game id, so previews and checks can find the card of a game.
    private Border CardView(LibraryCard card)
    {
        var body = new StackPanel { Spacing = 5 };
        // The artwork asks for the missing-originals image when the game needs files that are not
        // ready yet.
        body.Children.Add(Artwork(card, 150));
        if (card.IsNew) body.Children.Add(NewsBadge());
        body.Children.Add(Text(card.Title, 15, bold: true));
        if (card.Subtitle.Length > 0) body.Children.Add(Text(card.Subtitle, 12, LibraryTheme.Secondary));
        if (card.ExperimentalNote.Length > 0) body.Children.Add(Text(card.ExperimentalNote, 12, Error));
        // The hint turns to the error colour when the last file check failed.
        if (card.SourceHint.Length > 0) body.Children.Add(Text(card.SourceHint, 12, card.CheckFailed ? Error : LibraryTheme.Secondary));
        body.Children.Add(Text(SizeText(card), 12, LibraryTheme.Secondary));
        if (card.AvailabilityText.Length > 0) body.Children.Add(Text(card.AvailabilityText, 12, LibraryTheme.Accent, true));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(IncludeBox(card));
        var open = MakeButton("Details…");
        AutomationProperties.SetName(open, card.Title + " details");
        open.Click += (_, _) => ShowDetails(card.Id);
        Grid.SetColumn(open, 1);
        row.Children.Add(open);
        body.Children.Add(row);
        return new Border
        {
            Tag = card.Id, Width = 272, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10), Background = LibraryTheme.Surface, BorderThickness = new Thickness(card.Included ? 2 : 1),
            BorderBrush = card.Included ? LibraryTheme.SelectedLine : LibraryTheme.Line, Child = body
        };
    }

    private CheckBox IncludeBox(LibraryCard card)
    {
        // Disabled while busy and for cards whose inclusion is fixed.
        var include = new CheckBox { Content = "Include", IsChecked = card.Included, IsEnabled = card.CanToggleInclude && !snapshot.Busy, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(include, "Include " + card.Title);
        // Subscribed after the initial value, so only the user's change is reported. When the owner
        // refuses the change, the snapshot keeps the old state and the box shows it again.
        include.IsCheckedChanged += (_, _) =>
        {
            // Ignores the change made below when the box is put back to the owner's state.
            if (restoring) return;
            // Raise runs synchronously, so an owner that accepts and calls Show inside its handler
            // has already updated the snapshot when the next line reads it.
            Raise("include", card.Id, include.IsChecked == true);
            // Reads the owner's state after the action. If the card is gone from the snapshot, the
            // state the box was built with is used.
            bool included = snapshot.Games.FirstOrDefault(item => item.Id == card.Id)?.Included ?? card.Included;
            // Matching means the owner accepted the change, so the box is left alone; otherwise it
            // is put back, and a later Show redraws it if the owner accepts afterwards.
            if (include.IsChecked == included) return;
            restoring = true;
            try { include.IsChecked = included; }
            finally { restoring = false; }
        };
        return include;
    }

    /// <summary>
    /// Height varies between the card (150) and the details page (220); the image fills and is
    /// clipped to the rounded frame.
    /// </summary>
    private static Border Artwork(LibraryCard card, double height) => new()
    {
        Height = height, CornerRadius = new CornerRadius(6), ClipToBounds = true, Background = LibraryTheme.ImageFrame,
        Child = new Image { Source = LibraryArtwork.Get(card.ArtworkKey, card.RequiresFiles && !card.FilesReady), Stretch = Stretch.UniformToFill }
    };

    private void RenderDetails()
    {
        var card = snapshot.Games.FirstOrDefault(item => item.Id == detailsId);
        // A game that left the snapshot closes the page instead of showing stale details.
        if (card is null) { CloseDetails(); return; }
        bool idle = !snapshot.Busy;
        // The page is rebuilt from scratch on every call, so handlers always capture the current
        // card.
        details.Children.Clear();
        var back = MakeButton("Back to library");
        back.Click += (_, _) => CloseDetails();
        details.Children.Add(back);
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("360,*"), ColumnSpacing = 20 };
        top.Children.Add(Artwork(card, 220));
        var about = new StackPanel { Spacing = 6 };
        about.Children.Add(Text(card.Title, 22, bold: true));
        if (card.Subtitle.Length > 0) about.Children.Add(Text(card.Subtitle, 13, LibraryTheme.Secondary));
        if (card.ExperimentalNote.Length > 0) about.Children.Add(Text(card.ExperimentalNote, 13, Error));
        // The button shows the current edition, or "Edition…" when none is set.
        var edition = MakeButton(card.Edition.Length > 0 ? card.Edition + "…" : "Edition…");
        AutomationProperties.SetName(edition, card.Title + " edition");
        edition.IsEnabled = idle;
        edition.Click += (_, _) => Raise("game-options", card.Id);
        about.Children.Add(edition);
        // The note is appended only for a positive size, because at 0 SizeText already shows it; a
        // null size compares as false, so it adds nothing either.
        about.Children.Add(Text(SizeText(card) + (card.EstimatedSizeNote.Length > 0 && card.EstimatedBytes > 0 ? " · " + card.EstimatedSizeNote : ""), 12, LibraryTheme.Secondary));
        if (card.AvailabilityText.Length > 0) about.Children.Add(Text(card.AvailabilityText, 13, LibraryTheme.Accent, true));
        about.Children.Add(IncludeBox(card));
        Grid.SetColumn(about, 1);
        top.Children.Add(about);
        details.Children.Add(top);

        details.Children.Add(SectionHeading("Game files"));
        if (card.SourceHint.Length > 0) details.Children.Add(Text(card.SourceHint, 13, card.CheckFailed ? Error : LibraryTheme.Secondary));
        // The file section appears only for games whose source files can be chosen.
        if (card.CanLocateFiles)
        {
            // A remembered path wins; without one the text depends on whether the game needs files
            // at all.
            details.Children.Add(Text(card.SourcePath.Length > 0 ? "Remembered: " + card.SourcePath
                : card.RequiresFiles ? "No game files are remembered yet." : "No optional files are remembered.", 13));
            if (card.PendingSourcePath.Length > 0) details.Children.Add(Text("New choice, not checked yet: " + card.PendingSourcePath, 13));
            if (card.CheckFailed && card.CheckMessage.Length > 0) details.Children.Add(Text(card.CheckMessage, 13, Error));
            var files = new WrapPanel { Orientation = Orientation.Horizontal };
            // Adds one file button that raises its action with this game's id; shown false skips
            // it, and all are disabled while busy.
            void Add(string text, string kind, bool shown)
            {
                if (!shown) return;
                var button = MakeButton(text);
                button.Margin = new Thickness(0, 0, 8, 8);
                button.IsEnabled = idle;
                button.Click += (_, _) => Raise(kind, card.Id);
                files.Children.Add(button);
            }
            Add("Change game files…", "locate", true);
            // Checking needs a path to check, either the new choice or the remembered one.
            Add("Check files", "check-files", card.PendingSourcePath.Length > 0 || card.SourcePath.Length > 0);
            // Discarding only makes sense while a new, unchecked choice is pending.
            Add("Keep previous files", "discard-pending", card.PendingSourcePath.Length > 0);
            Add("Show files", "reveal-files", card.SourcePath.Length > 0);
            Add("Forget files", "forget-files", card.SourcePath.Length > 0);
            details.Children.Add(files);
        }
        // The details page and the library share the centre cell, so one is hidden whenever the
        // other shows.
        libraryView.IsVisible = false;
        detailsScroll.IsVisible = true;
    }

    private void CloseDetails()
    {
        detailsId = null;
        // Clearing drops the old controls and their handlers; the next RenderDetails builds new
        // ones.
        details.Children.Clear();
        detailsScroll.IsVisible = false;
        libraryView.IsVisible = true;
    }

    /// <summary>
    /// Every text uses Ink unless a brush is given, and wraps so long names and paths stay inside
    /// cards and dialogs.
    /// </summary>
    private static TextBlock Text(string text, double size = 13, IBrush? brush = null, bool bold = false) => new()
    {
        Text = text, FontSize = size, Foreground = brush ?? LibraryTheme.Ink,
        FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock SectionHeading(string text)
    {
        TextBlock heading = Text(text, 17, bold: true);
        // The top margin separates each heading from the grid above it.
        heading.Margin = new Thickness(0, 8, 0, 0);
        return heading;
    }

    private static void AddRow(Grid grid, string label, string value)
    {
        // The new row's index is the row count before adding, so label and value land on the row
        // just appended.
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var name = Text(label);
        var amount = Text(value, 13, bold: true);
        // Values sit right-aligned in the Auto column so the figures line up.
        amount.TextAlignment = TextAlignment.Right;
        Grid.SetRow(name, row);
        Grid.SetRow(amount, row);
        Grid.SetColumn(amount, 1);
        grid.Children.Add(name);
        grid.Children.Add(amount);
    }

    // Dialog layout shared by the review and the report: scrolling content above a right-aligned
    // button row.
    private static DockPanel Dialog(Control body, params Button[] buttons)
    {
        // Buttons appear in the order passed, right-aligned.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        foreach (var button in buttons) row.Children.Add(button);
        var panel = new DockPanel { Margin = new Thickness(24) };
        // The button row docks first so the scroll viewer, added last, fills the rest and long
        // content scrolls above the buttons.
        DockPanel.SetDock(row, Dock.Bottom);
        panel.Children.Add(row);
        panel.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        return panel;
    }
}
