using Avalonia.Media.Imaging;
namespace JalveTo.DesktopLibrary;

/// <summary>
/// A request from the library shell to its window. Kind names the action ("target", "include",
/// "locate", "prepare", "cancel", ...); GameId carries the title or platform id when the action has
/// one, and Included the wanted state of an include toggle.
/// </summary>
public sealed record LibraryAction(string Kind, string? GameId, bool Included = false);

/// <summary>
/// A named group of cards inside a category, such as an adventure edition.
/// </summary>
public sealed record LibrarySection(string Title, string Description);

/// <summary>
/// One platform tab. Id is sent back with the "target" action; Label is the tab's text.
/// </summary>
public sealed record LibraryTarget(string Id, string Label);

/// <summary>
/// What one game card shows. Text properties default to empty so a card made for an estimate
/// needs only the fields it uses.
/// </summary>
public sealed record LibraryCard
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Category { get; init; } = "";
    public LibrarySection? Section { get; init; }
    public string ArtworkKey { get; init; } = "";
    public string SourcePath { get; init; } = "";
    public string PendingSourcePath { get; init; } = "";
    /// <summary>
    /// Cards with a priority are shown first, lowest value first; null leaves the card in its
    /// category.
    /// </summary>
    public int? FeaturedPriority { get; init; }
    public bool IsNew { get; init; }
    public string CheckMessage { get; init; } = "";
    public bool CheckFailed { get; init; }
    public string SourceHint { get; init; } = "";
    public string Edition { get; init; } = "";
    public bool FilesReady { get; init; }
    public bool Included { get; init; }
    public bool CanToggleInclude { get; init; }
    public bool RequiresFiles { get; init; }
    public bool CanLocateFiles { get; init; }
    /// <summary>
    /// Null when no size is known; a partial estimate is a lower bound.
    /// </summary>
    public long? EstimatedBytes { get; init; }
    public bool EstimateIsPartial { get; init; }
    public string EstimatedSizeNote { get; init; } = "";
    public int EstimatedFileCount { get; init; }
    public string AvailabilityText { get; init; } = "";
    public string ExperimentalNote { get; init; } = "";
}

/// <summary>
/// The space estimate shown before preparation. FreeAfterBytes is null when the free space or a
/// size is unknown, so no precise-looking figure is shown.
/// </summary>
public sealed record LibrarySpaceReport
{
    public long? FreeBeforeBytes { get; init; }
    public long? FreeAfterBytes { get; init; }
    public long EstimatedWriteBytes { get; init; }
    public long EstimatedReclaimBytes { get; init; }
    public long WorkingBytes { get; init; }
    public bool HasUnknownSizes { get; init; }
    public string Note { get; init; } = "";
}

/// <summary>
/// One title's line in a preparation report.
/// </summary>
public sealed record LibraryPreparationItem
{
    public string Title { get; init; }
    public string Status { get; init; }
    public string Detail { get; init; }
    public string OutputPath { get; init; }
}

/// <summary>
/// The result of one preparation run. The record is saved as JSON in the profile, so its fields
/// have no defaults: a saved report that lacks one stays detectable as incomplete.
/// </summary>
public sealed record LibraryPreparationReport
{
    public string Outcome { get; init; }
    public string Summary { get; init; }
    public string Destination { get; init; }
    public string Target { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset FinishedAt { get; init; }
    public string Log { get; init; }
    public IReadOnlyList<LibraryPreparationItem> Items { get; init; }
    /// <summary>
    /// The heading follows the outcome, so a restored report reads the same as a fresh one.
    /// </summary>
    public string Heading => Outcome switch
    {
        "completed" => "Preparation complete",
        "failed" => "Preparation failed",
        "cancelled" => "Preparation cancelled",
        _ => "Preparation report"
    };
}

/// <summary>
/// Everything the shell renders at once. The window builds a new snapshot after every change and
/// passes it to LibraryShell.Show.
/// </summary>
public sealed record LibrarySnapshot
{
    public string ProductTitle { get; init; } = "";
    public string Version { get; init; } = "";
    public Bitmap? Logo { get; init; }
    public bool HasUnreadNews { get; init; }
    public IReadOnlyList<LibraryTarget> Targets { get; init; } = [];
    public string ActiveTargetId { get; init; } = "";
    public string LibrarySubtitle { get; init; } = "";
    public string TargetNotice { get; init; } = "";
    public string DestinationTitle { get; init; } = "";
    public string DestinationSubtitle { get; init; } = "";
    public string Status { get; init; } = "";
    public bool Busy { get; init; }
    public bool CanCancel { get; init; }
    public bool CancellationRequested { get; init; }
    public LibraryPreparationReport? Report { get; init; }
    public bool HasFailureLog { get; init; }
    /// <summary>
    /// True when Prepare may run with no game included (firmware and desktop only).
    /// </summary>
    public bool AllowEmptyPreparation { get; init; }
    public LibrarySpaceReport? SpaceReport { get; init; }
    public IReadOnlyList<LibraryCard> Games { get; init; } = [];
    /// <summary>
    /// Percent from 0 to 100; null while busy means the progress is indeterminate.
    /// </summary>
    public int? Progress { get; init; }
    public bool CanPrepare { get; init; }
    public string PreparationDescription { get; init; } = "";
}
