/*
 * Runs a fixed series of checks against A8SupportCapture inside a directory it creates itself, and
 * returns how many passed. The first part uses one storage folder and follows the opt-in capture
 * path in order: arm with a ticket, save and reload the ticket, collect a written report, reject
 * altered reports, and protect arm and disarm against changed volumes and unknown files. A second
 * storage folder covers automatic reports, which need no ticket. The first expectation that fails,
 * or the first input that is not rejected, throws IOException and ends the run.
 */
using System;
using System.IO;
using System.Linq;

namespace RenvoNor;

internal static class A8SupportCaptureChecks
{
    internal static int Run(string output)
    {
        string root = Path.GetFullPath(output);
        // Backslashes become forward slashes so one prefix test covers Windows paths too; for
        // example "D:\BuildWork\x" becomes "D:/BuildWork/x".
        string normalized = root.Replace('\\', '/');
        // Rejects relative paths, paths outside the two allowed prefixes, and any path that
        // already exists. This way the checks only ever write into a folder they created. The
        // Windows prefix is compared case-insensitively and the other one ordinally.
        if (!Path.IsPathFullyQualified(output) ||
            (!normalized.StartsWith("D:/BuildWork/", StringComparison.OrdinalIgnoreCase) &&
             !normalized.StartsWith("/Volumes/External/ChatGPT/", StringComparison.Ordinal)) ||
            Directory.Exists(root) || File.Exists(root))
        {
            throw new IOException("Choose a fresh fixture directory under D:/BuildWork or External/ChatGPT.");
        }
        Directory.CreateDirectory(root);
        string card = Path.Combine(root, "fixture-storage");
        Directory.CreateDirectory(card);
        int checks = 0;
        // Counts each condition that holds. On the first false one it throws with the check's
        // name, so later steps never run on a broken state.
        void Expect(bool condition, string name)
        {
            if (!condition) throw new IOException("Support-capture check failed: " + name);
            checks++;
        }
        // Passes only when the action throws IOException. Any other exception type propagates
        // unchanged. An action that returns normally is itself a failure.
        void Deny(Action action, string name)
        {
            try { action(); }
            catch (IOException) { checks++; return; }
            throw new IOException("Support-capture check did not reject: " + name);
        }
        // The ticket is bound to the card identity "fixture-volume-1". Its Session value is
        // written into the report below so that validation can match the two.
        var ticket = A8SupportCapture.Create("fixture-volume-1", "1.6.39", "7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef");
        string configPath = Path.Combine(card, "A8CAPTURE.CFG");
        string reportPath = Path.Combine(card, "A8PICO-RUNTIME.TXT");
        // CaptureComplete=1 is deliberately the last line; the partial, trailing-field and
        // duplicate-field denials all edit around it.
        string report = "A8PICO-RUNTIME-CAPTURE=1\nPlatform=a8pico\nDiagnosticMode=runtime-capture-opt-in\n" +
            "Notice=Intentional diagnostic stop, not proof of a spontaneous crash.\n" +
            "Session=" + ticket.Session + "\nFirmwareVersion=1.6.39\nFirmwareBuild=" +
            "7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef" + "\nPackageId=MONKEY\nCaptureComplete=1\n";
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(report);
        int verifyCalls = 0;
        // Counts its calls instead of checking a real volume, so the test can assert how often Arm
        // and Collect consult it.
        Action verify = () => verifyCalls++;
        A8SupportCapture.Arm(card, ticket, verify);
        // The written config must equal Config(ticket) byte for byte, and identity must have been
        // checked at least three times during arming.
        Expect(File.ReadAllBytes(configPath).SequenceEqual(A8SupportCapture.Config(ticket)) && verifyCalls >= 3, "arm readback and repeated identity checks");
        Expect(!Directory.EnumerateFiles(card, "*.NEW").Any(), "no unfinished setup file");
        A8SupportCapture.SaveTicket(root, ticket);
        // Reloading by card identity must return the same session and build that were saved.
        var saved = A8SupportCapture.LoadTicket(root, "fixture-volume-1");
        Expect(saved.Session == ticket.Session && saved.FirmwareBuild == "7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef", "session retained after reopen");
        File.WriteAllBytes(reportPath, bytes);
        // Collect must return the report text and must leave the file on the card unchanged.
        Expect(A8SupportCapture.Collect(card, saved, verify) == report && File.ReadAllBytes(reportPath).SequenceEqual(bytes), "collect preserves original");
        // CRLF line endings are accepted the same as LF.
        Expect(A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace("\n", "\r\n")), ticket).Contains("CaptureComplete=1"), "CRLF report");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace(ticket.Session, "another-session")), ticket), "wrong session");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace("7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef", new string('a', 64))), ticket), "wrong build");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace("FirmwareVersion=1.6.39", "FirmwareVersion=1.6.38")), ticket), "wrong firmware");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace("CaptureComplete=1\n", "")), ticket), "partial report");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report + "Extra=after-completion\n"), ticket), "completion must be final");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace("CaptureComplete=1", "Session=duplicate\nCaptureComplete=1")), ticket), "duplicate field");
        Deny(() => A8SupportCapture.ValidateReport(bytes.Concat(new byte[] { 0xff }).ToArray(), ticket), "non-ASCII");
        // 65537 zero bytes is one byte past 65536, which tests the size limit rather than content
        // rules.
        Deny(() => A8SupportCapture.ValidateReport(new byte[65537], ticket), "oversize");
        Deny(() => A8SupportCapture.ValidateReport(System.Text.Encoding.ASCII.GetBytes(report.Replace("Platform=a8pico", "Platform=a8pico-duo")), ticket), "wrong platform");
        // Creating a ticket for firmware 1.6.38 must fail, while 1.6.39 succeeded above.
        Deny(() => A8SupportCapture.Create("fixture", "1.6.38", "7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef"), "old firmware cannot arm");
        byte[] originalConfig = File.ReadAllBytes(configPath);
        // Here verify throws on its first call. Arm must stop before writing anything, so the
        // earlier config bytes stay in place.
        Deny(() => A8SupportCapture.Arm(card, ticket, () => throw new IOException("volume changed")), "replacement volume denied before write");
        Expect(File.ReadAllBytes(configPath).SequenceEqual(originalConfig), "replacement denial preserves config");
        int later = 0;
        // The first verify call passes and the second throws, simulating a volume swap after
        // staging has begun. The published config must still survive.
        Deny(() => A8SupportCapture.Arm(card, ticket, () => { if (++later > 1) throw new IOException("volume changed"); }), "replacement during staging");
        Expect(File.ReadAllBytes(configPath).SequenceEqual(originalConfig), "staging denial preserves published config");
        // The config now holds content Arm did not write. Both Arm and Disarm must refuse to touch
        // it.
        File.WriteAllText(configPath, "foreign file");
        Deny(() => A8SupportCapture.Arm(card, ticket, verify), "unknown config cannot be replaced");
        Deny(() => A8SupportCapture.Disarm(card, verify), "unknown config cannot be deleted");
        Expect(File.ReadAllText(configPath) == "foreign file", "unknown config preserved");
        // The original bytes are restored so that Disarm recognizes the config as its own and
        // deletes it.
        File.WriteAllBytes(configPath, originalConfig);
        A8SupportCapture.Disarm(card, verify);
        Expect(!File.Exists(configPath) && File.ReadAllBytes(reportPath).SequenceEqual(bytes), "disarm preserves report");
        // With no config present, a second Disarm succeeds instead of throwing.
        A8SupportCapture.Disarm(card, verify);
        Expect(!File.Exists(configPath), "disarm is repeatable");
        // A directory sitting at the config path must make Disarm fail rather than be treated as a
        // removable config.
        Directory.CreateDirectory(configPath);
        Deny(() => A8SupportCapture.Disarm(card, verify), "directory cannot masquerade as config");
        // The stored ticket now names a different CardIdentity than the one requested, so
        // LoadTicket must reject it.
        File.WriteAllText(A8SupportCapture.TicketPath(root, "fixture-volume-1"), "{\"CardIdentity\":\"different-card\",\"Session\":\"fixture\",\"FirmwareVersion\":\"1.6.39\",\"FirmwareBuild\":\"7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef\"}");
        Deny(() => A8SupportCapture.LoadTicket(root, "fixture-volume-1"), "ticket bound to cartridge");

        string automaticCard = Path.Combine(root, "automatic-storage");
        Directory.CreateDirectory(automaticCard);
        // An automatic checkpoint carries no Session line and ends with CaptureComplete=0.
        string automatic = "A8PICO-RUNTIME-CAPTURE=1\nPlatform=a8pico\nDiagnosticMode=runtime-automatic\nReportType=launch-checkpoint\n" +
            "FirmwareVersion=1.6.39\nFirmwareBuild=7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef\nPackageId=DOOM\nCaptureComplete=0\n";
        // A fault report differs from the checkpoint only in its report type and in
        // CaptureComplete=1.
        string fault = automatic.Replace("ReportType=launch-checkpoint", "ReportType=runtime-fault").Replace("CaptureComplete=0", "CaptureComplete=1");
        // The second argument is true where a fault report is required; the same checkpoint is
        // rejected further down when it is passed true.
        Expect(A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic), false) == automatic, "automatic launch checkpoint needs no capture ticket");
        Expect(A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(fault), true) == fault, "automatic complete fault");
        // With false, a complete report of another type such as menu-recovery is still accepted.
        Expect(A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(fault.Replace("runtime-fault", "menu-recovery")), false).Contains("menu-recovery"), "ordinary menu report");
        Expect(A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic.Replace("\n", "\r\n")), false).Contains("launch-checkpoint"), "automatic CRLF checkpoint");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic), true), "last-failure file cannot be normal checkpoint");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(fault.Replace("CaptureComplete=1", "CaptureComplete=0")), false), "fault cannot be incomplete");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic + "Extra=trailing\n"), false), "automatic completion must be final");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic.Replace("runtime-automatic", "runtime-capture-opt-in")), false), "legacy capture is not automatic report");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic.Replace("Platform=a8pico", "Platform=a8duo")), false), "automatic platform bound");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic.Replace("7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef", "unknown")), false), "automatic build identity required");
        Deny(() => A8SupportCapture.ValidateAutomaticReport(System.Text.Encoding.ASCII.GetBytes(automatic.Replace("CaptureComplete=0", "PackageId=duplicate\nCaptureComplete=0")), false), "automatic duplicate field");
        // On an empty storage folder, CollectAutomatic throws rather than returning an empty
        // result.
        Deny(() => A8SupportCapture.CollectAutomatic(automaticCard, verify), "missing automatic report is useful refusal");
        string automaticReport = Path.Combine(automaticCard, "A8PICO-RUNTIME.TXT");
        string lastFailure = Path.Combine(automaticCard, "A8PICO-LAST-FAIL.TXT");
        string legacyConfig = Path.Combine(automaticCard, "A8CAPTURE.CFG");
        // A legacy config is placed on the card so the test can confirm that automatic collection
        // leaves it alone.
        File.WriteAllText(legacyConfig, "legacy owner file");
        File.WriteAllText(automaticReport, automatic);
        // The last-failure file is given a different 64-character build, so a failure from an
        // earlier build must still be collected.
        File.WriteAllText(lastFailure, fault.Replace("7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef", new string('b', 64)));
        var collected = A8SupportCapture.CollectAutomatic(automaticCard, verify);
        // Index 0 holds the runtime report and index 1 holds the last-failure report.
        Expect(collected.Count == 2 && collected[0].Value == automatic && collected[1].Value.Contains(new string('b', 64)), "latest checkpoint and earlier-build failure both retained");
        Expect(File.ReadAllText(legacyConfig) == "legacy owner file" && File.ReadAllText(automaticReport) == automatic, "automatic collection neither arms capture nor changes originals");
        // If verify fails, collection is refused before any read happens.
        Deny(() => A8SupportCapture.CollectAutomatic(automaticCard, () => throw new IOException("volume changed")), "automatic collection verifies volume before read");
        // The returned count equals every Expect and Deny call that passed, because any failure
        // throws before this point.
        return checks;
    }
}
