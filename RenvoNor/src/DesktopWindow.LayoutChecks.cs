/*
 * Runs a self-check of the desktop library window: it builds a real DesktopWindow over a temporary
 * folder and drives its library state, target tabs, staged sources, storage estimates, preparation
 * runs and saved reports through the same methods the interface uses. Each expectation goes
 * through AssertDesktop, which throws InvalidDataException, so the first broken rule stops the
 * check with its message. The steps run in order and share state: later steps reuse the titles,
 * sources, card, scan and controller settings that earlier steps set up or changed. The finally
 * block closes the window and deletes the temporary folder. The local PumpUntil drives the
 * Avalonia dispatcher while asynchronous work is cancelled.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Resources;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using JalveTo.GameFiles;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

internal sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// Entry point for the layout self-check. It returns normally only when every assertion holds.
    /// Otherwise it throws InvalidDataException carrying the message of the first rule that failed.
    /// </summary>
    internal static void VerifyLayout()
    {
        // These two checks run before the window or the temporary folder exist, so they depend on
        // neither.
        VerifyStorageHotplug();
        VerifyAtariPreparationFlow();
        // The "N" format gives 32 hex digits with no hyphens. Each run therefore gets its own
        // folder under the system temp path, and the finally block below deletes it recursively.
        string checkRoot = Path.Combine(Path.GetTempPath(), "mpe-library-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(checkRoot);
        VerifyRejectedRememberedSources(checkRoot);
        MonkeyNativeSupportTests.Run(Path.Combine(checkRoot, "native-monkey"));
        // The anonymous object holds a list that the link callback captures. The check can then
        // see exactly which URLs the window asked to open without a browser being launched.
        var openedLinks = new { Urls = new List<string>() };
        // The callback records each URL and returns an already completed task, so link actions
        // finish synchronously inside the check.
        var window = new DesktopWindow(true, url => { openedLinks.Urls.Add(url); return Task.CompletedTask; });
        try
        {
            window.VerifySourceChooserLifecycle();
            // Presence flags for optional catalog titles. Each one adjusts the expected card
            // counts below, so the check follows whichever titles the catalog actually offers.
            bool hasSpaceHarrier = window.controller.Catalog.Any(title => title.Id == "space-harrier");
            bool hasCoCo3Vm = window.controller.Catalog.Any(title => title.Id == "coco3vm");
            bool hasXevious = window.controller.Catalog.Any(title => title.Id == "xevious");
            bool hasKungFu = window.controller.Catalog.Any(title => title.Id == "kung-fu-master");
            // True only when the title exists and also supports the a8pico target. The general
            // hasKungFu flag is not enough for the a8pico count.
            bool hasA8KungFu = window.controller.Catalog.Any(title => title.Id == "kung-fu-master" && title.Supports("a8pico"));
            // Two is subtracted from the a8pico baseline when a8-double-dragon is absent. For
            // example, with it absent, no A8 Kung-Fu and no native Monkey title, a8pico expects 16
            // - 2 + 0 + 0 = 14 cards.
            int expectedA8AbsentCount = window.controller.Catalog.Any(title => title.Id == "a8-double-dragon") ? 0 : 2;
            bool sharedAtari = DesktopChecks.IsSharedAtariLibrary(window.controller.Catalog);
            // When the Atari library is shared, one verified count replaces the separate a8pico
            // and a8duo formulas in the cards table.
            int atariCount = sharedAtari ? DesktopChecks.VerifySharedAtariLibrary(window.controller.Catalog) : 0;
            bool vmFamily = DesktopChecks.VerifyVmFamilyLibrary(window.controller.Catalog);
            int picoColecoSierra = window.controller.Catalog.Count(title => title.Id is "picoleco-kq2" or "picoleco-sq2");
            int a5200Pico = window.controller.Catalog.Count(title => title.Supports("a5200pico"));
            // Contributes 0 or 1, because only the presence of a native Monkey title is tested,
            // not how many there are.
            int expectedNativeMonkeyCount = window.controller.Catalog.Any(MonkeyNativeSupport.IsTitle) ? 1 : 0;
            bool hasKff2Colonel = window.controller.Catalog.Any(title => title.Id == "colonel" && title.Supports("kff2"));
            bool ti99Sierra = window.controller.Catalog.Any(title => title.Id is "ti99-kq2" or "ti99-sq2");

            // If either sequel is present, each id must appear exactly once with ti99 support. A
            // lone sequel fails the check.
            if (ti99Sierra)
                foreach (string sequelId in new[] { "ti99-kq2", "ti99-sq2" })
                    AssertDesktop(
                        window.controller.Catalog.Count(title => title.Id == sequelId && title.Supports("ti99")) == 1,
                        "Both qualified PicoPEB sequels must be offered together: " + sequelId);
            // Counts the five Teensy additions individually. Each one present adds one card to the
            // expected Teensy total.
            int teensyAdded = window.controller.Catalog.Count(title => title.Id is "monkey2" or "teensy-space-ace" or "sidewinder" or "atlantis-source" or "street-fighter-2");
            int radAdded = DesktopChecks.CountRadAdditions(window.controller.Catalog);
            int tiMonkey = window.controller.Catalog.Any(title => title.Id == "ti99-monkey") ? 1 : 0;
            int tiSegaTrio = window.controller.Catalog.Any(title => title.Id == "ti99-segatrio") ? 1 : 0;
            int picoSegaTrio = window.controller.Catalog.Any(title => title.Id == "picoleco-segatrio") ? 1 : 0;
            DesktopChecks.VerifyTmsSegaLibrary(window.controller.Catalog);
            // Expected Teensy card count. The baseline is 38, plus one for each optional title
            // present, plus the Teensy additions, minus one when the VM family check reports true.
            // Example: all four flags set, five additions and vmFamily true gives 38 + 4 + 5 - 1 =
            // 46.
            int expected = 38 + (hasSpaceHarrier ? 1 : 0) + (hasCoCo3Vm ? 1 : 0) + (hasXevious ? 1 : 0) + (hasKungFu ? 1 : 0) + teensyAdded - (vmFamily ? 1 : 0);
            // The target count is 7, or 8 when any title supports a5200pico. This matches the
            // a5200pico entry that is added to the cards table only in that case.
            AssertDesktop(window.Content is LibraryShell && window.Icon != null && window.LibraryState.Targets.Count == 7 + (a5200Pico > 0 ? 1 : 0) && window.LibraryState.Games.Count == expected,
                "Use the shared screenshot library and retain all offered Teensy titles.");
            // Exactly one a8pico header appears, no a8duo header is ever listed, and the a8pico
            // header uses the shared Atari label.
            AssertDesktop(window.LibraryState.Targets.Count(target => target.Id == "a8pico") == 1 &&
                          window.LibraryState.Targets.All(target => target.Id != "a8duo") &&
                          window.LibraryState.Targets.Single(target => target.Id == "a8pico").Label == AtariLibraryLabel,
                          "Solo and Duo share one A8PicoCart/PicoDuo header while retaining distinct internal firmware targets.");
            if (hasSpaceHarrier)
            {
                // Single throws if the card is missing or duplicated, so this also asserts that
                // Space Harrier has exactly one Teensy card.
                var harrier = window.LibraryState.Games.Single(card => card.Id == "space-harrier");
                var harrierGame = window.controller.Catalog.Single(title => title.Id == harrier.Id);
                // The card's subtitle and experimental note must equal what LibrarySummary
                // computes for the catalog title on the teensy target.
                AssertDesktop(harrier.Subtitle == LibrarySummary.For(harrierGame, "teensy") &&
                              harrier.ExperimentalNote == LibrarySummary.ExperimentalNoteFor(harrierGame),
                              "Space Harrier's card and Details must use the selected edition.");
                // Searches the rendered logical tree, not just the state object. The warning text
                // must actually appear as a TextBlock on the card.
                AssertDesktop(window.shell.GetLogicalDescendants().OfType<TextBlock>()
                    .Any(text => text.Text == harrier.Subtitle),
                    "Space Harrier's warning must be rendered on its ordinary library card before Details is opened.");
            }
            window.VerifyC128Library(checkRoot);
            // Walks every catalog entry against every target it lists. Each pair needs an estimate
            // from DesktopEstimates with a positive byte count.
            foreach (var entry in window.controller.Catalog)
                foreach (var outputTarget in entry.Targets)
                {
                    var estimate = DesktopEstimates.Find(entry, outputTarget);
                    AssertDesktop(estimate != null && estimate.Bytes > 0,
                        "Every offered device/title selection needs a current build-bound reference output estimate before processing.");
                }
            // Nothing has been requested yet. A nonzero request count, a live operation or any
            // stored scan would mean that opening the library started work.
            AssertDesktop(window.processingRequests == 0 && window.operation == null && window.controller.Scans.Count == 0,
                          "Opening the library must not scan storage, check files, extract payloads, convert games or check updates.");
            // The support action must go through the injected link callback exactly once, leaving
            // processing, the operation token and scans untouched.
            window.HandleLibraryAction(new LibraryAction("support", null, false));
            AssertDesktop(openedLinks.Urls.SequenceEqual(new[] { "https://buymeacoffee.com/examplemaker" }) &&
                          window.processingRequests == 0 && window.operation == null && window.controller.Scans.Count == 0,
                          "Buy Me a Coffee must open only the established support website without starting preparation or discovery.");

            // Expected card count for each target tab. Example for ti99 with both sequels, the
            // Monkey title and SegaTrio present: 4 + 2 + 1 + 1 = 8.
            var cards = new Dictionary<string, int>
            {
                ["teensy"] = expected,
                ["teensy128"] = 5,
                ["kff2"] = 31 + (hasKff2Colonel ? 1 : 0) + (hasKungFu ? 1 : 0) - (vmFamily ? 1 : 0),
                ["a8pico"] = sharedAtari ? atariCount : 16 - expectedA8AbsentCount + (hasA8KungFu ? 1 : 0) + expectedNativeMonkeyCount,
                ["a8duo"] = sharedAtari ? atariCount : 16 + (hasKungFu ? 1 : 0) + expectedNativeMonkeyCount,
                ["rad"] = 7 + radAdded,
                ["ti99"] = 4 + (ti99Sierra ? 2 : 0) + tiMonkey + tiSegaTrio,
                ["picoleco"] = 5 + picoColecoSierra + picoSegaTrio
            };
            // Added only when such titles exist, which keeps the table in step with the target
            // count asserted earlier.
            if (a5200Pico > 0)
                cards.Add("a5200pico", a5200Pico);
            foreach (var target in cards)
            {
                // The active id is compared through LibraryTargetId rather than the raw key. Every
                // card must map to a catalog title that supports that key and has the same
                // subtitle.
                window.SelectTarget(target.Key);
                AssertDesktop(window.LibraryState.ActiveTargetId == LibraryTargetId(target.Key) && window.LibraryState.Games.Count == target.Value &&
                              window.LibraryState.Games.All(card => window.controller.Catalog.Any(title => title.Id == card.Id && title.Supports(target.Key) && LibrarySummary.For(title, target.Key) == card.Subtitle)),
                              "Target tabs must list only their qualified offerings while Solo and Duo share one header.");
                // The RAD requirement line must be present both in the library state and as
                // rendered text under the heading.
                if (target.Key == "rad")
                    AssertDesktop(window.LibraryState.LibrarySubtitle == "For RAD with Pi 3A, Pi 3B or Pi Zero 2 W and SD card" &&
                                  window.shell.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == "For RAD with Pi 3A, Pi 3B or Pi Zero 2 W and SD card"),
                        "RAD must show its current 3a/3b cartridge requirement immediately below the library heading.");
                // Picks the TI sequels, plus the Monkey and SegaTrio cards whose catalog category
                // is SegaTrio. Each must resolve artwork for both the false and the true flag of
                // LibraryArtwork.Get.
                foreach (var card in window.LibraryState.Games.Where(card => card.Id == "ti99-kq2" || card.Id == "ti99-sq2" ||
                    (card.Id is "ti99-monkey" or "ti99-segatrio" or "picoleco-segatrio"
                        && window.controller.Catalog.Single(title => title.Id == card.Id).Category == "SegaTrio")))
                    AssertDesktop(LibraryArtwork.Get(card.ArtworkKey, false) != null && LibraryArtwork.Get(card.ArtworkKey, true) != null,
                        "Each selected game card must resolve its explicit screenshot in colour and missing-original states: " + target.Key + "/" + card.Id + " (" + card.ArtworkKey + ").");
            }
            // Runs only for the targets whose "-segatrio" title exists. Single then requires
            // exactly one such card on that tab.
            foreach (string target in new[] { "ti99", "picoleco" })
                if (window.controller.Catalog.Any(title => title.Id == target + "-segatrio"))
                {
                    window.SelectTarget(target);
                    var tms = window.LibraryState.Games.Single(card => card.Id == target + "-segatrio");
                    // These cards must count as ready included VMs: no file request and no locate
                    // action.
                    AssertDesktop(tms.Category == "Virtual Machines" && tms.FilesReady && !tms.RequiresFiles && !tms.CanLocateFiles,
                        "TMS SegaTrio cards are included VMs and must not request original files during preparation.");
                }
            // Cycling through every tab and rendering artwork must not have queued processing or a
            // space calculation.
            AssertDesktop(window.processingRequests == 0 && window.operation == null && !window.spacePending,
                          "Changing targets and rendering cards must leave all processing idle.");

            window.SelectTarget("teensy");
            // First throws if Teensy offers no title that can be included without required
            // originals or a desktop. The check needs one such title.
            var included = window.controller.Catalog.First(item => item.Supports("teensy") && (item.SourceKind == "none" || item.SourceOptional) && !item.RequiresDesktop);
            // Including a title is stored under the selected target's device settings. The next
            // two asserts confirm that kff2 keeps its own list.
            window.ToggleIncluded(included, true);
            AssertDesktop(window.controller.Settings.Devices["teensy"].SelectedEntries.Contains(included.Id), "Include must remember the selected target's optional runtime.");
            window.SelectTarget("kff2");
            AssertDesktop(!window.controller.Settings.Devices["kff2"].SelectedEntries.Contains(included.Id), "Selections must remain separate for each target.");
            window.SelectTarget("teensy");
            // A Teensy title whose source must be a folder and is not optional. It is reused for
            // source staging, for ForgetSource and for the failed-check card further down.
            var title = window.controller.Catalog.First(item => item.Supports("teensy") && item.SourceKind == "folder" && !item.SourceOptional);
            string previousSource = Path.Combine(checkRoot, "previous-originals");
            Directory.CreateDirectory(previousSource);
            // The previous source and the selection are set directly on the controller, standing
            // in for a source that was checked earlier.
            window.controller.SetSource("teensy", title.Id, previousSource);
            window.controller.SetSelected("teensy", title.Id, true);
            string candidateSource = Path.Combine(checkRoot, "candidate-originals");
            // The candidate folder is never created on disk. Staging must record the path without
            // looking at it, while the remembered source stays as it was.
            window.SetPendingSource("teensy", title, candidateSource);
            var pending = window.LibraryState.Games.Single(card => card.Id == title.Id);
            AssertDesktop(pending.PendingSourcePath == candidateSource && pending.SourcePath == previousSource && !pending.FilesReady &&
                          window.controller.GetSource("teensy", title.Id) == previousSource,
                          "Choosing replacement files must stage a candidate and preserve the old remembered source until an explicit successful check.");
            AssertDesktop(window.processingRequests == 0 && window.spacePlan == null && !window.spacePending,
                          "Choosing files must not validate, hash, convert or prepare a storage plan.");
            // Turning the title off and on again must not include it while its only candidate is
            // still unchecked.
            window.ToggleIncluded(title, false);
            window.ToggleIncluded(title, true);
            AssertDesktop(!window.controller.Settings.Devices["teensy"].SelectedEntries.Contains(title.Id), "An unchecked file candidate cannot become included.");
            window.SelectTarget("a8duo");
            // An empty PendingSourcePath on every a8duo card shows that the Teensy candidate does
            // not leak into another target.
            AssertDesktop(window.LibraryState.Games.All(card => card.PendingSourcePath == ""), "Pending file choices must stay scoped to their target.");
            window.SelectTarget("teensy");
            AssertDesktop(window.LibraryState.Games.Single(card => card.Id == title.Id).PendingSourcePath == candidateSource, "Returning to a target must restore its pending file choice.");
            // Removing the key from pendingSources and refreshing is how a discarded candidate is
            // simulated. The remembered source must survive it.
            window.pendingSources.Remove(SourceKey("teensy", title.Id));
            window.RefreshLibrary();
            AssertDesktop(window.controller.GetSource("teensy", title.Id) == previousSource && window.processingRequests == 0,
                          "Cancelling a candidate must retain the previous originals without starting work.");
            window.SelectTarget("a8duo");
            // First throws unless a8duo offers a title that needs non-optional originals.
            var atariTitle = window.controller.Catalog.First(item => item.Supports("a8duo") && !item.SourceOptional && item.SourceKind != "none");
            string atariSource = Path.Combine(checkRoot, "remembered-originals.zip");
            // Only the existence of this file matters to these steps. Its contents are never
            // validated here.
            File.WriteAllText(atariSource, "source-presence fixture only");
            // A card with 16 MiB free out of 32 MiB. Its Root folder is not created here, and
            // later estimates compare against this FreeBytes value.
            var atariCard = new CardTarget { Root = Path.Combine(checkRoot, "card"), Identity = "library-card", Label = "Test cartridge", FreeBytes = 16L * 1024 * 1024, TotalBytes = 32L * 1024 * 1024 };
            window.controller.CardTargets.Add(atariCard);
            // The storage list is refreshed before the card is selected so that the card is one of
            // the list's items.
            window.RefreshStorage(false);
            window.storage.SelectedItem = atariCard;
            // With no scan and no firmware chosen, empty preparation is allowed but CanPrepare
            // stays false until Solo or Duo is picked.
            AssertDesktop(window.LibraryState.AllowEmptyPreparation && !window.LibraryState.CanPrepare && window.firmware.SelectedItem == null && window.controller.ScanFor("a8duo") == null,
                "Unknown cartridges must require an explicit Solo or Duo firmware choice instead of defaulting to Solo.");
            // First throws if a8duo lists no available firmware option. The selected option is
            // read back later as selectedFirmware.
            window.controller.SelectAtariFirmwareTarget("a8duo", window.controller.GetFirmwareOptions("a8duo").First(option => option.Available));
            window.ShowDevice();
            AssertDesktop(window.LibraryState.CanPrepare, "An explicit cartridge choice permits firmware and HamsterOS preparation before a scan, including when no games are selected.");
            // A managed, installed entry marked as needing an update. The following steps change
            // its flags to test removal and reclaim decisions.
            var installed = new ScannedEntry { Id = atariTitle.Id, Installed = true, Managed = true, Status = "Needs Update" };
            var scan = new CardScan { Root = atariCard.Root, Identity = atariCard.Identity, Record = new InstallationRecord { Device = "a8duo" } };
            scan.Entries[atariTitle.Id] = installed;
            // Stored in the controller's scans, so later status, removal and estimate calls see
            // this entry for the card.
            window.controller.Scans["a8duo"] = scan;
            window.controller.SetSource("a8duo", atariTitle.Id, atariSource);
            window.controller.SetSelected("a8duo", atariTitle.Id, true);
            window.SetPendingSource("a8duo", atariTitle, candidateSource);
            // A pending replacement on an already selected title blocks CanPrepare but keeps the
            // card included.
            AssertDesktop(!window.LibraryState.CanPrepare && window.LibraryState.Games.Single(card => card.Id == atariTitle.Id).Included,
                "A selected title's unchecked replacement must block final preparation while preserving its existing inclusion.");
            window.pendingSources.Remove(SourceKey("a8duo", atariTitle.Id));
            window.RefreshLibrary();
            AssertDesktop(window.LibraryState.CanPrepare, "Keeping the previously valid files must restore preparation without processing the discarded replacement.");
            // An empty source models missing originals. The installed title must not become a
            // pending removal just because its files are gone.
            window.controller.SetSource("a8duo", atariTitle.Id, "");
            window.RefreshLibrary();
            AssertDesktop(!window.controller.PendingRemovals("a8duo").Contains(atariTitle.Id),
                "Missing originals must not turn an installed update into an implicit game removal.");
            window.controller.SetSource("a8duo", atariTitle.Id, atariSource);
            window.RefreshLibrary();
            AssertDesktop(window.LibraryState.Games.Single(card => card.Id == atariTitle.Id).Included,
                "Restoring remembered originals must restore the existing installed-title selection.");
            // Only an explicit untick of a managed installed title puts it into PendingRemovals.
            window.ToggleIncluded(atariTitle, false);
            AssertDesktop(window.controller.PendingRemovals("a8duo").Contains(atariTitle.Id),
                "Explicit removal of a managed installed title must remain part of canonical preparation.");
            // An unmanaged, unverified discovery must drop out of PendingRemovals even though the
            // title is still unticked.
            installed.Managed = false;
            installed.UnverifiedDiscovery = true;
            installed.Status = "Needs Verification";
            AssertDesktop(!window.controller.PendingRemovals("a8duo").Contains(atariTitle.Id),
                "Unverified discoveries must preserve files whose ownership is not established.");
            // With status Current and no originals, ticking the title must still include it.
            installed.Status = "Current";
            installed.UnverifiedDiscovery = false;
            window.controller.SetSource("a8duo", atariTitle.Id, "");
            window.ToggleIncluded(atariTitle, true);
            AssertDesktop(window.LibraryState.Games.Single(card => card.Id == atariTitle.Id).Included,
                "A current installed title remains selectable without its originals.");
            // FreeBeforeBytes must equal the 16 MiB cached on the card object, read without a new
            // storage request.
            AssertDesktop(window.LibraryState.SpaceReport.FreeBeforeBytes == atariCard.FreeBytes && window.processingRequests == 0,
                          "The pre-processing review must use the already cached storage free-space reading.");
            // Non-null because a firmware option was chosen above. The null-forgiving operator
            // relies on that earlier step.
            var selectedFirmware = (FirmwareOption)window.firmware.SelectedItem!;
            var atariDevice = window.controller.Settings.Devices["a8duo"];
            // Saved so the card identity can be put back after the attestation scenario changes
            // it.
            string originalAtariCard = atariDevice.CardIdentity;
            // Sums desktop-only files, leaving out device information files. Grouping by
            // destination, ignoring case, counts a file listed twice as, say, "APPS/X.MPE" and
            // "apps/x.mpe" only once.
            long desktopBytes = selectedFirmware.Files
                .Where(file => file.DesktopOnly && !AppController.DeviceInformationFile(file.Destination))
                .GroupBy(file => file.Destination, StringComparer.OrdinalIgnoreCase).Sum(group => group.First().Bytes);
            // 4097 is one byte past 4096. The later before/after check expects this single card to
            // add exactly 8192 bytes, which shows the allocation rounding.
            var estimatedCards = new[] { new LibraryCard { Id = atariTitle.Id, Included = true, EstimatedBytes = 4097 } };
            // The one-card estimate must include the desktop exactly when desktop bytes are expected,
            // cover them, and say why in its note.
            void VerifyAtariEstimate(long expectedDesktopBytes, string note)
            {
                // Each call recomputes the estimate from the current settings, scan and card
                // files, so the marker file and checkbox changes around it take effect.
                var estimate = window.EstimateStorage(estimatedCards, "a8duo");
                // Because == binds more loosely than >, this compares the include decision with
                // whether expectedDesktopBytes > 0. Any positive expectation must therefore mean
                // the desktop is included.
                AssertDesktop(window.controller.IncludeDesktopForPreparation("a8duo", selectedFirmware) == expectedDesktopBytes > 0 &&
                              estimate.EstimatedWriteBytes >= expectedDesktopBytes && estimate.Note.Contains(note),
                              "The Atari estimate must count " + expectedDesktopBytes + " desktop bytes and say: " + note);
            }
            AssertDesktop(desktopBytes > 0, "The Atari desktop must contribute a real storage estimate.");
            // Firmware with a matched desktop must install it. Older packages keep HamsterOS as an
            // optional checkbox instead.
            if (AppController.HasMatchedAtariDesktop(selectedFirmware))
            {
                AssertDesktop(!window.desktop.IsVisible,
                    "The required Atari desktop must have no optional checkbox.");
                // A stale remembered opt-out is ignored because normal preparation requires HamsterOS.
                atariDevice.IncludeHamsterOS = false;
                // Even with the stored opt-out set to false, the full desktop bytes must be
                // counted.
                VerifyAtariEstimate(desktopBytes, "This release installs the matching HamsterOS and its bundled apps.");

                // A HAMSTEROS.OLD file in the card root must make the estimate skip HamsterOS. It
                // is deleted straight away so the later steps see no marker.
                string disabledDesktopMarker = Path.Combine(atariCard.Root, "HAMSTEROS.OLD");
                Directory.CreateDirectory(atariCard.Root);
                File.WriteAllText(disabledDesktopMarker, "owner's disabled desktop");
                VerifyAtariEstimate(0, "HamsterOS is skipped because HAMSTEROS.OLD is present.");
                File.Delete(disabledDesktopMarker);
            }
            else
            {
                // The checkbox is driven directly, and each change must be written through to the
                // stored IncludeHamsterOS value and reflected in the estimate.
                AssertDesktop(window.desktop.IsEnabled,
                              "Older Atari packages must keep the optional HamsterOS checkbox available when USB status is unavailable.");
                window.desktop.IsChecked = false;
                AssertDesktop(!atariDevice.IncludeHamsterOS, "The optional checkbox must update the stored selection.");
                VerifyAtariEstimate(0, "Firmware setup is skipped");
                window.desktop.IsChecked = true;
                AssertDesktop(atariDevice.IncludeHamsterOS, "The optional checkbox must restore the desktop selection.");
                VerifyAtariEstimate(desktopBytes, "Firmware setup is skipped");
            }

            // Saved and restored after the attestation block, so later steps see the scan's
            // original firmware report.
            var originalFirmware = scan.Firmware;
            // A synthetic firmware report whose versions and builds are copied from the selected
            // option. The device and the package therefore agree, and the peer and recovery states
            // read normal.
            scan.Firmware = FirmwareReport.Parse(
                "Schema=1\nPlatform=a8duo\nFirmwareVersion=" + selectedFirmware.FirmwareVersion + "\nFirmwareBuild=" + selectedFirmware.FirmwareBuild +
                "\nPeerVersion=" + selectedFirmware.FirmwareVersion + "\nPeerBuild=" + selectedFirmware.PeerBuild +
                "\nRecoveryState=normal\nPeerState=normal\nDeviceId=0123456789abcdef\nHostVersion=" + selectedFirmware.HostVersion + "\nHostBuild=" + selectedFirmware.HostBuild, true);
            // The device's card identity must match the card so that the attestation created next
            // applies to it.
            atariDevice.CardIdentity = atariCard.Identity;
            // The attestation is added to settings only for the estimates that follow and is
            // removed again afterwards.
            var attestation = ProtectedStartupMigration.CreateAttestation(selectedFirmware, scan.Firmware, atariCard.Identity,
                "0123456789abcdef", atariCard.Identity, true, CancellationToken.None);
            window.controller.Settings.BootselAttestations.Add(attestation);
            // The empty and one-card estimates differ only by the card. With EstimatedBytes of
            // 4097, the difference must be exactly 8192, and free-after is free space minus the
            // write total.
            var emptyEstimate = window.EstimateStorage(Array.Empty<LibraryCard>(), "a8duo");
            var cardEstimate = window.EstimateStorage(estimatedCards, "a8duo");
            AssertDesktop(cardEstimate.EstimatedWriteBytes == emptyEstimate.EstimatedWriteBytes + 8192 &&
                          cardEstimate.FreeAfterBytes == atariCard.FreeBytes - cardEstimate.EstimatedWriteBytes,
                          "Before/after estimates must include allocation rounding and system files without converting or scanning.");
            // Makes the entry managed and gives it one owned 8192-byte file. Replacing it must
            // credit those bytes, so free-after is 16 MiB + 8192 - write.
            installed.Managed = true;
            installed.Files.Add(new InstalledFile { Path = "GAMES/EXISTING.MPE", Bytes = 8192, EntryId = atariTitle.Id, Owners = new List<string> { atariTitle.Id } });
            cardEstimate = window.EstimateStorage(estimatedCards, "a8duo");
            AssertDesktop(cardEstimate.EstimatedReclaimBytes == 8192 &&
                          cardEstimate.FreeAfterBytes == atariCard.FreeBytes + 8192 - cardEstimate.EstimatedWriteBytes,
                          "A cached managed replacement must receive its known byte credit.");
            // The same file under an unverified, unmanaged entry must earn no reclaim credit.
            installed.Managed = false;
            installed.UnverifiedDiscovery = true;
            AssertDesktop(window.EstimateStorage(estimatedCards, "a8duo").EstimatedReclaimBytes == 0,
                          "Unverified or unowned files must not be counted as safely reclaimable space.");
            // A partial estimate must leave FreeAfterBytes null rather than report a precise fit.
            var partialCards = new[] { new LibraryCard { Id = atariTitle.Id, Included = true, EstimatedBytes = 4097, EstimateIsPartial = true } };
            AssertDesktop(!window.EstimateStorage(partialCards, "a8duo").FreeAfterBytes.HasValue,
                          "Incomplete size metadata must never produce a false precise fit report.");
            // Undoes the attestation, identity, firmware report and file list so the remaining
            // steps start from the earlier scan state.
            window.controller.Settings.BootselAttestations.Remove(attestation);
            atariDevice.CardIdentity = originalAtariCard;
            scan.Firmware = originalFirmware;
            installed.Files.Clear();

            window.SelectTarget("teensy");
            // Lays the shell out at 840 and 1220 wide, 760 high. Each time the shell must take the
            // full width and still list every Teensy card.
            foreach (int width in new[] { 840, 1220 })
            {
                window.shell.Measure(new Size(width, 760));
                window.shell.Arrange(new Rect(0, 0, width, 760));
                var bounds = window.shell.Bounds;
                AssertDesktop(bounds.Width == width && window.LibraryState.Games.Count == expected,
                              "The same library must remain available at minimum and ordinary desktop widths.");
            }
            // The review dialog's content must be a StackPanel holding exactly one inner
            // StackPanel, since Single throws otherwise. That inner panel must have a button
            // tagged "Start scan", with no processing requested.
            var review = window.CreateSearchReview(checkRoot);
            AssertDesktop(window.processingRequests == 0 && review.Content is StackPanel &&
                (review.Content as StackPanel)!.Children.OfType<StackPanel>().Single()!.Children
                    .OfType<Button>().Any(button => (string?)button.Tag == "Start scan"),
                          "Choosing a search location must open a cheap review with an explicit Start scan action.");
            review.Close();
            window.SelectTarget("kff2");
            // Only the desktop file path under this root is created below. The card otherwise
            // exists just as settings and an empty cached scan.
            var cachedCard = new CardTarget { Root = Path.Combine(checkRoot, "cached-card"), Identity = "display-cache" };
            var kffState = window.controller.Settings.Devices["kff2"];
            kffState.CardRoot = cachedCard.Root;
            kffState.CardIdentity = cachedCard.Identity;
            var cachedScan = new CardScan { Root = cachedCard.Root, Identity = cachedCard.Identity };
            window.controller.Scans["kff2"] = cachedScan;
            // Single requires exactly one available kff2 option with built-in entries. Its first
            // built-in id is checked as "Built in" later.
            var option = window.controller.GetFirmwareOptions("kff2").Single(item => item.Available && item.BuiltInEntries.Length > 0);
            var verifiedDesktopFile = option.Files.First(file => file.DesktopOnly && Path.GetExtension(file.Destination).Equals(".MPE", StringComparison.OrdinalIgnoreCase));
            // The fixture file is written where the option expects it. The option's Sha256 is then
            // set to the fixture's own hash, so the file verifies.
            string verifiedDesktopPath = FileIntegrity.ChildPath(cachedCard.Root, verifiedDesktopFile.Destination);
            Directory.CreateDirectory(Path.GetDirectoryName(verifiedDesktopPath)!);
            File.WriteAllText(verifiedDesktopPath, "Qualified desktop display-cache fixture");
            verifiedDesktopFile.Sha256 = FileIntegrity.Sha256(verifiedDesktopPath);
            // Takes the snapshot that KnownBuiltIn answers from. The loop checks that status and
            // selection decisions match the uncached controller calls for every kff2 title.
            window.CaptureBuiltIns("kff2");
            foreach (var entry in window.controller.Catalog.Where(item => item.Supports("kff2")))
                AssertDesktop(window.controller.GetEntryStatus("kff2", entry.Id, window.KnownBuiltIn) == window.controller.GetEntryStatus("kff2", entry.Id) &&
                              window.controller.CanSelect("kff2", entry.Id, window.KnownBuiltIn) == window.controller.CanSelect("kff2", entry.Id),
                              "Cached built-in lookup must preserve canonical status and selection decisions for the scanned cartridge.");
            AssertDesktop(option.BuiltInEntries.Length > 0 && window.KnownBuiltIn("kff2", option.BuiltInEntries[0]),
                          "An explicit storage scan must capture the verified built-in desktop apps.");
            // The file is opened with FileShare.None, and DesktopStatus must then fail with
            // IOException. This proves the lock works before the UI-only actions below are run
            // against it.
            using (var openDesktop = new FileStream(verifiedDesktopPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                bool rehashBlocked = false;
                try { window.controller.DesktopStatus("kff2"); }
                catch (IOException) { rehashBlocked = true; }
                AssertDesktop(rehashBlocked, "The fixture must block any attempted desktop rehash while UI-only actions run.");
                // These UI-only cache-backed actions must not read the inaccessible desktop file.
                window.RefreshLibrary();
                window.SelectTarget("teensy");
                window.SelectTarget("kff2");
                var cachedTitle = window.controller.Catalog.First(item => item.Supports("kff2") && (item.SourceKind == "none" || item.SourceOptional) && !item.RequiresDesktop);
                window.ToggleIncluded(cachedTitle, true);
                // Forgets the Teensy title's source while kff2 is showing. Neither that nor the
                // other actions may request processing or read the locked file.
                window.ForgetSource(title);
                AssertDesktop(window.processingRequests == 0 && window.LibraryState.Games.Single(card => card.Id == option.BuiltInEntries[0]).AvailabilityText == "Built in",
                              "Target changes, inclusion, source forgetting and display refresh must use the scanned built-in snapshot without opening or hashing cartridge files.");
            }

            // A single file whose exact size and lowercase hex SHA-256 form the one edition of the
            // exact rule.
            byte[] originalBytes = Encoding.ASCII.GetBytes("original data for exact chosen-path validation");
            string originalFile = Path.Combine(checkRoot, "VOL.0");
            File.WriteAllBytes(originalFile, originalBytes);
            var exactRule = new SourceRule { Id = "fixture", Title = "Exact original fixture" };
            exactRule.Editions.Add(new[] { new SourceFile { Name = "VOL.0", Bytes = originalBytes.Length, Hash = Convert.ToHexString(SHA256.HashData(originalBytes)).ToLowerInvariant() } });
            // Validating the file returns its parent folder, and validating the folder returns the
            // same folder.
            AssertDesktop(GameSourceSearch.ValidateSelectedPath(originalFile, exactRule, CancellationToken.None) == checkRoot &&
                          GameSourceSearch.ValidateSelectedPath(checkRoot, exactRule, CancellationToken.None) == checkRoot,
                          "Explicit file checks must normalize an original data file to its exact validated folder.");
            // The new text differs in both size and bytes, so the same folder must now fail the
            // exact rule.
            File.WriteAllText(originalFile, "changed original");
            bool rejected = false;
            try { GameSourceSearch.ValidateSelectedPath(checkRoot, exactRule, CancellationToken.None); }
            catch (InvalidDataException) { rejected = true; }
            AssertDesktop(rejected, "A chosen candidate with changed original bytes must be rejected.");
            // Validation runs again to capture the exception message, which must name the
            // mismatched file.
            string checkMessage = "";
            try { GameSourceSearch.ValidateSelectedPath(checkRoot, exactRule, CancellationToken.None); }
            catch (InvalidDataException ex) { checkMessage = ex.Message; }
            AssertDesktop(checkMessage.Contains("Files that do not match the supported edition: VOL.0."),
                          "An explicit folder check must identify changed original files, rather than showing only a generic unsupported-edition message.");
            // The rule takes the changed VOL.0 size with no hash and adds a 3-byte MONKEY.EXE. The
            // missing executable must be reported by name.
            var monkeyRule = new SourceRule { Id = "monkey-fixture", Title = "Monkey Island original-file fixture" };
            monkeyRule.Editions.Add(new[] { new SourceFile { Name = "VOL.0", Bytes = new FileInfo(originalFile).Length }, new SourceFile { Name = "MONKEY.EXE", Bytes = 3 } });
            checkMessage = "";
            try { GameSourceSearch.ValidateSelectedPath(checkRoot, monkeyRule, CancellationToken.None); }
            catch (InvalidDataException ex) { checkMessage = ex.Message; }
            AssertDesktop(checkMessage.Contains("Missing files: MONKEY.EXE."),
                          "A partial Monkey Island folder must explain the required missing executable even when its data file is present.");
            // A 3-byte MONKEY.EXE completes the set, so the same folder now passes and returns
            // itself.
            File.WriteAllBytes(Path.Combine(checkRoot, "MONKEY.EXE"), new byte[] { 1, 2, 3 });
            AssertDesktop(GameSourceSearch.ValidateSelectedPath(checkRoot, monkeyRule, CancellationToken.None) == checkRoot,
                          "The complete supported synthetic original-file set must pass the same explicit folder rule.");
            window.SelectTarget("teensy");
            // checkMessage still holds the missing-executable error, because the successful
            // validation just above did not replace it. It is stored as the card's check error.
            window.controller.SetSource("teensy", title.Id, previousSource);
            window.SetPendingSource("teensy", title, candidateSource);
            window.sourceCheckErrors[SourceKey("teensy", title.Id)] = checkMessage;
            // Setting the failure-log flag by hand stands in for a run that wrote a log. The card
            // and the library must both expose it after rendering.
            window.hasFailureLog = true;
            window.RenderLibrary();
            var failedCard = window.LibraryState.Games.Single(card => card.Id == title.Id);
            AssertDesktop(failedCard.CheckFailed && failedCard.CheckMessage.Contains("MONKEY.EXE") && failedCard.PendingSourcePath == candidateSource &&
                          failedCard.SourcePath == previousSource && window.LibraryState.HasFailureLog,
                          "A failed file check must retain the precise error, staged candidate and previous source, and expose its activity log after processing ends.");
            // Staging a different path must clear the stored error without checking anything.
            window.SetPendingSource("teensy", title, Path.Combine(checkRoot, "replacement-candidate"));
            AssertDesktop(!window.LibraryState.Games.Single(card => card.Id == title.Id).CheckFailed,
                          "Choosing another candidate must clear the previous candidate's error without checking files automatically.");

            // The optional rule accepts only .rom files of at most 16 bytes. Both 4-byte fixtures
            // meet the size limit, so only the extension tells them apart.
            var romRule = new SourceRule { Id = "rom-fixture", Title = "Optional ROM fixture", Extensions = new[] { "rom" }, MaximumBytes = 16 };
            string validRom = Path.Combine(checkRoot, "valid.rom");
            File.WriteAllBytes(validRom, new byte[] { 1, 2, 3, 4 });
            string wrongFile = Path.Combine(checkRoot, "wrong.txt");
            File.WriteAllBytes(wrongFile, new byte[] { 1, 2, 3, 4 });
            // For a file rule, the chosen file itself is returned, unlike the exact rule, which
            // returned the folder.
            AssertDesktop(GameSourceSearch.ValidateSelectedPath(validRom, romRule, CancellationToken.None) == validRom,
                          "An explicit optional-file check must preserve the exact chosen file.");
            rejected = false;
            // wrong.txt must be rejected even though valid.rom sits in the same folder.
            try { GameSourceSearch.ValidateSelectedPath(wrongFile, romRule, CancellationToken.None); }
            catch (InvalidDataException) { rejected = true; }
            AssertDesktop(rejected, "A neighboring valid ROM must never cause a different chosen file to pass.");
            // The token is cancelled before the call, so validation must throw
            // OperationCanceledException rather than return or read files.
            using var cancelledCheck = new CancellationTokenSource();
            cancelledCheck.Cancel();
            bool honoured = false;
            try { GameSourceSearch.ValidateSelectedPath(checkRoot, exactRule, cancelledCheck.Token); }
            catch (OperationCanceledException) { honoured = true; }
            AssertDesktop(honoured, "Checking originals must honor cancellation before reading files.");

            // A manual operation stands in for real work. Busy state must lock preparation and
            // storage choices while cancel stays reachable.
            window.operation = new CancellationTokenSource();
            window.SetBusy(true);
            AssertDesktop(window.LibraryState.Busy && !window.LibraryState.CanPrepare && !window.storage.IsEnabled,
                          "Busy processing must freeze target and destination choices and retain the shared cancellation action.");
            // Cancel must signal the same token stored in the operation field. The token is then
            // disposed and cleared before returning to idle.
            window.HandleLibraryAction(new LibraryAction("cancel", null, false));
            AssertDesktop(window.operation.IsCancellationRequested, "Cancel must reach the canonical operation token.");
            window.operation.Dispose();
            window.operation = null;
            window.SetBusy(false);
            AssertDesktop(!window.LibraryState.Busy && window.processingRequests == 0, "Finishing a UI-only interaction must return to an idle library.");

            // Three titles for the run report checks: first prepares, second is active or failing,
            // third is never reached.
            var runTitles = new[]
            {
                new TitleDefinition { Id = "first", Title = "First game" },
                new TitleDefinition { Id = "second", Title = "Second game" },
                new TitleDefinition { Id = "third", Title = "Third game" }
            };
            string completedOutput = Path.Combine(checkRoot, "completed-first.mpe");
            byte[] completedBytes = Encoding.ASCII.GetBytes("Completed output retained across cancellation.");
            // The starting log position comes from the activity buffer's current length. The last
            // argument is false here and true in the planning and source-failure runs below.
            var activeRun = new PreparationRun("Cancellation fixture", checkRoot, runTitles, window.activity.Length, false);
            bool actionStarted = false;
            // The work queues first, writes its output, queues second, then waits forever on the
            // token. Only cancellation can end it.
            Task activeTask = window.WorkAsync(async token =>
            {
                activeRun.QueueEntry("first");
                File.WriteAllBytes(completedOutput, completedBytes);
                activeRun.QueueEntry("second");
                actionStarted = true;
                await Task.Delay(Timeout.Infinite, token);
            }, activeRun);
            // Straight after WorkAsync returns, Busy and CanCancel must already be published while
            // the delegate has not yet run.
            AssertDesktop(window.LibraryState.Busy && window.LibraryState.CanCancel && !actionStarted,
                          "Publish the busy Cancel state and yield to the dispatcher before entering preparation.");
            // Pumps the dispatcher until the delegate is blocked in its infinite wait on the
            // second item.
            PumpUntil(() => actionStarted);
            window.HandleLibraryAction(new LibraryAction("cancel", null, false));
            AssertDesktop(activeTask.IsCompleted || window.LibraryState.CancellationRequested,
                          "The real cancellation action must immediately publish its pending state or a completed terminal report.");
            PumpUntil(() => activeTask.IsCompleted);
            // GetResult rethrows whatever the task ended with. The check therefore fails unless
            // WorkAsync finished without surfacing the cancellation as an exception.
            activeTask.GetAwaiter().GetResult();
            // Expected outcome: first Prepared, second Cancelled, third Not attempted, the first
            // output byte-identical, and no leftover "Cancelling" status.
            AssertDesktop(!window.LibraryState.Busy && window.lastReport.Outcome == "cancelled" &&
                          window.lastReport.Items[0].Status == "Prepared" && window.lastReport.Items[1].Status == "Cancelled" &&
                          window.lastReport.Items[2].Status == "Not attempted" &&
                          File.ReadAllBytes(completedOutput).AsSpan().SequenceEqual(completedBytes) &&
                          !window.LibraryState.Status.StartsWith("Cancelling", StringComparison.Ordinal),
                          "Cancelling actual WorkAsync must stop the active item, retain the earlier completed output, leave later items unattempted and publish the cancelled report.");

            // Two queued items and then a failure: the earlier one is Prepared, the active one
            // Failed, the rest Not attempted, and none reported Installed.
            var failedRun = new PreparationRun("Test cartridge", checkRoot, runTitles, 0, false);
            failedRun.QueueEntry("first");
            failedRun.QueueEntry("second");
            failedRun.Fail("Conversion failed.");
            var report = failedRun.CreateReport("Detailed failure fixture");
            AssertDesktop(report.Outcome == "failed" && report.Items[0].Status == "Prepared" && report.Items[1].Status == "Failed" &&
                          report.Items[2].Status == "Not attempted" && report.Items.All(item => item.Status != "Installed"),
                          "A conversion failure must distinguish earlier local preparation, the failed title and later titles that were not attempted; no cartridge installation may be claimed.");
            // With the true flag, a planning failure after first was queued must leave first
            // Unconfirmed rather than Failed or Prepared.
            var planningRun = new PreparationRun("Test cartridge", checkRoot, runTitles, 0, true);
            planningRun.QueueEntry("first");
            planningRun.Fail("Destination planning failed.");
            AssertDesktop(planningRun.CreateReport("").Items[0].Status == "Unconfirmed",
                          "A global destination-planning error must not falsely blame or confirm the last converter that reported progress.");
            // The failure message names Second game, so second is marked Failed even though it was
            // never queued, while first stays Prepared.
            var sourceRun = new PreparationRun("Test cartridge", checkRoot, runTitles, 0, true);
            sourceRun.QueueEntry("first");
            sourceRun.Fail("Needs Files: locate originals for Second game.");
            var sourceReport = sourceRun.CreateReport("");
            AssertDesktop(sourceReport.Items[0].Status == "Prepared" && sourceReport.Items[1].Status == "Failed" && sourceReport.Items[2].Status == "Not attempted",
                          "A title-specific original-file error before its first progress event must identify that title while preserving the previous prepared result.");
            // Plan: first gets a file and a change, and third is scheduled for removal even though
            // the run covers only the first two titles.
            var plan = new ManagedPlan { CardRoot = checkRoot };
            plan.Files.Add("GAMES/FIRST/GAME.MPE", new CardFile { EntryId = "first", Path = "GAMES/FIRST/GAME.MPE" });
            plan.Changes.Add(new CardChange { Path = "GAMES/FIRST/GAME.MPE" });
            plan.RemovalEntries.Add("third");
            var reviewRun = new PreparationRun("Test cartridge", checkRoot, runTitles.Take(2), 0, false);
            reviewRun.Current("second", false);
            // PlanReady is called twice to show that a repeated review adds the removal once. The
            // report then has three items, not four.
            reviewRun.PlanReady(plan, runTitles);
            reviewRun.PlanReady(plan, runTitles);
            reviewRun.Cancel("Review cancelled.");
            report = reviewRun.CreateReport("Cancelled before writing storage.");
            AssertDesktop(report.Outcome == "cancelled" && report.Items.Count == 3 && report.Items[0].Status == "Prepared" &&
                          report.Items[0].Detail.Contains("Not installed") && report.Items[1].Status == "Current" && report.Items[2].Status == "Removal pending",
                          "Cancelling an installation review must retain prepared-local versus current-on-storage results, and a repeated saved-data review must not duplicate removals.");
            var installRun = new PreparationRun("Test cartridge", checkRoot, runTitles.Take(2), 0, false);
            installRun.Current("second", false);
            installRun.PlanReady(plan, runTitles);
            installRun.InstallationStarted = true;
            // Only after InstallationStarted and Installed may the report say Installed and
            // Removed. Second keeps Current.
            installRun.Installed("Installed and verified.");
            report = installRun.CreateReport("Actual installer returned successfully.");
            AssertDesktop(report.Outcome == "completed" && report.Items[0].Status == "Installed" && report.Items[1].Status == "Current" &&
                          report.Items[2].Status == "Removed" && report.FinishedAt >= report.StartedAt,
                          "Only a completed installer may report installed/removed titles, while unchanged titles retain current status and operation times.");
            string reportFolder = Path.Combine(checkRoot, "Reports");
            // A save followed by a load must restore the same outcome, log and items. Exactly two
            // .json files, the latest record plus one history record, are expected.
            SaveReportRecord(reportFolder, report);
            var restored = LoadReportRecord(reportFolder);
            AssertDesktop(restored.Outcome == "completed" && restored.Log == report.Log && restored.Items.Count == report.Items.Count &&
                          restored.Items[0].OutputPath == report.Items[0].OutputPath && Directory.GetFiles(reportFolder, "*.json").Length == 2,
                          "The complete last report and its distinct history record must survive a profile round trip without starting any converter or touching cartridge storage.");
            // The latest record is overwritten with null Items, and loading must then throw
            // InvalidDataException.
            File.WriteAllText(Path.Combine(reportFolder, "latest.json"), "{\"Outcome\":\"completed\",\"Items\":null}");
            bool incompleteRejected = false;
            try { LoadReportRecord(reportFolder); }
            catch (InvalidDataException) { incompleteRejected = true; }
            AssertDesktop(incompleteRejected, "An incomplete saved report must not be restored as successful preparation.");
            window.lastReport = report;
            // Restoring from the corrupt folder must keep the existing report object and write a
            // notice to the activity log.
            window.RestoreLastReport(reportFolder);
            AssertDesktop(ReferenceEquals(window.lastReport, report) && window.LibraryState.HasFailureLog &&
                          window.activity.ToString().Contains("The previous preparation report could not be restored"),
                          "The startup restoration path must preserve the running interface and surface a log message when a saved report is corrupt.");
            window.lastReport = report;
            window.RenderLibrary();
            window.SelectTarget("kff2");
            // The same report instance must still be shown after rendering and switching to
            // another target.
            AssertDesktop(ReferenceEquals(window.LibraryState.Report, report),
                          "The final report must remain available after returning to the library or changing device tabs.");

            // The epoch is raised, captured and used for a progress post, then raised again, so
            // that queued post belongs to a finished operation.
            window.operation = new CancellationTokenSource();
            window.operationEpoch++;
            long staleEpoch = window.operationEpoch;
            window.Report(staleEpoch, "Preparing stale item…", 35);
            window.operationEpoch++;
            window.operation.Dispose();
            window.operation = null;
            window.SetStatus("Preparation complete.");
            // Runs the queued dispatcher jobs, including the stale progress post. The final status
            // must survive it with no progress value.
            Dispatcher.UIThread.RunJobs();
            AssertDesktop(window.LibraryState.Status == "Preparation complete." && !window.LibraryState.Busy && !window.LibraryState.Progress.HasValue,
                          "Progress queued by a completed operation must not replace the final status or restore a preparing progress indicator.");
        }
        finally
        {
            // Runs on success or failure. The recursive delete also removes card, report and
            // fixture files made during the check.
            window.Close();
            Directory.Delete(checkRoot, true);
        }

        // Waits up to five seconds, running dispatcher jobs and sleeping 1 ms between polls. Work
        // posted to the UI dispatcher only runs when its queue is pumped here.
        void PumpUntil(Func<bool> finished)
        {
            var giveUp = DateTime.UtcNow.AddSeconds(5);
            while (!finished() && DateTime.UtcNow < giveUp)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(1);
            }
            AssertDesktop(finished(), "The actual asynchronous cancellation must finish without blocking the UI dispatcher.");
        }
    }

    /// <summary>Fails the layout self-check with the given message when the condition does not hold.</summary>
    private static void AssertDesktop(bool condition, string message)
    {
        // InvalidDataException is the same exception type several steps catch from the code under
        // test. These assertions are not inside those try blocks.
        if (!condition) throw new InvalidDataException(message);
    }
}
