namespace RenvoNor;

/// <summary>One saved automatic report: the file it came from and its checked text.</summary>
internal sealed record DiagnosticRecord(string Name, string Text)
{
    internal string DisplayText => Name + "\n" + Text;
}

/// <summary>The saved automatic reports read in one pass, runtime report first.</summary>
internal sealed record DiagnosticSnapshot(IReadOnlyList<DiagnosticRecord> Reports);

/// <summary>
/// Reads the A8PicoCart's saved automatic runtime reports from its normal USB storage. The
/// cartridge is verified through the USB host before and after every file, and the original files
/// are left unchanged.
/// </summary>
internal static class DiagnosticExchange
{
    /// <summary>
    /// Every failure, including a missing report, is raised as InvalidDataException with the
    /// reason, which is what the reports dialog shows.
    /// </summary>
    internal static DiagnosticSnapshot CaptureRecords(CardTarget card)
    {
        try
        {
            var reports = A8SupportCapture.CollectAutomatic(card.Root, () => AtariFirmwareUsb.Host.Verify(card.Root, card.Identity, "a8pico"));
            return new DiagnosticSnapshot(reports.Select(report => new DiagnosticRecord(report.Key, report.Value)).ToArray());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            throw new InvalidDataException(error.Message, error);
        }
    }
}
