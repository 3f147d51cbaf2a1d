/*
 * Routes library actions from the UI to their handlers and runs long work one operation at a time.
 * A cancel request is honored at any point except during a firmware update; every other action is
 * ignored while an operation, update check, storage refresh or file picker is active. WorkAsync
 * owns the shared operation state: it links a token to the window lifetime, bumps the epoch on
 * entry and exit, and in its finally block clears state, applies a deferred device switch,
 * publishes the run report and refreshes storage. It shows the report afterward only for real
 * runs, not previews, while the window is still open.
 */
namespace RenvoNor;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalveTo.DesktopLibrary;

internal sealed partial class DesktopWindow : Window
{
 /// <summary>
 /// Because this is async void, the catch below is what reports failures from any handler through
 /// SetError.
 /// </summary>
 private async void HandleLibraryAction(LibraryAction action)
 {
 try
 {
 if (String.Equals(action.Kind, "cancel", StringComparison.Ordinal))
 {
 if (!(operation is null) &&
 !controller.FirmwareUpdating &&
 !operation.IsCancellationRequested)
 {
 // The source is kept in a local so the status is set only if it is still the current operation
 // after Cancel, since Cancel runs registered callbacks synchronously.
 CancellationTokenSource requested = operation;
 requested.Cancel();
 if (ReferenceEquals(operation, requested))
 SetStatus("Cancelling safely… " +
 "Completed outputs will be kept.");
 }
 return;
 }
 // This guard keeps a second action from starting while other work is still running.
 if (!(operation is null) || checkingUpdates || refreshingStorage ||
 filePicker.IsPicking)
 return;
 switch (action.Kind)
 {
 case "locate":
 await ChooseSourceAsync(Offered(action.GameId));
 break;
 case "check-files":
 await CheckFilesAsync(Offered(action.GameId));
 break;
 case "target":
 SelectTarget(action.GameId);
 break;
 case "include":
 ToggleIncluded(Offered(action.GameId), action.Included);
 break;
 case "destination":
 await ShowOptionsAsync();
 break;
 case "options":
 await ShowOptionsAsync();
 break;
 case "scan":
 await SearchAsync();
 break;
 case "updates":
 if (availableUpdate is null)
 await CheckForUpdatesAsync(false);
 else
 await DownloadUpdateAsync();
 break;
 case "help":
 await ShowHelpAsync();
 break;
 case "support":
 await openWebsite("https://support.example/donate");
 break;
 case "view-log":
 await ShowActivityLogAsync();
 break;
 case "open-report-destination":
 OpenReportDestination();
 break;
 case "prepare":
 ++processingRequests;
 await InstallAsync();
 break;
 case "reveal-files":
 RevealSource(Offered(action.GameId));
 break;
 case "forget-files":
 ForgetSource(Offered(action.GameId));
 break;
 case "discard-pending":
 pendingSources.Remove(SourceKey(Device, Offered(action.GameId).Id));
 sourceCheckErrors.Remove(SourceKey(Device, action.GameId));
 RefreshLibrary();
 SetStatus("Kept the previous game files.");
 break;
 case "game-options":
 await ShowGameOptionsAsync(Offered(action.GameId));
 break;
 case "export":
 await ExportAsync();
 break;
 }
 }
 catch (Exception error)
 {
 SetError(error);
 }
 }

 private async Task OpenStorageAsync()
 {
 CardTarget? target = storage.SelectedItem as CardTarget;
 if (target is null)
 {
 SetStatus("Choose storage first.");
 return;
 }
 try
 {
 ProcessStartInfo start = new ProcessStartInfo(target.Root)
 {
 UseShellExecute = true
 };
 Process.Start(start)?.Dispose();
 }
 catch (Exception error)
 {
 activity.AppendLine(error.ToString());
 await DesktopInfo.ShowTextAsync(this,
 "Open storage",
 target.Root + "\n\n" + error.Message,
 null);
 }
 }

 private async Task WorkAsync(Func<CancellationToken, Task> action,
 PreparationRun? run = null)
 {
 // A call made while an operation is running returns at once without running the action.
 if (operation is not null)
 return;
 preparationProgress = null;
 operation = CancellationTokenSource.CreateLinkedTokenSource(
 lifetime.Token);
 // The epoch is bumped both here and in the finally block, so a value captured during an operation
 // no longer matches once that operation ends.
 ++operationEpoch;
 preparationRun = run;
 SetProgress(null);
 SetBusy(true);
 try
 {
 try
 {
 // Waiting for a background-priority dispatcher pass lets the busy state above be processed before
 // the action starts.
 await Dispatcher.UIThread.InvokeAsync(() => { },
 DispatcherPriority.Background);
 operation.Token.ThrowIfCancellationRequested();
 await action(operation.Token);
 }
 catch (OperationCanceledException)
 {
 SetStatus("Operation cancelled.");
 run?.Cancel("Operation cancelled. " +
 "Review the item results before retrying.");
 }
 catch (OriginalFilesRequiredException error)
 {
 // The failure is recorded against the catalog entry with that id that supports the device; if
 // there is none, the error is still shown and the run fails.
 TitleDefinition? entry = controller.Catalog.FirstOrDefault(item =>
 item.Id == error.EntryId && item.Supports(error.Device));
 if (entry is not null)
 RecordSourceCheckFailure(error.Device,
 entry,
 controller.GetSource(error.Device, entry.Id),
 error);
 SetError(error);
 run?.Fail(error.Message);
 }
 catch (Exception error)
 {
 SetError(error);
 run?.Fail(error.Message);
 }
 }
 finally
 {
 ++operationEpoch;
 operation.Dispose();
 operation = null;
 preparationRun = null;
 scanning = false;
 spacePending = false;
 preparationProgress = null;
 // A device switch requested during the operation is applied here, once no operation is running.
 if (pendingAtariDevice is not null)
 {
 activeDevice = pendingAtariDevice;
 pendingAtariDevice = null;
 CaptureBuiltIns(Device);
 ShowDevice();
 }
 if (run is not null)
 PublishPreparationReport(run);
 try
 {
 await RefreshStorageAsync(lifetime.Token);
 }
 catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
 {
 }
 catch (Exception error)
 {
 SetError(error);
 }
 SetBusy(false);
 RefreshLibrary();
 }
 // Plain work, previews and a closing window return without showing the report.
 if (run is null || preview || lifetime.IsCancellationRequested)
 return;
 await shell.ShowReportAsync();
 }
}
