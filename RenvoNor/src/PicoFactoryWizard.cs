/*
 * A modal window guides the user through erasing and then reflashing each Pico board listed in a
 * recipe, one board at a time. The session object holds the current step and board. AdvanceAsync
 * moves it from board selection through the erase, a wait for the same BOOTSEL drive to return,
 * and the firmware copy, and RenderStep redraws the window after each move. RefreshAsync lists
 * BOOTSEL volumes from the host off the UI thread. The busy, finished and failed flags gate every
 * control through UpdateButtons and block closing while a step runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;

namespace RenvoNor;

internal sealed class PicoFactoryWizard : Window {
    internal const string EraseWarning = "This will erase ALL firmware, games, settings and saves on the cartridge's Pico flash. Back up anything you want to keep first. Your computer and separate SD card will not be erased.";
    /// <summary>
    /// Builds the text shown after the last board: a common reconnect paragraph, then
    /// device-specific guidance, then a closing caveat. The IsAtari check runs first, so the
    /// a5200pico text is used only when IsAtari returns false for that id.
    /// </summary>
    internal static string CompletionInstructions(string device) {
        return "Disconnect USB. For Duo, reconnect the normal USB socket on U1 / Library A after both boards are finished. Close the case and reconnect normal USB storage. " + (DeviceBackends.IsAtari(device) ? "Press Prepare in MPE. It will check the running firmware; a matching cartridge is ready for games. You do not need to confirm BOOTSEL or repeat the installation; do not erase or flash it again." : device == "a5200pico" ? "Reconnect this cartridge without holding BOOTSEL. If TRITARI5200 appears, select it in Power Engine and choose Review & Prepare to verify the firmware. Check this before repeating first-time setup." : "Refresh in MPE to check the running firmware, then prepare your games and HamsterOS.") + "\n\nSending a UF2 and seeing BOOTSEL disappear does not verify the running firmware.";
    }
    private readonly PicoFactorySession session;
    private readonly string payload;
    private readonly IPicoBootselHost host;
    private readonly IPicoFactoryUidReader uidReader;
    private readonly Action<string>? log;
    private readonly TextBlock heading = Text(""), instructions = Text(""), status = Text("");
    private readonly StackPanel boardAccess = new() { Spacing = 10 };
    private readonly CheckBox consent = new() { Content = Text("I understand: erase this cartridge and install fresh firmware.") };
    private readonly ComboBox volumes = new() { PlaceholderText = "Select the board's RPI-RP2 drive", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button refresh = new() { Content = "Refresh BOOTSEL drives" };
    private readonly Button next = new(), close = new() { Content = "Cancel" };
    private readonly List<string> results = [];
    /// <summary>
    /// busy is set while an async step runs. finished is set once the Complete step is rendered.
    /// failed is set when an erase or install step threw; from then on only the close button stays
    /// usable.
    /// </summary>
    private bool busy, finished, failed;

    private static TextBlock Text(string value) => new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
    internal PicoFactoryWizard(string payload, PicoFactoryRecipe recipe,
        IPicoBootselHost host, Action<string>? log, IPicoFactoryUidReader? uidReader = null) {
        this.payload = payload; this.host = host; this.log = log;
        session = new(recipe);
        // The default UID reader reports progress through Dispatcher.UIThread.Post, so its
        // messages reach the status text on the UI thread from whichever thread reports them.
        this.uidReader = uidReader ?? new CheckedPicoFactoryUidReader(payload, message => Dispatcher.UIThread.Post(() => SetStatus(message)));
        Title = "First-time Pico installation"; Width = 680; Height = 800; MinWidth = 480; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(24) };
        StackPanel footer = new() { Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        next.Classes.Add("accent"); footer.Children.Add(close); footer.Children.Add(next);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        StackPanel content = new() { Spacing = 16 };
        heading.FontSize = 23; heading.LineHeight = 32; heading.FontWeight = FontWeight.SemiBold;
        content.Children.Add(heading);
        content.Children.Add(new Border { Background = Brush.Parse("#FFF2E2"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14), Child = Text(EraseWarning) });
        // Any device other than picoleco or ti99 is described as an Atari system.
        string family = recipe.Device == "picoleco" ? "ColecoVision or ADAM"
            : recipe.Device == "ti99" ? "TI" : "Atari";
        boardAccess.Children.Add(Text("Disconnect USB and remove the cartridge from your " + family +
            ". Open the cartridge case to reach the Pico's BOOTSEL button and USB connector, shown below. The case reset button is different."));
        if (recipe.Device == "a8duo")
            boardAccess.Children.Add(Text("Open the case to access both Pico boards. U1 / Library A connects to the external USB socket; U2 / Library B has its own USB connector. Connect one board at a time. MPE will guide you through both."));
        var diagram = BootselGuide.CreateDiagram(340);
        boardAccess.Children.Add(diagram.Item1);
        // The second part of the diagram tuple is disposed on Closed, so it lives exactly as long
        // as the window.
        Closed += (_, _) => diagram.Item2.Dispose();
        content.Children.Add(consent); content.Children.Add(boardAccess); content.Children.Add(instructions); content.Children.Add(volumes);
        content.Children.Add(refresh); content.Children.Add(status);
        Button guide = new() { Content = "More BOOTSEL help…" };
        guide.Click += async (_, _) => await BootselGuide.ShowAsync(this, recipe.Device);
        content.Children.Add(guide);
        root.Children.Add(new ScrollViewer { Content = content, Padding = new Thickness(0, 0, 10, 0),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = root;
        consent.IsCheckedChanged += (_, _) => UpdateButtons();
        volumes.SelectionChanged += (_, _) => UpdateButtons();
        refresh.Click += async (_, _) => await RefreshAsync();
        next.Click += async (_, _) => await AdvanceAsync();
        // The dialog result is the finished flag, so ShowAsync yields true from this button only
        // after every board completed.
        close.Click += (_, _) => Close(finished);
        // Closing is cancelled while a step runs, so the window cannot be dismissed in the middle
        // of a transfer or erase wait.
        Closing += (_, args) => {
            if (busy) { args.Cancel = true; SetStatus("Keep USB connected. Wait for this step to finish before closing."); }
        };
        // The drive list is filled when the window opens rather than in the constructor.
        Opened += async (_, _) => await RefreshAsync();
        RenderStep();
    }

    internal static async Task<bool> ShowAsync(Window owner, string payload,
        PicoFactoryRecipe recipe, Action<string>? log) =>
        await new PicoFactoryWizard(payload, recipe, new NativePicoBootselHost(), log).ShowDialog<bool>(owner);

    private void SetStatus(string message) { status.Text = message; log?.Invoke(message); }
    private void UpdateButtons() {
        refresh.IsEnabled = !busy && !finished && !failed;
        volumes.IsEnabled = !busy && !finished && !failed;
        // Consent can only be changed on the ChooseBoard step; after the first erase it stays
        // checked for the install steps.
        consent.IsEnabled = !busy && !finished && !failed && session.Step == PicoFactoryStep.ChooseBoard;
        // Next needs consent and an actual PicoBootselVolume selection, not just a non-null item.
        next.IsEnabled = !busy && !finished && !failed && consent.IsChecked == true
            && volumes.SelectedItem is PicoBootselVolume;
        close.IsEnabled = !busy;
    }
    private void RenderStep() {
        boardAccess.IsVisible = session.Step == PicoFactoryStep.ChooseBoard;
        if (session.Step == PicoFactoryStep.Complete) {
            finished = true;
            heading.Text = "Firmware sent — reconnect your cartridge";
            instructions.Text = string.Join("\n", results) + "\n\n" + CompletionInstructions(session.Recipe.Device);
            volumes.IsVisible = refresh.IsVisible = next.IsVisible = consent.IsVisible = false;
            close.Content = "Done";
        } else {
            // BoardIndex is zero-based, so the second board of a two-board recipe shows "Label · 2
            // of 2".
            heading.Text = session.Board.Label + " · " + (session.BoardIndex + 1) + " of " + session.Recipe.Boards.Count;
            bool erase = session.Step == PicoFactoryStep.ChooseErasedBoard;
            instructions.Text = erase
                ? "The eraser has returned to BOOTSEL after verifying the erase. Select this SAME board's RPI-RP2 drive again, then choose Install firmware. Keep USB connected."
                : "Connect only " + session.Board.Label + ". Hold the BOOTSEL button shown above, then connect a USB data cable; release it when RPI-RP2 appears. Select that drive below.\n\nMPE will send the eraser directly to this board. Leave USB connected while it erases. Wait for RPI-RP2 to disappear and return; then select it again to install the matching factory firmware.";
            next.Content = erase ? "Install firmware" : "Erase selected board";
            // Clearing the selection forces the user to pick the drive again for each step,
            // because the board re-enumerates between steps.
            volumes.SelectedItem = null;
        }
        UpdateButtons();
    }
    /// <summary>
    /// Returns early when a step runs or the wizard ended. AdvanceAsync clears busy before calling
    /// this for that reason.
    /// </summary>
    private async Task RefreshAsync() {
        if (busy || finished || failed) return;
        busy = true; UpdateButtons();
        try {
            // host.List runs on the thread pool to keep the window responsive. Replacing
            // ItemsSource also drops the old selection, which is cleared explicitly.
            var found = await Task.Run(host.List);
            volumes.ItemsSource = found;
            volumes.SelectedItem = null;
            SetStatus(found.Count == 0
                ? "No BOOTSEL drive found. Hold the Pico's BOOTSEL button while connecting USB, then refresh."
                : "Select the board you connected. Firmware " + session.Recipe.Version + ".");
        } catch (Exception ex) {
            SetStatus("Could not inspect BOOTSEL drives: " + ex.Message);
        } finally {
            busy = false; UpdateButtons();
        }
    }
    /// <summary>
    /// Polls the host every 350 ms for up to four minutes, about 685 attempts. When the session
    /// requires physical identity, it matches only if exactly one BOOTSEL volume is present.
    /// Otherwise it matches by identity, and SingleOrDefault throws if two volumes share that
    /// identity; that exception propagates out.
    /// </summary>
    private async Task<PicoBootselVolume> WaitForReturnAsync(string identity) {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        string? lastError = null;
        while (watch.Elapsed < TimeSpan.FromMinutes(4)) {
            try {
                var volumes = await Task.Run(host.List);
                var match = session.RequiresPhysicalIdentity
                    ? volumes.Count == 1 ? volumes[0] : null
                    : volumes.SingleOrDefault(volume => volume.Identity == identity);
                if (match != null) return match;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException) {
                if (lastError != ex.Message) {
                    lastError = ex.Message;
                    log?.Invoke("Waiting for readable BOOTSEL storage: " + lastError);
                }
            }
            await Task.Delay(350);
        }
        // On timeout, the erase is reported as unconfirmed and the last transient error is
        // appended when there was one.
        throw new IOException("The erased board did not return to readable BOOTSEL storage. Erase completion is unconfirmed. Keep USB connected and check the board. Do not install firmware before the eraser reports completion by returning RPI-RP2."
            + (lastError == null ? "" : "\n" + lastError));
    }
    /// <summary>
    /// The asset bytes are checked against the payload before any copy. BeforeCopyAsync may hand
    /// back a different volume, and that returned volume is the one used for the transfer.
    /// </summary>
    private async Task SendAndWaitForRemovalAsync(PicoBootselVolume volume, PicoFactoryAsset asset, string destination) {
        var bytes = await Task.Run(() => asset.CheckedBytes(payload));
        volume = await PicoFactoryIdentityFlow.BeforeCopyAsync(session, host, uidReader, volume);
        await PicoFactoryTransfer.SendAsync(PicoFactoryIdentityFlow.TransferHost(session, host, uidReader), volume, bytes, destination);
    }
    private async Task AdvanceAsync() {
        // Returns early unless the wizard is idle and a volume is selected. The pattern match also
        // captures the selection before any await.
        if (busy || finished || failed || volumes.SelectedItem is not PicoBootselVolume selected) return;
        busy = true; UpdateButtons();
        try {
            // The selected root is re-inspected, so a board swapped since the last refresh fails
            // here instead of being erased.
            var current = await Task.Run(() => host.Inspect(selected.Root));
            if (current.Identity != selected.Identity)
                throw new IOException("The selected board changed. Refresh and select it again.");
            // Erase path: begin the erase, copy the eraser, wait for the drive to come back, then
            // confirm it is the same board.
            if (session.Step == PicoFactoryStep.ChooseBoard) {
                current = await PicoFactoryIdentityFlow.BeginEraseAsync(session, host,
                    uidReader, current, consent.IsChecked == true);
                boardAccess.IsVisible = false;
                instructions.Text = "Keep USB connected. Do not press BOOTSEL or reset during erasing. Wait for this board to return to RPI-RP2 before selecting it again.";
                SetStatus("Erasing " + session.Board.Label + ". Keep USB connected; do not press BOOTSEL or reset while waiting…");
                await SendAndWaitForRemovalAsync(current, session.Recipe.Eraser, "MPE-ERASE.uf2");
                // The session is told the eraser disconnected before waiting, so a failure during
                // the wait leaves it in a mid-erase step and marks the wizard failed.
                session.EraserDisconnected();
                SetStatus("Waiting for the same board to return after the full erase and verification. Keep USB connected…");
                // The wait uses the identity captured before the erase, matching the returned
                // drive to the board that was erased.
                current = await WaitForReturnAsync(current.Identity);
                await PicoFactoryIdentityFlow.ConfirmReturnAsync(session, host, uidReader, current);
                SetStatus("Erase completed. Select this board's RPI-RP2 drive again to install firmware.");
            } else {
                // Install path: copy the board's firmware, record a result line, then advance to
                // the next board or to Complete.
                current = await PicoFactoryIdentityFlow.BeginFirmwareAsync(session, host, uidReader, current);
                string label = session.Board.Label;
                SetStatus("Sending factory firmware " + session.Recipe.Version + " to " + label + ". Keep USB connected…");
                await SendAndWaitForRemovalAsync(current, session.Board.Firmware, "MPE-INSTALL.uf2");
                // These lines are joined into the completion text, one per board.
                results.Add(label + ": erase verified by BOOTSEL return; factory firmware sent.");
                session.FirmwareDisconnected();
                SetStatus(session.Step == PicoFactoryStep.Complete
                    ? "Factory files sent. Refresh normal storage to verify the running firmware."
                    : "First board finished. Disconnect its USB cable, then connect the other board.");
            }
            RenderStep();
            // busy is cleared before RefreshAsync because RefreshAsync ignores calls while busy.
            // The drive list is reloaded only when more steps remain.
            if (!finished) { busy = false; await RefreshAsync(); }
        } catch (Exception ex) {
            log?.Invoke(ex.ToString());
            // failed is set only when the exception left the session in Erasing or Installing.
            // Errors on the choose steps, such as a changed board, leave the wizard retryable.
            failed = session.Step is PicoFactoryStep.Erasing or PicoFactoryStep.Installing;
            SetStatus(ex.Message + (failed ? "\nSetup stopped. Close this window and restart setup when the board is ready." : ""));
        } finally { busy = false; UpdateButtons(); }
    }
}
