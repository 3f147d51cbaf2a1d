/*
 * Runs a modal window that walks the user through reflashing the second Pico (U2 / Library B)
 * while keeping the cartridge's files. Four flags (busy, submitted, failed, verified) drive every
 * button through UpdateButtons. Opening the window lists BOOTSEL drives. A ticked consent box plus
 * one chosen drive enables RepairAsync, which passes the earlier normal-USB proof, the drive and
 * the firmware to the repair coordinator. After a confirmed transfer, VerifyAsync reconnects
 * normal USB, checks that it is the same cartridge and both running firmware images, and the
 * dialog then returns true.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System.IO;
using System.IO.Compression;

namespace RenvoNor;

/// <summary>
/// Recovery for the second Pico (Library B) of a paired cartridge. The user exposes that Pico's
/// BOOTSEL volume and confirms its socket, the checked Library B firmware is sent without an
/// eraser, and normal USB and the running firmware are re-read before the repair counts as verified.
/// </summary>
internal sealed class PicoDuoPeerRepairWizard : Window
{
    private readonly IPicoBootselHost bootsel;
    private readonly IAtariFirmwareUsbHost normalHost;
    /// <summary>
    /// Proof of the cartridge's normal-USB state captured before this window opened; both the
    /// coordinator and the final post-repair check compare against it.
    /// </summary>
    private readonly PicoDuoPeerRepairNormalProof before;
    private readonly PicoDuoPeerCheckedTool tool;
    private readonly byte[] firmware;
    private readonly string cardIdentity;
    private readonly string usbIdentity;
    private readonly Action<string>? log;
    /// <summary>
    /// Linked to the caller's token and cancelled when the window closes, so background work stops
    /// if either ends.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock instructions = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 22 };
    private readonly CheckBox consent = new()
    {
        Content = Text("I disconnected the cartridge from the Atari and connected my USB cable directly to U2 / Library B, not U1 / Library A."),
    };
    private readonly ComboBox volumes = new() { PlaceholderText = "Select U2 / Library B's RPI-RP2 drive", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button refresh = new() { Content = "Refresh BOOTSEL drives" };
    private readonly Button repair = new() { Content = "Repair Library B (keep files)" };
    private readonly Button verify = new() { Content = "Verify normal USB", IsVisible = false };
    private readonly Button close = new() { Content = "Cancel" };
    /// <summary>
    /// Set while any step runs; it disables the controls and blocks closing the window so USB is
    /// not disturbed mid-step.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True once the transfer is confirmed; the window then switches from the repair phase to the
    /// verify phase for good.
    /// </summary>
    private bool submitted;
    private bool verified;
    /// <summary>
    /// Set by any repair error or cancellation and never cleared here, so after a failure the
    /// window can only be closed.
    /// </summary>
    private bool failed;

    /// <summary>
    /// Shared wrapping text style for the body paragraphs and the consent label.
    /// </summary>
    static TextBlock Text(string value) => new() { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 22 };

    private PicoDuoPeerRepairWizard(PicoDuoPeerRepairNormalProof before, PicoDuoPeerCheckedTool tool, byte[] firmware,
        string cardIdentity, string usbIdentity, IPicoBootselHost bootsel, IAtariFirmwareUsbHost normalHost,
        Action<string>? log, CancellationToken cancel)
    {
        this.before = before;
        this.tool = tool;
        this.firmware = firmware;
        this.cardIdentity = cardIdentity;
        this.usbIdentity = usbIdentity;
        this.bootsel = bootsel;
        this.normalHost = normalHost;
        this.log = log;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        Title = "Repair Library B — keep cartridge files";
        Width = 650;
        Height = 680;
        MinWidth = 460;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Avalonia.Thickness(24) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 20, 0, 0) };
        repair.Classes.Add("accent");
        verify.Classes.Add("accent");
        actions.Children.Add(close);
        actions.Children.Add(repair);
        actions.Children.Add(verify);
        DockPanel.SetDock(actions, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(actions);

        var content = new StackPanel { Spacing = 16 };
        content.Children.Add(new TextBlock { Text = "Repair the second Pico only", FontSize = 23, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        content.Children.Add(Text("This repair keeps the cartridge filesystem, games, settings and saves. It installs the checked Library B firmware without running an eraser. It applies only to the verified A65 and older Library B pair."));
        instructions.Text =
            "Normal USB storage has been safely released. Disconnect its USB cable and remove the cartridge from the Atari. Open the case to reach U2 / Library B's own USB connector. U1 / Library A connects to the external USB socket and must not be selected.\n\n" +
            "Hold U2's BOOTSEL button while connecting its USB socket to the computer. Release the button when RPI-RP2 appears. Connect only one Pico in BOOTSEL mode. The case reset button is different.";
        content.Children.Add(instructions);
        content.Children.Add(new Border
        {
            Background = Avalonia.Media.Brush.Parse("#EDF5F0"), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(14),
            Child = Text("Power Engine checks the connected board before writing. The board must be Library B; connecting Library A will stop the repair."),
        });
        content.Children.Add(consent);
        content.Children.Add(volumes);
        content.Children.Add(refresh);
        content.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = root;

        // Consent and drive selection both feed the repair button's enabled state, so each change
        // re-evaluates it.
        consent.IsCheckedChanged += delegate { UpdateButtons(); };
        volumes.SelectionChanged += delegate { UpdateButtons(); };
        refresh.Click += async delegate { await RefreshAsync(); };
        repair.Click += async delegate { await RepairAsync(); };
        verify.Click += async delegate { await VerifyAsync(); };
        // The dialog result is the verified flag, so cancelling or closing before verification
        // yields false.
        close.Click += delegate { if (!busy) Close(verified); };
        // Refuses to close while a step runs and tells the user why, instead of silently ignoring
        // the request.
        Closing += (_, args) => { if (busy) { args.Cancel = true; SetStatus("Keep USB connected until this step finishes."); } };
        // Since Closing blocks closure while busy, this normally runs with no step in flight; it
        // cancels before disposing so linked work observes the cancellation.
        Closed += delegate { lifetime.Cancel(); lifetime.Dispose(); };
        Opened += async delegate { await RefreshAsync(); };
        UpdateButtons();
    }

    /// <summary>
    /// Resolves to true only after VerifyAsync succeeded and the user closed with Done; any other
    /// close gives false.
    /// </summary>
    internal static Task<bool> ShowAsync(Window owner, PicoDuoPeerRepairNormalProof before, PicoDuoPeerCheckedTool tool,
        byte[] firmware, string cardIdentity, string usbIdentity, IPicoBootselHost bootsel, IAtariFirmwareUsbHost normalHost,
        Action<string>? log, CancellationToken cancel) =>
        new PicoDuoPeerRepairWizard(before, tool, firmware, cardIdentity, usbIdentity, bootsel, normalHost, log, cancel).ShowDialog<bool>(owner);

    /// <summary>
    /// Posted to the UI thread because VerifyAsync reports from inside Task.Run; each message is
    /// also forwarded to the optional log.
    /// </summary>
    private void SetStatus(string message) => Avalonia.Threading.Dispatcher.UIThread.Post(delegate { status.Text = message; log?.Invoke(message); });

    /// <summary>
    /// Example: before submission, with consent ticked, a drive selected and nothing running,
    /// Repair is enabled. After submission, Repair, Refresh, the drive list and consent are hidden,
    /// Verify shows until verified, and Close reads Cancel, then Close, then Done.
    /// </summary>
    private void UpdateButtons()
    {
        repair.IsVisible = !submitted;
        repair.IsEnabled = !busy && !failed && !submitted && consent.IsChecked == true && volumes.SelectedItem is PicoBootselVolume;
        refresh.IsVisible = volumes.IsVisible = consent.IsVisible = !submitted;
        refresh.IsEnabled = volumes.IsEnabled = consent.IsEnabled = !busy && !failed;
        verify.IsVisible = submitted && !verified;
        verify.IsEnabled = !busy && !verified;
        close.IsEnabled = !busy;
        close.Content = verified ? "Done" : submitted ? "Close" : "Cancel";
    }

    private async Task RefreshAsync()
    {
        if (busy || submitted || failed) return;
        busy = true;
        UpdateButtons();
        try
        {
            // Listing drives touches the file system, so it runs off the UI thread.
            var loaded = await Task.Run(() => bootsel.List(), lifetime.Token);
            volumes.ItemsSource = loaded;
            // Clearing the selection after every refresh forces the user to pick the U2 drive
            // again explicitly.
            volumes.SelectedItem = null;
            // The message depends on the count: one drive asks the user to select it, none asks
            // them to reconnect with BOOTSEL held, and more than one asks them to disconnect the
            // others.
            SetStatus(loaded.Count == 1 ? "Select the U2 board you connected, then confirm the socket above." :
                loaded.Count == 0 ? "No BOOTSEL drive found. Connect U2 while holding its BOOTSEL button, then refresh." :
                "Disconnect other BOOTSEL boards. This repair requires one connected board.");
        }
        catch (Exception error) { SetStatus("Could not inspect BOOTSEL drives: " + error.Message); }
        finally { busy = false; UpdateButtons(); }
    }

    private async Task RepairAsync()
    {
        // The consent box and drive are re-checked here even though the button gating already
        // requires them.
        if (busy || submitted || failed || consent.IsChecked != true || volumes.SelectedItem is not PicoBootselVolume target) return;
        busy = true;
        UpdateButtons();
        try
        {
            SetStatus("Reading and checking Library B before repair. Keep USB connected…");
            // Each attempt gets its own evidence folder under the settings directory's Repairs
            // folder; the "N" format gives 32 hex digits without hyphens.
            var repairsRoot = FileIntegrity.ChildPath(SettingsStore.DirectoryPath, "Repairs");
            Directory.CreateDirectory(repairsRoot);
            var evidenceRoot = FileIntegrity.ChildPath(repairsRoot, "duo-b-" + Guid.NewGuid().ToString("N"));
            var firmwareRead = new NativePicoDuoPeerReadback(bootsel, tool, evidenceRoot);
            var submission = await new PicoDuoPeerRepairCoordinator(bootsel, firmwareRead).RepairAsync(
                before, target, firmware, consent.IsChecked == true, lifetime.Token);
            // Acceptance needs both a sent UF2 and an observed BOOTSEL disappearance. A result
            // that already reports the firmware as verified is rejected as well, since only
            // VerifyAsync sets that state here.
            if (!submission.Uf2Submitted || !submission.BootselDisappearanceObserved || submission.FirmwareVerified)
                throw new IOException("The Library B transfer was not confirmed.");
            // Set only after the check above, so a rejected transfer lands in the failure path and
            // never in the verify phase.
            submitted = true;
            instructions.Text =
                "The Library B firmware was sent. Disconnect U2's USB cable, then reconnect the cartridge's normal USB through U1 / Library A. Leave Atari power disconnected.\n\n" +
                "Choose Verify normal USB below. Sending the UF2 or seeing RPI-RP2 disappear does not verify the running firmware.";
            SetStatus("Firmware sent. Reconnect normal USB through U1 / Library A, then verify.");
        }
        catch (OperationCanceledException)
        {
            failed = true;
            SetStatus("Repair cancelled. Reconnect normal USB through U1 / Library A and refresh before continuing.");
        }
        catch (Exception error)
        {
            failed = true;
            SetStatus("Library B repair stopped: " + error.Message + " Reconnect normal USB through U1 / Library A and refresh before another attempt.");
        }
        finally { busy = false; UpdateButtons(); }
    }

    private async Task VerifyAsync()
    {
        // VerifyAsync never sets failed, so a failed verification leaves Verify enabled and can be
        // retried without resending firmware.
        if (busy || !submitted || verified) return;
        busy = true;
        UpdateButtons();
        try
        {
            SetStatus("Checking the same cartridge and both running firmware images…");
            await Task.Run(delegate
            {
                var normal = normalHost.Reconnect(usbIdentity, lifetime.Token);
                // The reconnected device must report the same USB identity captured before the
                // repair.
                if (normal == null || normal.UsbIdentity != usbIdentity) throw new IOException("The normal U1 / Library A USB connection was not found.");
                var card = normalHost.FindVolume(cardIdentity, usbIdentity, lifetime.Token);
                // Storage must return under the original card identity, which ties the result to
                // the same cartridge.
                if (card == null) throw new IOException("The original cartridge's normal USB storage has not returned.");
                // Storage is checked before and again after the firmware queries, so both calls
                // must pass.
                normalHost.Verify(card.Root, card.Identity, "a8duo");
                using (var connection = normalHost.Open(normal))
                {
                    var running = AtariFirmwareUsb.ParseReply(connection.Query("INFO", AtariFirmwareUsb.InfoTimeoutMilliseconds, lifetime.Token), normal.PortName);
                    // MEDIA uses a fixed 2500 ms timeout, while INFO uses the shared info timeout.
                    var media = connection.Query("MEDIA", 2500, lifetime.Token);
                    // Compares the running INFO reply and the MEDIA reply against the pre-repair
                    // proof and throws on mismatch.
                    PicoDuoPeerRepairPostState.Verify(before, running, media);
                    normalHost.Verify(card.Root, card.Identity, "a8duo");
                }
            }, lifetime.Token);
            // Reached only if nothing above threw; the dialog can now close with true.
            verified = true;
            instructions.Text = "Library B repair is verified. Both running firmware images and normal storage are ready. Close this window, refresh, then choose Prepare for the selected paired firmware.\n\nIf Power Engine still requests one-time pair setup, contact support. This repair does not confirm or replace that setup.";
            SetStatus("Preserving Library B repair verified. Cartridge files were kept.");
        }
        catch (Exception error)
        {
            // Leaves submitted set and verified false, so the Verify button stays available for
            // another try.
            SetStatus("Verification is incomplete: " + error.Message + " No firmware is resent. Check normal USB and choose Verify again.");
        }
        finally { busy = false; UpdateButtons(); }
    }
}
