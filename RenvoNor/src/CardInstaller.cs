/*
 * Installs a prepared set of files onto a card as a journaled transaction, and rolls back
 * interrupted ones. Apply reads the card's installation record through ReadRecord and checks every
 * CardFile with VerifyPreparedFile. It then decides per path whether to copy, keep existing owner
 * data, or retire superseded and desktop-only files, and stages the copies under .mpe/staging.
 * Next it writes the journal both to the card and to a local transactions folder, and moves files
 * into place while parking originals under .mpe/backups. Recover replays that journal in reverse;
 * Apply calls it before starting and again after a failed commit. The caller's verifyCard callback
 * runs before most card operations, and any exception it throws aborts the current phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RenvoNor {
internal static class CardInstaller {
    /// <summary>
    /// Card-relative path of the JSON record listing every installed file with its hash, size and
    /// entry ids; ReadRecord parses it and Apply replaces it as the last journaled change.
    /// </summary>
    private const string RecordName = ".mpe/installation.json";
    /// <summary>
    /// Card-relative journal path; its presence on the card marks an unfinished commit that Recover
    /// must roll back before anything else runs.
    /// </summary>
    private const string JournalName = ".mpe/pending-install.json";
    /// <summary>
    /// Backslashes are turned into slashes before a case-insensitive compare, so
    /// "vms\dosvm\dosvm.img" also matches; a null path becomes "" and never matches.
    /// </summary>
    internal static bool DosImagePath(string path) {
        return string.Equals((path ?? "").Replace('\\', '/'), "VMS/DOSVM/DOSVM.IMG", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool DosMutableImage(string path, string entryId) {
        return entryId == "dosvm" && DosImagePath(path);
    }
    /// <summary>
    /// Also accepts the image when "dosvm" appears only among the owners, so a file shared with
    /// other entries still counts as the mutable drive.
    /// </summary>
    internal static bool DosMutableImage(InstalledFile file) {
        return file != null && DosImagePath(file.Path) && (file.EntryId == "dosvm" ||
            (file.Owners != null && file.Owners.Contains("dosvm")));
    }
    /// <summary>
    /// Decides whether an existing file at this path is user data that the given entry owns, which
    /// Apply keeps instead of overwriting. The first three checks run before the segment check
    /// below.
    /// </summary>
    internal static bool VmOwnerData(string path, string entryId) {
        if (MonkeyNativeSupport.OwnerSave(path, entryId)) return true;
        if (entryId == "__cartridge-config") return new[]{"autoload.cfg","config.txt","RAD/RAD.CFG","RAD/SETTINGS.CFG"}.Contains((path??"").Replace('\\','/'),StringComparer.OrdinalIgnoreCase);
        if (entryId == "rad-tritari") return (path ?? "").Replace('\\', '/').StartsWith("VMS/TRITARI/ROMS/", StringComparison.OrdinalIgnoreCase);
        string name = (path ?? "").Replace('\\', '/');
        // Any path with an empty, "." or ".." segment is refused here, so "VMS/DOSVM/D/../x" or
        // "VMS//DOSVM/D/x" is never treated as owner data.
        if (name.Split('/').Any(part => part.Length == 0 || part == "." || part == "..")) return false;
        if (entryId == "dosvm") return name.StartsWith("VMS/DOSVM/D/", StringComparison.OrdinalIgnoreCase);
        if (entryId == "coco3vm") return new[] { "VMS/COCO3VM/SYSTEM/", "VMS/COCO3VM/ROM/",
            "VMS/COCO3VM/DSK/" }.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (entryId != "apple2vm") return false;
        return name.StartsWith("VMS/APPLE2VM/ROMS/", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("VMS/APPLE2VM/DISKS/", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("VMS/APPLE2VM/OVERLAYS/", StringComparison.OrdinalIgnoreCase) ||
            new[] { "VMS/APPLE2VM/DEFAULT.A2P", "VMS/APPLE2VM/SETTINGS0.A2S", "VMS/APPLE2VM/SETTINGS1.A2S" }
                .Contains(name, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// True if the file's own entry id or any listed owner claims the path, so data shared between
    /// entries stays protected when only one owner matches.
    /// </summary>
    internal static bool VmOwnerData(InstalledFile file) {
        return file != null && (VmOwnerData(file.Path, file.EntryId) ||
            (file.Owners != null && file.Owners.Any(owner => VmOwnerData(file.Path, owner))));
    }
    /// <summary>
    /// Decides whether a previously installed notice or license file should be removed because the
    /// new selection carries a third-party notices document for the same area. Owner data, files
    /// with other extensions, and README/INSTALL/SETUP-style names are never retired.
    /// </summary>
    internal static bool SupersededNotice(InstalledFile old, Dictionary<string, CardFile> desired) {
        if (VmOwnerData(old)) return false;
        string name = Path.GetFileName(old.Path), extension = Path.GetExtension(name);
        if (extension.Length > 0 && !new[]{".txt",".md",".gpl",".json"}.Contains(extension,StringComparer.OrdinalIgnoreCase)) return false;
        if (System.Text.RegularExpressions.Regex.IsMatch(name, "^(?:READ[ _-]?ME|INSTALL(?:ATION)?|SETUP|USAGE|KEYMAP|SETTINGS|SAVES?|CONFIG|PREFERENCES)(?:[-_. ]|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
        // Continues only if the file is a .txt/.md/.gpl under a Notices/ or licenses/ folder, or
        // if its name carries a license-like keyword such as COPYING or NOTICE, or matches the
        // NUFLI pattern.
        if (!(new[] { ".txt", ".md", ".gpl" }.Contains(extension, StringComparer.OrdinalIgnoreCase)
            && System.Text.RegularExpressions.Regex.IsMatch(old.Path, "(?:^|/)(?:Notices|licenses)/", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            && !System.Text.RegularExpressions.Regex.IsMatch(name,"(?:^|[-_. ])(?:LICEN[CS]ES?|COPYING|COPYRIGHT|NOTICES?|SOURCE[-_ ]?(?:OFFER|AVAILABILITY)|QUALIFICATION|PROVENANCE)(?:[-_. ]|$)|^NUFLI(?:X)?(?:\\.(?:txt|md)|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
        // Each desired file whose path ends in one of the two notice markers defines a prefix; for
        // example, "VMS/FOO/Notices/THIRD-PARTY-NOTICES.txt" gives the prefix "VMS/FOO".
        foreach (CardFile file in desired.Values) {
            string prefix=null;
            foreach (var marker in new[]{"/Notices/THIRD-PARTY-NOTICES.txt","/Notices/DESKTOP-THIRD-PARTY-NOTICES.txt"})
                if (file.Path.EndsWith(marker, StringComparison.OrdinalIgnoreCase)) prefix=file.Path.Substring(0,file.Path.Length-marker.Length);
            if (prefix == null) continue;
            // Top-level "Notices/" files belonging to "__firmware" are retired only when the new
            // MPE notices file also belongs to "__firmware".
            if (prefix.Equals("MPE",StringComparison.OrdinalIgnoreCase) && old.Path.StartsWith("Notices/",StringComparison.OrdinalIgnoreCase) && old.EntryId == "__firmware" && file.EntryId == "__firmware") return true;
            // Otherwise the old file must sit under the prefix. For MPE or Sys, both sides must be
            // firmware or desktop entries. For a single VM folder such as "VMS/FOO", both must
            // share one non-empty entry id, so "VMS/FOO/LICENSE.txt" of entry "x" is retired by
            // that notice of entry "x", unless it is owner data.
            if (old.Path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)) {
                if (prefix.Equals("MPE",StringComparison.OrdinalIgnoreCase) || prefix.Equals("Sys",StringComparison.OrdinalIgnoreCase)) {
                    if ((old.EntryId == "__firmware" || old.EntryId == "__desktop") && (file.EntryId == "__firmware" || file.EntryId == "__desktop")) return true;
                }
                else if (prefix.StartsWith("VMS/",StringComparison.OrdinalIgnoreCase) && prefix.Split('/').Length == 2 && !string.IsNullOrEmpty(file.EntryId) && string.Equals(old.EntryId,file.EntryId,StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Throws if a prepared file no longer matches its expected size and SHA-256. Archive members
    /// and notice sections are streamed into Stream.Null, so their own hash checks run without
    /// writing anything.
    /// </summary>
    internal static void VerifyPreparedFile(CardFile file, System.Threading.CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        if (file.ArchiveMember != null) { WriteArchiveMember(file, Stream.Null, cancel); return; }
        if (file.NoticeSections != null) { WriteNoticeSections(file, Stream.Null, cancel); return; }
        if (!File.Exists(file.Source) || new System.IO.FileInfo(file.Source).Length != file.Bytes ||
            FileIntegrity.Sha256(file.Source) != file.Sha256)
            throw new IOException("A prepared file changed before installation: " + file.Path);
    }
    /// <summary>
    /// Checks a bundled zip package against the firmware option's file list before anything is
    /// installed.
    /// </summary>
    internal static void VerifyAtariUpdatePackage(string payload, FirmwareOption option,
        System.Threading.CancellationToken cancel) {
        string source=FileIntegrity.ChildPath(payload,option.AtariUpdatePackage);
        // Only files for which AtariArchiveMember returns a name become members. Each member
        // points at the package as its Source and carries the expected size and hash.
        var members=option.Files.Select(file=>new CardFile{Source=source,Path=file.Destination,ArchiveMember=option.AtariArchiveMember(file),Bytes=file.Bytes,Sha256=file.Sha256}).Where(file=>file.ArchiveMember!=null).ToArray();
        // The sorted entry names must equal the sorted member names exactly, so an extra entry, a
        // missing one, or a duplicate name makes the package fail.
        using(var stream=File.OpenRead(source))using(var zip=new System.IO.Compression.ZipArchive(stream,System.IO.Compression.ZipArchiveMode.Read))
            if(!zip.Entries.Select(entry=>entry.FullName).OrderBy(name=>name,StringComparer.Ordinal).SequenceEqual(members.Select(file=>file.ArchiveMember).OrderBy(name=>name,StringComparer.Ordinal)))
                throw new System.IO.InvalidDataException("The bundled Atari update contains unexpected files: "+option.Title);
        foreach(var member in members) VerifyPreparedFile(member,cancel);
    }

    /// <summary>
    /// Writes the final content of a prepared file to output: the zip member, the concatenated
    /// notice sections, or a plain 64 KiB-buffered copy, checking for cancellation between chunks.
    /// </summary>
    internal static void WritePreparedFile(CardFile file, Stream output, System.Threading.CancellationToken cancel) {
        if (file.ArchiveMember != null) { WriteArchiveMember(file, output, cancel); return; }
        if (file.NoticeSections != null) {
            WriteNoticeSections(file, output, cancel);
            return;
        }
        using (var source = File.OpenRead(file.Source)) {
            var buffer = new byte[1 << 16];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                cancel.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
            }
        }
    }

    /// <summary>
    /// Copies one zip member while hashing it; any size or hash mismatch throws after the bytes
    /// have been written, so callers must treat the output as unusable on failure.
    /// </summary>
    private static void WriteArchiveMember(CardFile file, Stream output, System.Threading.CancellationToken cancel) {
        if (file.NoticeSections != null || file.Bytes <= 0 || !File.Exists(file.Source)) throw new IOException("The bundled Atari update file is missing or invalid: "+file.Path);
        using (var package=File.OpenRead(file.Source))
        using (var archive=new System.IO.Compression.ZipArchive(package,System.IO.Compression.ZipArchiveMode.Read)) {
            // The name lookup is case-insensitive, but exactly one match with identical case is
            // required, so two entries differing only in case are rejected.
            var matches=archive.Entries.Where(entry=>string.Equals(entry.FullName,file.ArchiveMember,StringComparison.OrdinalIgnoreCase)).ToArray();
            if(matches.Length!=1||matches[0].FullName!=file.ArchiveMember||matches[0].Length!=file.Bytes)
                throw new IOException("The bundled Atari update member is missing or has the wrong size: "+file.Path);
            using (var entry=matches[0].Open())using(var digest=System.Security.Cryptography.SHA256.Create()) {
                var buffer=new byte[1<<16];long remaining=file.Bytes;
                // Each read is capped at the bytes still expected. A 100000-byte member reads
                // 65536 and then 34464 bytes, and a short stream leaves remaining above zero.
                while(remaining>0){cancel.ThrowIfCancellationRequested();int read=entry.Read(buffer,0,(int)Math.Min(remaining,buffer.Length));if(read==0)break;digest.TransformBlock(buffer,0,read,buffer,0);output.Write(buffer,0,read);remaining-=read;}
                digest.TransformFinalBlock(Array.Empty<byte>(),0,0);
                // After the expected length, ReadByte must report end of stream, so a member
                // longer than its declared size fails even if its prefix hashed correctly.
                if(remaining!=0||entry.ReadByte()!=-1||BitConverter.ToString(digest.Hash).Replace("-","").ToLowerInvariant()!=file.Sha256) throw new IOException("The bundled Atari update member failed verification: "+file.Path);
            }
        }
    }
    /// <summary>
    /// Builds a notice document by concatenating byte ranges of one source file. Each range has its
    /// own SHA-256, and the whole output must match the file's size and SHA-256.
    /// </summary>
    private static void WriteNoticeSections(CardFile file, Stream output, System.Threading.CancellationToken cancel) {
        if (file.NoticeSections.Count == 0 || file.Bytes < 0 || !File.Exists(file.Source)) throw new IOException("The prepared notice selection is invalid: " + file.Path);
        using (var source = File.OpenRead(file.Source)) using (var complete = System.Security.Cryptography.SHA256.Create()) {
            long emitted = 0; var buffer = new byte[1 << 16];
            foreach (var part in file.NoticeSections) {
                cancel.ThrowIfCancellationRequested();
                // Each range must lie inside the source and fit in what is left of file.Bytes.
                // With a 1000-byte source, offset 900 and 200 bytes is rejected because only 100
                // remain.
                if (part == null || part.Offset < 0 || part.Bytes <= 0 || part.Offset > source.Length
                    || part.Bytes > source.Length - part.Offset || part.Bytes > file.Bytes - emitted)
                    throw new IOException("The prepared notice section is outside its verified source: " + file.Path);
                source.Position = part.Offset;
                using (var section = System.Security.Cryptography.SHA256.Create()) {
                    long remaining = part.Bytes;
                    while (remaining > 0) {
                        cancel.ThrowIfCancellationRequested();
                        int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        if (read == 0) throw new IOException("The prepared notice source changed: " + file.Path);
                        section.TransformBlock(buffer, 0, read, buffer, 0);
                        // The same bytes feed both the per-section hash and the whole-document
                        // hash, so sections are verified individually and in their given order.
                        complete.TransformBlock(buffer, 0, read, buffer, 0);
                        output.Write(buffer, 0, read);
                        remaining -= read;
                    }
                    section.TransformFinalBlock(new byte[0], 0, 0);
                    if (BitConverter.ToString(section.Hash).Replace("-", "").ToLowerInvariant() != part.Sha256) throw new IOException("The prepared notice section failed verification: " + file.Path);
                }
                emitted += part.Bytes;
            }
            complete.TransformFinalBlock(new byte[0], 0, 0);
            if (emitted != file.Bytes || BitConverter.ToString(complete.Hash).Replace("-", "").ToLowerInvariant() != file.Sha256)
                throw new IOException("The prepared notice document failed verification: " + file.Path);
        }
    }

    /// <summary>
    /// Returns an empty record for a card with no record yet, but throws when an existing record is
    /// oversized, unparsable, from another schema, or for another device.
    /// </summary>
    internal static InstallationRecord ReadRecord(string card, string device) {
        string recordPath = FileIntegrity.ChildPath(card, RecordName);
        if (!File.Exists(recordPath)) return new InstallationRecord { Device = device };
        // 8388608 bytes is 8 MiB, the same cap given to the serializer, so the file is never read
        // past that size.
        if (new FileInfo(recordPath).Length > 8388608) throw new InvalidDataException("The card installation record is too large.");
        InstallationRecord record;
        try { record = new JavaScriptSerializer { MaxJsonLength = 8388608 }.Deserialize<InstallationRecord>(File.ReadAllText(recordPath)); }
        catch (ArgumentException ex) { throw new InvalidDataException("The card installation record is unreadable. Its files were preserved.", ex); }
        catch (InvalidOperationException ex) { throw new InvalidDataException("The card installation record is unreadable. Its files were preserved.", ex); }
        if (record == null || record.SchemaVersion != 1 || record.Device != device || record.Files == null)
            throw new InvalidDataException("This card belongs to a different device setup or has an unreadable installation record.");
        record.Components = record.Components ?? new Dictionary<string, string>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (InstalledFile item in record.Files) {
            if (item == null) throw new InvalidDataException("Invalid card installation entry.");
            // The returned path is discarded; the call matters only for any exception it raises
            // for this entry's path.
            FileIntegrity.ChildPath(card, item.Path);
            // Paths are compared case-insensitively, so "A.TXT" and "a.txt" in one record count as
            // a duplicate.
            if (!seenPaths.Add(item.Path)) throw new InvalidDataException("Duplicate card installation entry.");
            item.Owners = item.Owners ?? new List<string>();
            // Older entries without an owner list get their own entry id as sole owner, which the
            // owner-based checks rely on.
            if (item.Owners.Count == 0 && !string.IsNullOrEmpty(item.EntryId)) item.Owners.Add(item.EntryId);
        }
        // For devices flagged by DeviceBackends.IsAtari, plain entry ids get an "a8-" prefix (for
        // example "game" becomes "a8-game"). Internal "__" ids and ids already starting with "a8-"
        // or "a8duo-" are left alone.
        if (DeviceBackends.IsAtari(device)) foreach (var item in record.Files) if (!string.IsNullOrEmpty(item.EntryId) && !item.EntryId.StartsWith("__", StringComparison.Ordinal) && !item.EntryId.StartsWith("a8-", StringComparison.Ordinal) && !item.EntryId.StartsWith("a8duo-", StringComparison.Ordinal)) {
            string old=item.EntryId; item.EntryId="a8-"+item.EntryId;
            // Matching owners are renamed too, so ownership stays consistent with the renamed
            // entry id.
            for(int i=0;i<item.Owners.Count;i++) if(item.Owners[i]==old) item.Owners[i]=item.EntryId;
        }
        return record;
    }

    /// <summary>
    /// Runs one installation transaction: plan, stage and verify, write the journal, then commit.
    /// Any failure after the journal reaches the card is rolled back by Recover.
    /// </summary>
    internal static SetupResult Apply(string card, string device, string firmware, bool desktop,
        List<CardFile> files, Action verifyCard, System.Threading.CancellationToken cancel,
        Action<string, int> progress, Action<int> afterChange = null, Func<long> availableFreeSpace = null) {
        verifyCard();
        // A previous interrupted transaction is rolled back first, so the record read below
        // reflects a consistent card.
        Recover(card, verifyCard);
        files = files.Where(file => !FileIntegrity.IsMacMetadataPath(file.Path)
            && !FileIntegrity.IsMacMetadataPath(file.Source)).ToList();
        var old = ReadRecord(card, device);
        old.Files.RemoveAll(file => FileIntegrity.IsMacMetadataPath(file.Path));
        var oldByPath = old.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        var desired = new Dictionary<string, CardFile>(StringComparer.OrdinalIgnoreCase);
        // Validates every requested file before any change. Two requests for one path must have
        // the same hash, and the later one then wins.
        foreach (var file in files) {
            FileIntegrity.ChildPath(card, file.Path);
            // Only the DOSVM drive image may be marked as a seed that is written when missing and
            // otherwise kept.
            if (file.SeedIfMissing && !DosMutableImage(file.Path, file.EntryId))
                throw new IOException("Only the DOSVM drive may be installed as a missing-file seed.");
            if (file.Path.StartsWith(".mpe/", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Application content cannot replace card management files.");
            VerifyPreparedFile(file, cancel);
            CardFile existing;
            if (desired.TryGetValue(file.Path, out existing) && existing.Sha256 != file.Sha256)
                throw new IOException("Selected items require different versions of " + file.Path);
            desired[file.Path] = file;
        }
        string transaction = Guid.NewGuid().ToString("N");
        string stagingPrefix = ".mpe/staging/" + transaction + "/";
        string backupPrefix = ".mpe/backups/" + transaction + "/";
        var journal = new CardJournal { Device = device, Transaction = transaction };
        // The new record starts as a copy of the old entries; desired paths are replaced below and
        // retired paths removed.
        InstallationRecord record = new InstallationRecord {
            Device = device, Firmware = firmware, Desktop = desktop,
            InstalledAtUtc = DateTime.UtcNow.ToString("o"),
            Files = new List<InstalledFile>(old.Files)
        };

        // Paths are processed in sorted order, which fixes the order of journal changes and
        // therefore of commit and rollback.
        foreach (var pair in desired.OrderBy(x => x.Key)) {
            var file = pair.Value;
            string destination = FileIntegrity.ChildPath(card, file.Path);
            bool existed = File.Exists(destination);
            string oldHash = existed ? FileIntegrity.Sha256(destination) : "";
            bool mutableDos = DosMutableImage(file.Path, file.EntryId);
            // Existing files are kept when they are a seeded DOSVM image or owner data of this
            // entry.
            bool keepOwnerData = existed && (mutableDos && file.SeedIfMissing
                || VmOwnerData(file.Path, file.EntryId));
            // Refuses to overwrite a differing file that the old record does not list, or whose
            // recorded hash no longer matches the disk, since it was added or edited outside this
            // tool. The mutable DOSVM image is exempt.
            if (!mutableDos && !keepOwnerData && existed && oldHash != file.Sha256
                && (!oldByPath.ContainsKey(file.Path) || oldByPath[file.Path].Sha256 != oldHash))
                throw new IOException("An existing file was preserved because it was added or changed outside Power Engine: " +
                    file.Path + ". Move that file aside or use another card before installing this item.");
            record.Files.RemoveAll(x => string.Equals(x.Path, file.Path, StringComparison.OrdinalIgnoreCase));
            // Kept files are recorded with their current hash and size, so the next run sees them
            // as unchanged rather than as outside edits.
            record.Files.Add(new InstalledFile {
                Path = file.Path, Sha256 = keepOwnerData ? oldHash : file.Sha256,
                Bytes = keepOwnerData ? new FileInfo(destination).Length : file.Bytes, EntryId = file.EntryId,
                DesktopOnly = file.DesktopOnly, SeedIfMissing = mutableDos
            });
            if (keepOwnerData) continue;
            // An identical file on the card needs no journal change, only its record entry.
            if (oldHash == file.Sha256) continue;
            journal.Changes.Add(new CardChange {
                Path = file.Path, NewSha256 = file.Sha256, OldSha256 = oldHash,
                HadOriginal = existed, Backup = backupPrefix + file.Path,
                Staged = stagingPrefix + file.Path
            });
        }
        // Retires old notices superseded by the new selection. A file edited since installation is
        // left on the card and stays in the record.
        foreach (var oldFile in old.Files) {
            if (desired.ContainsKey(oldFile.Path) || !SupersededNotice(oldFile, desired)) continue;
            string oldPath = FileIntegrity.ChildPath(card, oldFile.Path);
            if (File.Exists(oldPath)) {
                if (FileIntegrity.Sha256(oldPath) != oldFile.Sha256) continue;
                journal.Changes.Add(new CardChange { Path = oldFile.Path, Remove = true, HadOriginal = true,
                    OldSha256 = oldFile.Sha256, Backup = backupPrefix + oldFile.Path });
            }
            record.Files.RemoveAll(x => string.Equals(x.Path, oldFile.Path, StringComparison.OrdinalIgnoreCase));
        }
        // For devices flagged by DeviceBackends.IsAtari, desktop-only files at the card root are
        // retired when the same name is now installed under "SYS/".
        if (DeviceBackends.IsAtari(device)) foreach (var oldFile in old.Files.Where(x => x.DesktopOnly &&
                x.Path.IndexOf('/') < 0 && desired.ContainsKey("SYS/" + x.Path))) {
            string oldPath = FileIntegrity.ChildPath(card, oldFile.Path);
            if (File.Exists(oldPath)) {
                if (FileIntegrity.Sha256(oldPath) != oldFile.Sha256) continue;
                journal.Changes.Add(new CardChange { Path = oldFile.Path, Remove = true, HadOriginal = true,
                    OldSha256 = oldFile.Sha256, Backup = backupPrefix + oldFile.Path });
            }
            record.Files.RemoveAll(x => string.Equals(x.Path, oldFile.Path, StringComparison.OrdinalIgnoreCase));
        }
        // Without the desktop option, previously installed desktop-only files are removed, except
        // those still desired or already queued for removal.
        if (!desktop) foreach (var oldFile in old.Files.Where(x => x.DesktopOnly)) {
            if (desired.ContainsKey(oldFile.Path) || journal.Changes.Any(x => x.Remove &&
                string.Equals(x.Path, oldFile.Path, StringComparison.OrdinalIgnoreCase))) continue;
            string oldPath = FileIntegrity.ChildPath(card, oldFile.Path);
            if (File.Exists(oldPath)) {
                // An edited desktop-only file stops the install unless it is a superseded notice,
                // which is then left in place along with its record entry.
                if (FileIntegrity.Sha256(oldPath) != oldFile.Sha256) {
                    if (SupersededNotice(oldFile, desired)) continue;
                    throw new IOException("A modified desktop file was preserved: " + oldFile.Path);
                }
                journal.Changes.Add(new CardChange { Path = oldFile.Path, Remove = true,
                    HadOriginal = true, OldSha256 = oldFile.Sha256, Backup = backupPrefix + oldFile.Path });
            }
            record.Files.RemoveAll(x => string.Equals(x.Path, oldFile.Path, StringComparison.OrdinalIgnoreCase));
        }
        // Without the desktop option, a pre-existing .MPE desktop file that the old record does
        // not list blocks installation on the "kff2" device; the same check follows for devices
        // flagged by IsAtari.
        if (!desktop && device == "kff2") foreach (string candidate in new[] { "Sys/HAMSTEROS.MPE", "HAMSTEROS.MPE" })
            if (File.Exists(FileIntegrity.ChildPath(card, candidate)) && !oldByPath.ContainsKey(candidate))
                throw new IOException("This card already has a HamsterOS desktop installed outside Power Engine. Move " +
                    candidate + " aside to use the normal launcher; your settings and saves can stay.");
        if (!desktop && DeviceBackends.IsAtari(device) && File.Exists(FileIntegrity.ChildPath(card, "HAMSTEROS.MPE")) &&
            !oldByPath.ContainsKey("HAMSTEROS.MPE"))
            throw new IOException("This cartridge already has a HamsterOS desktop installed outside Power Engine. " +
                "Move HAMSTEROS.MPE aside to use the normal selector; your settings and saves can stay.");

        string recordJson = new JavaScriptSerializer { MaxJsonLength = 8388608 }.Serialize(record);
        // The availableFreeSpace callback, when given, replaces the drive query.
        long freeSpace = availableFreeSpace == null ? new DriveInfo(Path.GetPathRoot(
            Path.GetFullPath(card))).AvailableFreeSpace : availableFreeSpace();
        // Needs room for every new staged file, the record JSON and 1 MiB. For example, 10 MiB of
        // copies plus a 2 KiB record needs just over 11 MiB free.
        if (journal.Changes.Where(x => !x.Remove).Sum(x => desired[x.Path].Bytes)
            + Encoding.UTF8.GetByteCount(recordJson) + (1L << 20) > freeSpace)
            throw new IOException("The selected card does not have enough free space to prepare and verify this update.");
        int prepared = 0;
        // Staging names come from a fresh GUID, so an existing folder means something unexpected
        // and stops before any writing.
        if (Directory.Exists(FileIntegrity.ChildPath(card, stagingPrefix.TrimEnd('/'))))
            throw new IOException("This setup's temporary folder already exists.");
        try {
            foreach (var change in journal.Changes.Where(x => !x.Remove)) {
                cancel.ThrowIfCancellationRequested();
                verifyCard();
                string staged = FileIntegrity.ChildPath(card, change.Staged);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                var file = desired[change.Path];
                // CreateNew fails if the staged file already exists, and Flush(true) pushes the
                // bytes to the device before the file is re-hashed from disk.
                using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    WritePreparedFile(file, output, cancel);
                    output.Flush(true);
                }
                if (FileIntegrity.Sha256(staged) != change.NewSha256) throw new IOException("The copied file failed verification: " + change.Path);
                prepared++;
                // Preparation covers 0 to 70 percent; with 4 changes, the third prepared file
                // reports 3 * 70 / 4 = 52.
                if (progress != null) progress("Preparing " + change.Path,
                    prepared * 70 / Math.Max(1, journal.Changes.Count));
            }
            string stagedRecord = FileIntegrity.ChildPath(card, stagingPrefix + "installation.json");
            Directory.CreateDirectory(Path.GetDirectoryName(stagedRecord));
            // The record is staged without a byte-order mark; its hash is taken from this staged
            // file when the record change is journaled.
            File.WriteAllText(stagedRecord, recordJson, new UTF8Encoding(false));
            cancel.ThrowIfCancellationRequested();
            verifyCard();
        } catch {
            try { RemoveStaging(card, transaction, verifyCard); } catch { }
            throw;
        }

        string stagedRecordPath = FileIntegrity.ChildPath(card, stagingPrefix + "installation.json");
        string recordPath = FileIntegrity.ChildPath(card, RecordName);
        string journalPath = FileIntegrity.ChildPath(card, JournalName);
        string recoveryPath = Path.Combine(RecoveryDirectory, transaction + ".json");
        try {
            // The record change is appended last, so the card's record is replaced only after
            // every file change has committed.
            journal.Changes.Add(new CardChange { Path = RecordName,
                NewSha256 = FileIntegrity.Sha256(stagedRecordPath),
                OldSha256 = File.Exists(recordPath) ? FileIntegrity.Sha256(recordPath) : "",
                HadOriginal = File.Exists(recordPath), Backup = backupPrefix + "installation.json",
                Staged = stagingPrefix + "installation.json" });
            cancel.ThrowIfCancellationRequested();
            verifyCard();
            string journalText = new JavaScriptSerializer { MaxJsonLength = 8388608 }.Serialize(journal);
            Directory.CreateDirectory(RecoveryDirectory);
            // The local copy is written first. Recover refuses any card journal without an
            // identical local copy, so the card journal must never exist without it.
            WriteNewJournal(recoveryPath, journalText);
            string stagedJournalPath = FileIntegrity.ChildPath(card, stagingPrefix + "pending-install.json");
            WriteNewJournal(stagedJournalPath, journalText);
            verifyCard();
            // The journal is written and flushed under the staging folder, then moved to its real
            // name, so the card journal only appears once fully written.
            File.Move(stagedJournalPath, journalPath);
        } catch {
            // If the journal never reached the card, no rollback is possible or needed, so staging
            // and the local copy are discarded; otherwise both are left for Recover.
            try { verifyCard(); if (!File.Exists(journalPath)) { RemoveStaging(card, transaction, verifyCard);
                    if (File.Exists(recoveryPath)) File.Delete(recoveryPath); } } catch { }
            throw;
        }

        int committed = 0;
        try {
            // For each change, the original is moved to its backup path, then the staged file is
            // moved in and re-hashed. Removals stop after the backup move.
            foreach (var change in journal.Changes) {
                cancel.ThrowIfCancellationRequested();
                verifyCard();
                string path = FileIntegrity.ChildPath(card, change.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (change.HadOriginal) {
                    // The file on disk must still have the hash recorded during planning, and a
                    // path planned as new must still be absent; otherwise the commit stops and is
                    // rolled back.
                    if (!File.Exists(path) || FileIntegrity.Sha256(path) != change.OldSha256)
                        throw new IOException("A card file changed during setup: " + change.Path);
                    string backup = FileIntegrity.ChildPath(card, change.Backup);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(path, backup);
                } else if (File.Exists(path)) {
                    throw new IOException("A new card file appeared during setup: " + change.Path);
                }
                if (!change.Remove) {
                    File.Move(FileIntegrity.ChildPath(card, change.Staged), path);
                    if (FileIntegrity.Sha256(path) != change.NewSha256) throw new IOException("Installed file failed verification: " + change.Path);
                }
                committed++;
                if (afterChange != null) afterChange(committed);
                if (progress != null) progress("Installing " + change.Path,
                    70 + committed * 30 / journal.Changes.Count);
            }
            // Staging cleanup errors are ignored because every file is already committed; deleting
            // the card journal marks the transaction finished before the local copy is removed.
            try { RemoveStaging(card, transaction, verifyCard); } catch { }
            verifyCard(); File.Delete(journalPath); File.Delete(recoveryPath);
            return new SetupResult { FilesCopied = prepared,
                Message = prepared == 0 ? "Your selected content is up to date. Open Help or visit support.example for setup instructions."
                    : "The SD card is ready. " + prepared + " files copied and verified. Open Help or visit support.example for setup instructions." };
        } catch {
            // Any commit failure rolls back using the card journal, and the original exception is
            // rethrown even if recovery also fails.
            try { Recover(card, verifyCard); } catch { }
            throw;
        }
    }

    /// <summary>
    /// CreateNew refuses to overwrite an existing journal, and Flush(true) writes the bytes through
    /// to the device before returning.
    /// </summary>
    private static void WriteNewJournal(string path, string text) {
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
    }
    private static void RemoveStaging(string card, string transaction, Action verifyCard) {
        verifyCard();
        Guid id;
        // The staging path is rebuilt from the parsed GUID rather than the raw string, so only a
        // 32-hex-digit folder under .mpe/staging can be deleted.
        if (!Guid.TryParseExact(transaction, "N", out id))
            throw new IOException("Invalid temporary setup identity.");
        string staging = FileIntegrity.ChildPath(card, ".mpe/staging/" + id.ToString("N"));
        if (!Directory.Exists(staging)) return;
        // Every file is checked with FileIntegrity.RejectLinks before the recursive delete.
        foreach (string file in FileIntegrity.AllFiles(staging)) FileIntegrity.RejectLinks(staging, file);
        verifyCard();
        Directory.Delete(staging, true);
    }

    /// <summary>
    /// Undoes an interrupted commit described by the card journal and does nothing when no journal
    /// exists.
    /// </summary>
    internal static void Recover(string card, Action verifyCard) {
        verifyCard();
        string journalPath = FileIntegrity.ChildPath(card, JournalName);
        if (!File.Exists(journalPath)) return;
        if (new FileInfo(journalPath).Length > 8388608) throw new IOException("The unfinished installation record is invalid.");
        string journalText = File.ReadAllText(journalPath);
        var journal = new JavaScriptSerializer { MaxJsonLength = 8388608 }.Deserialize<CardJournal>(journalText);
        if (journal == null || journal.Changes == null) throw new IOException("The unfinished installation could not be recovered.");
        Guid transactionId;
        if (!Guid.TryParseExact(journal.Transaction, "N", out transactionId))
            throw new IOException("The unfinished installation has no valid recovery record.");
        string recoveryPath = Path.Combine(RecoveryDirectory, transactionId.ToString("N") + ".json");
        // The card journal must match the local copy text exactly, so only a transaction started
        // from this machine's settings can be rolled back.
        if (!File.Exists(recoveryPath) || File.ReadAllText(recoveryPath) != journalText)
            throw new IOException("This unfinished setup was not created by this Power Engine installation. " +
                "Recover it using the computer that started it; existing files were not changed.");
        // Changes are undone in reverse commit order, so the record is restored first and files
        // follow.
        foreach (var change in journal.Changes.AsEnumerable().Reverse()) {
            verifyCard();
            if (change.Backup == null || !change.Backup.StartsWith(".mpe/backups/", StringComparison.Ordinal) ||
                (change.Staged != null && !change.Staged.StartsWith(".mpe/staging/", StringComparison.Ordinal)))
                throw new IOException("Invalid recovery file location.");
            string target = FileIntegrity.ChildPath(card, change.Path);
            string backup = FileIntegrity.ChildPath(card, change.Backup);
            // A backup proves the original was moved aside. Any new file now in its place must
            // match the expected new hash and is parked beside the backup with an ".interrupted-"
            // suffix, then the original is moved back.
            if (change.HadOriginal && File.Exists(backup)) {
                if (FileIntegrity.Sha256(backup) != change.OldSha256) throw new IOException("The recovery copy was modified: " + change.Path);
                if (File.Exists(target)) {
                    if (FileIntegrity.Sha256(target) != change.NewSha256)
                        throw new IOException("A card file was modified after setup was interrupted: " + change.Path);
                    string preserved = backup + ".interrupted-" + Guid.NewGuid().ToString("N");
                    File.Move(target, preserved);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(backup, target);
            } else if (!change.HadOriginal && File.Exists(target)) {
                if (FileIntegrity.Sha256(target) != change.NewSha256) throw new IOException("A new card file was modified after setup was interrupted: " + change.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.Move(target, backup);
            }
        }
        RemoveStaging(card, journal.Transaction, verifyCard);
        verifyCard(); File.Delete(journalPath); File.Delete(recoveryPath);
    }
    /// <summary>
    /// Local folder holding one &lt;transaction&gt;.json copy per journal. It is static and
    /// assignable, so other code can point it elsewhere before Apply or Recover run.
    /// </summary>
    internal static string RecoveryDirectory = Path.Combine(SettingsStore.DirectoryPath, "transactions");
}
}
