namespace JalveTo.DesktopLibrary;

/// <summary>
/// Decides whether the release notes of the running version are still unread.
/// </summary>
public static class LibraryReleaseNews
{
    /// <summary>
    /// A profile with no read marker has unread notes. Otherwise the notes are unread when the
    /// running version is later than the one last read; versions that don't parse are compared as
    /// text, so any other value counts as unread.
    /// </summary>
    public static bool IsUnread(string lastReadVersion, string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(lastReadVersion)) return true;
        if (Version.TryParse(lastReadVersion, out Version? read) && Version.TryParse(currentVersion, out Version? current))
            return current > read;
        return !string.Equals(lastReadVersion, currentVersion, StringComparison.Ordinal);
    }
}
