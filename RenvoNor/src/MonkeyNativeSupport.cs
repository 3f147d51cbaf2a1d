/*
 * Recognises the native a8 adventure entry and its files: the catalogue entry, its cartridge image
 * and its save image. IsTitle requires every identifying field to match, and IsProgram adds a file
 * name check on top of it. ProgramHeaderValid checks the built image on disk, and OwnerSave
 * decides whether a save path belongs to the entry.
 */
using System;

namespace RenvoNor {
internal static class MonkeyNativeSupport {
    internal const string EntryId = "a8-monkey-native";
    internal const string BackendId = "monkey-native";
    internal const string CartridgeName = "MONKEY-NATIVE-128K.CAR";
    internal const string SaveName = "MONKEY-NATIVE-128K-SAVES.ATR";
    internal const string Converter = "native-monkey/MPE-Converter.exe";
    internal const string Integrity = "native-monkey/library-integrity.json";
    internal const string Profile = "native-monkey/profile.json";

    internal static bool IsTitle(TitleDefinition title) {
        return title != null && title.Id == EntryId && title.BackendId == BackendId &&
            title.BackendRoot == "platforms/a8pico" && title.OutputName == CartridgeName;
    }

    internal static bool IsProgram(TitleDefinition title, string name) {
        // Backslashes become slashes so that either separator works. Only the final file name is
        // compared, ignoring case.
        return IsTitle(title) && string.Equals(System.IO.Path.GetFileName((name ?? "").Replace('\\', '/')), CartridgeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file is opened directly, so a missing or locked file throws rather than returning false.
    /// The length must be exactly 4194320 bytes, and only the first eight of the 16 header bytes
    /// read are compared to fixed values.
    /// </summary>
    internal static bool ProgramHeaderValid(string file) {
        using (var stream = System.IO.File.OpenRead(file)) {
            if (stream.Length != 4194320L) { return false; }
            byte[] header = new byte[16];
            if (stream.Read(header, 0, header.Length) != header.Length) { return false; }
            return header[0] == 67 && header[1] == 65 && header[2] == 82 && header[3] == 84 && header[4] == 0 && header[5] == 0 && header[6] == 0 && header[7] == 63;
        }
    }

    /// <summary>
    /// Accepts the bare save name, or any path that starts with GAMES/ and ends in the save name,
    /// ignoring case. Empty segments, "." or "..", and any colon are rejected, so "GAMES//x.ATR"
    /// and "C:/..." fail.
    /// </summary>
    internal static bool OwnerSave(string path, string entryId) {
        if (entryId != EntryId) { return false; }
        string value = (path ?? "").Replace('\\', '/');
        foreach (string part in value.Split('/')) {
            if (part.Length == 0 || part == "." || part == ".." || part.IndexOf(':') >= 0) { return false; }
        }
        return (value.IndexOf('/') < 0 || value.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(System.IO.Path.GetFileName(value), SaveName, StringComparison.OrdinalIgnoreCase);
    }
}
}
