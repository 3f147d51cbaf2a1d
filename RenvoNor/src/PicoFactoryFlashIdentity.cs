/*
 * Validates and normalises a board's 16-hex-digit unique flash identity, either on its own or
 * extracted from an info command's text output, and supplies that command's arguments. Any
 * ambiguity throws InvalidDataException rather than picking a board.
 */
using System.Text.RegularExpressions;

namespace RenvoNor;

internal static class PicoFactoryFlashIdentity
{
    internal static string Require(string uid)
    {
        // Rejects null, any length other than 16, non-hex text, and uniform all-'0' or all-'F'
        // strings.
        if (!Regex.IsMatch(uid ?? "", "\\A[0-9A-Fa-f]{16}\\z") || uid.All(static c => c == '0') || uid.All(static c => c is 'f' or 'F'))
            throw new InvalidDataException("The board's unique flash identity could not be verified. Nothing further was sent. Use manual support rather than guessing which Duo board is connected.");
        return uid.ToLowerInvariant();
    }

    internal static string Parse(string output)
    {
        // Output over 64 KiB is refused. The "Device Information" header and "type: RP2040" must
        // each appear exactly once; \r?$ accepts CRLF lines.
        if (output is null || output.Length > 64 * 1024 ||
            Regex.Matches(output, "(?im)^[ \\t]*Device Information[ \\t]*\\r?$").Count != 1 ||
            Regex.Matches(output, "(?im)^[ \\t]*type:[ \\t]*RP2040[ \\t]*\\r?$").Count != 1)
            throw new InvalidDataException("The selected RP2040's unique flash identity is unavailable. Nothing further was sent. Reconnect only that board or use manual support.");
        // Case-insensitive with an optional 0x, so "flash id: 0x0123456789ABCDEF" yields
        // 0123456789abcdef after Require. More than one match throws.
        var matches = Regex.Matches(output, "(?im)^[ \\t]*flash[ \\t]+id:[ \\t]*(?:0x)?([0-9A-F]{16})[ \\t]*\\r?$");
        if (matches.Count != 1)
            throw new InvalidDataException("A single unique flash identity could not be verified. Nothing further was sent. Connect one board only or use manual support.");
        return Require(matches[0].Groups[1].Value);
    }

    internal static IReadOnlyList<string> InfoArguments() =>
        ["info", "-d", "--vid", "0x2e8a", "--pid", "0x0003"];
}
