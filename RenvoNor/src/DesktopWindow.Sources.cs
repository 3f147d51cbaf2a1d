/*
 * Lets the user pick a target device, choose, check, forget and reveal the original game files for
 * each title, and opens the options, help and news dialogs. A chosen location goes into
 * pendingSources under SourceKey(device, title id). CheckFilesAsync validates the pending path, or
 * else the remembered one, on a background task inside WorkAsync. On success it records the
 * normalized path and optional size; on failure it records an error. ToggleIncluded reads those
 * records before the controller may select a title. A non-null operation marks a running job, and
 * the preview helpers fake that state so busy controls can be rendered without real work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalveTo.DesktopLibrary;
using JalveTo.GameFiles;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;

namespace RenvoNor;
internal sealed partial class DesktopWindow : Window
{
	internal void SelectTarget(string device)
	{
		// Nothing changes while an operation runs or for a name not listed in
		// DeviceBackends.Devices. The name "a8pico" is not stored as given but replaced by the
		// controller's Atari cartridge device.
		if (operation is not null || !DeviceBackends.Devices.Contains(device)) return;
		activeDevice = device == "a8pico" ? controller.AtariCartridgeDevice : device;
		ShowDevice();
	}

		/// <summary>
		/// The special C128 title id is not a normal library entry. Its checkbox drives the desktop
		/// toggle, firmware preference and saved settings, and it returns before any of the rules
		/// below. Excluding a title skips the two refusal checks that follow.
		/// </summary>
		void ToggleIncluded(TitleDefinition title, bool included)
		{
			if (DeviceBackends.IsC128(Device) && title.Id == "c128-hamsteros")
			{
				desktop.IsChecked = included; ApplyFirmwarePreference(); controller.SaveSettings(); RefreshLibrary(); return;
			}
			// Inclusion is refused in two cases: while a chosen location is still waiting to be
			// checked, or when the title needs the desktop and the controller will not include it
			// for the selected firmware option.
			if (included && (PendingSource(Device, title.Id).Length > 0 ||
				(title.RequiresDesktop && !controller.IncludeDesktopForPreparation(Device, firmware.SelectedItem as FirmwareOption))))
			{
				SetStatus("Check the selected files and firmware options before including this title."); return;
			}
			// A recorded check error or a rejected remembered source blocks inclusion only when
			// the controller does not already report the entry as "Current". A copy that is
			// already prepared therefore stays includable after a failed new choice.
			if (included && (sourceCheckErrors.ContainsKey(SourceKey(Device, title.Id)) ||
				HasRejectedRememberedSource(Device, title.Id)) &&
				controller.GetEntryStatus(Device, title.Id, KnownBuiltIn) != "Current")
			{ SetStatus("Provide the required original files, then choose Check files before including this title."); return; }
			// Built-in titles cannot be toggled here; the method returns without a status message.
			if (KnownBuiltIn(Device, title.Id)) return;
			controller.SetSelected(Device, title.Id, included, KnownBuiltIn); controller.SaveSettings(); RefreshLibrary();
		}

		void SetPendingSource(string device, TitleDefinition title, string source)
		{
			if (!title.Supports(device))
				throw new System.IO.InvalidDataException("Choose a game from the current device library.");
			pendingSources[SourceKey(device, title.Id)] = source;
			sourceCheckErrors.Remove(SourceKey(device, title.Id));
			InvalidatePlan();
			SetStatus("Location chosen for " + LibrarySummary.TitleFor(title, Device) +
				". Click Check files. Your previous game files are unchanged.");
		}

		async Task ChooseSourceAsync(TitleDefinition title)
		{
			// The choosingSource flag stops a second chooser from opening while one is awaited;
			// the finally block always resets it. Titles with SourceKind "none" have nothing to
			// choose.
			if (title.SourceKind == "none" || choosingSource) return;
			string device = Device;
			choosingSource = true;
			try
			{
				// Folder-capable titles get the custom chooser window, which can return either a
				// folder or a file. All other titles go straight to the platform file picker at
				// the else branch.
				string? source = title.SourceKind == "folder" || title.AcceptsSourceFolder
					? await CreateSourceChooser(title).ShowDialog<string>(this)
					: null;
				if (title.SourceKind == "folder" || title.AcceptsSourceFolder)
				{
					// After the chooser closes, this waits for one dispatcher pass at Background
					// priority before its result is used.
					await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
				}
				else
				{
					source = await PickSourceFileAsync(title);
				}
				// Device is captured before awaiting. The result is dropped if the user switched
				// device meanwhile, so a path is never stored under the wrong device's key. It is
				// also dropped when empty or when the window lifetime was cancelled.
				if (string.IsNullOrEmpty(source) || Device != device || lifetime.IsCancellationRequested) return;
				SetPendingSource(device, title, source);
				shell.ShowDetails(title.Id);
			}
			finally { choosingSource = false; }
		}

		/// <summary>
		/// The two optional delegates are passed into SourceChoice, which handles the button
		/// clicks. The chosen path is the value the window closes with. ShowDialog&lt;string&gt;
		/// yields null when the window closes without a result.
		/// </summary>
		Window CreateSourceChooser(
			TitleDefinition title,
			Func<Task<string?>>? chooseFolder = null,
			Func<Task<string?>>? chooseFile = null)
		{
			Button folder = new()
			{
				Content = "Choose folder…"
			};
			Button file = new()
			{
				Content = "Choose file…"
			};
			Button cancel = new()
			{
				Content = "Cancel",
				IsCancel = true
			};
			TextBlock errorText = new()
			{
				TextWrapping = Avalonia.Media.TextWrapping.Wrap,
				Foreground = Avalonia.Media.Brush.Parse("#A13729"),
				IsVisible = false
			};
			Window choose = new()
			{
				Title = "Choose files for " + LibrarySummary.TitleFor(title, Device),
				Width = 460,
				SizeToContent = SizeToContent.Height,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			// One SourceChoice serves the buttons and refuses closing while a picker is awaiting.
			SourceChoice choice = new()
			{
				folder = folder,
				file = file,
				cancel = cancel,
				errorText = errorText,
				choose = choose,
				window = this,
				title = title,
				chooseFolder = chooseFolder,
				chooseFile = chooseFile
			};
			// The buttons and the window's Closing event all share one SourceChoice, so they see
			// the same state.
			folder.Click += choice.OnChooseFolder;
			file.Click += choice.OnChooseFile;
			cancel.Click += choice.OnCancel;
			choose.Closing += choice.OnClosing;
			StackPanel panel = new()
			{
				Margin = new Avalonia.Thickness(24),
				Spacing = 12
			};
			panel.Children.Add(new TextBlock
			{
				Text = "Choose one file or a folder of supported files. Checking starts only when you choose Check files.",
				TextWrapping = Avalonia.Media.TextWrapping.Wrap
			});
			panel.Children.Add(folder);
			panel.Children.Add(file);
			panel.Children.Add(cancel);
			panel.Children.Add(errorText);
			choose.Content = panel;
			return choose;
		}

		/// <summary>
		/// When a title lists no extensions, no filter is passed and every file is shown. Otherwise
		/// one filter combines all of them, each prefixed with "*", for example ".zip" becomes
		/// "*.zip".
		/// </summary>
		Task<string?> PickSourceFileAsync(TitleDefinition title) =>
			filePicker.PickFileAsync("Choose files for " + LibrarySummary.TitleFor(title, Device), title.Extensions.Length == 0 ? null :
				[new Avalonia.Platform.Storage.FilePickerFileType("Supported game files")
				{
					Patterns = [.. title.Extensions.Select(extension => "*" + extension)]
				}]);

		async Task CheckFilesAsync(TitleDefinition title)
		{
			string device = Device;
			// A pending, unchecked choice takes precedence. If there is none, the remembered
			// source is checked again. With neither, the details pane is shown so the user can
			// choose.
			string selected = PendingSource(device, title.Id);
			if (selected.Length == 0) selected = controller.GetSource(device, title.Id);
			if (selected.Length == 0)
			{
				SetStatus("Choose original files first.");
				shell.ShowDetails(title.Id); return;
			}
			// processingRequests counts running checks. AssertLibraryPreviewIdle and
			// AssertPreparationPreviewBusy require it to be zero.
			processingRequests++;
			await WorkAsync(async token =>
			{
				string normalized;
				try
				{
					Report("Checking original files for " + LibrarySummary.TitleFor(title, Device) + "…");
					SourceRule rule = await controller.OriginalSourceRuleAsync(device, title.Id, token);
					// Validation runs on the thread pool and returns a normalized path. Everything
					// recorded afterwards uses that path, not the raw selection.
					normalized = await Task.Run(() => GameSourceSearch.ValidateSelectedPath(selected, rule, token), token);
					token.ThrowIfCancellationRequested();
					long? optional = await Task.Run(() => MeasureOptionalSize(title, normalized, token), token);
					token.ThrowIfCancellationRequested();
					// The optional size is stored only when measured, together with the normalized
					// path it belongs to.
					if (optional is { } value) checkedOptionalSizes[SourceKey(device, title.Id)] = (normalized, value);
					RememberCheckedSource(device, title, normalized);
					SetStatus("Files checked for " + LibrarySummary.TitleFor(title, Device) + ". Choose Include to add the game.");
				}
				catch (OperationCanceledException) { throw; }
				catch (Exception failure)
				{ throw new InvalidDataException(RecordSourceCheckFailure(device, title, selected, failure), failure); }
			});
			// This runs after WorkAsync returns, so the details pane reappears after both a
			// success and a handled failure.
			shell.ShowDetails(title.Id);
		}

		void ForgetSource(TitleDefinition title)
		{
			// Four per-key records for this device and title are dropped: pending, checked, check
			// error and rejected remembered. The controller's remembered source is then set to
			// empty and saved.
			pendingSources.Remove(SourceKey(Device, title.Id));
			checkedSources.Remove(SourceKey(Device, title.Id));
			sourceCheckErrors.Remove(SourceKey(Device, title.Id));
			rejectedRememberedSources.Remove(SourceKey(Device, title.Id));
			controller.SetSource(Device, title.Id, "", KnownBuiltIn); controller.SaveSettings(); RefreshLibrary();
		}

		void RevealSource(TitleDefinition title)
		{
			string source = controller.GetSource(Device, title.Id);
			if (string.IsNullOrEmpty(source)) { SetStatus("No game files are remembered yet."); return; }
			// On macOS, "open -R" reveals the item in its folder. Elsewhere the shell opens a
			// folder directly, or the parent directory of a file. The returned process handle is
			// disposed at once and nothing waits for it.
			if (OperatingSystem.IsMacOS())
			{
				ProcessStartInfo info = new("/usr/bin/open"); info.ArgumentList.Add("-R"); info.ArgumentList.Add(source); Process.Start(info)?.Dispose();
			}
			else
			{
				Process.Start(new ProcessStartInfo(Directory.Exists(source) ? source : Path.GetDirectoryName(source)!) { UseShellExecute = true })?.Dispose();
			}
		}

		/// <summary>
		/// The text joins the title description, the target label, and one of three notes about
		/// sources. The notes cover the special VM id, titles with no source, and all others. A
		/// desktop note is added only for titles that require it, and its wording depends on
		/// whether the selected firmware has a matched Atari desktop.
		/// </summary>
		Task ShowGameOptionsAsync(TitleDefinition title) => DesktopInfo.ShowTextAsync(this, LibrarySummary.TitleFor(title, Device) + " edition",
			LibrarySummary.DescriptionFor(title, Device) +
			"\n\nPrepare for " + DeviceLabel(Device) + ".\n\n" +
			(title.Id == "apple2vm" ? "Apple firmware ROMs are required to run the VM; game disks are separate. Use Change game files to add your ROMs or supply them on the cartridge." :
			title.SourceKind == "none" ? "This title is included with Power Engine." : "Use Change game files in the details to choose another copy, then choose Check files. Your previous files remain remembered until the new choice passes.") +
			(title.RequiresDesktop ? (AppController.HasMatchedAtariDesktop(firmware.SelectedItem as FirmwareOption) ? "\n\nThis title requires HamsterOS. Restore HAMSTEROS.MPE if you previously opted out." :
				"\n\nEnable HamsterOS in Cartridge & firmware options for this title.") : ""),
			[("Supported game editions", "https://vendor.example/support/game-compilers#mpe-setup")]);
		internal void AssertLibraryPreviewIdle()
		{
			// This check fails if any real work is active: file checks, an operation, storage
			// scans or pending space work. It is used to confirm that rendering artwork started
			// none of them.
			if (processingRequests != 0 || operation is not null || controller.Scans.Count != 0 || spacePending)
				throw new InvalidDataException("Artwork presentation must not scan storage, check originals or prepare games.");
		}

		internal void SetPreparationPreviewState(bool cancelling)
		{
			// Only an isolated preview window with no running operation may fake one. Cancel can
			// be called on the new operation immediately, so the cancelling state is also shown
			// without any work.
			if (!preview || operation is not null) throw new InvalidOperationException("Preparation-state previews must start from an isolated idle window.");
			operation = new();
			if (cancelling) operation.Cancel();
			SetBusy(true);
			SetStatus(cancelling ? "Cancelling…" : "Preparing selected games…");
		}

		internal void ClearPreparationPreviewState()
		{
			if (!preview) throw new InvalidOperationException("Only an isolated preview may clear its simulated operation.");
			// Disposing and clearing the operation returns the preview to idle. Passing false to
			// SetBusy then re-enables the controls.
			operation?.Dispose();
			operation = null;
			SetBusy(false);
		}

		internal void AssertPreparationPreviewBusy(bool cancelling)
		{
			// This succeeds only if LibraryState shows busy and cancellable, with its cancellation
			// flag equal to the requested one, while every real-work counter stays idle.
			if (!preview || operation is null || !LibraryState.Busy || !LibraryState.CanCancel ||
				LibraryState.CancellationRequested != cancelling || processingRequests != 0 ||
				controller.Scans.Count != 0 || spacePending)
			{
				throw new InvalidDataException("The actual busy controls must render without starting discovery, conversion or storage work.");
			}
		}

		async Task ShowOptionsAsync()
		{
			// Only one options window exists at a time; a second request brings the open one to
			// the front.
			if (optionsWindow is not null) { optionsWindow.Activate(); return; }
			if (operation is not null || refreshingStorage) return;
			// Storage is refreshed before the dialog is built. If the window's lifetime ends
			// during that refresh, nothing is shown.
			await RefreshStorageAsync(lifetime.Token);
			if (lifetime.IsCancellationRequested) return;
			Window dialog = optionsWindow = new()
			{
				Title = "Cartridge & firmware options",
				Width = 660,
				MinWidth = 520,
				SizeToContent = SizeToContent.Height,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			StackPanel panel = new()
			{
				Margin = new Avalonia.Thickness(24),
				Spacing = 18
			};
			panel.Children.Add(new TextBlock
			{
				Text = DeviceLabel(Device),
				FontSize = 20,
				FontWeight = Avalonia.Media.FontWeight.SemiBold
			});
			// firmwareRow, optionsStatus and optionsCancel are long-lived controls that belong to
			// this window. They are borrowed into this panel and removed again in the finally
			// block, because an Avalonia control can have only one parent and must be free for the
			// next opening.
			panel.Children.Add(firmwareRow);
			panel.Children.Add(optionsStatus);
			panel.Children.Add(optionsCancel);
			// The handler is detached in the finally block, so reopening the dialog never stacks
			// duplicate Cancel subscriptions.
			optionsCancel.Click += CancelOptionsOperation;
			Button close = new()
			{
				Content = "Done",
				HorizontalAlignment = HorizontalAlignment.Right,
				IsCancel = true
			};
			// The Done button and any other close attempt do nothing while an operation is
			// running, so the dialog stays open until it finishes or is cancelled.
			close.Click += (_, _) => { if (operation is null) optionsWindow!.Close(); };
			panel.Children.Add(close);
			dialog.Content = panel;
			dialog.Closing += (_, args) => { if (operation is not null) args.Cancel = true; };
			try { await dialog.ShowDialog(this); }
			finally
			{
				panel.Children.Remove(firmwareRow);
				panel.Children.Remove(optionsStatus);
				panel.Children.Remove(optionsCancel);
				optionsCancel.Click -= CancelOptionsOperation;
				optionsWindow = null;
				UpdateAvailability();
			}
		}
		void CancelOptionsOperation(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
		{
			// Cancel is ignored while the controller is updating firmware, so that update is never
			// interrupted from here.
			if (!controller.FirmwareUpdating) operation?.Cancel();
		}

		async Task ShowHelpAsync()
		{
			Window dialog = new()
			{
				Title = "Power Engine Help",
				Width = 480,
				SizeToContent = SizeToContent.Height,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			StackPanel panel = new()
			{
				Margin = new Avalonia.Thickness(24),
				Spacing = 8
			};
			// Each entry is appended in the order it is called. A click closes the help dialog
			// before running the action, so the follow-up window is not stacked over the help
			// window.
			Button Help(string text, Func<Task> action)
			{
				Button button = new()
				{
					Content = text
				};
				button.Click += async (_, _) => { dialog.Close(); await action(); };
				panel.Children.Add(button);
				return button;
			}
			Help("Getting Started…", () => DesktopInfo.ShowTextAsync(this, "Getting Started",
				"On each supported target, open Bootsel or Firmware upload, choose the matching uploaded firmware for the backend you want to enable, wait for the device to restart, then choose New edition in Power Engine.\n\nThe firmware upload window automatically covers the selected target; no separate cartridge choice is needed.\n\nChoose Options to select Game storage. Choose Refresh to reload storage and reconnect a response that was interrupted. Choose New edition to add supported games. Titles included with Power Engine are available now. Choose a supported title to add original files you own. You can includeC128 files for Hamsterbacken, MJC's Hamster/Hypra Balls and Hamsterball CEX/CRT when you have the matching Commodore 128 software or ROMs. If you want ROM/SD support, do this before adding games.\n\nPower Engine chooses each original from your selected storage and creates its included generated successor separately. You can remove and reprepare from your preserved originals when you choose. Changing between firmware backends may require preparing the library again. If you have a Firmware Duo, install Firmware on each Pico, choose Bootsel or Firmware upload, select Library A and then Library B; releases use their firmware-encoded libraries without a separate Power Engine choice. Use Repair Library B only when Library A remains current and the second Pico no longer reports its matching library.\n\nThe C128 HamNet drivers are optional. The CP/M utilities, Amiga and Htime run on the plain C128 cartridge. Choose Uninstall HamsterOS in C128 options before cutting the jumper. Cutting the jumper does not remove HamsterOS. To restore HamsterOS later, choose Install HamsterOS in C128 options, then replace the jumper as the current bootstrap or the original R17 resistor.\n\nThe bundled Coleco PiCOLECO (HamNet, FujiNet Control Panel and ColecoVision SGM drivers), A8PICO (Atari 8-bit) and SGMPICO (ColecoVision) backends are prepared.\n\nUse Change game files in the details to add another copy. Choose Check files to verify it. Your previous originals remain remembered until the new choice passes.\n\nChoose More Information before preparing to confirm cartridge use. Backup left unchosen is the default. Side-B copies count as separate titles when you also select Library B games. Choose Show Progress for a detailed countdown and log. Choose Hold to Cancel or Cancel to stop the preparation.\n\nIn File View, click the game icon, then double-click the visible .mpe file to start it. If a notice appears, choose OK, then double-click the .mpe again. Check the Pico display for transfer and file-writing progress. You will hear a beep when the selected title has loaded.\n\nUse C128 options and BASIC commands only for commands accepted by your C128 files. Power Engine stops before unsafe updates and says what to do.\n\nCheck the TeensyROM+ before random tests. Do not power off, remove the cartridge, start a game, change storage, or update prepared games while preparation is setting anything up. The device shows successful storage writes. Listen for the end beep to know whether storage-only preparation or firmware completion finished."));
			Button whatsNew = Help("What's New…", ShowWhatsNewAsync);
			// With unread news, the plain caption is replaced by a horizontal panel that holds the
			// same text plus a badge.
			if (LibraryState?.HasUnreadNews == true)
			{
				whatsNew.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; ((StackPanel)whatsNew.Content).Children.Add(new TextBlock { Text = "What's New…" });
				((StackPanel)whatsNew.Content).Children.Add(LibraryShell.NewsBadge());
			}
			Help("Using Power Engine…", () => DesktopInfo.ShowTextAsync(this, "Using Power Engine",
				"1. Back up important files and save frequently.\n2. Follow the on-device guidance.\n3. Install Firmware and choose Bootsel or Firmware upload before choosing New edition.\n4. Enable and install the optional C128 drivers only when you need ROM/SD support.\n5. Add only original supported files you own.\n6. Check files only when you ask; unchanged files remain current.\n7. Prepare the library.\n8. Complete disk transfers on Atari 8-bit before moving the cartridge.\n9. Prepare changed games again; the old storage remains current until switchover.\n10. Choose the game from Pico. Wait for its loading beep; game startup can continue after it ends."));
			Help("Firmware Setup…", ShowPicoFactorySetupAsync);
			// Three entries appear only when they apply: duo repair when it can be offered, the
			// BOOTSEL guide for matching devices, and space reclaiming on Windows only.
			if (CanOfferDuoPeerRepair()) Help("Repair Library B (keep files)…", ShowDuoPeerRepairAsync);
			Help("PiCOLECO mouse & SGM support…", () => DesktopInfo.ShowTextAsync(this, "PiCOLECO mouse & SGM support", DesktopInfo.PiColecoMouseAndSgmHelp, [("Mouse connection photos", DesktopInfo.PiColecoMousePhotosUrl), ("View the mouse adapter", DesktopInfo.PiColecoMouseAdapterUrl)]));
			if (BootselGuide.AppliesTo(Device)) Help("What is BOOTSEL? See the button…", () => BootselGuide.ShowAsync(this, Device, firmware.SelectedItem as FirmwareOption));
			Help("Cartridge & firmware options…", ShowOptionsAsync);
			if (OperatingSystem.IsWindows()) Help("Reclaim Cartridge Space…", ReclaimAsync);
			Help("Prepare in a Folder…", ExportAsync);
			Help("Open Storage", OpenStorageAsync);
			Help("Activity Log…", ShowActivityLogAsync);
			Help("Firmware Support Reports…", ShowSupportCaptureAsync);
			Help("Report Bug…", () => DesktopInfo.OpenLinkAsync(this, DesktopInfo.BugReportUrl));
			Help("Support JalveTo", () => DesktopInfo.OpenLinkAsync(this, "https://www.patreon.com/c/examplecreator"));
			Help("About Power Engine…", ShowProductAboutAsync);
			// Close does nothing beyond the dialog close that every entry already performs.
			Help("Close", () => Task.CompletedTask);
			dialog.Content = panel;
			await dialog.ShowDialog(this);
		}

		async Task ShowWhatsNewAsync()
		{
			await DesktopInfo.ShowTextAsync(this, "What's New in Power Engine " + DesktopInfo.DisplayVersion, "JalveTo Power Engine for 8-Bits 2.3.19\n\nStreet Fighter II Champion Edition joins the RAD and TeensyROM+ libraries with an updated in-game HUD. Select your original Champion Edition (World 920513) arcade ROM ZIP.\n\nPiCOLECO on ADAM adds HamNet and a FujiNet Control Panel. Keep the matching firmware and HamsterOS together.");
			string previous = controller.Settings.LastReadNewsVersion;
			// The current version is stored with three components as the last read news version.
			// If saving throws, the previous value is restored so memory matches what was
			// persisted, and the error is rethrown.
			controller.Settings.LastReadNewsVersion = DesktopUpdateService.CurrentVersion.ToString(3);
			try
			{
				controller.SaveSettings();
			}
			catch
			{
				controller.Settings.LastReadNewsVersion = previous;
				throw;
			}
			// Re-rendering happens only after a successful save, so the unread-news badge in the
			// library clears.
			RenderLibrary();
		}
}
