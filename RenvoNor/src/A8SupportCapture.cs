/*
 * Manages diagnostic capture files on a cartridge's USB storage folder and the session tickets
 * that tie a capture to one card and firmware build. Create issues a ticket with a random session.
 * SaveTicket and LoadTicket keep it as JSON in a local directory, and Validate rechecks it
 * whenever it is used. Arm writes the config to a temporary file, reads it back and moves it into
 * place; Disarm removes it; Collect reads the resulting report and checks it against the ticket.
 * CollectAutomatic reads self-started reports without a ticket. The caller's verify callback runs
 * between file-system steps, and every rejection throws IOException with a message for the user.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvoNor;

internal sealed class SupportCaptureTicket
{
    public string CardIdentity { get; set; } = "";
    public string Session { get; set; } = "";
    public string FirmwareVersion { get; set; } = "";
    public string FirmwareBuild { get; set; } = "";
}

internal static class A8SupportCapture
{
    internal const string ConfigName = "A8CAPTURE.CFG";
    internal const string ReportName = "A8PICO-RUNTIME.TXT";
    internal const int MaximumReportBytes = 64 * 1024;
    internal const string AutomaticMode = "runtime-automatic";
    internal const string LastFailureName = "A8PICO-LAST-FAIL.TXT";
    /// <summary>
    /// Session ids are 1 to 31 letters, digits, underscores or hyphens; Create's ids are "mpe-"
    /// plus 24 hex digits, 28 characters in all.
    /// </summary>
    private static readonly Regex SessionPattern = new("^[A-Za-z0-9_-]{1,31}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 hex digits of either case.
    /// </summary>
    private static readonly Regex BuildPattern = new("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// System.Version comparison makes "1.6" fail, because its missing build part sorts below 39,
    /// while "1.6.40" and "2.0" pass.
    /// </summary>
    internal static SupportCaptureTicket Create(string identity, string version, string build)
    {
        if (string.IsNullOrWhiteSpace(identity) || identity.Length > 2048 ||
            !Version.TryParse(version, out var v) || v < new Version(1, 6, 39) ||
            !BuildPattern.IsMatch(build ?? ""))
            throw new IOException("Prepare the current A8PicoCart firmware before collecting a support capture.");
        return new SupportCaptureTicket
        {
            CardIdentity = identity,
            Session = "mpe-" + Guid.NewGuid().ToString("N")[..24],
            FirmwareVersion = version,
            FirmwareBuild = build.ToLowerInvariant()
        };
    }

    /// <summary>
    /// Repeats Create's checks and adds the session pattern, for tickets that come back from disk,
    /// which may be null or hand-edited.
    /// </summary>
    private static void Validate(SupportCaptureTicket? ticket)
    {
        if (ticket == null || string.IsNullOrWhiteSpace(ticket.CardIdentity) ||
            ticket.CardIdentity.Length > 2048 || !SessionPattern.IsMatch(ticket.Session ?? "") ||
            !Version.TryParse(ticket.FirmwareVersion, out var v) || v < new Version(1, 6, 39) ||
            !BuildPattern.IsMatch(ticket.FirmwareBuild ?? ""))
            throw new IOException("The saved support-capture session is invalid. Prepare a new capture.");
    }

    internal static byte[] Config(SupportCaptureTicket ticket)
    {
        Validate(ticket);
        // This exact text is what ExistingConfig accepts: three fields with fixed capture flag and
        // StopAfterMs values.
        return Encoding.ASCII.GetBytes("A8PICO-RUNTIME-CAPTURE=1\nSession=" + ticket.Session + "\nStopAfterMs=10000\n");
    }

    /// <summary>
    /// Requires an existing root that is not a reparse point, and rejects a target that is a
    /// directory or a reparse-point file; a missing target is returned so callers can test for it.
    /// </summary>
    private static string Child(string root, string name)
    {
        var full = new DirectoryInfo(Path.GetFullPath(root));
        if (!full.Exists || (full.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Choose the cartridge's normal USB storage.");
        var path = Path.Combine(full.FullName, name);
        if (Directory.Exists(path) || (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("A support file is not an ordinary file. Leave it unchanged and contact support.");
        return path;
    }

    private static Dictionary<string, string> Fields(byte[] bytes, int limit)
    {
        // Rejects empty input, input over the limit, and any NUL or non-ASCII byte.
        if (bytes.Length == 0 || bytes.Length > limit || bytes.Any(b => b == 0 || b > 127))
            throw new IOException("The support report is incomplete or invalid.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Removing CR lets CRLF and LF files parse alike. Each line splits at its first '=', so
        // "a=b=c" gives key "a" and value "b=c". An empty key, a duplicate key or a 129th field
        // throws.
        foreach (var line in Encoding.ASCII.GetString(bytes).Replace("\r", "").Split('\n'))
        {
            if (line.Length == 0) continue;
            var separator = line.IndexOf('=');
            if (separator <= 0 || result.Count >= 128 || !result.TryAdd(line[..separator], line[(separator + 1)..]))
                throw new IOException("The support report contains invalid or duplicate fields.");
        }
        return result;
    }

    private static byte[] Read(string file, int maximum)
    {
        // FileShare.Read keeps other writers out while the file is read.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length == 0 || stream.Length > maximum) throw new IOException("The support file is incomplete or too large.");
        var result = new byte[(int)stream.Length];
        stream.ReadExactly(result);
        // A byte past the length measured at open means the file grew during the read.
        if (stream.ReadByte() != -1) throw new IOException("The support file changed while reading it.");
        return result;
    }

    private static Dictionary<string, string> ExistingConfig(string file)
    {
        var fields = Fields(Read(file, 256), 256);
        // Only configs in this class's own layout are recognized, with any session; anything else
        // is left on the card and blocks arming.
        if (fields.Count != 3 ||
            fields.GetValueOrDefault("A8PICO-RUNTIME-CAPTURE") != "1" ||
            fields.GetValueOrDefault("StopAfterMs") != "10000" ||
            !SessionPattern.IsMatch(fields.GetValueOrDefault("Session") ?? ""))
            throw new IOException("An unrecognized A8CAPTURE.CFG already exists. It has been preserved.");
        return fields;
    }

    /// <summary>
    /// Each step that touches the card is bracketed by verify calls, so an exception from verify
    /// aborts before the next write.
    /// </summary>
    internal static void Arm(string root, SupportCaptureTicket ticket, Action verify)
    {
        Validate(ticket);
        verify();
        var configPath = Child(root, ConfigName);
        // Checked before any write, so an unrecognized config is refused without leaving a
        // temporary file.
        if (File.Exists(configPath)) ExistingConfig(configPath);
        // The session in the name, together with CreateNew, keeps a leftover temporary file from
        // being overwritten; an existing one makes the open throw.
        var temporaryPath = Child(root, "A8CAPTURE-" + ticket.Session + ".NEW");
        var temporaryCreated = false;
        try
        {
            var configuration = Config(ticket);
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only once the open succeeds, so the finally block deletes only a file this
                // call created.
                temporaryCreated = true;
                stream.Write(configuration);
                // Flush(true) also asks the OS to write its buffers through to the device.
                stream.Flush(true);
            }
            verify();
            if (!Read(temporaryPath, 256).AsSpan().SequenceEqual(configuration))
                throw new IOException("The support-capture setup did not read back correctly.");
            // Checked again because a config may have appeared since the first check.
            if (File.Exists(configPath)) ExistingConfig(configPath);
            File.Move(temporaryPath, configPath, true);
            // After the move the temporary file no longer exists, so cleanup is skipped.
            temporaryCreated = false;
            verify();
            if (!Read(configPath, 256).AsSpan().SequenceEqual(configuration))
                throw new IOException("The support-capture setup changed. Reconnect the cartridge.");
        }
        finally
        {
            if (temporaryCreated)
            {
                // If verify throws here, that exception replaces the original one and the
                // temporary file stays.
                verify();
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Deletes only a recognized config; a missing config returns quietly and an unrecognized one
    /// throws.
    /// </summary>
    internal static void Disarm(string root, Action verify)
    {
        verify();
        var configPath = Child(root, ConfigName);
        if (!File.Exists(configPath)) return;
        ExistingConfig(configPath);
        verify();
        File.Delete(configPath);
        verify();
    }

    internal static string ValidateReport(byte[] bytes, SupportCaptureTicket ticket)
    {
        Validate(ticket);
        var fields = Fields(bytes, MaximumReportBytes);
        var text = Encoding.ASCII.GetString(bytes);
        // Fields allows each key once, so a CaptureComplete=1 footer is the only CaptureComplete
        // line, and the header must be the first line.
        if (!(text.StartsWith("A8PICO-RUNTIME-CAPTURE=1\n", StringComparison.Ordinal) ||
            text.StartsWith("A8PICO-RUNTIME-CAPTURE=1\r\n", StringComparison.Ordinal)) ||
            text.TrimEnd('\r', '\n').Split('\n')[^1].TrimEnd('\r') != "CaptureComplete=1")
            throw new IOException("The support report is incomplete or invalid. It has been preserved.");
        if (fields.GetValueOrDefault("A8PICO-RUNTIME-CAPTURE") != "1" ||
            fields.GetValueOrDefault("Platform") != "a8pico" ||
            fields.GetValueOrDefault("DiagnosticMode") != "runtime-capture-opt-in" ||
            fields.GetValueOrDefault("CaptureComplete") != "1")
            throw new IOException("No complete A8PicoCart support capture is available yet. The existing file has been preserved.");
        // Session and version must match as exact strings, so "1.06.39" does not match "1.6.39".
        // The build is compared ignoring case because the ticket stores it in lowercase.
        if (fields.GetValueOrDefault("Session") != ticket.Session ||
            fields.GetValueOrDefault("FirmwareVersion") != ticket.FirmwareVersion ||
            !string.Equals(fields.GetValueOrDefault("FirmwareBuild"), ticket.FirmwareBuild, StringComparison.OrdinalIgnoreCase))
            throw new IOException("This report belongs to a different capture or firmware build. It has been preserved; run the newly prepared capture.");
        return text;
    }

    internal static string Collect(string root, SupportCaptureTicket ticket, Action verify)
    {
        verify();
        // The report is read and checked in memory only; the file on the card is never changed.
        var report = ValidateReport(Read(Child(root, ReportName), MaximumReportBytes), ticket);
        verify();
        return report;
    }

    /// <summary>
    /// Uses no ticket: the report must describe itself. A launch-checkpoint must carry
    /// CaptureComplete=0 and the other two types 1, and the last line must repeat that value. When
    /// failureFile is true, only runtime-fault is allowed.
    /// </summary>
    internal static string ValidateAutomaticReport(byte[] bytes, bool failureFile = false)
    {
        var fields = Fields(bytes, MaximumReportBytes);
        var text = Encoding.ASCII.GetString(bytes);
        var lines = text.TrimEnd('\r', '\n').Split('\n');
        var footer = lines[^1].TrimEnd('\r');
        var type = fields.GetValueOrDefault("ReportType");
        var complete = fields.GetValueOrDefault("CaptureComplete");
        if (!(text.StartsWith("A8PICO-RUNTIME-CAPTURE=1\n", StringComparison.Ordinal) ||
            text.StartsWith("A8PICO-RUNTIME-CAPTURE=1\r\n", StringComparison.Ordinal)) ||
            fields.GetValueOrDefault("Platform") != "a8pico" ||
            fields.GetValueOrDefault("DiagnosticMode") != AutomaticMode ||
            !Version.TryParse(fields.GetValueOrDefault("FirmwareVersion"), out var version) || version < new Version(1, 6, 39) ||
            !BuildPattern.IsMatch(fields.GetValueOrDefault("FirmwareBuild") ?? "") ||
            (type != "launch-checkpoint" && type != "runtime-fault" && type != "menu-recovery") ||
            complete != (type == "launch-checkpoint" ? "0" : "1") ||
            footer != "CaptureComplete=" + complete ||
            (failureFile && type != "runtime-fault"))
            throw new IOException("The saved automatic runtime report is incomplete or invalid. Its original file has been preserved.");
        return text;
    }

    internal static IReadOnlyList<KeyValuePair<string, string>> CollectAutomatic(string root, Action verify)
    {
        verify();
        var result = new List<KeyValuePair<string, string>>();
        // Missing files are skipped, but one invalid file throws and discards any report already
        // gathered.
        foreach (var name in new[] { ReportName, LastFailureName })
        {
            var path = Child(root, name);
            if (!File.Exists(path)) continue;
            verify();
            var report = ValidateAutomaticReport(Read(path, MaximumReportBytes), name == LastFailureName);
            verify();
            result.Add(new(name, report));
        }
        if (result.Count == 0)
            throw new IOException("No saved runtime report is present. Keep A8PICO-DIAGNOSTIC.TXT and send it with your bug report; startup may have stopped before runtime logging began.");
        return result;
    }

    /// <summary>
    /// Names the file after the lowercase hex SHA-256 of the UTF-8 identity, always 64 characters,
    /// whatever the identity contains.
    /// </summary>
    internal static string TicketPath(string directory, string identity) =>
        Path.Combine(directory, "support-captures",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant() + ".json");

    internal static void SaveTicket(string directory, SupportCaptureTicket ticket)
    {
        Validate(ticket);
        var path = TicketPath(directory, ticket.CardIdentity);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwrites any earlier ticket for the same identity, so only the newest session is kept.
        File.WriteAllText(path, JsonSerializer.Serialize(ticket));
    }

    internal static SupportCaptureTicket LoadTicket(string directory, string identity)
    {
        var path = TicketPath(directory, identity);
        if (!File.Exists(path)) throw new IOException("Prepare a support capture for this cartridge first.");
        // The file is capped at 4096 bytes and parsed as UTF-8 JSON; a JSON null yields null,
        // which Validate rejects.
        var ticket = JsonSerializer.Deserialize<SupportCaptureTicket>(Read(path, 4096));
        Validate(ticket);
        // The stored identity must equal the requested one, not merely produce the same file name.
        if (ticket!.CardIdentity != identity) throw new IOException("The support session belongs to a different cartridge.");
        return ticket;
    }
}
