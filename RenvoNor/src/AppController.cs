/*
 * Coordinates per-device settings, card scans, original-file searches and card installation for
 * several device backends. The constructor loads or creates settings, migrates older selection
 * identifiers and lists connected cards. ScanAsync and RefreshCard fill the Scans cache, and
 * ScanFor hands a cached scan out only while its root and identity still equal the device's
 * settings. Selections live in Settings.Devices and are kept consistent by SetSelected,
 * SynchronizeMissingFiles and the Atari mirror and merge helpers. PreparePlanAsync snapshots a
 * device's settings, checks firmware and originals, collects files and asks ManagedInstaller for a
 * plan. InstallAsync re-checks the plan's signature, card and firmware trace before applying files
 * and then any USB firmware update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using JalveTo.GameFiles;

namespace RenvoNor;

/// <summary>
/// Every member indexes Settings.Devices[device] directly, so a device key missing from that
/// dictionary throws KeyNotFoundException. The scan cache, the automatic exclusions and the
/// installing flag are per-instance session state that is never persisted.
/// </summary>
internal sealed class AppController
{
    /// <summary>
    /// Shared settings object that methods mutate in place; nothing reaches disk until SaveSettings
    /// runs, and in preview it never does.
    /// </summary>
    internal readonly AppSettings Settings;
    internal string SettingsPath => SettingsStore.SettingsPath;
    /// <summary>
    /// Titles are found by Id together with Supports(device), so one Id can exist in the catalog
    /// without applying to a given device.
    /// </summary>
    internal readonly List<TitleDefinition> Catalog;
    /// <summary>
    /// Replaced as a whole by RefreshCards. Scans and refreshes use the card whose Root and
    /// Identity both equal the device's stored CardRoot and CardIdentity.
    /// </summary>
    internal List<CardTarget> CardTargets = new List<CardTarget>();
    /// <summary>
    /// Firmware options from the embedded catalog; lookups match Target and Id, and several also
    /// require Available.
    /// </summary>
    private readonly List<FirmwareOption> firmware;
    /// <summary>
    /// Last scan per device key. An entry can outlive a change of card selection, which is why
    /// readers go through ScanFor instead of indexing this directly.
    /// </summary>
    internal readonly Dictionary<string, CardScan> Scans = new Dictionary<string, CardScan>();
    /// <summary>
    /// Empty in preview, where no settings file is imported.
    /// </summary>
    internal readonly string SettingsWarning;
    /// <summary>
    /// Keys have the form "device:identity:root". They make sure the installed entries of a card
    /// are auto-selected only once per session.
    /// </summary>
    private readonly HashSet<string> initializedCards = new HashSet<string>();
    /// <summary>
    /// One permit, so concurrent ScanAsync calls run one at a time instead of interleaving writes
    /// to Scans and settings.
    /// </summary>
    private readonly SemaphoreSlim scanGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// SelectionKey values of titles that SynchronizeMissingFiles deselected because they became
    /// unselectable while installed. PendingRemovals skips them, and they are reselected when the
    /// originals return. Any explicit SetSelected clears the key.
    /// </summary>
    private readonly HashSet<string> automaticFileExclusions = new HashSet<string>();
    /// <summary>
    /// True for an interface preview: no settings load or save, no card listing or scanning, and no
    /// installation.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Set only by the plan-taking InstallAsync overload and cleared in its finally block.
    /// ConfirmBootselAsync and both InstallAsync overloads refuse to start while it is set.
    /// </summary>
    private bool installing;
    /// <summary>
    /// The three boot payload names expected under Sys/Boot for the rad device; the boot layout
    /// checks below treat them as one set.
    /// </summary>
    private static readonly string[] RadBootPayloads = new[] { "kernel_rad.img", "radmedia.img", "rad-prefetch.bin" };

    internal const string AtariDesktopFile = "HAMSTEROS.MPE";
    /// <summary>
    /// A card counts as opted out only when this file exists and AtariDesktopFile does not. With
    /// both present, the desktop is installed normally.
    /// </summary>
    internal const string AtariDesktopOptOutFile = "HAMSTEROS.OLD";
    internal const string AtariDesktopIncludedMessage = "This release installs the matching HamsterOS and its bundled apps.";
    internal const string AtariDesktopOptOutMessage = "HamsterOS is skipped because HAMSTEROS.OLD is present.";
    /// <summary>
    /// Single message shared by every rad boot-layout rejection, whether from the firmware option,
    /// the existing card or the new config files.
    /// </summary>
    private const string RadBootLayoutMismatch = "The selected firmware uses a different boot layout. Use a matching RAD boot bundle before updating this card.";

    /// <summary>
    /// Order matters here. Normalize runs before the merges, which index Settings.Devices and the
    /// AtariCartridgeDevice entry, and the merges run before anything reads selections. A preview
    /// starts from blank settings and never lists cards.
    /// </summary>
    internal AppController(bool preview = false)
    {
        this.preview = preview;
        Catalog = EmbeddedCatalog.Titles();
        firmware = EmbeddedCatalog.Firmware();
        Settings = preview ? new AppSettings() : SettingsStore.Load(SettingsPath);
        Settings.Normalize();
        MergeAtariLibrarySettings();
        // Read after SettingsStore.Load so that the warning reflects this load; preview has none.
        SettingsWarning = preview ? "" : SettingsStore.ImportWarning;
        if (!preview) RefreshCards();
    }

    // HamsterOS choices are current-release commitments, not stored preferences.
    internal void ResetSessionDesktopChoices()
    {
        // For each device whose stored state includes the desktop, a firmware choice that is not
        // an available desktop-capable option for that device is moved to the first such option.
        // Devices with no such option keep their choice.
        foreach (var device in DeviceBackends.Devices)
        {
            // Missing or null device state is skipped rather than created.
            DeviceSettings state; if (!Settings.Devices.TryGetValue(device, out state) || state == null) continue;
            var desktops = firmware.Where(option => option.Target == device && option.Available && option.SupportsDesktop).ToList();
            // Example: if the stored FirmwareId names an option without SupportsDesktop, and
            // options X and Y both support the desktop, FirmwareId becomes X's Id.
            if (state.IncludeHamsterOS && desktops.Count > 0 && !firmware.Any(option => option.Target == device && option.Available && option.Id == state.FirmwareId && option.SupportsDesktop)) state.FirmwareId = desktops[0].Id;
        }
    }
    /// <summary>
    /// Settings are written only outside preview; any write failure propagates to the caller.
    /// </summary>
    internal void SaveSettings() { if (!preview) SettingsStore.Save(SettingsPath, Settings); }

    internal async Task<SourceSearchResult> SearchAllGamesAsync(string folder, Action<int, string> progress, CancellationToken cancel)
    {
        // Builds a map from the global rule id (device plus entry key) to the remembered path for
        // every device. This lets one search across all devices recognize earlier locations.
        // ToDictionary requires these ids to be distinct.
        var previous = DeviceBackends.Devices.SelectMany(device => Settings.Devices[device].SourceLocations.Select(source => new { Id = GameSearchCatalog.GlobalRuleId(device, source.Key), source.Value })).ToDictionary(source => source.Id, source => source.Value);
        // The rule load and the folder walk both run on the thread pool, and both observe the same
        // cancellation token.
        var result = await Task.Run(() => GameSourceSearch.Find(folder, GameSearchCatalog.LoadAll(Payload.Ensure(cancel), Catalog), previous, progress, cancel), cancel);
        // Checked again after the background task returns so that a search cancelled at the last
        // moment is not written into settings.
        cancel.ThrowIfCancellationRequested();
        return ApplyGlobalSearchResults(result);
    }

    /// <summary>
    /// Writes a global search result into settings and returns a copy with one match per game
    /// family, sorted by title.
    /// </summary>
    internal SourceSearchResult ApplyGlobalSearchResults(SourceSearchResult result)
    {
        // A rejected remembered source is cleared only when its id parses, the title still applies
        // to that device, the same id was not also matched, and the stored path still equals the
        // rejected one. A path changed after the search started is therefore kept.
        foreach (var rejected in result.RejectedRemembered)
        {
            string entryId, device;
            // Clearing stores an empty string instead of removing the key, which GetSource treats
            // the same as no source.
            if (GameSearchCatalog.SplitGlobalRuleId(rejected.Id, out device, out entryId) && Catalog.Any(title => title.Id == entryId && title.Supports(device)) && !result.Matches.Any(match => match.Id == rejected.Id) && GetSource(device, entryId) == rejected.Path) Settings.Devices[device].SourceLocations[entryId] = "";
        }
        var applied = new List<Tuple<TitleDefinition, SourceMatch>>();
        foreach (var found in result.Matches)
        {
            // Matches whose ids do not split into a device and an entry are ignored.
            string entryId, device; if (!GameSearchCatalog.SplitGlobalRuleId(found.Id, out device, out entryId)) continue;
            var title = Catalog.FirstOrDefault(item => item.Id == entryId && item.Supports(device)); if (title == null) continue;
            // A match overwrites the stored source and expands the title's category so that the
            // found title is visible.
            Settings.Devices[device].SourceLocations[entryId] = found.Path;
            Settings.Devices[device].CollapsedCategories.Remove(title.Category);
            applied.Add(Tuple.Create(title, new SourceMatch { Id = entryId, Title = title.Title, Path = found.Path }));
        }
        // Every device is re-synchronized because a global search can change sources on any of
        // them.
        foreach (var device in DeviceBackends.Devices) SynchronizeMissingFiles(device);
        // The folder counters are carried over unchanged; only the matches are deduplicated.
        var deduplicated = new SourceSearchResult { FoldersScanned = result.FoldersScanned, FoldersSkipped = result.FoldersSkipped };
        // Groups by BackendId (or Id when that is empty) with a trailing "-64" removed. For
        // example, "foo" and "foo-64" become one match, and the first one applied is kept.
        foreach (var group in applied.GroupBy(item => { var id = string.IsNullOrEmpty(item.Item1.BackendId) ? item.Item1.Id : item.Item1.BackendId; return id.EndsWith("-64", StringComparison.Ordinal) ? id.Substring(0, id.Length - 3) : id; })) deduplicated.Matches.Add(group.First().Item2);
        // Case-insensitive ordinal title order for display.
        deduplicated.Matches.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Title, right.Title));
        return deduplicated;
    }

    internal async Task<SourceSearchResult> SearchGamesAsync(string folder, string device, Action<int, string> progress, CancellationToken cancel)
    {
        // Copied so that the background search reads a snapshot rather than the dictionary that
        // later calls modify.
        var previous = new Dictionary<string, string>(Settings.Devices[device].SourceLocations);
        // Only rules for this device's titles are loaded; the payload is ensured inside the
        // background task.
        var result = await Task.Run(() => { var rules = GameSearchCatalog.Load(Payload.Ensure(cancel), Catalog, device); return GameSourceSearch.Find(folder, rules, previous, progress, cancel); }, cancel);
        // Unlike the global search, matches are returned without being stored. Only rejected
        // remembered sources are forgotten here.
        ForgetRejectedSources(device, result);
        return result;
    }

    /// <summary>
    /// Clears a device's remembered source when the search rejected it, under the same guards as
    /// the global version.
    /// </summary>
    internal void ForgetRejectedSources(string device, SourceSearchResult result)
    {
        foreach (var rejected in result.RejectedRemembered)
        {
            // Skipped when the id was also matched, when the stored path has changed since the
            // search, or when the title does not apply to this device.
            if (result.Matches.Any(match => match.Id == rejected.Id) || GetSource(device, rejected.Id) != rejected.Path || !Catalog.Any(title => title.Id == rejected.Id && title.Supports(device))) continue;
            // A search miss is a definitive recognition failure; scanning an installed copy must remain possible.
            SetSource(device, rejected.Id, "");
        }
    }

    // Always rebuild the stock rule for this one title separately so
    // unrelated families are never included by default.
    internal async Task<SourceRule> OriginalSourceRuleAsync(string device, string entry, CancellationToken cancel)
    {
        // First throws if the entry does not apply to the device, so callers pass a known entry.
        var title = Catalog.First(item => item.Id == entry && item.Supports(device));
        // A single-title array means only that title's rules are loaded; FirstOrDefault yields
        // null when the title has no rule.
        return await Task.Run(() => GameSearchCatalog.Load(Payload.Ensure(cancel), new[] { title }, device).FirstOrDefault(), cancel);
    }

    internal void RefreshCards()
    {
        // Preview keeps the empty list created by the field initializer.
        if (!preview) CardTargets = CardDiscovery.List();
    }

    /// <summary>
    /// Returns the cached scan only while it belongs to the device's current root and identity.
    /// Selecting another card hides the stale scan without clearing the cache.
    /// </summary>
    internal CardScan ScanFor(string device)
    {
        CardScan scan;
        var state = Settings.Devices[device];
        return Scans.TryGetValue(device, out scan) && scan.Root == state.CardRoot && scan.Identity == state.CardIdentity ? scan : null;
    }

    internal async Task ScanAsync(string device, CancellationToken cancel)
    {
        if (preview) return;
        // Waiting can throw on cancellation before the try block starts, so Release is only
        // reached after the permit was actually taken.
        await scanGate.WaitAsync(cancel);
        try
        {
        var state = Settings.Devices[device];
        // The card must be in the last RefreshCards list with both root and identity matching.
        var card = CardTargets.FirstOrDefault(target => target.Root == state.CardRoot && target.Identity == state.CardIdentity);
        // A disconnected card drops the cached scan, so later ScanFor calls return null.
        if (card == null) { Scans.Remove(device); return; }
        // The card identity is verified before scanning, on the thread pool; the final true
        // argument differs from RefreshCard's false.
        var scan = await Task.Run(() => { CardDiscovery.Verify(card.Root, card.Identity, device); return CardScanner.Scan(card, device, Catalog, cancel, true); }, cancel);
        // If the device's card selection changed while the scan ran, the result is discarded and
        // settings are left untouched.
        if (state.CardRoot != card.Root || state.CardIdentity != card.Identity) return;
        // Stored before the next two calls because both of them read the scan back through
        // ScanFor.
        Scans[device] = scan;
        ApplyDetectedSelections(device, scan);
        SynchronizeMissingFiles(device);
        }
        finally
        {
            // Always released, so a failed or cancelled scan does not block later scans.
            scanGate.Release();
        }
    }

    // Every card is examined only once per device/root/identity; later scans
    // leave editable lists alone.
    internal void ApplyDetectedSelections(string device, CardScan scan)
    {
        var state = Settings.Devices[device];
        // HashSet.Add returns false for a key seen before, so installed entries are auto-selected
        // only on the first scan of this device, card and root in this session.
        if (initializedCards.Add(device + ":" + scan.Identity + ":" + scan.Root))
            foreach (var entry in scan.Entries.Values.Where(entry => entry.Installed))
                if (!state.SelectedEntries.Contains(entry.Id) && !state.DeselectedEntries.Contains(entry.Id)) state.SelectedEntries.Add(entry.Id);
        // Built-in titles are reselected on every call, not just the first, so a built-in entry
        // cannot stay deselected.
        foreach (var title in Catalog.Where(title => title.Supports(device) && IsBuiltIn(device, title.Id)))
            if (!state.SelectedEntries.Contains(title.Id)) state.SelectedEntries.Add(title.Id);
        SynchronizeC128DesktopSelection(device);
    }

    // HamsterOS is the only C128 backend: keep this setting and the matching
    // C128/HamsterOS selection in lockstep so a stale checkbox cannot leave
    // one application included alone.
    private void SynchronizeC128DesktopSelection(string device)
    {
        if (!DeviceBackends.IsC128(device)) return;
        var state = Settings.Devices[device];
        // When the flag is set, the entry moves from the deselected list to the selected list;
        // otherwise it moves the other way. The lists never hold it in both.
        if (state.IncludeHamsterOS)
        {
            state.DeselectedEntries.Remove("c128-hamsteros");
            if (!state.SelectedEntries.Contains("c128-hamsteros")) state.SelectedEntries.Add("c128-hamsteros");
            return;
        }
        state.SelectedEntries.Remove("c128-hamsteros");
        if (!state.DeselectedEntries.Contains("c128-hamsteros")) state.DeselectedEntries.Add("c128-hamsteros");
    }

    /// <summary>
    /// Returns one of four fixed strings, checked in order: Current, Unverified, Needs BOOTSEL,
    /// Needs Update. Without a scan the first check is skipped.
    /// </summary>
    internal string FirmwareStatus(string device)
    {
        var scan = ScanFor(device);
        // The option can be null when FirmwareId matches none for this device; the helpers receive
        // it as is.
        var option = firmware.FirstOrDefault(x=>x.Target==device&&x.Id==Settings.Devices[device].FirmwareId);
        if (scan != null && CurrentFirmwareForPreparation(option, scan.Firmware, scan.Identity, Settings.BootselAttestations)) return "Current";
        // Only IsAtari devices whose preparation policy would do a library-only install report
        // Unverified.
        if (DeviceBackends.IsAtari(device) && AtariPreparationPolicy.Inspect(option, scan, Settings.BootselAttestations).Action == AtariPreparationAction.LibraryOnly) return "Unverified";
        // Needs BOOTSEL applies when the option requires protected-startup confirmation and either
        // no scan exists or this card has no confirmation yet.
        if (ProtectedStartupMigration.RequiresConfirmation(option) && (scan == null || !ProtectedStartupMigration.IsConfirmed(option, scan.Firmware, scan.Identity, Settings.BootselAttestations))) return "Needs BOOTSEL";
        return "Needs Update";
    }

    /// <summary>
    /// Turns FirmwareStatus into display text, showing the scanned FirmwareVersion for the Current
    /// and BOOTSEL-confirmation cases.
    /// </summary>
    internal string FirmwareStatusText(string device)
    {
        var scan = ScanFor(device);
        var status = FirmwareStatus(device);
        if (status == "Unverified") return "Running firmware could not be verified over USB. You can still install games and HamsterOS. Firmware setup is skipped. See Help → Activity log for USB details.";
        if (status == "Needs BOOTSEL")
        {
            var decision = InspectAtariPreparation(device);
            // Only a ConfirmBootsel decision produces the version prompt; any other decision shows
            // its own message.
            return decision.Action == AtariPreparationAction.ConfirmBootsel ? "Firmware " + scan.Firmware.Get("FirmwareVersion") + " · confirm completed BOOTSEL installation" : decision.Message;
        }
        return status == "Current" ? "Up to date · " + scan.Firmware.Get("FirmwareVersion") : "Needs Update";
    }

    /// <summary>
    /// An unidentified cartridge with no saved manual choice stops with a request to choose.
    /// Otherwise the preparation policy decides from the selected option, the current scan and the
    /// saved attestations.
    /// </summary>
    internal AtariPreparationDecision InspectAtariPreparation(string device)
    {
        if (AtariCartridgeChoiceRequired(device)) return new AtariPreparationDecision { Action = AtariPreparationAction.Stop, Message = "Choose A8PicoCart (Solo) or PicoDuo in Cartridge & firmware options before preparing this unidentified cartridge." };
        return AtariPreparationPolicy.Inspect(firmware.FirstOrDefault(row => row.Target == device && row.Id == Settings.Devices[device].FirmwareId), ScanFor(device), Settings.BootselAttestations);
    }

    /// <summary>
    /// All conditions must hold. The option needs confirmation; a scan exists with a live,
    /// identified report matching the option; for a8duo the peer version equals the option's
    /// firmware version; DeviceId is 16 hex digits; and no confirmation exists yet.
    /// </summary>
    internal bool CanConfirmBootsel(string device)
    {
        var option = firmware.FirstOrDefault(row=>row.Target==device&&row.Id==Settings.Devices[device].FirmwareId);
        var scan = ScanFor(device);
        return ProtectedStartupMigration.RequiresConfirmation(option) && scan != null && scan.Firmware.Live && scan.Firmware.HasFirmwareIdentity && scan.Firmware.Matches(option) && (device!="a8duo"||scan.Firmware.Get("PeerVersion")==option.FirmwareVersion) && Regex.IsMatch(scan.Firmware.Get("DeviceId"),"^[0-9a-fA-F]{16}$") && !ProtectedStartupMigration.IsConfirmed(option,scan.Firmware,scan.Identity,Settings.BootselAttestations);
    }

    internal string BootselConfirmationText(string device)
    {
        // Single throws unless exactly one option matches the device's current FirmwareId.
        return ProtectedStartupMigration.ConfirmationText(firmware.Single(row=>row.Target==device&&row.Id==Settings.Devices[device].FirmwareId));
    }

    /// <summary>
    /// Prepares the card over USB, creates an attestation, re-verifies the card and selection, then
    /// stores the attestation and saves settings. Any mismatch throws IOException instead of
    /// saving.
    /// </summary>
    internal async Task<bool> ConfirmBootselAsync(string device,bool confirmed,string expectedDeviceId,string expectedCardIdentity,CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // An unconfirmed request returns false without touching the card or settings.
        if(!confirmed) return false;
        if(preview||installing) throw new IOException("Finish the current operation and reconnect the cartridge before confirming BOOTSEL.");
        // Root, identity and firmware are captured before the awaits so that a change made
        // meanwhile can be detected afterwards.
        var state=Settings.Devices[device]; var root=state.CardRoot; var identity=state.CardIdentity; var firmwareId=state.FirmwareId;
        var option=firmware.Single(row=>row.Target==device&&row.Id==firmwareId);
        // The identity must equal what the caller showed the user and must not be blank.
        if(identity != expectedCardIdentity || string.IsNullOrWhiteSpace(identity)) throw new IOException("The selected cartridge changed. Refresh and confirm again.");
        var target = new CardTarget { Root = root, Identity = identity };
        // The USB preparation runs on the thread pool with the current attestations, before any
        // attestation is created.
        var prepared = await Task.Run(() => AtariFirmwareUsb.Prepare(target, device, option, cancel, Settings.BootselAttestations), cancel);
        var attestation=ProtectedStartupMigration.CreateAttestation(option,prepared.Report,identity,expectedDeviceId,expectedCardIdentity,true,cancel);
        // The card is verified again after the attestation is created, then cancellation is
        // checked one last time before settings change.
        AtariFirmwareUsb.Host.Verify(root,identity,device); cancel.ThrowIfCancellationRequested();
        if(state.CardRoot!=root||state.CardIdentity!=identity||state.FirmwareId!=firmwareId) throw new IOException("The selection changed. Refresh and confirm again.");
        var previous = Settings.BootselAttestations;
        // Keeps every earlier attestation unless it has the same device, card identity, DeviceId
        // (compared case-insensitively) and PolicyId as the new one. A matching one is replaced by
        // the new attestation at the end of the list.
        Settings.BootselAttestations = previous.Where(row => row == null || row.Device != attestation.Device || row.CardIdentity != identity || !string.Equals(row.DeviceId, attestation.DeviceId, StringComparison.OrdinalIgnoreCase) || row.PolicyId != attestation.PolicyId).Concat(new[] { attestation }).ToList();
        try { SaveSettings(); }
        catch { Settings.BootselAttestations = previous; throw; }
        // Only a cached scan still for the same root and identity takes the freshly prepared
        // firmware report.
        CardScan scan; if(Scans.TryGetValue(device,out scan) && scan.Root==root && scan.Identity==identity) scan.Firmware=prepared.Report;
        return true;
    }

    /// <summary>
    /// Reads the selected card's storage again without querying USB; CheckAtariPreparationAsync
    /// reads the running firmware afterwards. Null when the selected card is not connected.
    /// </summary>
    internal CardScan RefreshCard(string device)
    {
        // Preview returns whatever is cached, which is nothing unless a scan was stored.
        if (preview) return ScanFor(device);
        var state = Settings.Devices[device];
        var card = CardTargets.FirstOrDefault(target => target.Root == state.CardRoot && target.Identity == state.CardIdentity);
        if (card == null) { Scans.Remove(device); return null; }
        CardDiscovery.Verify(card.Root, card.Identity, device);
        // Synchronous and uncancellable, with false as the last scan argument where ScanAsync
        // passes true.
        var scan = CardScanner.Scan(card, device, Catalog, CancellationToken.None, false);
        // The same store, apply and synchronize order as ScanAsync, because the later two calls
        // read the scan through ScanFor.
        Scans[device] = scan;
        ApplyDetectedSelections(device, scan);
        SynchronizeMissingFiles(device);
        return scan;
    }

    /// <summary>
    /// Decides whether games may be prepared on the cartridge of scan. Firmware that was not read
    /// live and settled is read over USB first, and the result is kept in the scan. A ready
    /// cartridge running an older release that still needs its one-time protected-startup setup
    /// is sent to the guided BOOTSEL setup; otherwise the preparation policy decides.
    /// </summary>
    internal async Task<AtariPreparationDecision> CheckAtariPreparationAsync(string device, CardScan scan, CancellationToken cancel)
    {
        // USB is read only for a real, non-BOOTSEL-storage scan whose report
        // BootselGuide.Preparationless does not accept.
        if (!preview && scan != null && !scan.IsBootselStorage && !BootselGuide.Preparationless(scan.Firmware))
        {
            string diagnostic = "";
            // The host verifies the card before the firmware read; the diagnostic text comes back
            // through the out parameter.
            var live = await Task.Run(() => { AtariFirmwareUsb.Host.Verify(scan.Root, scan.Identity, device); return AtariFirmwareUsb.Read(scan.Root, cancel, out diagnostic); }, cancel);
            // Stored even when the read returned no report, so the USB details stay available to
            // the user.
            scan.FirmwareUsbDiagnostic = diagnostic;
            // As in CardScanner.Scan: a report without platform does not replace the stored one.
            if (live != null && live.Get("Platform").Length > 0) scan.Firmware = live;
            // Kept separately from Firmware. KnownAtariTarget prefers this live identity when it
            // names the platform.
            if (IdentifiedAtariTarget(live).Length > 0) scan.LiveAtariIdentity = live;
        }
        cancel.ThrowIfCancellationRequested();
        var option = firmware.FirstOrDefault(row => row.Target == device && row.Id == Settings.Devices[device].FirmwareId);
        // An unidentified cartridge without a saved manual choice gets the stop decision;
        // otherwise the policy decides on the possibly refreshed scan.
        var decision = AtariCartridgeChoiceRequired(device) ? InspectAtariPreparation(device) : AtariPreparationPolicy.Inspect(option, scan, Settings.BootselAttestations);
        var report = scan?.Firmware;
        // Only a stop on a settled, identified cartridge of this platform with matching Duo
        // versions becomes the BOOTSEL request; warnings, recovery and Library B repair keep
        // their own message.
        if (decision.Action == AtariPreparationAction.Stop && option != null && scan != null && !scan.IsBootselStorage && string.IsNullOrEmpty(scan.Warning) &&
            BootselGuide.Preparationless(report) && report.Get("Platform") == device &&
            (device != "a8duo" || report.Get("PeerVersion") == report.Get("FirmwareVersion")) &&
            !AtariPreparationPolicy.RequiresDuoPeerRecovery(option, report) && ProtectedStartupMigration.RequiresConfirmation(option) &&
            Version.TryParse(report.Get("FirmwareVersion"), out var running) && Version.TryParse(option.FirmwareVersion, out var selected) && running < selected &&
            !ProtectedStartupMigration.IsConfirmed(option, report, scan.Identity, Settings.BootselAttestations))
            return new AtariPreparationDecision { Action = AtariPreparationAction.ConfirmBootsel, Message = ProtectedStartupMigration.RequiredMessage };
        // Reached when any condition above fails, and returns the policy's decision unchanged.
        // Version compares numerically, so a running "0.10.0" is not lower than a selected "0.9.0"
        // and produces no BOOTSEL request.
        return decision;
    }

    /// <summary>
    /// The opt-in support capture needs A8PicoCart firmware 0.8.0 or newer with a build identity,
    /// which the cartridge stores and the report is checked against.
    /// </summary>
    internal bool FirmwareStoredMetadataVerificationSupported(string device, FirmwareOption option)
    {
        // Needs a8pico, an option for that device, a 64-hex-digit build and a version of at least
        // 0.8.0. A two-part "0.8" parses with an undefined build component and compares below
        // 0.8.0, so it is rejected.
        return device == "a8pico" && option != null && option.Target == device && Regex.IsMatch(option.FirmwareBuild ?? "", "^[0-9a-fA-F]{64}$") &&
            Version.TryParse(option.FirmwareVersion, out var version) && version >= new Version(0, 8, 0);
    }

    /// <summary>
    /// Support capture exists for A8PicoCart only. The returned check verifies the card through
    /// the USB host before the caller's own verify runs.
    /// </summary>
    private static Action SupportCaptureCheck(string device, CardTarget card, Action verify)
    {
        // Throws before any capture work for other devices, a null card or BOOTSEL storage.
        if (device != "a8pico" || card == null || card.IsBootselStorage) throw new InvalidOperationException("Choose the cartridge's normal A8PicoCart USB storage first.");
        // The caller's verify may be null; it runs after the USB host check each time the returned
        // action is invoked.
        return () => { AtariFirmwareUsb.Host.Verify(card.Root, card.Identity, device); verify?.Invoke(); };
    }

    /// <summary>
    /// Arms the ten-second capture only while the cartridge runs the selected firmware. The
    /// session ticket is saved in directory before arming so the report can be read later.
    /// peerSourceSha256 names a Duo's peer build source, which never applies: Duo has no capture.
    /// </summary>
    internal async Task PrepareSupportCaptureAsync(string device, CardTarget card, string peerSourceSha256, string directory, Action verify, CancellationToken cancel)
    {
        // The device and card check runs first, so invalid input throws before the ticket is
        // created.
        var check = SupportCaptureCheck(device, card, verify);
        var option = firmware.FirstOrDefault(row => row.Target == device && row.Id == Settings.Devices[device].FirmwareId);
        // The ticket records the card identity and the selected firmware's version and build;
        // either can be null when no option matches.
        var ticket = A8SupportCapture.Create(card.Identity, option?.FirmwareVersion, option?.FirmwareBuild);
        await Task.Run(() =>
        {
            // Everything that touches the card runs on the thread pool, starting with the combined
            // check.
            check();
            var report = AtariFirmwareUsb.Read(card.Root, cancel, out _);
            // The running firmware must be live and match the selected option; otherwise nothing
            // is saved or armed.
            if (report == null || !report.Live || !report.Matches(option))
                throw new IOException("Prepare the current firmware with Review & Prepare first, then reconnect and try again.");
            // The ticket is saved before arming, so a successful arm always has a ticket to read
            // the report against later.
            A8SupportCapture.SaveTicket(directory, ticket);
            // The same check is handed to Arm so that the card is verified again during arming.
            A8SupportCapture.Arm(card.Root, ticket, check);
        }, cancel);
    }

    /// <summary>
    /// Checks the captured report against this card's session, saves it beside the ticket, then
    /// turns capture off. The original report stays on the cartridge.
    /// </summary>
    internal async Task<string> ReadSupportReportAsync(string device, CardTarget card, string directory, Action verify, CancellationToken cancel)
    {
        var check = SupportCaptureCheck(device, card, verify);
        // Loads the ticket saved for this card's identity, which ties the collected report to the
        // session created by PrepareSupportCaptureAsync.
        var ticket = A8SupportCapture.LoadTicket(directory, card.Identity);
        // Collect checks the captured report against the ticket, running the same device check as
        // the other capture methods.
        var report = await Task.Run(() => A8SupportCapture.Collect(card.Root, ticket, check), cancel);
        // Saved before disarming, so a failed disarm never loses the collected text.
        File.WriteAllText(Path.Combine(directory, "support-captures", ticket.Session + ".txt"), report);
        await Task.Run(() => A8SupportCapture.Disarm(card.Root, check), cancel);
        return report;
    }

    /// <summary>
    /// Turns capture off; existing reports and game files are kept.
    /// </summary>
    internal Task ResetSupportReportAsync(string device, CardTarget card, string directory, Action verify, CancellationToken cancel)
    {
        // Same guard as the other capture calls; Disarm then runs on the thread pool.
        var check = SupportCaptureCheck(device, card, verify);
        return Task.Run(() => A8SupportCapture.Disarm(card.Root, check), cancel);
    }

    internal string PendingSummary(string device)
    {
        // Counts only catalog titles that apply to this device and are selected.
        var selected = Catalog.Where(title => title.Supports(device) && Settings.Devices[device].SelectedEntries.Contains(title.Id)).ToList();
        // Updates are selected titles whose status is Needs Update or Needs Verification.
        int changes = selected.Count(title => GetEntryStatus(device, title.Id) == "Needs Update" || GetEntryStatus(device, title.Id) == "Needs Verification");
        // Installs are every other selected status except Current. Example: statuses Current,
        // Needs Update and Not Installed give "1 installs · 1 updates".
        int installs = selected.Count(title => GetEntryStatus(device, title.Id) != "Current" && GetEntryStatus(device, title.Id) != "Needs Update" && GetEntryStatus(device, title.Id) != "Needs Verification");
        // Removals include the desktop as one extra item when DesktopRemoval reports it.
        int removals = PendingRemovals(device).Count + (DesktopRemoval(device) ? 1 : 0);
        return installs + " installs · " + changes + " updates · " + removals + " removals";
    }

    /// <summary>
    /// A matched desktop means an IsAtari option that names an update package; the desktop then
    /// travels with the firmware instead of following the checkbox.
    /// </summary>
    internal static bool HasMatchedAtariDesktop(FirmwareOption option) { return option != null && DeviceBackends.IsAtari(option.Target) && !string.IsNullOrEmpty(option.AtariUpdatePackage); }
    private static bool AtariDesktopOptedOut(string root) { return File.Exists(Path.Combine(root, AtariDesktopOptOutFile)) && !File.Exists(Path.Combine(root, AtariDesktopFile)); }
    /// <summary>
    /// Needs both a matched-desktop option and a current scan; the opt-out is judged from the
    /// scanned card root.
    /// </summary>
    internal bool AtariDesktopOptedOut(string device, FirmwareOption option) { var scan = ScanFor(device); return HasMatchedAtariDesktop(option) && scan != null && AtariDesktopOptedOut(scan.Root); }

    // Atari updates carry one same-platform desktop matched to the selected
    // firmware, and an authentic opt-out remains effective. Non-Atari updates
    // follow their checkbox.
    internal bool IncludeDesktopForPreparation(string device, FirmwareOption option) { return HasMatchedAtariDesktop(option) ? !AtariDesktopOptedOut(device, option) : Settings.Devices[device].IncludeHamsterOS; }

    /// <summary>
    /// Judges the desktop on the current card against the selected firmware option and returns Not
    /// Installed, Opted Out, Needs Update or Current.
    /// </summary>
    internal string DesktopStatus(string device)
    {
        var scan = ScanFor(device); var option = firmware.FirstOrDefault(x => x.Target == device && x.Id == Settings.Devices[device].FirmwareId);
        if (scan == null || option == null) return "Not Installed";
        if (AtariDesktopOptedOut(device, option)) return "Opted Out";
        // Desktop-requiring options compare the running firmware report and its DesktopBuild
        // instead of hashing files.
        if (option.RequiresDesktop) return scan.Firmware.Matches(option) && scan.Firmware.Get("DesktopBuild") == option.DesktopBuild ? "Current" : "Needs Update";
        // Otherwise only desktop-only .MPE files are compared; an option without any counts as Not
        // Installed.
        var files = option.Files.Where(file => file.DesktopOnly && Path.GetExtension(file.Destination).Equals(".MPE", StringComparison.OrdinalIgnoreCase)).ToList();
        if (files.Count == 0) return "Not Installed";
        bool partial = false;
        foreach (var desired in files)
        {
            var path = FileIntegrity.ChildPath(scan.Root, desired.Destination);
            // A missing first file means Not Installed, while a missing later file means Needs
            // Update. For example, the first file present and the second missing gives Needs
            // Update.
            if (!File.Exists(path)) return partial ? "Needs Update" : "Not Installed";
            partial = true;
            // Each present file must hash to the expected SHA-256; the first mismatch ends the
            // loop.
            if (FileIntegrity.Sha256(path) != desired.Sha256) return "Needs Update";
        }
        return "Current";
    }

    internal long DesktopBytes(string device)
    {
        var option = firmware.FirstOrDefault(item => item.Target == device && item.Id == Settings.Devices[device].FirmwareId);
        // Sums desktop-only file sizes, leaving out information files. Destinations are grouped
        // case-insensitively so that a path listed twice counts once, using the first entry's
        // size.
        return option == null ? 0 : option.Files.Where(file => file.DesktopOnly && !DeviceInformationFile(file.Destination)).GroupBy(file => file.Destination, StringComparer.OrdinalIgnoreCase).Sum(group => group.First().Bytes);
    }

    // Bundled apps are built into selected firmware. A leftover app file on
    // the card means the entry is not treated as built in.
    internal bool IsBuiltIn(string device, string entry)
    {
        var option = firmware.FirstOrDefault(item => item.Target == device && item.Id == Settings.Devices[device].FirmwareId);
        var scan = ScanFor(device);
        // Requires the option to list the entry as built in, a Current desktop and no leftover
        // APPS/<ENTRY>.APP file. For example, entry "calc" is checked against APPS/CALC.APP.
        return option != null && scan != null && option.BuiltInEntries.Contains(entry) && DesktopStatus(device) == "Current" && !File.Exists(FileIntegrity.ChildPath(scan.Root, "APPS/" + entry.ToUpperInvariant() + ".APP"));
    }

    /// <summary>
    /// Lists installed entries that would be deleted: unambiguous, managed or with verified
    /// aliases, not built in, not selected, and not excluded automatically.
    /// </summary>
    internal List<string> PendingRemovals(string device)
    {
        var scan = ScanFor(device);
        // Without a current scan, nothing can be removed.
        if (scan == null) return new List<string>();
        return scan.Entries.Values.Where(entry => entry.Installed && !entry.AmbiguousLocations && (entry.Managed || entry.VerifiedAliases.Count > 0) && !IsBuiltIn(device, entry.Id) && !Settings.Devices[device].SelectedEntries.Contains(entry.Id) && !automaticFileExclusions.Contains(SelectionKey(device, entry.Id))).Select(entry => entry.Id).ToList();
    }

    /// <summary>
    /// Includes the card root and identity, so automatic exclusions apply to one card only and do
    /// not carry over to another card.
    /// </summary>
    private string SelectionKey(string device, string entry) { var state = Settings.Devices[device]; return device + "|" + state.CardRoot + "|" + state.CardIdentity + "|" + entry; }

    // An entry that needs verification stays selectable only when its
    // original exists or is not required.
    internal bool CanSelect(string device, string entry, Func<string, string, bool> knownBuiltIn = null)
    {
        // A caller-supplied builtIn test replaces IsBuiltIn, letting callers reuse a precomputed
        // answer.
        var status = GetEntryStatus(device, entry, knownBuiltIn);
        // Needs Files is never selectable, while any status other than Needs Verification always
        // is.
        if (status == "Needs Files") return false;
        if (status != "Needs Verification") return true;
        var title = Catalog.First(item => item.Id == entry && item.Supports(device));
        var source = GetSource(device, entry);
        // The source may be a file or a folder; titles without a source kind or with optional
        // sources pass regardless.
        return title.SourceKind == "none" || title.SourceOptional || File.Exists(source) || Directory.Exists(source);
    }

    internal void SetSelected(string device, string entry, bool selected, Func<string, string, bool> knownBuiltIn = null)
    {
        // Selecting something unselectable is ignored silently, with no exception and no change.
        if (selected && !CanSelect(device, entry, knownBuiltIn)) return;
        // Any explicit choice removes the automatic exclusion, so SynchronizeMissingFiles will not
        // later reselect it on its own.
        automaticFileExclusions.Remove(SelectionKey(device, entry));
        var state = Settings.Devices[device]; var selection = state.SelectedEntries;
        // Selected and deselected are kept mutually exclusive, and neither list gets duplicates.
        if (selected) { state.DeselectedEntries.Remove(entry); if (!selection.Contains(entry)) selection.Add(entry); }
        else { selection.Remove(entry); if (!state.DeselectedEntries.Contains(entry)) state.DeselectedEntries.Add(entry); }
        // For C128, the dedicated desktop entry and IncludeHamsterOS move together.
        if (DeviceBackends.IsC128(device) && entry == "c128-hamsteros") state.IncludeHamsterOS = selected;
        // On IsAtari devices the same choice is copied to the other Atari device when the title
        // applies to both.
        MirrorAtariSelection(device, entry, selected);
    }

    // A previous source may disappear after a lost drive or renamed folder.
    // Only entries cleared automatically are restored once their files return.
    internal void SynchronizeMissingFiles(string device, Func<string, string, bool> knownBuiltIn = null)
    {
        // Scan may be null; an exclusion is then never recorded, but titles that cannot be
        // selected are still deselected.
        var state = Settings.Devices[device]; var scan = ScanFor(device);
        foreach (var title in Catalog.Where(title => title.Supports(device)))
        {
            var key = SelectionKey(device, title.Id);
            // Unselectable titles are removed from the selection whether the user or the scan
            // selected them.
            if (!CanSelect(device, title.Id, knownBuiltIn))
            {
                ScannedEntry installed;
                // The exclusion is recorded only when the title was selected and is installed on
                // this card. PendingRemovals then leaves the installed copy alone instead of
                // scheduling its deletion.
                if (state.SelectedEntries.Remove(title.Id) && scan != null && scan.Entries.TryGetValue(title.Id, out installed) && installed.Installed) automaticFileExclusions.Add(key);
            }
            else if (automaticFileExclusions.Remove(key) && !state.SelectedEntries.Contains(title.Id) && !state.DeselectedEntries.Contains(title.Id)) state.SelectedEntries.Add(title.Id);
        }
    }

    internal bool DesktopRemoval(string device)
    {
        // Reports a desktop removal only for a scanned card whose selected option has no matched
        // desktop, when the desktop is not included and the adopted record still owns desktop
        // files.
        var state = Settings.Devices[device]; var option = firmware.FirstOrDefault(item => item.Target == device && item.Id == state.FirmwareId); var scan = ScanFor(device);
        return scan != null && !HasMatchedAtariDesktop(option) && !state.IncludeHamsterOS && AdoptDesktop(scan, AdoptDetected(scan, Catalog), GetFirmwareOptions(device)).Files.Any(file => CardScanner.OwnedBy(file, "__desktop"));
    }

    internal List<FirmwareOption> GetFirmwareOptions(string device)
    {
        // All options for the device, including unavailable ones.
        return firmware.Where(x => x.Target == device).ToList();
    }

    internal string GetSource(string device, string entry)
    {
        string value;
        // Missing keys and cleared sources both come back as an empty string.
        return Settings.Devices[device].SourceLocations.TryGetValue(entry, out value) ? value : "";
    }

    // A physical source may serve several devices. When a sibling device
    // still has no source or the same previous one, it follows this choice.
    internal void SetSource(string device, string entry, string path, Func<string, string, bool> knownBuiltIn = null)
    {
        var title = Catalog.FirstOrDefault(x => x.Id == entry && x.Supports(device));
        // Throws when the entry does not apply to this device, before any setting changes.
        if (title == null) throw new ArgumentException("Choose a library item for this device.");
        // The old path is read before the write so that siblings can be compared against it.
        var oldPath = GetSource(device, entry);
        Settings.Devices[device].SourceLocations[entry] = path;
        foreach (var sibling in Settings.Devices.Keys)
            if (sibling != device && title.Supports(sibling))
            {
                var siblingSource = GetSource(sibling, entry);
                // Example: a8pico and a8duo both use path P, and a8pico changes to Q, so a8duo
                // follows to Q. A sibling that had its own path R keeps R.
                if (string.IsNullOrEmpty(siblingSource) || siblingSource == oldPath) Settings.Devices[sibling].SourceLocations[entry] = path;
            }
        // Re-synchronizes every device the title applies to, this one included, because their
        // selectability may have changed.
        foreach (var affected in Settings.Devices.Keys.Where(title.Supports)) SynchronizeMissingFiles(affected, knownBuiltIn);
    }

    // A verified installed copy keeps its status even when the original
    // source is absent instead of showing it as needing files.
    internal string GetEntryStatus(string device,string entry,Func<string,string,bool> knownBuiltIn=null)
    {
        // Looks the title up by Id only, so an unknown entry throws; devices the title does not
        // apply to get an empty status.
        var title=Catalog.First(x=>x.Id==entry);
        if(!title.Supports(device))return "";
        // The caller's builtIn test, when given, replaces IsBuiltIn.
        if((knownBuiltIn==null?IsBuiltIn(device,entry):knownBuiltIn(device,entry)))return "Current";
        var scan=ScanFor(device); ScannedEntry installed;
        // An installed copy that is Current or an unverified discovery keeps its scanned status
        // even when the original is gone.
        if(scan!=null&&scan.Entries.TryGetValue(entry,out installed)&&installed.Installed&&(installed.Status=="Current"||installed.UnverifiedDiscovery))
            return installed.Status;
        var source=GetSource(device,entry);
        // Required originals that exist as neither file nor folder make the title Needs Files.
        if(title.SourceKind!="none"&&!title.SourceOptional&&!Directory.Exists(source)&&!File.Exists(source))
            return "Needs Files";
        // Otherwise the scanned status is shown, or Not Installed when no installed copy exists.
        return scan!=null&&scan.Entries.TryGetValue(entry,out installed)&&installed.Installed?installed.Status:"Not Installed";
    }

    // Revalidate every selected original before anything is written. A
    // current installed title without its original is left alone.
    private void ValidatePreparationOriginals(string payload, string device, DeviceSettings state, FirmwareOption option, bool includeDesktop, CardScan scan, CancellationToken cancel)
    {
        // Skips titles without a source kind, with optional sources, or built into the firmware
        // while the desktop is included.
        var titles = Catalog.Where(title => title.Supports(device) && state.SelectedEntries.Contains(title.Id) && title.SourceKind != "none" && !title.SourceOptional && !(option.BuiltInEntries.Contains(title.BackendId ?? title.Id) && includeDesktop)).ToArray();
        if (titles.Length == 0) return;
        // Rules are keyed by Id with ordinal comparison; a title without a rule gets null from
        // TryGetValue below.
        var rules = GameSearchCatalog.Load(payload, titles, device).ToDictionary(rule => rule.Id, StringComparer.Ordinal);
        foreach (var title in titles)
        {
            cancel.ThrowIfCancellationRequested();
            string source; if (!state.SourceLocations.TryGetValue(title.Id, out source)) source = "";
            // SourceForInstall can blank the source for some Atari backends, which then takes the
            // Current-without-source path or fails validation.
            source = SourceForInstall(device, title, source);
            ScannedEntry installed;
            // A Current installed title whose original is absent is skipped instead of failing
            // validation.
            if (scan.Entries.TryGetValue(title.Id, out installed) && installed.Status == "Current" && !File.Exists(source) && !Directory.Exists(source)) continue;
            SourceRule rule; rules.TryGetValue(title.Id, out rule);
            OriginalFilesPreflight.Validate(device, title.Id, source, rule, cancel);
        }
    }

    internal async Task<ManagedPlan> PreparePlanAsync(string device, IProgress<SetupProgress> progress, CancellationToken cancel, bool preserveData = true)
    {
        // Selections are synchronized before the snapshot so that the plan sees the current C128
        // desktop entry and the current missing-file state.
        SynchronizeC128DesktopSelection(device);
        SynchronizeMissingFiles(device);
        // A JSON round trip makes a deep copy. Edits to Settings from here on do not alter the
        // snapshot, and the plan signature is computed from it.
        var state = new JavaScriptSerializer().Deserialize<DeviceSettings>(new JavaScriptSerializer().Serialize(Settings.Devices[device]));
        // Only an available option for this device qualifies.
        var option = firmware.FirstOrDefault(item => item.Target == device && item.Id == state.FirmwareId && item.Available);
        if (option == null) throw new InvalidOperationException("Choose firmware for your device.");
        bool optionAtariDesktop = HasMatchedAtariDesktop(option);
        if (!optionAtariDesktop && state.IncludeHamsterOS && !option.SupportsDesktop) throw new InvalidOperationException("Choose firmware that supports HamsterOS.");
        var scan = ScanFor(device);
        // Rescans when there is no scan, or when an IsAtari or a5200pico card's firmware trace
        // changed since the last scan.
        if (scan == null || ((DeviceBackends.IsAtari(device) || device == "a5200pico") && CardScanner.FirmwareTraceChanged(scan))) { await ScanAsync(device, cancel); scan = ScanFor(device); }
        if (scan == null) throw new IOException("Choose connected storage first.");
        SynchronizeMissingFiles(device);
        // Synchronized and copied again because the rescan can change selections.
        state = new JavaScriptSerializer().Deserialize<DeviceSettings>(new JavaScriptSerializer().Serialize(Settings.Devices[device]));
        // A scan warning blocks planning, with its own text as the message.
        if (!string.IsNullOrEmpty(scan.Warning)) throw new IOException(scan.Warning);
        bool atariDesktopOptedOut = optionAtariDesktop && AtariDesktopOptedOut(state.CardRoot);
        bool includeDesktop = optionAtariDesktop ? !atariDesktopOptedOut : state.IncludeHamsterOS;
        // A pending recovery on the cartridge, or on the Duo's peer, stops planning before any USB
        // work.
        if (DeviceBackends.IsAtari(device) && (scan.Firmware.Get("RecoveryState") == "pending" || (device == "a8duo" && scan.Firmware.Get("PeerState") == "pending"))) throw new IOException("Finish the cartridge's existing firmware recovery, then refresh its storage before installing.");
        var libraryOnly = false;
        if (DeviceBackends.IsAtari(device))
        {
            // A Stop decision aborts planning; LibraryOnly plans files but skips firmware setup.
            var decision = AtariPreparationPolicy.Inspect(option, scan, Settings.BootselAttestations);
            if (decision.Action == AtariPreparationAction.Stop) throw new IOException(decision.Message);
            libraryOnly = decision.Action == AtariPreparationAction.LibraryOnly;
        }
        // Inspect firmware over USB before costly original recognition.
        FirmwareUsbPlan firmwareUsb=null; if(DeviceBackends.IsAtari(device)&&!libraryOnly&&!CurrentFirmwareForPreparation(option,scan.Firmware,state.CardIdentity,Settings.BootselAttestations)) { firmwareUsb=await Task.Run(() => AtariFirmwareUsb.Prepare(CardDiscovery.Describe(state.CardRoot), device, option, cancel, Settings.BootselAttestations), cancel); if(firmwareUsb.Report.HasFirmwareIdentity) { if(firmwareUsb.Report.Get("Platform")!=device)throw new IOException("The connected cartridge does not match this tab."); scan.Firmware=firmwareUsb.Report; if(scan.Firmware.Get("RecoveryState")=="pending"||(device=="a8duo"&&scan.Firmware.Get("PeerState")=="pending"))throw new IOException("Finish the cartridge's existing firmware recovery, then refresh its storage before installing."); } }
        if(device=="a5200pico")A5200PicoSupport.ValidateForPreparation(scan.Firmware,option);
        // Re-evaluated on the possibly replaced report; once the firmware counts as current, the
        // USB plan is dropped.
        var firmwareCurrent=CurrentFirmwareForPreparation(option,scan.Firmware,state.CardIdentity,Settings.BootselAttestations);
        if(firmwareCurrent)firmwareUsb=null;

        // Recognize supported originals quickly before publishing anything.
        var payload=await Payload.EnsureAsync(cancel);
        var files=new List<CardFile>();
        // Originals are validated on the thread pool before any file is collected, so a bad
        // original fails early.
        await Task.Run(() => ValidatePreparationOriginals(payload,device,state,option,includeDesktop,scan,cancel), cancel);
        // Desktop-only files are always considered; firmware payloads only
        // when firmware setup is not skipped.
        var selectedFiles=option.Files.Where(file=>file.DesktopOnly||(!libraryOnly && !FirmwarePayload(file.Destination)));
        if(!libraryOnly)selectedFiles=selectedFiles.Concat(FirmwareInstallFiles(device,option,scan.Firmware,state.CardIdentity,Settings.BootselAttestations));
        foreach (var file in selectedFiles)
        {
            // Information files are never copied to the card.
            if (DeviceInformationFile(file.Destination)) continue;
            // Desktop files are dropped when the desktop is not included.
            if (file.DesktopOnly && !includeDesktop) continue;
            // Files that CardInstaller.VmOwnerData assigns to the cartridge configuration get
            // their own entry on cartridge-runtime devices.
            var vmDrive = DeviceBackends.IsCartridgeRuntime(device) && CardInstaller.VmOwnerData(file.Destination, "__cartridge-config");
            // A file stored as an archive member is read from the option's update package instead
            // of its own source path.
            var member = option.AtariArchiveMember(file);
            // Owner entries: the cartridge config, else __desktop for desktop-only files, else
            // __firmware. The desktop files take the desktop build and the rest the firmware
            // build.
            files.Add(new CardFile { Source = FileIntegrity.ChildPath(payload, member != null ? option.AtariUpdatePackage : file.Source), ArchiveMember = member, Path = file.Destination, Sha256 = file.Sha256, Bytes = file.Bytes, EntryId = vmDrive ? "__cartridge-config" : file.DesktopOnly ? "__desktop" : "__firmware", DesktopOnly = file.DesktopOnly, NoticeSections = file.NoticeSections, ComponentBuild = file.DesktopOnly ? option.DesktopBuild : option.FirmwareBuild, PreviousHashes = file.PreviousHashes });
        }
        // For rad, the boot config files are checked against the card's existing boot layout
        // before titles are added.
        if (device=="rad") PreserveRadBootLayout(state.CardRoot,option,files);

        foreach (var title in Catalog.Where(title=>title.Supports(device) && state.SelectedEntries.Contains(title.Id)))
        {
            cancel.ThrowIfCancellationRequested();
            // Built-in titles are skipped when the desktop is included; the scanner reports them
            // as built in.
            if (option.BuiltInEntries.Contains(title.BackendId ?? title.Id) && includeDesktop) continue; // Scanner reports these as built in.
            // The message depends on whether the desktop was excluded by the opt-out file or by
            // the checkbox.
            if (title.RequiresDesktop && !includeDesktop) throw new IOException((atariDesktopOptedOut?title.Title+" requires HamsterOS. Restore HAMSTEROS.MPE before installing this title.":"Include HamsterOS to install " + title.Title + "."));
            // The selected firmware must list the title, or planning stops.
            if(!option.Entries.Contains(title.Id))throw new IOException("Choose compatible firmware for " + title.Title + ".");
            string source; if(!state.SourceLocations.TryGetValue(title.Id,out source))source="";
            source = SourceForInstall(device, title, source);
            // The existing installed copy, if any, decides whether to skip and where rebuilt files
            // go.
            ScannedEntry preparingExisting; scan.Entries.TryGetValue(title.Id, out preparingExisting);
            if (preparingExisting != null && preparingExisting.AmbiguousLocations) throw new IOException("More than one installed copy of " + title.Title + " was found. Keep the intended copy in GAMES, then click Refresh before updating. No game files have changed.");
            // A Current title without an original is left as installed; titles without a source
            // kind are skipped whenever Current.
            if (preparingExisting != null && preparingExisting.Status == "Current" && (title.SourceKind == "none" || (!File.Exists(source) && !Directory.Exists(source)))) continue;
            if (title.SourceKind != "none" && !title.SourceOptional && !File.Exists(source) && !Directory.Exists(source)) throw new IOException("Needs Files: locate originals for " + title.Title + ".");
            // A missing optional source becomes empty, and the backend then builds from its
            // included files.
            if(title.SourceOptional&&!File.Exists(source)&&!Directory.Exists(source))source="";
            var preparing = "Preparing " + title.Title + "…"; Report(progress, preparing, null, title.Id);
                string built;
                // The backend's percentage is forwarded with the same message and entry id.
                try { built=await LibraryBackend.PrepareAsync(payload,title,device,source,(_,percent)=>Report(progress,preparing,percent,title.Id),cancel); }
                catch(OperationCanceledException){ throw; }
                catch(Exception ex){ throw new IOException("Could not prepare " + title.Title + " from " + (string.IsNullOrWhiteSpace(source)?"the included files":source) + ". See Help → Activity log for details.",ex); }
            Report(progress, preparing, null, title.Id);
            foreach (var fullPath in FileIntegrity.Files(built))
            {
                // The platforms/kungfu backend's .upd outputs are not copied to the card.
                if (title.BackendRoot=="platforms/kungfu" && Path.GetExtension(fullPath).Equals(".upd", StringComparison.OrdinalIgnoreCase)) continue;
                // Example: built "C:\t\out\" is trimmed to "C:\t\out", so "C:\t\out\GAMES\X.MPE"
                // becomes "GAMES/X.MPE".
                var relative = fullPath.Substring(built.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                if (relative == ".build-record.json") continue;
                // Information files are dropped unless CardInstaller.VmOwnerData assigns them to
                // this title.
                if (DeviceInformationFile(relative) && !CardInstaller.VmOwnerData(relative, title.Id)) continue;
                // On IsAtari devices, files in user-managed ROM folders are never planned.
                if (ManualAtariRomFile(device,relative)) continue;
                // For desktop-requiring titles, APPS/ and SYS/ outputs are marked desktop-only.
                // The install path may follow the existing copy's location.
                files.Add(new CardFile { Source = fullPath, Path = InstallPath(device, title, relative, preparingExisting), Bytes = new FileInfo(fullPath).Length, Sha256 = FileIntegrity.Sha256(fullPath), EntryId = title.Id, ComponentBuild = title.BuildFor(device), SeedIfMissing = DosDriveSeed(title, relative), DesktopOnly=title.RequiresDesktop && (relative.StartsWith("APPS/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("SYS/", StringComparison.OrdinalIgnoreCase)) });
            }
        }

        // Every collected file is checked before the plan is built, so a bad file aborts planning.
        foreach(var file in files)CardInstaller.VerifyPreparedFile(file,cancel);

        // The card record plus adopted scan entries and desktop files, used as the previous state
        // for the plan.
        var previous = AdoptDesktop(scan, AdoptDetected(scan, Catalog), GetFirmwareOptions(device));
        var removals = PendingRemovals(device);
        // Explicitly clearing HamsterOS must not retain a stale desktop directory.
        if(!libraryOnly && !optionAtariDesktop && !includeDesktop && previous.Files.Any(file=>CardScanner.OwnedBy(file,"__desktop")))removals.Add("__desktop");
        // Saved data of titles being removed, and of the desktop if it is removed, is collected
        // from the scan.
        var savedData = CardScanner.SavedData(scan, Catalog.Where(title=>removals.Contains(title.Id)), removals.Contains("__desktop"));
        var retiredFiles = new List<InstalledFile>();
        // Retired desktop files are cleaned up only when the desktop is installed and firmware
        // setup is not skipped.
        if (!libraryOnly && includeDesktop) foreach (var retired in option.RetiredFiles)
        {
            if (DeviceInformationFile(retired.Destination)) continue;
            var oldPath = FileIntegrity.ChildPath(state.CardRoot, retired.Destination);
            // Added when no recorded file at that path has a non-desktop owner, nothing planned
            // writes that path, and the file exists. An empty Owners list falls back to EntryId.
            if (!previous.Files.Any(file => string.Equals(file.Path, retired.Destination, StringComparison.OrdinalIgnoreCase) && (file.Owners == null || file.Owners.Count == 0 ? new List<string> { file.EntryId } : file.Owners).Any(owner => owner != "__desktop")) && !files.Any(file => string.Equals(file.Path, retired.Destination, StringComparison.OrdinalIgnoreCase)) && File.Exists(oldPath)) retiredFiles.Add(new InstalledFile { Path = retired.Destination, Sha256 = FileIntegrity.Sha256(oldPath), Bytes = new FileInfo(oldPath).Length, EntryId = "__desktop", Owners = new List<string> { "__desktop" }, DesktopOnly = true });
        }
        if (!preserveData)
            retiredFiles.AddRange(savedData);
        var preservedPaths = preserveData ? savedData.Select(file => file.Path) : Enumerable.Empty<string>();
        // With the opt-out, every desktop path and both marker files are preserved, and a title
        // that would write one of them stops the plan.
        if (atariDesktopOptedOut)
        {
            var desktopPaths = new HashSet<string>(option.Files.Concat(option.RetiredFiles).Where(file => file.DesktopOnly).Select(file => file.Destination), StringComparer.OrdinalIgnoreCase) { AtariDesktopFile, AtariDesktopOptOutFile, "SYS/HAMSTEROS.MPE" };
            desktopPaths.UnionWith(previous.Files.Where(file => CardScanner.OwnedBy(file, "__desktop")).Select(file => file.Path));
            if (files.Any(file => desktopPaths.Contains(file.Path))) throw new IOException("A selected title would replace files preserved by HAMSTEROS.OLD.");
            preservedPaths = preservedPaths.Concat(desktopPaths);
        }
        // Library-only plans preserve all firmware and desktop paths. They reject any non-desktop
        // file that would replace one, and any .uf2 or .upd file whatever its owner.
        if (libraryOnly)
        {
            var systemPaths = new HashSet<string>(option.Files.Concat(option.RetiredFiles).Select(file => file.Destination), StringComparer.OrdinalIgnoreCase) { AtariDesktopFile, "SYS/HAMSTEROS.MPE", "FIRMWARE.UPD" };
            systemPaths.UnionWith(previous.Files.Where(file => CardScanner.OwnedBy(file, "__desktop") || CardScanner.OwnedBy(file, "__firmware")).Select(file => file.Path));
            if (files.Any(file => file.EntryId != "__desktop" && systemPaths.Contains(file.Path) || Path.GetExtension(file.Path).Equals(".uf2", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(file.Path).Equals(".upd", StringComparison.OrdinalIgnoreCase))) throw new IOException("A selected library item needs to replace system files. Verify the running firmware over USB before installing that item.");
            preservedPaths = preservedPaths.Concat(systemPaths);
        }
        // Library-only keeps an existing non-matched desktop the card already has; otherwise the
        // plan follows includeDesktop.
        bool keepDesktop = includeDesktop || (libraryOnly && !optionAtariDesktop && previous.Desktop);
        // Library-only plans keep the previous firmware id and use the scanned free space; others
        // re-read free space from the card.
        var newPlan = await Task.Run(() => ManagedInstaller.Plan(state.CardRoot, device, libraryOnly ? previous.Firmware : option.Id, keepDesktop, files, removals, retiredFiles, previous, libraryOnly ? scan.FreeBytes : CardDiscovery.Describe(state.CardRoot).FreeBytes, scan.AllocationBytes, option.WorkingBytes, preservedPaths, DeviceBackends.IsAtari(device)&&firmwareCurrent), cancel);
        newPlan.LibraryOnly = libraryOnly;
        newPlan.AtariDesktopOptOut = atariDesktopOptedOut;
        if (optionAtariDesktop && includeDesktop)
        {
            CardFile desktop;
            // The desktop must be planned at AtariDesktopFile as a desktop-only archive member of
            // the same name, and its Sha256 must equal option.DesktopBuild.
            if (!newPlan.Files.TryGetValue(AtariDesktopFile, out desktop) || !desktop.DesktopOnly || desktop.ArchiveMember != AtariDesktopFile || desktop.Sha256 != option.DesktopBuild) throw new InvalidDataException("The matching HamsterOS is missing from this firmware package.");
            newPlan.MatchedAtariDesktop = desktop;
        }
        // Marks the plan for record verification when only the record changed; this can throw if a
        // detected game changed.
        RegisterGameRecordVerification(newPlan, scan, Catalog.Where(title => title.Supports(device) && state.SelectedEntries.Contains(title.Id)));
        // The card, signature and firmware trace stored here are what InstallAsync compares before
        // writing.
        newPlan.CardRoot = state.CardRoot; newPlan.CardIdentity = state.CardIdentity; newPlan.SelectionSignature = PlanSignature(state); newPlan.FirmwareTraceSha256 = scan.FirmwareTraceSha256; newPlan.SavedData.AddRange(savedData);
        // Single requires exactly one firmware FIRMWARE.UPD among the planned files.
        if (device=="a5200pico" && !firmwareCurrent) newPlan.FirmwareUpdate = files.Single(file => file.EntryId == "__firmware" && file.Path == "FIRMWARE.UPD");
        // Publish the same structured confirmation requirement before firmware flash.
        if (!libraryOnly && DeviceBackends.IsAtari(device) && !firmwareCurrent && (newPlan.FirmwareUpdate = files.FirstOrDefault(file => file.EntryId == "__firmware" && string.Equals(file.Path, "FIRMWARE.UPD", StringComparison.OrdinalIgnoreCase))) != null || (firmwareUsb != null && firmwareUsb.NeedsProtectedStartupConfirmation)) newPlan.FirmwareUsb = firmwareUsb;
        // A plan with nothing to change or verify keeps only its free-space figure.
        if (!newPlan.HasFileChanges && !newPlan.RecordVerification) newPlan.Space = new InstallSpace { FreeBytes = newPlan.Space.FreeBytes };
        return newPlan;
    }

    private static void VerifyAtariDesktopChoice(ManagedPlan plan)
    {
        // Only plans that involve the matched desktop or the opt-out are checked against the
        // card's current opt-out state.
        if (plan.MatchedAtariDesktop != null || plan.AtariDesktopOptOut) { if (plan.AtariDesktopOptOut != AtariDesktopOptedOut(plan.CardRoot)) throw new IOException("The cartridge's HamsterOS choice changed. Refresh the destination and review the installation again."); }
    }

    private static void VerifyMatchedAtariDesktop(ManagedPlan plan, CancellationToken cancel, bool unchangedOnly = false)
    {
        // Plans without a matched desktop have nothing to check.
        if (plan.MatchedAtariDesktop == null) return;
        foreach (var file in plan.Files.Values.Where(file => file.DesktopOnly && !string.IsNullOrEmpty(file.ArchiveMember)))
        {
            // Before applying, files the plan will rewrite are skipped; after applying, every file
            // is checked.
            if (unchangedOnly && plan.Changes.Any(change => change.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase))) continue;
            cancel.ThrowIfCancellationRequested(); var path = FileIntegrity.ChildPath(plan.CardRoot, file.Path);
            // Each archive-sourced desktop file must exist with the planned size and SHA-256.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || FileIntegrity.Sha256(path) != file.Sha256) throw new IOException("The matching HamsterOS file failed verification on the cartridge: " + file.Path + ". Refresh and prepare the cartridge again.");
        }
    }

    /// <summary>
    /// Set by the firmware-start callbacks in InstallAsync and cleared in its finally block.
    /// </summary>
    internal bool FirmwareUpdating { get; private set; }
    private static void Report(IProgress<SetupProgress> progress, string message, int? percent, string entry)
    {
        // Percent is clamped to 0–100; a null percent reports 0 and marks the progress as
        // indeterminate.
        if (progress != null) progress.Report(new SetupProgress { Message = message, Percent = Math.Max(0, Math.Min(100, percent ?? 0)), Indeterminate = percent == null, EntryId = entry });
    }

    // The Atari cartridge platform is remembered from the live scan; an
    // unidentified card relies on a persisted manual choice.
    internal string AtariCartridgeDevice { get { return Settings.AtariCartridgeDevice; } }

    internal static string IdentifiedAtariTarget(FirmwareReport report)
    {
        // Returns the platform only for a live, identified IsAtari report whose DeviceId is 16 hex
        // digits; otherwise it returns an empty string.
        return report == null || !report.Live || !report.HasFirmwareIdentity || !DeviceBackends.IsAtari(report.Get("Platform")) || !Regex.IsMatch(report.Get("DeviceId"), "^[0-9a-fA-F]{16}$") ? "" : report.Get("Platform");
    }

    /// <summary>
    /// Looks at any cached scan, under any device key, for the same root and identity, because the
    /// Atari devices share one physical cartridge.
    /// </summary>
    private string KnownAtariTarget(string device)
    {
        if (!DeviceBackends.IsAtari(device)) return "";
        var state = Settings.Devices[device];
        // A device with no card root or identity has no known target.
        if (string.IsNullOrEmpty(state.CardRoot) || string.IsNullOrEmpty(state.CardIdentity)) return "";
        foreach (var scan in Scans.Values.Where(row => row.Root == state.CardRoot && row.Identity == state.CardIdentity))
        {
            // Prefer the target's live probe when it explicitly identifies the
            // platform. This keeps a stale file trace from overruling live USB.
            var live = IdentifiedAtariTarget(scan.LiveAtariIdentity ?? scan.Firmware);
            // The first scan that identifies the platform decides.
            if (live.Length > 0) return live;
        }
        return "";
    }

    internal bool AtariCartridgeChoiceRequired(string device)
    {
        // No choice is needed for non-Atari devices or an identified cartridge.
        if (!DeviceBackends.IsAtari(device) || KnownAtariTarget(device).Length > 0) return false;
        // Otherwise the saved manual choice must name this device and this card's identity.
        return Settings.AtariFirmwareChoiceDevice != device || Settings.AtariFirmwareChoiceIdentity != Settings.Devices[device].CardIdentity;
    }

    internal List<FirmwareOption> GetLibraryFirmwareOptions(string device)
    {
        // Non-Atari devices just get their own options.
        if (!DeviceBackends.IsAtari(device)) return GetFirmwareOptions(device);
        var identified = KnownAtariTarget(device);
        // An unidentified cartridge sees every Atari option; an identified one sees only options
        // for its target.
        return firmware.Where(option => DeviceBackends.IsAtari(option.Target) && (identified.Length == 0 || option.Target == identified)).ToList();
    }

    /// <summary>
    /// Copies the card, the desktop flag and, for titles that apply to both devices, explicit
    /// selections, deselections and sources. Titles in neither list keep the destination's state.
    /// </summary>
    private void CopyAtariContext(string from, string to)
    {
        if (from == to) return;
        var source = Settings.Devices[from]; var destination = Settings.Devices[to];
        destination.CardRoot = source.CardRoot; destination.CardIdentity = source.CardIdentity; destination.IncludeHamsterOS = source.IncludeHamsterOS;
        foreach (var title in Catalog.Where(row => row.Supports(from) && row.Supports(to)))
        {
            if (source.SelectedEntries.Contains(title.Id)) { destination.DeselectedEntries.Remove(title.Id); if (!destination.SelectedEntries.Contains(title.Id)) destination.SelectedEntries.Add(title.Id); }
            else if (source.DeselectedEntries.Contains(title.Id)) { destination.SelectedEntries.Remove(title.Id); if (!destination.DeselectedEntries.Contains(title.Id)) destination.DeselectedEntries.Add(title.Id); }
            string location; if (source.SourceLocations.TryGetValue(title.Id, out location)) destination.SourceLocations[title.Id] = location;
        }
    }

    // Used only before an actual card identification exists.
    internal string SelectAtariFirmwareTarget(string currentDevice, FirmwareOption option)
    {
        // The option must be an available Atari option listed in the catalog, whatever the caller
        // passed.
        if (!DeviceBackends.IsAtari(currentDevice) || option == null || !DeviceBackends.IsAtari(option.Target) || !firmware.Any(row => row.Target == option.Target && row.Id == option.Id && row.Available)) throw new ArgumentException("Choose the matching A8PicoCart or PicoDuo firmware.");
        var identified = KnownAtariTarget(currentDevice);
        // An identified cartridge cannot be switched to the other target's firmware.
        if (identified.Length > 0 && identified != option.Target) throw new IOException("The connected cartridge was identified as " + (identified == "a8duo" ? "PicoDuo" : "A8PicoCart (Solo)") + ". Select its matching firmware.");
        // The context is copied before the firmware is set, so the target tab inherits the card
        // and selections chosen so far.
        CopyAtariContext(currentDevice, option.Target);
        Settings.Devices[option.Target].FirmwareId = option.Id;
        Settings.AtariCartridgeDevice = option.Target;
        Settings.AtariFirmwareChoiceDevice = option.Target;
        // The choice is tied to the card identity, so a different card needs a new choice.
        Settings.AtariFirmwareChoiceIdentity = Settings.Devices[option.Target].CardIdentity;
        Settings.ActiveDevice = option.Target;
        return option.Target;
    }

    internal string ReconcileAtariCartridge(string device)
    {
        if (!DeviceBackends.IsAtari(device)) return device;
        string identified = KnownAtariTarget(device);
        // An unidentified cartridge stays on the requested device.
        if (identified.Length == 0) identified = device;
        // Preserve one shared check/install context when a user stepped into
        // the matching tab before its scan identified the full cartridge.
        CopyAtariContext(device, identified);
        Settings.AtariCartridgeDevice = identified;
        // The active tab moves only when an Atari tab is active.
        if (DeviceBackends.IsAtari(Settings.ActiveDevice)) Settings.ActiveDevice = identified;
        return identified;
    }

    // Atari ports share one physical cartridge instance. Keep an explicit
    // shared library checkbox synchronized across a8pico and a8duo.
    private void MirrorAtariSelection(string device, string entry, bool selected)
    {
        if (!DeviceBackends.IsAtari(device)) return;
        // Every IsAtari device other than a8pico is paired with a8pico, and a8pico is paired with
        // a8duo.
        string other = device == "a8pico" ? "a8duo" : "a8pico";
        // Titles that do not apply to both devices are not mirrored.
        if (!Catalog.Any(title => title.Id == entry && title.Supports(device) && title.Supports(other))) return;
        var state = Settings.Devices[other];
        if (selected) { state.DeselectedEntries.Remove(entry); if (!state.SelectedEntries.Contains(entry)) state.SelectedEntries.Add(entry); }
        else { state.SelectedEntries.Remove(entry); if (!state.DeselectedEntries.Contains(entry)) state.DeselectedEntries.Add(entry); }
    }

    private void MergeAtariLibrarySettings()
    {
        // The VM family merge always runs first; it has its own once-only flag.
        MergeVmFamilyLibrarySettings();
        // Runs once, and never when the catalog still uses separate a8duo- ids.
        if (Settings.AtariLibrarySettingsMerged || Catalog.Any(row => row.Id.StartsWith("a8duo-", StringComparison.Ordinal))) return;
        // The current cartridge device is preferred when choosing which source path to keep.
        var preferred = Settings.Devices[AtariCartridgeDevice]; var other = Settings.Devices[AtariCartridgeDevice == "a8pico" ? "a8duo" : "a8pico"];
        foreach (var title in Catalog.Where(row => row.Supports("a8pico") && row.Supports("a8duo")))
        {
            // Migrate checkbox state, including explicit opt-out, across
            // both the old shared-family identifiers and the A8 prefixed
            // forms. This prevents switching cartridge types from silently
            // reinstalling programs that were deselected.
            var backendId = title.Id.StartsWith("a8-", StringComparison.Ordinal) ? "a8duo-" + title.Id.Substring(3) : title.Id;
            // Example: "a8-foo" gives the keys "a8-foo" and "a8duo-foo", while "bar" gives just
            // "bar".
            var keys = new[] { title.Id, backendId }.Distinct().ToArray();
            // An explicit deselection on either device wins over any selection.
            bool deselected = keys.Any(key => preferred.DeselectedEntries.Contains(key) || other.DeselectedEntries.Contains(key));
            bool selected = !deselected && keys.Any(key => preferred.SelectedEntries.Contains(key) || other.SelectedEntries.Contains(key));
            // The first non-empty path wins, checking the preferred device's keys before the other
            // device's.
            string path = keys.Select(key => preferred.SourceLocations.ContainsKey(key) ? preferred.SourceLocations[key] : "").Concat(keys.Select(key => other.SourceLocations.ContainsKey(key) ? other.SourceLocations[key] : "")).FirstOrDefault(value => !string.IsNullOrEmpty(value));
            foreach (var state in new[] { preferred, other })
            {
                // Both devices end with the same choice stored under the title's own Id, and alias
                // sources are removed.
                state.SelectedEntries.RemoveAll(key => keys.Contains(key));
                state.DeselectedEntries.RemoveAll(key => keys.Contains(key));
                if (selected) state.SelectedEntries.Add(title.Id);
                if (deselected) state.DeselectedEntries.Add(title.Id);
                if (path != null) state.SourceLocations[title.Id] = path;
                foreach(var alias in keys.Where(key=>key!=title.Id))state.SourceLocations.Remove(alias);
            }
        }
        // The flag changes only in memory until SaveSettings runs.
        Settings.AtariLibrarySettingsMerged = true;
    }

    // Emulator families replace their older per-component titles; carry the
    // older selections and sources over to the family entry once.
    private void MergeVmFamilyLibrarySettings()
    {
        // Runs once, and only when the catalog contains the family id "tritendo".
        if (Settings.VmFamilySettingsMerged || !Catalog.Any(row => row.Id == "tritendo")) return;
        var atariStates = new[] { Settings.Devices[AtariCartridgeDevice], Settings.Devices[AtariCartridgeDevice == "a8pico" ? "a8duo" : "a8pico"] };
        var aggregatePairs = new[] { "tritari", "tritendo", "segatrio" };
        // Resolve Atari aggregate choices from a full snapshot before applying
        // the overlapping prefixed IDs.
        var atariAggregate = aggregatePairs.ToDictionary(family => "a8-" + family, family => new { Included = atariStates.Any(state => state.SelectedEntries.Contains("a8-" + family)), Excluded = atariStates.Any(state => state.DeselectedEntries.Contains("a8-" + family)) });
        foreach (var device in DeviceBackends.Devices)
        {
            // IsAtari devices use "a8-", rad uses "rad-", and every other device uses no prefix.
            var state = Settings.Devices[device]; var prefix = DeviceBackends.IsAtari(device) ? "a8-" : device == "rad" ? "rad-" : "";
            foreach (var family in aggregatePairs)
            {
                var id = prefix + family;
                if (!Catalog.Any(row => row.Id == id && row.Supports(device))) continue;
                var suffixes = family == "tritari" ? new[] { "atari7800", "tritari" } : family == "tritendo" ? new[] { "gameboy", "gbvm", "nes", "nesvm" } : new[] { "gamegear", "ggvm" };
                // Example: tritari on a8pico gives a8-atari7800, a8duo-atari7800 and
                // a8duo-tritari; a8-tritari is dropped because it equals the family id.
                var legacy = suffixes.Select(suffix => prefix + suffix).Concat(DeviceBackends.IsAtari(device) ? suffixes.Select(suffix => "a8duo-" + suffix) : Enumerable.Empty<string>()).Where(alias => alias != id).Distinct().ToArray();
                // Emulator VM families are indivisible. A family-level opt-out
                // is authoritative over retained legacy component selections.
                if (state.DeselectedEntries.Contains(id)) state.SelectedEntries.RemoveAll(value => value == id);
                if (!state.SelectedEntries.Contains(id) && !state.DeselectedEntries.Contains(id))
                {
                    // Only devices without a family choice inherit one, and a legacy deselection
                    // wins over a legacy selection.
                    if (legacy.Any(alias => state.DeselectedEntries.Contains(alias))) state.DeselectedEntries.Add(id);
                    else if (legacy.Any(alias => state.SelectedEntries.Contains(alias))) state.SelectedEntries.Add(id);
                }
                if (!state.SourceLocations.ContainsKey(id))
                {
                    // The first non-empty legacy source fills a missing family source.
                    var aliasSource = legacy.Where(state.SourceLocations.ContainsKey).Select(alias => state.SourceLocations[alias]).FirstOrDefault(value => !string.IsNullOrEmpty(value));
                    if (aliasSource != null) state.SourceLocations[id] = aliasSource;
                }
            }
        }

        foreach (var family in aggregatePairs)
        {
            var id = "a8-" + family;
            if (!Catalog.Any(row => row.Id == id && row.Supports("a8pico") && row.Supports("a8duo"))) continue;
            // Excluded if the snapshot was excluded, or if it was not included and the loop now
            // deselected it. Otherwise selected when the snapshot included it or the loop selected
            // it. The first non-empty source on either device wins.
            var aggregate = atariAggregate[id]; bool excluded = aggregate.Excluded || (!aggregate.Included && atariStates.Any(state => state.DeselectedEntries.Contains(id))); bool selected = !excluded && (aggregate.Included || atariStates.Any(state => state.SelectedEntries.Contains(id))); var aliasSource = atariStates.Where(state => state.SourceLocations.ContainsKey(id)).Select(state => state.SourceLocations[id]).FirstOrDefault(value => !string.IsNullOrEmpty(value));
            // Apply the merged family choice to both Atari cartridge types.
            foreach (var state in atariStates) { state.SelectedEntries.RemoveAll(value => value == id); state.DeselectedEntries.RemoveAll(value => value == id); if (selected) state.SelectedEntries.Add(id); if (excluded) state.DeselectedEntries.Add(id); if (aliasSource != null) state.SourceLocations[id] = aliasSource; }
        }
        // Like the Atari merge flag, this is saved only by a later SaveSettings call.
        Settings.VmFamilySettingsMerged = true;
    }

    internal static void RegisterGameRecordVerification(ManagedPlan plan, CardScan scan, IEnumerable<TitleDefinition> selected)
    {
        // Applies only to plans whose record changed without any file changes.
        if (!plan.RecordChanged || plan.HasFileChanges) return;
        // Only titles in game categories are considered.
        foreach (var title in selected.Where(GameTitle))
        {
            ScannedEntry entry;
            // Entries that are missing, ambiguous or without a primary path are skipped.
            if (!scan.Entries.TryGetValue(title.Id, out entry) || entry.AmbiguousLocations || string.IsNullOrEmpty(entry.PrimaryPath)) continue;
            var managed = plan.Files.Values.Where(file => file.EntryId == title.Id).ToArray();
            // An unverified discovery counts only when the plan manages its primary path.
            bool discovery = entry.UnverifiedDiscovery && managed.Any(file => string.Equals(file.Path, entry.PrimaryPath, StringComparison.OrdinalIgnoreCase));
            // A managed, Current entry counts when a verified alias is not yet recorded as owned
            // by this title.
            bool alias = entry.Managed && entry.Status == "Current" && entry.VerifiedAliases.Any(path => !scan.Record.Files.Any(file => CardScanner.OwnedBy(file, title.Id) && string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)));
            if (!discovery && !alias) continue;
            // Discoveries verify the plan's files, and aliases verify the scanned entry's files.
            foreach (var verified in discovery ? managed.Select(file => new KeyValuePair<string, string>(file.Path, file.Sha256)) : entry.Files.Select(file => new KeyValuePair<string, string>(file.Path, file.Sha256)))
            {
                var path = FileIntegrity.ChildPath(scan.Root, verified.Key);
                // Any file that disappeared or changed its hash since the scan stops the plan.
                if (!File.Exists(path) || FileIntegrity.Sha256(path) != verified.Value) throw new IOException("A detected game changed during verification: " + verified.Key);
                plan.RecordVerificationHashes[verified.Key] = verified.Value;
            }
            // The plan then applies the record with these hashes even though no file changes.
            plan.RecordVerification = true;
        }
    }

    // A5200Pico compares its report directly; other cartridges need matching
    // live firmware or a prior structured confirmation.
    private static bool CurrentFirmwareForPreparation(FirmwareOption option, FirmwareReport report, string cardIdentity, IEnumerable<BootselAttestation> confirmations)
    {
        // A null option goes to the Atari branch, which receives it as is.
        return option != null && option.Target == "a5200pico" ? report != null && report.Matches(option) : AtariPreparationPolicy.HasMatchingLiveFirmware(option, report) || ProtectedStartupMigration.IsCurrent(option, report, cardIdentity, confirmations);
    }

    internal static List<BundleFile> FirmwareInstallFiles(string device, FirmwareOption option, FirmwareReport report, string cardIdentity = null, IEnumerable<BootselAttestation> confirmations = null)
    {
        // An option for another device is rejected before any files are chosen.
        if (option.Target != device) throw new ArgumentException("Choose firmware for the selected cartridge.");
        // Firmware payloads are the non-desktop files that FirmwarePayload accepts.
        var payload = option.Files.Where(file => !file.DesktopOnly && FirmwarePayload(file.Destination)).ToList();
        // a5200pico gets no files when its report already matches, and otherwise only its
        // FIRMWARE.UPD.
        if(device=="a5200pico"){A5200PicoSupport.ValidateForPreparation(report,option); return report.Matches(option)?new List<BundleFile>():payload.Where(file=>file.Destination.Equals("FIRMWARE.UPD",StringComparison.OrdinalIgnoreCase)).ToList();}
        // Current firmware needs no payload on the remaining devices.
        if(CurrentFirmwareForPreparation(option,report,cardIdentity,confirmations)) return new List<BundleFile>();
        // Non-Atari devices get the whole payload, except that ti99 and picoleco drop .uf2 images.
        if (!DeviceBackends.IsAtari(device)) return payload.Where(file => device != "ti99" && device != "picoleco" || !Path.GetExtension(file.Destination).Equals(".uf2", StringComparison.OrdinalIgnoreCase)).ToList();
        var images = payload.Where(file => Path.GetExtension(file.Destination).Equals(".uf2", StringComparison.OrdinalIgnoreCase)).ToList();
        // A Duo must have settled both its own and its peer's recovery state
        // before a new update starts.
        if (device == "a8duo" && report != null && report.HasFirmwareIdentity && report.Get("Platform") == device)
        {
            // For a Duo report of this platform, both its RecoveryState and its PeerState must be
            // ready, normal or committed.
            var settled = new[] { "ready", "normal", "committed" };
            if (!settled.Contains(report.Get("RecoveryState")) || !settled.Contains(report.Get("PeerState"))) throw new IOException("Finish the Duo's pending firmware update, then refresh before installing another.");
        }
        // A Duo also needs a qualified RAM peer before a paired update.
        if(device=="a8duo" && !AtariPreparationPolicy.HasQualifiedDuoRamPeer(report)) throw new IOException("The connected Duo firmware does not match the selected update. Library B needs one-time setup before another paired update. Use Repair Library B (keep files) when it is offered. For other versions, contact support for matching pair setup. First-time install / erase cartridge is a separate action.");
        // Without a matching confirmation, a first-time BOOTSEL setup is required and nothing is
        // queued.
        if (!ProtectedStartupMigration.IsConfirmed(option, report, cardIdentity, confirmations)) throw new IOException("First-time firmware setup is required. Open Cartridge & firmware options → First-time install / erase cartridge. MPE sends the eraser and factory firmware directly to RPI-RP2. If you already installed the matching full firmware, refresh normal storage and use Confirm BOOTSEL.");

        // a8duo always takes a root update; a8pico does so only when the report allows queuing
        // one.
        if (device == "a8duo" || report.CanQueueRootUpdate(device))
        {
            var update = images.SingleOrDefault(file => Path.GetFileName(file.Destination).Equals("FIRMWARE.UPD", StringComparison.OrdinalIgnoreCase));
            // An a8pico option without a FIRMWARE.UPD image falls back to its only .uf2 image.
            if (update == null && device == "a8pico" && images.Count == 1) update = images[0];
            if (update == null) throw new InvalidDataException("The selected firmware has no compatible root update.");
            // The chosen image is installed under the name FIRMWARE.UPD.
            return new List<BundleFile> { FirmwareDestination(update, "FIRMWARE.UPD") };
        }
        // Neither outcome queues files: the image count is checked, then first-time installation
        // is directed to the setup guide.
        if (images.Count != 1) throw new InvalidDataException("The selected firmware has incomplete first-install images.");
        throw new IOException("Use Help → Firmware Setup for a first-time BOOTSEL installation. Firmware is sent directly to the board.");
    }

    private static BundleFile FirmwareDestination(BundleFile file, string destination)
    {
        // Copies every field except the destination, which takes the new name.
        return new BundleFile { Source = file.Source, Destination = destination, Sha256 = file.Sha256, Bytes = file.Bytes, DesktopOnly = file.DesktopOnly, NoticeSections = file.NoticeSections, PreviousHashes = file.PreviousHashes };
    }

    internal static bool RadSysBootOption(FirmwareOption option)
    {
        // Backslashes are normalized so that destinations compare in forward-slash form.
        var destinations = option.Files.Select(file => file.Destination.Replace('\\', '/')).ToArray();
        // An option with none of the three payloads under Sys/Boot is not a Sys/Boot layout.
        if (!RadBootPayloads.Any(name => destinations.Contains("Sys/Boot/" + name, StringComparer.OrdinalIgnoreCase))) return false;
        // Each payload must appear exactly once under Sys/Boot and never at the root. For example,
        // two copies of Sys/Boot/radmedia.img, or a root kernel_rad.img, throw.
        if (RadBootPayloads.Any(name => destinations.Count(path => path.Equals("Sys/Boot/" + name, StringComparison.OrdinalIgnoreCase)) != 1 || destinations.Contains(name, StringComparer.OrdinalIgnoreCase))) throw new IOException(RadBootLayoutMismatch);
        return true;
    }

    private static string ReadRadBootConfig(string path)
    {
        // Missing files and files over 65536 bytes read as null.
        if (!File.Exists(path) || new FileInfo(path).Length > 65536) return null;
        var bytes = File.ReadAllBytes(path);
        // Content containing a zero byte also reads as null; otherwise it is decoded with code
        // page 28591.
        return Array.IndexOf(bytes, (byte)0) < 0 ? Encoding.GetEncoding(28591).GetString(bytes) : null;
    }

    // The main config boots SYS/BOOT/KERNEL_RAD.IMG with rad-prefetch.bin;
    // the alternate config boots RADMEDIA.IMG.
    private static bool RadBootAssignment(string text, string key, string expected, bool trailingSpace)
    {
        // A null text never matches, so a missing or rejected config fails every assignment check.
        if (text == null) return false;
        // Collects the lines that assign the key, allowing leading spaces or tabs and spaces
        // around the key.
        var matches = text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => Regex.IsMatch(line, "^[ \\t]*" + key + "[ \\t]*=")).ToArray();
        // Exactly one such line must exist and must equal "key=expected" character for character.
        // Example: "kernel = X" fails; with trailingSpace, "armstub=X\t" passes.
        return matches.Length == 1 && (trailingSpace ? matches[0].TrimEnd(' ', '\t') : matches[0]) == key + "=" + expected;
    }

    private static bool MatchingRadSysBootConfig(string normal, string alternate)
    {
        // The main config must boot kernel_rad.img with rad-prefetch.bin, and the alternate config
        // must boot radmedia.img.
        if (!RadBootAssignment(normal, "kernel", "Sys/Boot/kernel_rad.img", false) || !RadBootAssignment(alternate, "kernel", "Sys/Boot/radmedia.img", false) || !RadBootAssignment(normal, "armstub", "Sys/Boot/rad-prefetch.bin", true)) return false;
        var kernel = new Regex("^kernel=Sys/Boot/radmedia\\.img(?=\\r*$)", RegexOptions.Multiline);
        // Swapping the alternate config's first radmedia kernel line must give the main config
        // exactly, so the two files differ only in that line.
        return normal == kernel.Replace(alternate, "kernel=Sys/Boot/kernel_rad.img", 1);
    }

    private static string ReplaceRadKernel(string text, string before, string after)
    {
        // Only the first exact kernel line is changed; a trailing carriage return may follow it.
        return new Regex("^kernel=" + Regex.Escape(before) + "(?=\\r*$)", RegexOptions.Multiline).Replace(text, "kernel=" + after, 1);
    }

    // Accept only complete matching boot configuration pairs and fail closed
    // on an ambiguous mix of normal and diagnostic boot settings.
    internal static void PreserveRadBootLayout(string cardRoot, FirmwareOption option, IList<CardFile> files, string temporaryRoot = null)
    {
        // This can throw for a malformed option before the card is read.
        bool radSys = RadSysBootOption(option);
        var config = FileIntegrity.ChildPath(cardRoot, "config.txt"); var tryboot = FileIntegrity.ChildPath(cardRoot, "tryboot.txt");
        var oldConfig = ReadRadBootConfig(config); var oldTryboot = ReadRadBootConfig(tryboot);
        // Payloads count as present whether they exist as files or as folders.
        bool existingPayload = RadBootPayloads.Any(name => { var path = FileIntegrity.ChildPath(cardRoot, "Sys/Boot/" + name); return File.Exists(path) || Directory.Exists(path); });
        // An existing config that points kernel or armstub into Sys/Boot also marks an existing
        // layout, case-insensitively.
        bool existingLayout = new[] { oldConfig, oldTryboot }.Any(text => text != null && Regex.IsMatch(text, "^[ \\t]*(?:kernel|armstub)[ \\t]*=[ \\t]*/?Sys/Boot/", RegexOptions.IgnoreCase | RegexOptions.Multiline));
        bool existing = existingPayload || existingLayout;
        if (existing)
        {
            // Incomplete or unrecognized pre-existing layouts fail closed, and
            // their consistency is checked even for firmware that does not
            // bundle a boot payload.
            if (!radSys || !MatchingRadSysBootConfig(oldConfig, oldTryboot) || RadBootPayloads.Any(name => { var path = FileIntegrity.ChildPath(cardRoot, "Sys/Boot/" + name); return !File.Exists(path) || new FileInfo(path).Length == 0; })) throw new IOException(RadBootLayoutMismatch);
        }
        // After the existing-layout check, firmware without a Sys/Boot layout leaves the files
        // unchanged.
        if (!radSys) return;
        // SingleOrDefault throws if config.txt or tryboot.txt is planned twice.
        var configFiles=new[]{"config.txt","tryboot.txt"}.Select(name=>files.SingleOrDefault(file=>file.Path.Equals(name,StringComparison.OrdinalIgnoreCase))).ToArray();
        // The firmware's own config.txt and tryboot.txt must both be planned and must form a
        // matching pair.
        if(configFiles.Any(file=>file==null)||!MatchingRadSysBootConfig(ReadRadBootConfig(configFiles[0].Source),ReadRadBootConfig(configFiles[1].Source)))throw new IOException(RadBootLayoutMismatch);

        if (!existing)
        {
            // A fresh card with config files must have a plain main configuration.
            if (File.Exists(config) || File.Exists(tryboot))
            {
                // A plain main-menu configuration is accepted only when any
                // alternate configuration is its exact diagnostic counterpart.
                bool normal = RadBootAssignment(oldConfig, "kernel", "kernel_rad.img", false) && RadBootAssignment(oldConfig, "armstub", "rad-prefetch.bin", true);
                if (!normal) throw new IOException(RadBootLayoutMismatch);
                string newConfig = ReplaceRadKernel(oldConfig, "kernel_rad.img", "radmedia.img");
                // An existing tryboot.txt must equal the main config with its kernel swapped to
                // radmedia.img.
                if (File.Exists(tryboot) && oldTryboot != newConfig) throw new IOException(RadBootLayoutMismatch);
            }
        }

        // The config files are then owned by the firmware entry instead of any other owner.
        foreach (var file in configFiles) file.EntryId = "__firmware";
    }

    internal static string SourceForInstall(string device, TitleDefinition title, string source)
    {
        // On IsAtari devices, these backends are built without an original, whatever source is
        // stored.
        if (DeviceBackends.IsAtari(device) && (new[] { "atari7800", "gamegear", "gameboy", "a8-atari7800", "a8-gamegear", "a8-gameboy" }).Contains(string.IsNullOrEmpty(title.BackendId) ? title.Id : title.BackendId)) return "";
        return source;
    }

    internal static bool DosDriveSeed(TitleDefinition title, string relative)
    {
        // Only dosvm's VMS/DOSVM/DOSVM.IMG is seeded when missing, whichever slash style the path
        // uses.
        return title.Id == "dosvm" && string.Equals(relative.Replace('\\', '/'), "VMS/DOSVM/DOSVM.IMG", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool DeviceInformationFile(string path)
    {
        string name = path.Replace('\\', '/');
        string fileName = Path.GetFileName(name), ext = Path.GetExtension(fileName);
        // Only files without an extension or with .TXT, .MD, .GPL or .JSON can qualify; for
        // example, GAME.MPE never does.
        if (ext.Length > 0 && !new[] { ".TXT", ".MD", ".GPL", ".JSON" }.Contains(ext, StringComparer.OrdinalIgnoreCase)) return false;
        // Anything under a Notices or licenses folder qualifies.
        if (name.Split('/').Any(part => part.Equals("Notices", StringComparison.OrdinalIgnoreCase) || part.Equals("licenses", StringComparison.OrdinalIgnoreCase))) return true;
        // Dashes and underscores are removed before the prefix check, so "read_me.md" gives README
        // and qualifies, as does a bare "LICENSE".
        var stem = Path.GetFileNameWithoutExtension(fileName).Replace("-", "").Replace("_", "").ToUpperInvariant();
        // Other names qualify by exact stem or by a notice-like word bounded by separators or the
        // ends of the name.
        return new[] { "README", "LICENSE", "LICENCE", "COPYING", "COPYRIGHT", "NOTICE", "AUTHORS", "SOURCEOFFER", "SOURCEAVAILABILITY" }.Any(prefix => stem.StartsWith(prefix, StringComparison.Ordinal)) ||
            new[] { "MPEINSTALL", "SPELLREPORT", "UPSTREAM", "SOURCE", "KFF2DIRECTROMREADME" }.Contains(stem) ||
            Regex.IsMatch(fileName, "(?:^|[-_. ])(?:README|LICEN[CS]ES?|COPYING|COPYRIGHT|NOTICES?|SOURCE[-_ ]?(?:OFFER|AVAILABILITY)|QUALIFICATION|PROVENANCE)(?:[-_. ]|$)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Game categories are matched case-insensitively.
    /// </summary>
    internal static bool GameTitle(TitleDefinition title) { return new[] { "Games", "Sierra Games", "Lucas Arts Games", "Arcade Games" }.Contains(title.Category, StringComparer.OrdinalIgnoreCase); }
    internal static string GameDirectory(TitleDefinition title)
    {
        // BackendId is preferred, and a8duo- or a8- prefixes are stripped before matching.
        string id = !string.IsNullOrEmpty(title.BackendId) ? title.BackendId : (title.Id ?? ""), stem = id;
        if (stem.StartsWith("a8duo-", StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(6);
        else if (stem.StartsWith("a8-", StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(3);
        // Example: "a8-doom" gives the stem "doom", so its files go to GAMES/Arcade, as does
        // anything in Arcade Games.
        if (new[] { "doom", "mule", "another-world", "double-dragon", "gauntlet", "cannonball", "space-harrier" }.Contains(stem, StringComparer.OrdinalIgnoreCase) || string.Equals(title.Category, "Arcade Games", StringComparison.OrdinalIgnoreCase)) return "GAMES/Arcade";
        if (string.Equals(stem, "wing-commander", StringComparison.OrdinalIgnoreCase)) return "GAMES/Flight";
        if (string.Equals(title.Category, "Sierra Games", StringComparison.OrdinalIgnoreCase)) return "GAMES/Sierra";
        if (string.Equals(title.Category, "Lucas Arts Games", StringComparison.OrdinalIgnoreCase)) return "GAMES/LucasArts";
        // Everything else falls back to GAMES/Adventures.
        return "GAMES/Adventures";
    }
    /// <summary>
    /// Paths under these roots are used as given and are never moved into a game directory.
    /// </summary>
    private static bool FixedInstallPath(string name) { return new[] { "GAMES/", "SYS/", "APPS/", "Firmware/", "VMS/", "GGVM/", "GBVM/", "SAVES/" }.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)); }
    internal static string InstallPath(string device, TitleDefinition title, string path)
    {
        string name = path.Replace('\\', '/');
        // Non-game titles, unknown devices and fixed paths keep their relative path.
        if (!DeviceBackends.Devices.Contains(device) || !GameTitle(title) || FixedInstallPath(name)) return name;
        // A bare .MPE takes the title's OutputName when that is also an .MPE.
        if (name.IndexOf('/') < 0 && Path.GetExtension(name).Equals(".MPE", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(title.OutputName ?? "").Equals(".MPE", StringComparison.OrdinalIgnoreCase)) name = title.OutputName;
        // Example: a Sierra Games title with bare "X.MPE" and OutputName "Y.MPE" goes to
        // GAMES/Sierra/Y.MPE.
        return GameDirectory(title) + "/" + name;
    }
    // Preserve capitalization or historical nesting of an exact verified installed file rather than renaming the player's existing content.
    internal static string InstallPath(string device, TitleDefinition title, string path, ScannedEntry installed)
    {
        string name = path.Replace('\\', '/');
        if (!DeviceBackends.Devices.Contains(device) || !GameTitle(title) || FixedInstallPath(name)) return InstallPath(device, title, name);
        // Ambiguous installs stop the rebuild instead of choosing a copy.
        if (installed != null && installed.AmbiguousLocations) throw new IOException("More than one installed copy of " + title.Title + " was found. Refresh after choosing the intended copy.");
        // Without a previous primary path, the default placement applies.
        if (installed == null || string.IsNullOrEmpty(installed.PrimaryPath)) return InstallPath(device, title, name);
        string old = installed.PrimaryPath.Replace('\\', '/'); int slash = old.LastIndexOf('/');
        string directory = slash < 0 ? "" : old.Substring(0, slash + 1);
        // A bare .MPE replaces the exact previous primary path.
        if (name.IndexOf('/') < 0 && Path.GetExtension(name).Equals(".MPE", StringComparison.OrdinalIgnoreCase)) return old;
        if (name.IndexOf('/') < 0 && Path.GetExtension(name).Equals(".SPK", StringComparison.OrdinalIgnoreCase))
        {
            string stem = Path.GetFileNameWithoutExtension(name); string[] aliases; if (!title.InstalledPaths.TryGetValue(device, out aliases)) aliases = new string[0];
            // Example: with primary "GAMES/Old/Quest.MPE" and output stem "QUEST", a built
            // "QUEST.SPK" becomes "Quest.SPK" in GAMES/Old/.
            if (string.Equals(stem, Path.GetFileNameWithoutExtension(title.OutputName ?? ""), StringComparison.OrdinalIgnoreCase) || aliases.Any(alias => string.Equals(stem, Path.GetFileNameWithoutExtension(alias), StringComparison.OrdinalIgnoreCase))) name = Path.GetFileNameWithoutExtension(old) + Path.GetExtension(name);
        }
        // Other names keep their own name inside the previous primary path's folder.
        return directory + name;
    }
    /// <summary>
    /// True when the default install location differs from the path found, case-insensitively, and
    /// the path is not an information, saved or protected path.
    /// </summary>
    internal static bool LegacyGamePath(string device, TitleDefinition title, string path) { return !DeviceInformationFile(path) && !ManagedInstaller.SavedPath(path) && !ManagedInstaller.ProtectedPath(path) && !string.Equals(InstallPath(device, title, path), path.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase); }

    // Atari ROM folders hold user-managed files; prepared titles never
    // overwrite them.
    internal static bool ManualAtariRomFile(string device, string path)
    {
        if (!DeviceBackends.IsAtari(device)) return false;
        string name = path.Replace('\\', '/');
        // Only the four ROM folder prefixes qualify, and information files inside them do not.
        if (!name.StartsWith("Games/7800/", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("GGVM/ROMS/", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("GBVM/ROMS/", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("GB ROMS/", StringComparison.OrdinalIgnoreCase)) return false;
        return !DeviceInformationFile(name);
    }

    /// <summary>
    /// SYS/ paths are excluded even with firmware extensions.
    /// </summary>
    internal static bool FirmwarePayload(string path) { return new[] { ".UF2", ".UPD", ".HEX", ".BIN", ".TRH", ".MHU" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) && !path.StartsWith("SYS/", StringComparison.OrdinalIgnoreCase); }

    internal static InstallationRecord AdoptDetected(CardScan scan, IEnumerable<TitleDefinition> catalog)
    {
        // The record is copied through a JSON round trip so that the adoption below does not
        // change the scan's own record; the limit is 8388608 characters.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 8388608 }; var record = serializer.Deserialize<InstallationRecord>(serializer.Serialize(scan.Record));
        // Only installed, unambiguous entries are adopted.
        foreach (var entry in scan.Entries.Values.Where(entry => entry.Installed && !entry.AmbiguousLocations))
        {
            var title = catalog.FirstOrDefault(item => item.Id == entry.Id && item.Supports(scan.Record.Device));
            foreach (var file in entry.Files)
            {
                // Information, protected and saved paths and FIRMWARE.UPD are skipped. Game titles
                // adopt a file only if the record already assigns it to them or it is a verified
                // alias.
                if (title != null && !DeviceInformationFile(file.Path) && !ManagedInstaller.ProtectedPath(file.Path) && !ManagedInstaller.SavedPath(file.Path) && !file.Path.Equals("FIRMWARE.UPD", StringComparison.OrdinalIgnoreCase) && (!GameTitle(title) || scan.Record.Files.Any(recorded => string.Equals(recorded.Path, file.Path, StringComparison.OrdinalIgnoreCase) && CardScanner.OwnedBy(recorded, entry.Id)) || entry.VerifiedAliases.Contains(file.Path)))
                {
                    var owned = record.Files.FirstOrDefault(row => string.Equals(row.Path, file.Path, StringComparison.OrdinalIgnoreCase));
                    // A recorded file that is now missing may have moved to the
                    // only verified copy with the same name and hash.
                    if (owned == null) { owned = record.Files.FirstOrDefault(row => CardScanner.OwnedBy(row, entry.Id) && (row.Owners == null || row.Owners.Count == 0 || row.Owners.All(owner => owner == entry.Id)) && string.Equals(Path.GetFileName(row.Path), Path.GetFileName(file.Path), StringComparison.OrdinalIgnoreCase) && row.Sha256 == file.Sha256 && !File.Exists(FileIntegrity.ChildPath(scan.Root, row.Path))); if (owned != null) owned.Path = file.Path; }
                    // Otherwise a copy of the scanned file is added as a new record.
                    if (owned == null) { owned = serializer.Deserialize<InstalledFile>(serializer.Serialize(file)); record.Files.Add(owned); }
                    // An empty owner list starts from EntryId so that later owner edits have a
                    // base.
                    if (owned.Owners == null || owned.Owners.Count == 0) owned.Owners = new List<string> { owned.EntryId };
                    // An app file owned by its own entry is no longer shared with the desktop.
                    if (file.Path.StartsWith("APPS/", StringComparison.OrdinalIgnoreCase) && file.EntryId == entry.Id) owned.Owners.RemoveAll(owner => owner == "__desktop");
                    // EntryId and DesktopOnly are then reset from the merged owners, with the
                    // first owner becoming EntryId.
                    if (!owned.Owners.Contains(entry.Id)) owned.Owners.Add(entry.Id);
                    owned.EntryId = owned.Owners[0]; owned.DesktopOnly = false;
                }
            }
        }
        // Record only the component build of entries that are current.
        foreach(var entry in scan.Entries.Values.Where(entry => entry.Installed && entry.Status=="Current"))
        {
            var title=catalog.FirstOrDefault(item=>item.Id==entry.Id&&item.Supports(scan.Record.Device));
            if(title!=null&&!string.IsNullOrEmpty(title.BuildFor(scan.Record.Device)))record.Components[entry.Id]=title.BuildFor(scan.Record.Device);
        }
        return record;
    }

    private static InstallationRecord AdoptDesktop(CardScan scan, InstallationRecord record, IEnumerable<FirmwareOption> options)
    {
        // Desktop files from every option of the device, current and retired, are considered.
        foreach (var option in options)
            foreach (var file in option.Files.Where(file=>file.DesktopOnly).Concat(option.RetiredFiles.Where(file=>file.DesktopOnly)))
            {
                // Information files and paths already in the record are left alone.
                if (DeviceInformationFile(file.Destination) || record.Files.Any(old => string.Equals(old.Path, file.Destination, StringComparison.OrdinalIgnoreCase)) ) continue;
                var path = FileIntegrity.ChildPath(scan.Root, file.Destination);
                if (!File.Exists(path)) continue;
                string hash;
                // Hashes are cached in scan.Hashes, so later calls on the same scan do not re-read
                // the file.
                if (!scan.Hashes.TryGetValue(file.Destination, out hash)) { hash = FileIntegrity.Sha256(path); scan.Hashes[file.Destination] = hash; }
                // Protected and saved paths are hashed but not adopted.
                if (!ManagedInstaller.ProtectedPath(file.Destination) && !ManagedInstaller.SavedPath(file.Destination)) record.Files.Add(new InstalledFile { Path = file.Destination, Sha256 = hash, Bytes = new FileInfo(path).Length, EntryId = "__desktop", Owners = new List<string> { "__desktop" }, DesktopOnly = true });
            }
        return record;
    }

    internal static string PlanSignature(DeviceSettings state)
    {
        // Ids and sources are sorted so that ordering changes do not alter the signature.
        // DeselectedEntries are not included, so deselection alone changes the signature only
        // through SelectedEntries.
        return new JavaScriptSerializer().Serialize(new
        {
            state.CardRoot, state.CardIdentity, state.FirmwareId, state.IncludeHamsterOS,
            Selected = state.SelectedEntries.OrderBy(id => id).ToArray(),
            Sources = state.SourceLocations.OrderBy(row => row.Key).Select(row => new[] { row.Key, row.Value }).ToArray()
        });
    }

    internal async Task<SetupResult> InstallAsync(string device, IProgress<SetupProgress> progress, CancellationToken cancel, bool preserveData = true)
    {
        if (preview) throw new InvalidOperationException("Card setup is unavailable in an interface preview.");
        // Checked before planning; the flag itself is set only by the plan-taking overload.
        if (installing) throw new InvalidOperationException("A card setup is already running.");
            var plan = await PreparePlanAsync(device, progress, cancel, preserveData);
            return await InstallAsync(device, plan, progress, cancel);
    }

    internal async Task<SetupResult> InstallAsync(string device, ManagedPlan plan, IProgress<SetupProgress> progress, CancellationToken cancel)
    {
        if (preview) throw new InvalidOperationException("Card setup is unavailable in an interface preview.");
        if (installing) throw new InvalidOperationException("A card setup is already running.");
        // Set before any await, and cleared in finally whatever the outcome.
        installing = true;
        try
        {
            // A fresh snapshot, compared against the plan's saved card and signature.
            var current = new JavaScriptSerializer().Deserialize<DeviceSettings>(new JavaScriptSerializer().Serialize(Settings.Devices[device]));
            // Any change to card, firmware, desktop flag, selection or sources since planning
            // stops the install.
            if (plan == null || plan.CardRoot != current.CardRoot || plan.CardIdentity != current.CardIdentity || plan.SelectionSignature != PlanSignature(current)) throw new IOException("The selection or destination changed. Review the installation again.");
            // For IsAtari and a5200pico cards, the firmware trace must still equal the one at
            // planning time.
            if (DeviceBackends.IsAtari(device) || device == "a5200pico") { if (plan.FirmwareTraceSha256 != CardScanner.FirmwareTraceFingerprint(plan.CardRoot, device)) throw new IOException("The cartridge firmware changed. Refresh the destination and review the installation again."); }

            // Card verification is wrapped as an action so that the installer and recovery can
            // repeat it between steps.
            Action verify = () => CardDiscovery.Verify(current.CardRoot, current.CardIdentity, device);
            // The card is verified, then ManagedInstaller.Recover runs for it before anything is
            // written.
            verify(); ManagedInstaller.Recover(current.CardRoot, current.CardIdentity, verify);
            VerifyAtariDesktopChoice(plan);
            // Before applying, only desktop files that the plan does not rewrite are checked.
            VerifyMatchedAtariDesktop(plan, cancel, true);
            // Settings are saved before writing, so the stored selection matches the card even if
            // a later step fails.
            SaveSettings();
            if (!plan.HasActions)
            {
                // A plan with no actions returns a message instead of writing; the BOOTSEL text is
                // chosen when the USB plan needs protected-startup confirmation.
                var done = plan.FirmwareUsb != null && plan.FirmwareUsb.NeedsProtectedStartupConfirmation ? "Full install images are already available. One-time BOOTSEL setup required. BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access. Open Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases firmware, games, settings and saves on the selected Pico flash. MPE sends its built-in eraser and matching factory firmware directly to RPI-RP2; you do not need to save or copy a loose UF2. Disconnect all Atari power before setup. Reconnect normal cartridge storage and confirm the completed installation. If matching full firmware is already installed, refresh and confirm it without erasing or flashing again." : "Current. No files needed updating.";
                return new SetupResult { Message = plan.AtariDesktopOptOut ? done + " HamsterOS is skipped because HAMSTEROS.OLD is present." : done };
            }
            SetupResult result = plan.HasFileChanges || plan.RecordVerification ? await Task.Run(() =>
            {
                // File operations report into the first three quarters of the progress bar.
                return ManagedInstaller.Apply(current.CardRoot, current.CardIdentity, plan, verify, cancel, (message, percent) => Report(progress, message, percent * 75 / 100, ""));
            }, cancel) : new SetupResult();
            // After writing, the card and the desktop choice are verified again and every matched
            // desktop file is checked.
            if (plan.MatchedAtariDesktop != null || plan.AtariDesktopOptOut) { verify(); VerifyAtariDesktopChoice(plan); VerifyMatchedAtariDesktop(plan, cancel); }
            // Firmware is applied over USB after the files are written; the
            // card is then rediscovered and rescanned.
            if (device=="a5200pico" && plan.FirmwareUpdate!=null)
            {
                // Single needs exactly one option with the record's firmware id for this device.
                var selected=firmware.Single(row=>row.Id==plan.Record.Firmware&&row.Target==device);
                var usb=await Task.Run(()=>A5200PicoSupport.Apply(CardDiscovery.Describe(current.CardRoot),selected,plan.FirmwareUpdate,()=>{this.FirmwareUpdating=true; if(progress!=null)progress.Report(new SetupProgress{Message="Updating A5200Pico firmware. Keep USB connected.",Percent=92,FirmwareInstalling=true});},(message,percent)=>Report(progress,message,percent,""),cancel),cancel);
                result.FirmwareUpdated=usb.Updated;result.Message=usb.Message;
                // The updater can return a different card root or identity, so settings follow it
                // before the card list is refreshed and the card rescanned.
                Settings.Devices[device].CardRoot=usb.Target.Root;Settings.Devices[device].CardIdentity=usb.Target.Identity;
                // The rescan is not cancellable, so the cache reflects the updated card even if
                // the caller cancelled.
                SaveSettings();RefreshCards();await ScanAsync(device,CancellationToken.None);
            }
            else if(plan.FirmwareUsb!=null&&plan.FirmwareUsb.CanUpdate)
            {
                var usb=await Task.Run(()=>AtariFirmwareUsb.Apply(plan.FirmwareUsb,plan.FirmwareUpdate,(message,percent)=>Report(progress,message,percent,""),()=>{this.FirmwareUpdating=true; if(progress!=null)progress.Report(new SetupProgress{Message="Updating firmware… Keep USB connected.",Percent=92,FirmwareInstalling=true});},cancel),cancel);
                result.FirmwareUpdated=usb.Updated;result.Message=usb.Message;
                // Same update of settings, card list and scan after an Atari USB update.
                Settings.Devices[device].CardRoot=usb.Target.Root;Settings.Devices[device].CardIdentity=usb.Target.Identity;
                SaveSettings();RefreshCards();await ScanAsync(device,CancellationToken.None);
            }
            else if(plan.FirmwareUsb!=null && !string.IsNullOrEmpty(plan.FirmwareUsb.Reason)) result.Message=(plan.FirmwareUsb.NeedsProtectedStartupConfirmation?"Full install image(s) copied only. ":"Files installed. ")+plan.FirmwareUsb.Reason;
            else if (plan.LibraryOnly) result.Message += " Firmware setup was skipped.";
            if (plan.AtariDesktopOptOut) result.Message += " HamsterOS is skipped because HAMSTEROS.OLD is present.";
            return result;
        }
        finally
        {
            // Cleared even when an exception ends the install, so a failed run never blocks the
            // next one.
            FirmwareUpdating = false;
            installing = false;
        }
    }
}
