/*
 * Plain mutable records with public fields: files described for a card, the files and component
 * versions an installation put on a card, and a journal of per-path card changes with backups and
 * staged copies. InstalledFile lists are also serialized into the build record that the library
 * backend writes into each prepared build folder.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvoNor;

internal sealed class CardFile
{
    public string Source, Path, Sha256, EntryId, ComponentBuild, ArchiveMember;
    /// <summary>
    /// Starts as an empty array rather than null, so a record that never assigns it can be
    /// enumerated without a null check.
    /// </summary>
    public string[] PreviousHashes = [];
    public long Bytes; public bool DesktopOnly, SeedIfMissing;
    public List<NoticeSection> NoticeSections;
}

internal sealed class InstalledFile
{
    public string Path, Sha256, EntryId;
    public bool DesktopOnly, SeedIfMissing;
    public long Bytes;
    /// <summary>
    /// Starts empty; several entries can be listed as owners of one installed path.
    /// </summary>
    public List<string> Owners = [];
}

internal sealed class InstallationRecord
{
    public int SchemaVersion = 1;
    public string Device, Firmware, InstalledAtUtc;
    public bool Desktop;
    public List<InstalledFile> Files = [];
    public Dictionary<string, string> Components = [];
}

internal sealed class CardChange
{
    public string Path, NewSha256, OldSha256, Backup, Staged;
    public bool HadOriginal, Remove;
}

internal sealed class CardJournal
{
    public string Device, Mode, CardIdentity, CardRoot;
    public string Transaction;
    public List<CardChange> Changes = [];
}
