using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

sealed partial class DesktopWindow : Window
{
    sealed partial class FactorySetupRun
    {
        internal async Task RunFactorySetupAsync(CancellationToken token)
        {
            window.SetStatus("Checking matching factory installation files…");
            var payload = await Payload.EnsureAsync(token);
            // Loading the recipe reads files, so it runs off the UI thread; cancellation is
            // checked again before the wizard opens.
            var recipe = await Task.Run(() => PicoFactoryRecipe.Load(payload, device, option), token);
            token.ThrowIfCancellationRequested();
            bool reconnected = await PicoFactoryWizard.ShowAsync(window.optionsWindow ?? window, payload, recipe,
                message => window.activity.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  ").AppendLine(message));
            // The message depends on whether the wizard reports a reconnect and on the device
            // family; Atari cartridges also get a warning against erasing or flashing again.
            window.SetStatus(reconnected ? DeviceBackends.IsAtari(device) ?
                    "Factory firmware sent. Reconnect normal cartridge USB storage, then press Prepare. MPE will check the running firmware; a matching cartridge is ready for games. Do not erase or flash it again." :
                    "Factory firmware sent. Reconnect normal cartridge USB storage, refresh, then check the running firmware before preparing your library." :
                    "Factory setup closed. Check the board's installation state before using the cartridge.");
        }
    }

    sealed class RequiredSourceFilter
    {
        public string device;

        public RequiredSourceFilter()
        {
        }

        internal bool Requires(TitleDefinition title)
        {
            // A title needs a user-supplied source only when it supports the device, the source
            // isn't optional and its kind is not "none".
            return title.Supports(device) &&
                !title.SourceOptional && title.SourceKind != "none";
        }
    }

    sealed class ScriptedCancellationLifecycle
    {
        public List<string> events;
        public bool holdFinalDiscovery;
        public ManualResetEventSlim finalDiscovery;
        public ManualResetEventSlim finishDiscovery;
        public List<CardTarget> cards;
        public int scans;
        public CardTarget target;
        public string mode;
        public FirmwareOption runningFirmware;
        public DesktopWindow window;
        public int confirmations;
        public RequiredSourceFilter deviceScope;
        public Func<CardTarget, bool> matchesTarget;

        public ScriptedCancellationLifecycle()
        {
        }

        internal List<CardTarget> Discover()
        {
            events.Add("discover");
            // When holding, this signals that the final discovery began, then blocks until the
            // test releases it, letting cancellation land between scan and discovery.
            if (holdFinalDiscovery)
            {
                finalDiscovery!.Set();
                finishDiscovery!.Wait();
            }
            // A copy is returned so callers can't change the scripted card list.
            return cards.ToList();
        }

        internal async Task Scan(string selectedDevice, CancellationToken token)
        {
            events.Add("scan");
            scans++;
            token.ThrowIfCancellationRequested();
            // The scan must target the selected device, and the scripted cards must contain the
            // target's root and identity.
            Expect(selectedDevice == deviceScope.device &&
                cards.Any(matchesTarget ?? (matchesTarget = card => card.Root == target.Root && card.Identity == target.Identity)),
                "Scan the freshly selected normal-storage device.");
            if (mode == "cancel")
            {
                // In cancel mode the scan waits until the token is cancelled, which ends it by
                // throwing.
                await Task.Delay(Timeout.Infinite, token);
                return;
            }
            FirmwareReport firmware = mode == "unavailable" ? new FirmwareReport() : AtariPreparationChecks.Report(runningFirmware, true);
            if (mode == "wrong-pair")
                firmware.Values[deviceScope.device == "a8duo" ? "PeerBuild" : "FirmwareBuild"] = new string('c', 64);
            window.controller.Scans[deviceScope.device] = new CardScan
            {
                Root = target.Root,
                Identity = target.Identity,
                Firmware = firmware,
                Record = new InstallationRecord { Device = deviceScope.device },
                FirmwareUsbDiagnostic = mode == "unavailable" ? "USB endpoint: no COM port on this Pico." : "INFO verified: firmware status received."
            };
            if (mode == "cancel-after-scan")
            {
                // Only a scan that completed arms the held discovery, so the cancel arrives after
                // the scan result is stored.
                holdFinalDiscovery = true;
            }
        }

        internal Task ConfirmAsync()
        {
            events.Add("confirm");
            confirmations++;
            return Task.CompletedTask;
        }
    }

    sealed class SupportCaptureDialogState
    {
        public bool busy;
        public StackPanel buttons;
        public TextBlock status;
        public CardTarget card;
        public FirmwareOption option;
        public Action verify;
        public DesktopWindow window;
        public string directory;
        public Window dialog;
        public Action disarmAfterRead;
        public Action disarm;

        public SupportCaptureDialogState()
        {
        }

        internal void OnClosing(object sender, WindowClosingEventArgs args)
        {
            // Closing is refused while a capture action runs, so an arm, read or disarm on the
            // cartridge is never abandoned halfway.
            if (busy)
                args.Cancel = true;
        }

        internal Button AddAction(string label, Func<Task> action)
        {
            var button = new Button
            {
                Content = label,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            button.Click += async (_, _) =>
            {
                // The busy flag and disabled buttons are always restored in finally, even when the
                // action throws; the error message is shown in place of the status.
                busy = true;
                buttons.IsEnabled = false;
                try { await action(); }
                catch (Exception error) { status.Text = error.Message; }
                finally { buttons.IsEnabled = true; busy = false; }
            };
            buttons.Children.Add(button);
            return button;
        }

        internal void VerifyCard()
        {
            CardDiscovery.Verify(card.Root, card.Identity, "a8pico");
        }

        internal async Task ArmCaptureAsync()
        {
            var ticket = A8SupportCapture.Create(card.Identity, option?.FirmwareVersion, option?.FirmwareBuild);
            await Task.Run(() =>
            {
                verify();
                var report = AtariFirmwareUsb.Read(card.Root, window.lifetime.Token, out _);
                // Capture is armed only when the cartridge reports live firmware matching the
                // selected option; otherwise nothing is written to it.
                if (report == null || !report.Live || !report.Matches(option))
                    throw new IOException("Prepare the current firmware with Review & Prepare first, then reconnect and try again.");
                // The ticket is saved on the desktop before arming, so a later read can load it by
                // card identity.
                A8SupportCapture.SaveTicket(directory, ticket);
                A8SupportCapture.Arm(card.Root, ticket, verify);
            });
            status.Text = "Capture prepared. Safely eject USB, run the affected game, then reconnect and choose Read captured report. Turn capture off here to cancel the test.";
        }

        internal async Task ReadCaptureAsync()
        {
            var ticket = A8SupportCapture.LoadTicket(directory, card.Identity);
            var report = await Task.Run(() => A8SupportCapture.Collect(card.Root, ticket, verify));
            // The report is written to the desktop before capture is disarmed, so a failed disarm
            // never loses the collected text.
            File.WriteAllText(Path.Combine(directory, "support-captures", ticket.Session + ".txt"), report);
            await Task.Run(disarmAfterRead ?? (disarmAfterRead = () => A8SupportCapture.Disarm(card.Root, verify)));
            status.Text = "Report checked and capture turned off. The original report remains on the cartridge.";
            await DesktopInfo.ShowTextAsync(dialog, "A8PicoCart support report", report, null);
        }

        internal async Task TurnOffCaptureAsync()
        {
            await Task.Run(disarm ?? (disarm = () => A8SupportCapture.Disarm(card.Root, verify)));
            status.Text = "Capture is off. Existing reports and game files are kept.";
        }

        internal void OnClose(object sender, RoutedEventArgs args)
        {
            dialog.Close();
        }
    }

    // Nothing references SupportReportsDialogState; ShowAutomaticSupportReportsAsync is the reports dialog in use.
#if UNREFERENCED_DESKTOP_HELPERS
    sealed class SupportReportsDialogState
    {
        public bool busy;
        public Button read;
        public CardTarget card;
        public TextBlock status;
        public Window dialog;
        public Action verify;
        public Func<IReadOnlyList<KeyValuePair<string, string>>> collect;

        public SupportReportsDialogState()
        {
        }

        internal void OnClosing(object sender, WindowClosingEventArgs args)
        {
            // Same rule as the capture dialog: no closing while reports are being read.
            if (busy)
                args.Cancel = true;
        }

        internal async void OnRead(object sender, RoutedEventArgs args)
        {
            busy = true;
            read.IsEnabled = false;
            try
            {
                // Collection runs off the UI thread, and the delegate is created once and reused
                // on later reads.
                IReadOnlyList<KeyValuePair<string, string>> reports = await Task.Run(collect ?? (collect = CollectReports));
                string text = string.Join("\n\n", reports.Select(DesktopWindow.fm.bpi ?? (DesktopWindow.fm.bpi = DesktopWindow.fm.bmy.brs)));
                status.Text = "Saved reports read. Original files remain on the cartridge; each report identifies its firmware build.";
                await DesktopInfo.ShowTextAsync(dialog, "A8PicoCart support reports", text, null);
            }
            catch (Exception error)
            {
                status.Text = error.Message;
            }
            finally
            {
                busy = false;
                read.IsEnabled = true;
            }
        }

        internal IReadOnlyList<KeyValuePair<string, string>> CollectReports()
        {
            return A8SupportCapture.CollectAutomatic(card.Root, verify ?? (verify = VerifyCard));
        }

        internal void VerifyCard()
        {
            CardDiscovery.Verify(card.Root, card.Identity, "a8pico");
        }

        internal void OnClose(object sender, RoutedEventArgs args)
        {
            dialog.Close();
        }
    }
#endif

    sealed class WindowEvents
    {
        public DesktopWindow window;
        public bool preview;

        public WindowEvents()
        {
        }

        internal Task OpenLinkAsync(string url)
        {
            return DesktopInfo.OpenLinkAsync(window, url);
        }

        internal List<CardTarget> DiscoverCards()
        {
            // Preview mode uses the controller's stored targets instead of real USB discovery.
            return preview ? window.controller.CardTargets : CardDiscovery.List();
        }

        internal void AppendActivity(string message)
        {
            window.activity.Append(DateTime.Now.ToString("HH:mm:ss")).Append("  ").AppendLine(message);
        }

        internal async void OnKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.F1)
            {
                args.Handled = true;
                await window.ShowHelpAsync();
            }
        }

        internal void OnClosing(object sender, WindowClosingEventArgs args)
        {
            // While any operation runs the window refuses to close. A firmware update is never
            // cancelled here, because interrupting it mid-write is unsafe; other operations are
            // asked to cancel and the user closes again afterwards.
            if (window.operation != null)
            {
                args.Cancel = true;
                if (window.controller.FirmwareUpdating)
                {
                    window.SetStatus("Updating firmware… Keep USB connected until verification finishes.");
                    return;
                }
                window.operation.Cancel();
                window.SetStatus("Cancelling safely. Close Power Engine when the operation finishes.");
                return;
            }
            // Settings are saved only on a close that actually proceeds, so a refused close never
            // persists anything.
            window.controller.SaveSettings();
        }

        internal void OnClosed(object sender, EventArgs args)
        {
            // Cancelling before disposing lets background reads that hold the lifetime token see
            // cancellation, rather than touching a disposed source.
            window.lifetime.Cancel();
            window.lifetime.Dispose();
            window.applicationLogo?.Dispose();
        }
    }

    sealed class OriginalFilesMatch
    {
        public OriginalFilesRequiredException error;

        public OriginalFilesMatch()
        {
        }

        internal bool Matches(TitleDefinition item)
        {
            // A title matches only when both its id and the device named in the error agree.
            return item.Id == error.EntryId && item.Supports(error.Device);
        }
    }

    sealed class SpaceEstimate
    {
        public long unit;
        public bool includeDesktop;
        public bool libraryOnly;
        public string device;
        public LibraryCard[] selected;
        public BundleFile[] systemRows;
        public Func<InstalledFile, bool> removableFilter;
        public Func<InstalledFile, bool> systemFilter;

        public SpaceEstimate()
        {
        }

        internal long EstimateCard(LibraryCard card)
        {
            // A positive size rounds up to whole allocation units and each extra file adds one
            // more unit. Example with unit 4096: 10000 bytes in 3 files gives 12288 + 2 * 4096 =
            // 20480. Missing or non-positive sizes count as zero, and checked arithmetic throws on
            // overflow instead of wrapping.
            return card.EstimatedBytes is long value && value > 0
                ? checked(DesktopEstimates.Allocated(value, unit) + Math.Max(0, card.EstimatedFileCount - 1) * unit)
                : 0;
        }

        internal bool IncludeFile(BundleFile file)
        {
            // Desktop-only files count only when desktop files are included; other files count
            // unless the estimate is library-only or the destination is a firmware payload. Device
            // information files never count.
            return (file.DesktopOnly ? includeDesktop : !libraryOnly && !AppController.FirmwarePayload(file.Destination)) &&
                !AppController.DeviceInformationFile(file.Destination);
        }

        internal long AllocatedBytes(BundleFile file)
        {
            return DesktopEstimates.Allocated(file.Bytes, unit);
        }

        internal bool RemovableFile(InstalledFile file)
        {
            // A file is removable only when it is not a saved file, not protected, not VM owner
            // data and not a manual Atari ROM for this device.
            return !ManagedInstaller.SavedPath(file.Path) && !ManagedInstaller.ProtectedPath(file.Path) && !CardInstaller.VmOwnerData(file) && !AppController.ManualAtariRomFile(device, file.Path);
        }

        internal bool SystemFile(InstalledFile file)
        {
            // Destinations compare without regard to case, so files differing only in letter case
            // still match a system row.
            return systemRows.Any(next => next.Destination.Equals(file.Path, StringComparison.OrdinalIgnoreCase));
        }
    }

    sealed class EntryOwnership
    {
        public ScannedEntry entry;
        public SpaceEstimate estimate;
        public Func<string, bool> ownedElsewhere;

        public EntryOwnership()
        {
        }

        internal bool IsEntry(LibraryCard card)
        {
            return card.Id == entry.Id;
        }

        internal bool OwnedElsewhere(string owner)
        {
            // An owner counts as elsewhere only when it is neither this entry nor any selected
            // card.
            return owner != entry.Id && !estimate.selected.Any(item => item.Id == owner);
        }
    }
}
