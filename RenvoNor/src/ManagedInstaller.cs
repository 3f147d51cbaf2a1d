/*
 * Plans and applies a managed install onto a card, and rolls back one that was interrupted. Plan
 * works on copies of the previous installation record and never writes to the card. It decides
 * which files each entry now owns, queues per-path CardChange rows (new content or removals
 * through Remove), and sizes the space the write needs. Apply takes that plan and works in order.
 * It backs up and stages every file in a host folder named by a new transaction, writes a journal
 * to both host and card, deletes the originals, then copies the staged files in. Recover uses the
 * same journal to put every original back, both after a failed Apply and before the next one.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RenvoNor;

internal static class ManagedInstaller
{
    /// <summary>
    /// Both paths are relative to the card root and sit under .mpe/, which ProtectedPath refuses as
    /// package content. The pending-install journal existing on the card is what makes Recover act.
    /// </summary>
    const string RecordName = ".mpe/installation.json", JournalName = ".mpe/pending-install.json";
    /// <summary>
    /// Gets its result without touching the card: it edits a JSON-round-tripped copy of previous,
    /// collects one change per path in plan.Changes, and derives plan.Space from those changes.
    /// free, unit and working feed only the space figures, and unit is the allocation size passed
    /// to CardScanner.Allocated.
    /// </summary>
    internal static ManagedPlan Plan(string card, string device, string firmware, bool desktop, IList<CardFile> supplied, IEnumerable<string> removeEntries, IList<InstalledFile> removeData, InstallationRecord previous, long free, long unit, long working, IEnumerable<string>? preservedPaths = null, bool firmwareCurrent = false)
    {
        // Filled first because Remove and RetireVmFamilyFiles consult plan.PreservedPaths while
        // the plan is being built.
        ManagedPlan plan = new(); if (preservedPaths != null) foreach (string path in preservedPaths) plan.PreservedPaths.Add(path);
        string recordPath = FileIntegrity.ChildPath(card, RecordName);
        // Apply hashes the record again and refuses to write if it no longer equals this value; an
        // empty string means there was no record file.
        plan.PreviousRecordSha256 = File.Exists(recordPath) ? FileIntegrity.Sha256(recordPath) : "";
        // The serialize/deserialize round trip yields an independent copy, so the caller's record
        // is not mutated and previous stays a fixed baseline while record is edited below; Mac
        // metadata rows are dropped from that baseline.
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }; previous = serializer.Deserialize<InstallationRecord>(serializer.Serialize(previous)); previous.Files.RemoveAll(f => FileIntegrity.IsMacMetadataPath(f.Path));
        // A second independent copy becomes the new record, so owner edits on its rows never reach
        // the rows of previous.
        InstallationRecord record = serializer.Deserialize<InstallationRecord>(serializer.Serialize(previous)); record.Firmware = firmware; record.InstalledAtUtc = DateTime.UtcNow.ToString("o"); record.Device = device;
        // Components must exist before removed entries are deleted from it and before
        // ComponentBuild values are written in the supply loop.
        plan.Record = record; if (record.Components == null) record.Components = new Dictionary<string, string>();
        // Device information files are accepted only when VmOwnerData says they are VM user data,
        // and manually managed Atari ROM files are never taken from a package.
        supplied = supplied.Where(f => !FileIntegrity.IsMacMetadataPath(f.Path) && !FileIntegrity.IsMacMetadataPath(f.Source) && (!AppController.DeviceInformationFile(f.Path) || CardInstaller.VmOwnerData(f.Path, f.EntryId)) && !AppController.ManualAtariRomFile(device, f.Path)).ToList();
        // Manual ROM rows are handed to the internal "__roms" owner, so removing or refreshing a
        // content entry cannot strip their owner and delete them.
        foreach (InstalledFile file in record.Files.Where(f => AppController.ManualAtariRomFile(device, f.Path))) { file.EntryId = "__roms"; file.Owners = ["__roms"]; }
        HashSet<string> removed = new(removeEntries ?? Array.Empty<string>()); plan.RemovalEntries.AddRange(removed);
        // Older rows may carry only EntryId, so it becomes the sole owner before removed entries
        // are stripped. EntryId then follows the first remaining owner. Example: Owners [A,B] with
        // A removed gives Owners [B] and EntryId B.
        foreach (InstalledFile file in record.Files) { if (file.Owners == null) file.Owners = []; if (file.Owners.Count == 0 && !string.IsNullOrEmpty(file.EntryId)) file.Owners.Add(file.EntryId); file.Owners.RemoveAll(owner => removed.Contains(owner)); if (file.Owners.Count > 0) file.EntryId = file.Owners[0]; }
        foreach (string id in removed) record.Components.Remove(id);
        // Reads owners from previous, because the matching rows in record already had the removed
        // owners stripped and can no longer show who owned them.
        foreach (InstalledFile old in previous.Files.Where(f => (f.Owners ?? new List<string>{f.EntryId}).Any(removed.Contains)))
        {
            InstalledFile? current = record.Files.First(row => string.Equals(row.Path, old.Path, StringComparison.OrdinalIgnoreCase));
            // Only rows left with no owner are queued for deletion; a file shared with an entry
            // that stays is kept in the record.
            if (current.Owners.Count == 0) { Remove(plan, card, old); record.Files.Remove(current); }
        }
        foreach (CardFile suppliedFile in supplied)
        {
            string target = FileIntegrity.ChildPath(card, suppliedFile.Path);
            // protectedImage marks a mutable DOS drive image and userData marks VM user data; both
            // change how existing card content is treated below.
            bool protectedImage = CardInstaller.DosMutableImage(suppliedFile.Path, suppliedFile.EntryId);
            bool userData = CardInstaller.VmOwnerData(suppliedFile.Path, suppliedFile.EntryId);
            // Seed-if-missing is allowed only for the DOS mutable image, so no other package file
            // can be installed that way.
            if (suppliedFile.SeedIfMissing && !protectedImage) throw new IOException("Only the DOSVM drive may be installed as a missing-file seed.");
            // Content packages can never replace hardware state, save slots, or preferences. User data is a precise exception.
            if (ProtectedPath(suppliedFile.Path) || (SavedPath(suppliedFile.Path) && !protectedImage && !userData)) throw new IOException("Application content cannot replace device state: " + suppliedFile.Path);
            // Two selected entries may supply the same path only when they agree on its hash;
            // otherwise the plan fails instead of choosing one.
            if (plan.Files.TryGetValue(suppliedFile.Path, out CardFile? consensus) && consensus.Sha256 != suppliedFile.Sha256) throw new IOException("Selected items require different versions of " + suppliedFile.Path);
            plan.Files[suppliedFile.Path] = suppliedFile;
            // oldHash is empty for a missing file, so any supplied hash differs and a new-file
            // change with HadOriginal false is queued.
            bool exists = File.Exists(target); string oldHash = exists ? FileIntegrity.Sha256(target) : "";
            InstalledFile? current = record.Files.FirstOrDefault(f => string.Equals(f.Path, suppliedFile.Path, StringComparison.OrdinalIgnoreCase));
            if (current == null) { current = new InstalledFile { Path = suppliedFile.Path }; record.Files.Add(current); }
            // && binds tighter than ||, so this means an existing seed image or any existing user
            // data file. Its content on the card is kept and the record takes the card's current
            // hash and length instead of the package's.
            bool preserveExisting = exists && (protectedImage && suppliedFile.SeedIfMissing || userData);
            current.Sha256 = preserveExisting ? oldHash : suppliedFile.Sha256;
            current.Bytes = preserveExisting ? new FileInfo(target).Length : suppliedFile.Bytes;
            current.DesktopOnly = suppliedFile.DesktopOnly; current.SeedIfMissing = protectedImage;
            // Adding the entry only once and taking EntryId from Owners[0] keeps an earlier owner
            // as the primary entry when a second entry supplies the same file.
            if (current.Owners == null) current.Owners = []; if (!current.Owners.Contains(suppliedFile.EntryId)) current.Owners.Add(suppliedFile.EntryId); current.EntryId = current.Owners[0];
            if (!string.IsNullOrEmpty(suppliedFile.ComponentBuild)) record.Components[suppliedFile.EntryId] = suppliedFile.ComponentBuild;
            // Drops any earlier change for this path, such as a removal queued above for a file a
            // removed entry owned, so each path has at most one change.
            plan.Changes.RemoveAll(change => string.Equals(change.Path, suppliedFile.Path, StringComparison.OrdinalIgnoreCase));
            // Nothing is queued when the card already holds the supplied content or when existing
            // content is preserved.
            if (!preserveExisting && oldHash != suppliedFile.Sha256) plan.Changes.Add(new CardChange { Path = suppliedFile.Path, NewSha256 = suppliedFile.Sha256, OldSha256 = oldHash, HadOriginal = exists });
        }
        // Returns the paths owned by VM families being reinstalled; the refresh loop below skips
        // them so the family retirement alone decides their fate.
        HashSet<string> familyPreserved = RetireVmFamilyFiles(plan, card, device, supplied, previous, record);
        // Internal "__" owners are excluded so firmware, desktop, ROM and user data rows are
        // handled by their own rules rather than as refreshed content.
        HashSet<string> refreshed = new(supplied.Select(file => file.EntryId).Where(id => !string.IsNullOrEmpty(id) && !id.StartsWith("__")));
        // Files a refreshed entry owned before but no longer supplies lose that entry as owner.
        // When no owner remains, the row is dropped and the file is queued for removal if it is
        // still on the card.
        foreach (InstalledFile old in previous.Files.Where(file => !plan.Files.ContainsKey(file.Path) && !familyPreserved.Contains(file.Path) && refreshed.Any(id => CardScanner.OwnedBy(file, id))))
        {
            InstalledFile? current = record.Files.FirstOrDefault(file => string.Equals(file.Path, old.Path, StringComparison.OrdinalIgnoreCase));
            if (current != null) { current.Owners.RemoveAll(owner => refreshed.Contains(owner)); if (current.Owners.Count > 0) current.EntryId = current.Owners[0]; else { if (File.Exists(FileIntegrity.ChildPath(card, old.Path))) Remove(plan, card, old); record.Files.Remove(current); } }
        }
        // Stale native firmware is retired when an Atari device already has current firmware or
        // when this plan supplies native firmware for the "__firmware" owner.
        if ((DeviceBackends.IsAtari(device) && firmwareCurrent) || supplied.Any(file => file.EntryId == "__firmware" && NativeFirmware(file.Path)))
        {
            foreach (InstalledFile old in previous.Files.Where(f => CardScanner.OwnedBy(f, "__firmware") && NativeFirmware(f.Path) && !plan.Files.ContainsKey(f.Path)))
            {
                // On Atari devices FIRMWARE.UPD is left owned and in the record; Remove also
                // refuses to delete that name.
                if (DeviceBackends.IsAtari(device) && old.Path.Equals("FIRMWARE.UPD", StringComparison.OrdinalIgnoreCase)) continue;
                InstalledFile? current = record.Files.FirstOrDefault(row => string.Equals(row.Path, old.Path, StringComparison.OrdinalIgnoreCase));
                if (current != null)
                {
                    current.Owners.RemoveAll(owner => owner == "__firmware");
                    // When no owner remains, the row leaves the record in any case. The file
                    // itself is queued for removal only if it still matches the recorded hash, so
                    // changed firmware files stay on the card.
                    if (current.Owners.Count > 0) current.EntryId = current.Owners[0];
                    else { string path = FileIntegrity.ChildPath(card, old.Path); if (File.Exists(path) && FileIntegrity.Sha256(path) == old.Sha256) Remove(plan, card, old); record.Files.Remove(current); }
                }
            }
        }
        // The desktop OS owns its runtime and library files.
        if (DeviceBackends.IsAtari(device) && supplied.Any(file => file.DesktopOnly && Path.GetFileName(file.Path).Equals("HAMSTEROS.MPE", StringComparison.OrdinalIgnoreCase)))
        {
            // Supplying the HAMSTEROS.MPE desktop file retires older desktop-owned .APP, .LIB and
            // DISKFMT.BIN files that the new desktop set does not supply and that are not
            // preserved.
            foreach (InstalledFile old in previous.Files.Where(file => CardScanner.OwnedBy(file, "__desktop") && !plan.Files.ContainsKey(file.Path) && !plan.PreservedPaths.Contains(file.Path) && (Path.GetExtension(file.Path).Equals(".APP", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(file.Path).Equals(".LIB", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file.Path).Equals("DISKFMT.BIN", StringComparison.OrdinalIgnoreCase))))
            {
                InstalledFile? current = record.Files.FirstOrDefault(row => string.Equals(row.Path, old.Path, StringComparison.OrdinalIgnoreCase));
                if (current != null) { current.Owners.RemoveAll(owner => owner == "__desktop"); if (current.Owners.Count > 0) current.EntryId = current.Owners[0]; else { if (File.Exists(FileIntegrity.ChildPath(card, old.Path))) Remove(plan, card, old); record.Files.Remove(current); } }
            }
        }
        // Explicitly requested data removals drop their record rows even when Remove declines to
        // queue a deletion; device information and manual ROM files are excluded from this path.
        if (removeData != null) foreach (InstalledFile file in removeData.Where(f => !AppController.DeviceInformationFile(f.Path) && !AppController.ManualAtariRomFile(device, f.Path)))
        { Remove(plan, card, file); record.Files.RemoveAll(row => string.Equals(row.Path, file.Path, StringComparison.OrdinalIgnoreCase)); }
        // Previously recorded device information files always leave the record, while Remove
        // deletes the file only if its hash still matches.
        foreach (InstalledFile old in previous.Files.Where(f => AppController.DeviceInformationFile(f.Path))) { Remove(plan, card, old); record.Files.RemoveAll(file => string.Equals(file.Path, old.Path, StringComparison.OrdinalIgnoreCase)); }
        // Old files superseded by a notice in this plan are removed, unless the plan supplies that
        // same path again.
        foreach (InstalledFile old in previous.Files.Where(file => !plan.Files.ContainsKey(file.Path) && CardInstaller.SupersededNotice(file, plan.Files)))
        {
            Remove(plan, card, old);
            record.Files.RemoveAll(file => string.Equals(file.Path, old.Path, StringComparison.OrdinalIgnoreCase));
        }
        // The desktop flag stays set while any remaining file is desktop-owned, even if the caller
        // passed false.
        record.Desktop = desktop || record.Files.Any(f => CardScanner.OwnedBy(f, "__desktop"));
        record.InstalledAtUtc = previous.InstalledAtUtc; // preserve the original install time across updates
        // Compares against the record on the card, or previous when there is none. Because the old
        // install time was restored above, a record whose files did not change serializes
        // identically and RecordChanged stays false.
        InstallationRecord committedRecord = File.Exists(recordPath) ? CardInstaller.ReadRecord(card, device) : previous; plan.RecordChanged = serializer.Serialize(committedRecord) != serializer.Serialize(record);
        // A new install time is stamped only when the record or the card content changes.
        if (plan.RecordChanged || plan.Changes.Count != 0) record.InstalledAtUtc = DateTime.UtcNow.ToString("o");
        plan.Record = record;
        // writeBytes sums allocation-rounded sizes of the files to be written, looked up in
        // plan.Files; removals add nothing.
        long writeBytes = plan.Changes.Where(c => !c.Remove).Sum(c => CardScanner.Allocated(plan.Files[c.Path].Bytes, unit));
        // replaced sums the current on-card sizes of every path that had an original, covering
        // both replaced and removed files.
        long replaced = plan.Changes.Where(c => c.HadOriginal).Sum(c => CardScanner.Allocated(new FileInfo(FileIntegrity.ChildPath(card, c.Path)).Length, unit));
        // These rows copy plan.Changes with their Backup and Staged names, plus a row for the
        // record, so the journal's serialized size can be measured before Apply builds the real
        // one.
        var metadataChanges = plan.Changes.Select(change => new CardChange { Path = change.Path, Backup = "old/" + change.Path, Staged = "new/" + change.Path, HadOriginal = change.HadOriginal, Remove = change.Remove, OldSha256 = change.OldSha256, NewSha256 = change.NewSha256 }).ToList();
        metadataChanges.Add(new CardChange { Path = RecordName, Backup = "old/.mpe/installation.json", Staged = "new/record.json", OldSha256 = new string('0', 64), NewSha256 = new string('0', 64), HadOriginal = true });
        var metadataJournal = new CardJournal { Mode = "host", Device = device, Transaction = new string('0', 32), CardRoot = Path.GetFullPath(card), CardIdentity = new string('I', 1024), Changes = metadataChanges };
        // workspace is the allocation-rounded byte count of that journal plus two allocation
        // units.
        long workspace = CardScanner.Allocated(System.Text.Encoding.UTF8.GetByteCount(serializer.Serialize(metadataJournal)), unit) + 2L * unit;
        HashSet<string> newDirectories = new(StringComparer.OrdinalIgnoreCase);
        // Walks every parent folder of each file to be written and of the record and journal.
        // Example: "GAMES/NES/A.NES" checks "GAMES" then "GAMES/NES". A plain file in a folder's
        // place aborts the plan, and each absent folder is counted once.
        foreach (string file in plan.Changes.Where(c => !c.Remove).Select(c => c.Path).Concat(new[] { RecordName, JournalName })) { string[] parts = file.Replace('\\', '/').Split('/'); string partial = ""; for (int i = 0; i < parts.Length - 1; i++) { partial += (partial.Length == 0 ? "" : "/") + parts[i]; string directory = FileIntegrity.ChildPath(card, partial); if (File.Exists(directory)) throw new IOException("A destination folder is an existing file: " + partial); if (!Directory.Exists(directory)) newDirectories.Add(partial); } }
        long recordTarget = CardScanner.Allocated(System.Text.Encoding.UTF8.GetByteCount(serializer.Serialize(record)), unit);
        // Each new folder is charged one allocation unit.
        string recordPathForSpace = FileIntegrity.ChildPath(card, RecordName); long oldRecord = File.Exists(recordPathForSpace) ? CardScanner.Allocated(new FileInfo(recordPathForSpace).Length, unit) : 0; long directoryBytes = newDirectories.Count * unit;
        // The minimum working space for a verified write: the new record, the journal workspace,
        // and four units plus one unit per new folder.
        long requiredForVerifiedContent = recordTarget + workspace + (4 + newDirectories.Count) * unit;
        // Counts entries that actually write at least one file, excluding internal owners, for the
        // install and update tallies.
        List<string> changedEntries = supplied.Where(file => plan.Changes.Any(change => !change.Remove && string.Equals(change.Path, file.Path, StringComparison.OrdinalIgnoreCase))).Select(file => file.EntryId).Where(id => !id.StartsWith("__")).Distinct().ToList();
        // When plan.NeedsWrite is false, every write, remove, working and required figure below is
        // zero.
        long totalWrite = !plan.NeedsWrite ? 0 : writeBytes + recordTarget + directoryBytes;
        long totalRemove = !plan.NeedsWrite ? 0 : replaced + oldRecord;
        // growth is the net change in used space. Example with 4096-byte units: one new 10000-byte
        // file (12288) plus a 4096 record, replacing a 4096 record, grows by 12288.
        long growth = totalWrite - totalRemove;
        // The caller's working estimate is raised to the verified minimum, and only that minimum
        // applies when just the record changes.
        long workingBytes = !plan.NeedsWrite ? 0 : plan.Changes.Count == 0 ? requiredForVerifiedContent : Math.Max(working, requiredForVerifiedContent);
        long metadataRequired = workspace + (newDirectories.Contains(".mpe") ? unit : 0);
        long contentRequired = writeBytes - replaced + directoryBytes + workspace + 4L * unit;
        // required takes the largest of three needs: journal plus .mpe folder, content written
        // beside the journal, and net growth plus working space.
        long required = !plan.NeedsWrite ? 0 : Math.Max(metadataRequired, Math.Max(contentRequired, growth + workingBytes));
        // An entry counts as an install when no previous file was owned by it, and as an update
        // otherwise.
        plan.Space = new InstallSpace { FreeBytes = free, WriteBytes = totalWrite, RemoveBytes = totalRemove, GrowthBytes = growth, WorkingBytes = workingBytes, RequiredBytes = required, Removals = removed.Count, Installs = changedEntries.Count(id => !previous.Files.Any(old => CardScanner.OwnedBy(old, id))), Updates = changedEntries.Count(id => previous.Files.Any(old => CardScanner.OwnedBy(old, id))) };
        return plan;
    }

    /// <summary>
    /// Lower-cases the owner and strips a device prefix only when the device matches it; otherwise
    /// it returns "", which matches no family. Example: "a8-tritari" gives "tritari" on an Atari
    /// device and "" on "rad".
    /// </summary>
    static string VmAlias(string owner, string device)
    {
        string value = (owner ?? "").ToLowerInvariant();
        if (value.StartsWith("a8duo-")) return device == "a8duo" ? value[6..] : "";
        if (value.StartsWith("a8-")) return DeviceBackends.IsAtari(device) ? value[3..] : "";
        if (value.StartsWith("rad-")) return device == "rad" ? value[4..] : "";
        return value;
    }

    static bool VmFamilyOwner(string owner, string family, string device)
    {
        string alias = VmAlias(owner, device);
        // Each family accepts its own name plus the listed related aliases.
        if (family == "tritendo") return alias is "tritendo" or "gbvm" or "nesvm" or "gameboy" or "nes";
        if (family == "segatrio") return alias is "segatrio" or "ggvm" or "gamegear";
        return family == "tritari" && alias is "tritari" or "atari7800";
    }

    static bool VmRuntimePath(string path, string family)
    {
        // Anything under a ROMS or ROM folder, or a folder whose name ends in " ROMS", is never a
        // runtime file, so game files inside a family folder survive retirement.
        string[] parts = path.Replace('\\', '/').Split('/'); if (parts.Any(part => part.Equals("ROMS", StringComparison.OrdinalIgnoreCase) || part.Equals("ROM", StringComparison.OrdinalIgnoreCase) || part.EndsWith(" ROMS", StringComparison.OrdinalIgnoreCase))) return false;
        // The family's names decide both the top-level launcher names and the folder names that
        // identify runtime files.
        string file = parts[^1]; string[] names = family == "tritendo" ? ["GBVM", "NESVM", "GAMEBOY", "NES", "TRITENDO"] : family == "segatrio" ? ["GGVM", "GAMEGEAR", "SEGATRIO"] : ["TRITARI", "ATARI7800"];
        if (names.Contains(Path.GetFileNameWithoutExtension(file), StringComparer.OrdinalIgnoreCase) && new[] { ".MPE", ".CRT", ".PRG" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) return true;
        // Otherwise only the fixed engine, client and worker file names count, and only inside a
        // folder named after the family. Example: "NES/engine.mvm" is tritendo runtime, while
        // "NES/game.nes" is not.
        return parts.Take(parts.Length - 1).Any(part => names.Contains(part, StringComparer.OrdinalIgnoreCase)) && new[] { "engine.mvm", "client.crt", "client.prg", "client.bin", "engine.a8r", "worker.a8r" }.Contains(file, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the VM families whose launcher "&lt;family&gt;.MPE" this plan supplies under the
    /// device-prefixed entry id. Earlier runtime files of those families that are not supplied
    /// again lose the family owners and are removed when left ownerless. Component builds for
    /// family owners with no remaining files are dropped.
    /// </summary>
    static HashSet<string> RetireVmFamilyFiles(ManagedPlan plan, string card, string device, IList<CardFile> supplied, InstallationRecord previous, InstallationRecord final)
    {
        // A null prefix means the device has no VM families and nothing is retired; teensy and
        // kff2 use ids with no prefix.
        HashSet<string> preserved = new(StringComparer.OrdinalIgnoreCase); string? prefix = DeviceBackends.IsAtari(device) ? "a8-" : device == "rad" ? "rad-" : device == "teensy" || device == "kff2" ? "" : null;
        if (prefix == null) return preserved;
        string[] families = new[] { "tritari", "tritendo", "segatrio" }.Where(family => supplied.Any(file => string.Equals(file.EntryId, prefix + family, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(file.Path.Replace('\\', '/')).Equals(family + ".MPE", StringComparison.OrdinalIgnoreCase))).ToArray();
        if (families.Length == 0) return preserved;
        foreach (InstalledFile old in previous.Files.Where(f => !plan.Files.ContainsKey(f.Path)))
        {
            // EntryId is added to the owners even for rows whose Owners list is set, so either
            // field can tie a file to a family.
            IEnumerable<string> owners = (old.Owners ?? new List<string>()).Concat(new[] { old.EntryId });
            string[] owned = families.Where(family => owners.Any(owner => VmFamilyOwner(owner, family, device))).ToArray();
            // Every family-owned path is reported back, including those kept by the filters that
            // follow.
            if (owned.Length != 0) preserved.Add(old.Path);
            // User data, protected and saved paths, manual ROM files and preserved paths are never
            // retired, nor are files outside a family's runtime set.
            if (!owned.Any(family => VmRuntimePath(old.Path, family)) || CardInstaller.VmOwnerData(old) || ProtectedPath(old.Path) || SavedPath(old.Path) || AppController.ManualAtariRomFile(device, old.Path) || plan.PreservedPaths.Contains(old.Path)) continue;
            InstalledFile? file = final.Files.FirstOrDefault(row => string.Equals(row.Path, old.Path, StringComparison.OrdinalIgnoreCase)); if (file == null) continue;
            // A runtime file edited on the card is left alone, record row included; a missing file
            // still proceeds so its row can be dropped.
            string target = FileIntegrity.ChildPath(card, old.Path); if (File.Exists(target) && (new FileInfo(target).Length != old.Bytes || FileIntegrity.Sha256(target) != old.Sha256)) continue;
            file.Owners.RemoveAll(owner => families.Any(family => VmFamilyOwner(owner, family, device))); if (file.Owners.Count > 0) file.EntryId = file.Owners[0]; else { if (File.Exists(target)) Remove(plan, card, old); final.Files.Remove(file); }
        }
        // ToArray snapshots the keys, so Components can be edited inside the loop.
        foreach (string owner in final.Components.Keys.Where(owner => families.Any(family => VmFamilyOwner(owner, family, device))).ToArray())
            if (!final.Files.Any(file => CardScanner.OwnedBy(file, owner))) final.Components.Remove(owner);
        return preserved;
    }

    /// <summary>
    /// Native firmware files are those outside SYS/ with one of these four extensions.
    /// </summary>
    static bool NativeFirmware(string path) => !path.StartsWith("SYS/", StringComparison.OrdinalIgnoreCase) && new[] { ".UF2", ".UPD", ".HEX", ".TRH" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    internal static bool ProtectedPath(string path)
    {
        // Backslashes are normalized so both separator styles compare alike.
        string normalized = path.Replace('\\', '/');
        // Anything under .mpe/ and these fixed names are rejected as package content in Plan and
        // never deleted by Remove.
        return normalized.StartsWith(".mpe/", StringComparison.OrdinalIgnoreCase)
            || new[] { "SYS/MPEINFO.DAT", "SYS/MPEWORK.BIN", "SYS/HAMSTER.TMP", "SYS/HAMSTER.BAK", "A8FWSTG.BIN", "A8X1CACHE.DAT", "HAMSTEROS.OLD" }.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    internal static bool SavedPath(string path)
    {
        string normalized = path.Replace('\\', '/');
        // The whole normalized path must match the regex, so that name pattern applies only to
        // files at the card root, while SAVES folders match at any depth.
        return
            CardInstaller.DosImagePath(normalized) ||
            new Regex(@"^G[0-3][0-9A-V]{6}01\.A[01]$", RegexOptions.IgnoreCase).IsMatch(normalized) ||
            normalized.StartsWith("SAVES/", StringComparison.OrdinalIgnoreCase) ||
            normalized.IndexOf("/SAVES/", StringComparison.OrdinalIgnoreCase) >= 0 ||
            normalized.StartsWith("SYS/HOSSTATE/", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("SYS/HAMSTER.DAT", StringComparison.OrdinalIgnoreCase) ||
            new[] { ".SAV", ".STA", ".CFG", ".INI", ".SET", ".STATE", ".DESK" }.Contains(Path.GetExtension(normalized), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plan the removal of one installed file. User data remains preserved.
    /// </summary>
    static void Remove(ManagedPlan plan, string card, InstalledFile file)
    {
        // Device information files are removable despite saved-path rules, but only while their
        // content still matches the record.
        bool deviceInformation = AppController.DeviceInformationFile(file.Path);
        // Returns without queuing for kept kinds of file. A saved path can be removed only when it
        // is "__userdata" or device information, and plan.Record, set early in Plan, supplies the
        // device.
        if (CardInstaller.VmOwnerData(file) || ProtectedPath(file.Path) || AppController.ManualAtariRomFile(plan.Record == null ? "" : plan.Record.Device, file.Path) || plan.PreservedPaths.Contains(file.Path) || (SavedPath(file.Path) && file.EntryId != "__userdata" && !deviceInformation) || file.Path.Equals("FIRMWARE.UPD", StringComparison.OrdinalIgnoreCase)) return;
        // A file already missing from the card needs no change.
        string target = FileIntegrity.ChildPath(card, file.Path); if (!File.Exists(target)) return;
        string currentHash = FileIntegrity.Sha256(target);
        // A non-GAMES file counts as a data drive when one of its owners also supplies a GAMES/
        // file in this plan.
        bool dataDrive = !file.Path.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase) && plan.Files.Values.Any(prepared => prepared.Path.StartsWith("GAMES/", StringComparison.OrdinalIgnoreCase) && CardScanner.OwnedBy(file, prepared.EntryId));
        // Data drives and device information are kept quietly when edited on the card, instead of
        // being deleted.
        if ((deviceInformation || dataDrive) && currentHash != file.Sha256) return;
        // Explicitly removed user data that changed since it was read stops the plan rather than
        // deleting unseen edits.
        if (file.EntryId == "__userdata" && currentHash != file.Sha256)
            throw new IOException("Saved data changed during preparation: " + file.Path);
        // Only the first request for a path is queued, so repeated retirement passes cannot add
        // duplicate removals.
        if (!plan.Changes.Any(change => string.Equals(change.Path, file.Path, StringComparison.OrdinalIgnoreCase)))
            plan.Changes.Add(new CardChange { Path = file.Path, OldSha256 = currentHash, HadOriginal = true, Remove = true });
    }

    /// <summary>
    /// Runs two phases. Preparation backs up and stages every change in a host folder, with
    /// progress running from 0 to 35. Commit writes the journals, deletes the originals and copies
    /// the staged files in, with progress running from 35 to 100. verifyCard is called between
    /// steps, and any failure after the journals exist is rolled back by Recover.
    /// </summary>
    internal static SetupResult Apply(string card, string identity, ManagedPlan plan, Action verifyCard, CancellationToken cancel, Action<string, int>? progress, Action<int>? afterChange = null, Func<long>? availableFreeSpace = null)
    {
        // A leftover interrupted install is recovered before anything else, and a plan with
        // nothing to write returns before any checks.
        verifyCard(); Recover(card, identity, verifyCard); if (!plan.NeedsWrite) return new SetupResult { Message = "Current. No files needed updating." };
        // Game verification and space are checked now and again right before committing, because
        // the card can change during preparation.
        VerifyGameRecords(card, plan, cancel); EnsureSpace(plan, availableFreeSpace == null ? AvailableFreeBytes(card) : availableFreeSpace());
        // The transaction id, in "N" form, names both the host journal and the host staging
        // folder.
        string transaction = Guid.NewGuid().ToString("N"); string local = LocalRoot(transaction); Directory.CreateDirectory(local);
        // New CardChange rows are built so the Backup and Staged names set below stay off
        // plan.Changes.
        var journal = new CardJournal { Device = plan.Record.Device, Transaction = transaction, Mode = "host", CardRoot = Path.GetFullPath(card), CardIdentity = identity, Changes = plan.Changes.Select(change => new CardChange { Path = change.Path, NewSha256 = change.NewSha256, OldSha256 = change.OldSha256, HadOriginal = change.HadOriginal, Remove = change.Remove }).ToList() };
        string recordPath = FileIntegrity.ChildPath(card, RecordName);
        byte[] recordBytes = System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(plan.Record));
        // If the record differs from the one Plan hashed, the plan may be stale, so nothing is
        // written.
        if ((File.Exists(recordPath) ? FileIntegrity.Sha256(recordPath) : "") != plan.PreviousRecordSha256) throw new IOException("The installation record changed. Review the installation again.");
        // The new record is staged first and added as the last change, so it reaches the card only
        // after all content.
        string recordStage = FileIntegrity.ChildPath(local, "new/record.json"); Directory.CreateDirectory(Path.GetDirectoryName(recordStage)!); WriteDurable(recordStage, recordBytes);
        journal.Changes.Add(new CardChange { Path = RecordName, HadOriginal = File.Exists(recordPath), OldSha256 = File.Exists(recordPath) ? FileIntegrity.Sha256(recordPath) : "", NewSha256 = FileIntegrity.Sha256(recordStage) });
        int step = 0;
        // Preparation loop: the card is only read, each original is copied to old/<path>, and each
        // new file is written to new/<path>; both are checked against their hashes.
        foreach (CardChange change in journal.Changes)
        {
            cancel.ThrowIfCancellationRequested();
            verifyCard();
            change.Backup = "old/" + change.Path;
            change.Staged = change.Path == RecordName ? "new/record.json" : "new/" + change.Path;
            string target = FileIntegrity.ChildPath(card, change.Path);
            // A file that was absent at planning time but exists now means the card changed since
            // review.
            if (!change.HadOriginal && File.Exists(target)) throw new IOException("A destination changed after review: " + change.Path);
            if (change.HadOriginal)
            {
                if (!File.Exists(target) || FileIntegrity.Sha256(target) != change.OldSha256) throw new IOException("A file changed during preparation: " + change.Path);
                CopyChecked(target, FileIntegrity.ChildPath(local, change.Backup), change.OldSha256, cancel);
            }
            if (!change.Remove && change.Path != RecordName)
            {
                // Removals and the record have nothing to stage here; the record was staged above.
                CardFile file = plan.Files[change.Path];
                CardInstaller.VerifyPreparedFile(file, cancel);
                string stage = FileIntegrity.ChildPath(local, change.Staged); Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                // CreateNew fails if a staged file already exists, so no stale content from
                // another run is reused.
                using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { CardInstaller.WritePreparedFile(file, output, cancel); output.Flush(true); }
                if (FileIntegrity.Sha256(stage) != change.NewSha256) throw new IOException("A prepared file failed verification: " + change.Path);
            }
            // Example: with 7 changes, step 3 reports 3*35/7 = 15 percent; Math.Max guards a zero
            // count.
            step++; progress?.Invoke("Preparing " + change.Path, step * 35 / Math.Max(1, journal.Changes.Count));
        }
        cancel.ThrowIfCancellationRequested();
        verifyCard();
        // Every destination, backup and staged file is checked once more after all staging,
        // because preparation can take long.
        foreach (CardChange change in journal.Changes)
        {
            cancel.ThrowIfCancellationRequested();
            string target = FileIntegrity.ChildPath(card, change.Path);
            if ((change.HadOriginal ? !File.Exists(target) || FileIntegrity.Sha256(target) != change.OldSha256 : File.Exists(target))) throw new IOException("A destination changed during preparation: " + change.Path);
            if (change.HadOriginal && FileIntegrity.Sha256(FileIntegrity.ChildPath(local, change.Backup)) != change.OldSha256) throw new IOException("A recovery copy changed during preparation: " + change.Path);
            if (!change.Remove && FileIntegrity.Sha256(FileIntegrity.ChildPath(local, change.Staged)) != change.NewSha256) throw new IOException("A prepared file changed before installation: " + change.Path);
        }
        verifyCard();
        VerifyGameRecords(card, plan, cancel);
        EnsureSpace(plan, availableFreeSpace == null ? AvailableFreeBytes(card) : availableFreeSpace());
        string json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(journal);
        // The same JSON is written to host and card; Recover accepts the card journal only when
        // the host copy is identical.
        string hostJournal = Path.Combine(CardInstaller.RecoveryDirectory, transaction + ".json"); WriteDurable(hostJournal, System.Text.Encoding.UTF8.GetBytes(json));
        string cardJournal = FileIntegrity.ChildPath(card, JournalName); Directory.CreateDirectory(Path.GetDirectoryName(cardJournal)!); WriteDurable(cardJournal, System.Text.Encoding.UTF8.GetBytes(json));
        int index = 0, committed = 0;
        try
        {
        // All content originals are deleted before any copy. Each is rehashed right before
        // deletion, so a change made since the backup aborts and is rolled back.
        foreach (CardChange oldOnly in journal.Changes.Where(row => row.HadOriginal && row.Path != RecordName))
        { cancel.ThrowIfCancellationRequested(); verifyCard(); string old = FileIntegrity.ChildPath(card, oldOnly.Path); if (FileIntegrity.Sha256(old) != oldOnly.OldSha256) throw new IOException("A file changed before replacement: " + oldOnly.Path); File.Delete(old); }
        if (afterChange != null) afterChange(0); // Every old card original is gone.
        // Each staged file is copied with CreateNew, which needs the destination gone; that is why
        // originals were deleted first and the record's original is deleted at its own turn.
        foreach (CardChange change in journal.Changes)
        {
            cancel.ThrowIfCancellationRequested(); verifyCard();
            string target = FileIntegrity.ChildPath(card, change.Path);
            if (change.Path == RecordName && change.HadOriginal) { if (FileIntegrity.Sha256(target) != change.OldSha256) throw new IOException("Installation record changed."); File.Delete(target); }
            if (!change.Remove)
            {
                CopyChecked(FileIntegrity.ChildPath(local, change.Staged), target, change.NewSha256, cancel);
                if (change.Path != RecordName) committed++; // Exclude the internal record handoff from the visible count.
            }
            // Progress ends at 35 + 65 = 100 on the last change.
            index++; if (afterChange != null) afterChange(index); progress?.Invoke((change.Remove ? "Removing " : "Installing ") + change.Path, 35 + index * 65 / journal.Changes.Count);
        }
        verifyCard();
        // Deleting the card journal ends the transaction for Recover; the host journal and staging
        // folder follow.
        File.Delete(cardJournal); File.Delete(hostJournal); CleanupLocal(transaction);
        // The message reports pure removals, no change, or installed content by whether any
        // removal occurred and how many content files were copied.
        return new SetupResult { FilesCopied = committed, Message = journal.Changes.Any(change => change.Remove) && committed == 0 ? "Removed. Saved data was kept unless you chose to remove it." : committed == 0 ? "Current. No files needed updating." : "Installed and verified. Firmware updates take effect after the device completes its update." };
        }
        catch
        {
            // A rollback failure is swallowed so the original exception still reaches the caller.
            try { Recover(card, identity, verifyCard); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Only the plan's RequiredBytes is reused, checked against free space measured now; the
    /// InstallSpace decides fit and detail text.
    /// </summary>
    static void EnsureSpace(ManagedPlan plan, long available)
    { InstallSpace fresh = new() { FreeBytes = available, RequiredBytes = plan.Space.RequiredBytes }; if (!fresh.Fits) throw new IOException(fresh.Detail); }

    static void VerifyGameRecords(string card, ManagedPlan plan, CancellationToken cancel)
    {
        // With game verification enabled, an empty hash list is treated as incomplete rather than
        // as nothing to check.
        if (!plan.RecordVerification) return;
        if (plan.RecordVerificationHashes.Count == 0) throw new IOException("The detected game verification is incomplete. Refresh and review again.");
        foreach (var pair in plan.RecordVerificationHashes)
        {
            cancel.ThrowIfCancellationRequested(); string path = FileIntegrity.ChildPath(card, pair.Key);
            // Every listed game must still exist with its verified hash.
            if (!File.Exists(path) || FileIntegrity.Sha256(path) != pair.Value) throw new IOException("A detected game changed after verification: " + pair.Key + ". Refresh and review again.");
        }
    }

    /// <summary>
    /// CreateNew makes the copy fail if the target exists. Data moves in 64 KiB blocks with a
    /// cancellation check per block, is flushed to disk, and is then rehashed against the expected
    /// value.
    /// </summary>
    static void CopyChecked(string source, string target, string hash, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using (var input = File.OpenRead(source)) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { byte[] buffer = new byte[65536]; int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); } output.Flush(true); }
        if (FileIntegrity.Sha256(target) != hash) throw new IOException("Copied file failed verification: " + Path.GetFileName(target));
    }

    /// <summary>
    /// CreateNew keeps an existing journal or staged record from being overwritten, and the flush
    /// pushes the bytes to disk before the next step.
    /// </summary>
    static void WriteDurable(string path, byte[] bytes) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); output.Write(bytes, 0, bytes.Length); output.Flush(true); }
    /// <summary>
    /// Only a GUID in "N" form is accepted, and the folder name is rebuilt from the parsed value
    /// rather than from the input text.
    /// </summary>
    static string LocalRoot(string transaction) { if (!Guid.TryParseExact(transaction, "N", out Guid id)) throw new IOException("Invalid recovery transaction."); return Path.Combine(CardInstaller.RecoveryDirectory, id.ToString("N") + ".data"); }
    /// <summary>
    /// Windows reads free space from the drive root; other platforms ask CardDiscovery.
    /// </summary>
    static long AvailableFreeBytes(string card) => OperatingSystem.IsWindows() ? new DriveInfo(Path.GetPathRoot(card)!).AvailableFreeSpace : CardDiscovery.Describe(card).FreeBytes;

    /// <summary>
    /// True only when the prepared file matches its hash and the target is a byte-for-byte prefix
    /// of it, equal length included. Example: a 100-byte target equal to the first 100 of 300
    /// prepared bytes passes, and any differing byte fails.
    /// </summary>
    static bool NewOrPartial(string target, string prepared, string expected)
    {
        if (!File.Exists(prepared) || FileIntegrity.Sha256(prepared) != expected) return false;
        using var old = File.OpenRead(target); using var next = File.OpenRead(prepared); if (old.Length > next.Length) return false;
        byte[] first = new byte[65536], second = new byte[65536]; int read;
        while ((read = old.Read(first, 0, first.Length)) > 0)
        {
            // Reads repeat until the block is filled, because one Read call may return fewer bytes
            // than asked.
            for (int i = 0; i < read; ) { int got = next.Read(second, i, read - i); if (got == 0) return false; i += got; }
            for (int i = 0; i < read; i++) if (first[i] != second[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns when no card journal exists, and hands journals not in "host" mode to
    /// CardInstaller.Recover. A host journal is accepted only on the same card identity and root
    /// with an identical host copy, and it is capped at 8 MiB before reading.
    /// </summary>
    internal static void Recover(string card, string identity, Action verifyCard)
    {
        verifyCard(); string cardJournal = FileIntegrity.ChildPath(card, JournalName); if (!File.Exists(cardJournal)) return;
        if (new FileInfo(cardJournal).Length > 8388608) throw new IOException("Invalid recovery record."); string cardJournalText = File.ReadAllText(cardJournal);
        var journal = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8388608 }.Deserialize<CardJournal>(cardJournalText);
        if (journal == null || journal.Mode != "host") { CardInstaller.Recover(card, verifyCard); return; }
        string local = LocalRoot(journal.Transaction); string hostJournal = Path.Combine(CardInstaller.RecoveryDirectory, journal.Transaction + ".json");
        if (journal.CardIdentity != identity || !string.Equals(journal.CardRoot, Path.GetFullPath(card), FileIntegrity.PathComparison) || !File.Exists(hostJournal) || File.ReadAllText(hostJournal) != cardJournalText || journal.Changes == null)
            throw new IOException("Recover this installation on the computer and card that started it. Files were preserved.");
        // Validate every original and prepared file before changing the card.
        // A partial current file is safe only as a literal prefix of its prepared
        // replacement; every other interrupted state stops and keeps both sides.
        foreach (CardChange change in journal.Changes)
        { verifyCard(); string target = FileIntegrity.ChildPath(card, change.Path), oldCopy = FileIntegrity.ChildPath(local, change.Backup), next = FileIntegrity.ChildPath(local, change.Staged); if (change.HadOriginal && (!File.Exists(oldCopy) || FileIntegrity.Sha256(oldCopy) != change.OldSha256)) throw new IOException("A recovery copy was changed: " + change.Path); if (File.Exists(target) && FileIntegrity.Sha256(target) != change.OldSha256 && (change.Remove || !NewOrPartial(target, next, change.NewSha256))) throw new IOException("A file changed after interruption and was preserved: " + change.Path); }
        // Once validated, every target that is not the original is deleted: new files, completed
        // replacements and partial copies.
        foreach (CardChange change in journal.Changes) { verifyCard(); string target = FileIntegrity.ChildPath(card, change.Path); if (File.Exists(target) && (!change.HadOriginal || FileIntegrity.Sha256(target) != change.OldSha256)) File.Delete(target); }
        // Originals are restored from their backups in reverse journal order, each hash-checked,
        // and cancellation is not honored mid-restore.
        foreach (CardChange change in journal.Changes.AsEnumerable().Reverse()) { verifyCard(); string target = FileIntegrity.ChildPath(card, change.Path); if (change.HadOriginal && !File.Exists(target)) CopyChecked(FileIntegrity.ChildPath(local, change.Backup), target, change.OldSha256, CancellationToken.None); }
        // The card journal is deleted only after all originals are back, so a failure here leaves
        // it for another attempt.
        verifyCard(); File.Delete(cardJournal); File.Delete(hostJournal); CleanupLocal(journal.Transaction);
    }

    /// <summary>
    /// Every file in the staging folder goes through RejectLinks before the folder is recursively
    /// deleted.
    /// </summary>
    static void CleanupLocal(string transaction)
    { string root = LocalRoot(transaction); if (!Directory.Exists(root)) return; foreach (string path in FileIntegrity.AllFiles(root)) FileIntegrity.RejectLinks(root, path); Directory.Delete(root, true); }
}
