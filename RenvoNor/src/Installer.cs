/*
 * Builds a help window that guides a user through putting a Pico-based cartridge into BOOTSEL mode
 * and installing its factory firmware, and identifies removable storage volumes on macOS, handing
 * Windows to WindowsCardDiscovery. BootselGuide assembles per-device text from FilesFor, StepsFor
 * and LaterFor into a scrollable window with an embedded diagram bitmap, and ties the bitmap's
 * disposal to the window's Closed event. BootselGuideChecks runs self-tests against those windows
 * and strings, and BootselGuidePreview renders one window offscreen to an image file plus a JSON
 * layout sidecar. CardDiscovery runs diskutil on a /Volumes mount, flattens its plist into a
 * dictionary and derives a CardTarget whose Identity Verify later compares to detect that the
 * selected storage changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;

namespace RenvoNor;

internal static class BootselGuide
{
    /// <summary>
    /// Opened from the window's "Open website guide" button.
    /// </summary>
    internal const string Website = "https://vendor.example/support/game-compilers#bootsel";
    /// <summary>
    /// Must match the manifest resource name of the embedded diagram; BootselGuideChecks looks the
    /// image up under the same literal name.
    /// </summary>
    internal const string Resource = "pico-bootsel-button.png";

    /// <summary>
    /// The guide is offered exactly where DeviceBackends treats the device as Pico-based;
    /// BootselGuideChecks requires this equality for every device.
    /// </summary>
    internal static bool AppliesTo(string device) => DeviceBackends.IsPico(device);
    /// <summary>
    /// True for a report read live over USB from an identified Atari cartridge whose firmware (and
    /// Duo peer) is settled: its running state is known without reading the card again.
    /// </summary>
    internal static bool Preparationless(FirmwareReport? report) =>
        AppController.IdentifiedAtariTarget(report).Length > 0 &&
        report!.Get("RecoveryState") is "ready" or "normal" or "committed" &&
        (report.Get("Platform") != "a8duo" || report.Get("PeerState") is "ready" or "normal" or "committed");
    /// <summary>
    /// Only these five device ids have file text. Any other id throws ArgumentException, and
    /// CreateWindow would surface that after its own AppliesTo check passes.
    /// </summary>
    internal static string FilesFor(string device) => device switch
    {
        "a8pico" => "A8PicoCart / Solo: A8PicoCart-MPE.uf2",
        "a8duo" => "U1 / Library A: A8PicoDuo-A.uf2\nU2 / Library B: A8PicoDuo-B.uf2\nUse the matching pair, one board and one USB cable at a time. U1/A connects to the Atari bus and external USB socket; U2/B is the second board.",
        "ti99" => "PicoPEB: AGI-PICO/PICOPEB-INSTALL.uf2",
        "picoleco" => "PiCOLECO: MPE.uf2",
        "a5200pico" => "A5200Pico: matching 16 MB factory firmware",
        _ => throw new ArgumentException("Choose an A8PicoCart, A8PicoDuo, PicoPEB or PiCOLECO cartridge.")
    };

    internal static string StepsFor(string device)
    {
        // The 5200 and ColecoVision ids are tested before IsAtari so their specific console names
        // take precedence. Any other Atari device gets "Atari", and every remaining device gets
        // "TI".
        string home = device == "a5200pico" ? "Atari 5200" : device == "picoleco" ? "ColecoVision or ADAM" : DeviceBackends.IsAtari(device) ? "Atari" : "TI";
        // BootselGuideChecks looks for the substrings "Hold BOOTSEL, then connect" and "USB data
        // cable" in step 3, so rewording that step makes Run fail. The ending of step 5 is chosen
        // by IsAtari first, then 5200, then PiCOLECO, with the SD-card text as the fallback.
        return "1. Open Help → Firmware Setup or Cartridge & firmware options → First-time install / erase cartridge in MPE. Read the erase warning and back up anything you want to keep. First-time setup erases all firmware, games, settings and saves on the Pico flash.\n\n"
               + $"2. Disconnect USB and remove the cartridge from the {home}. With all power disconnected, open the case only if needed to reach the Pico's BOOTSEL button. Connect one board at a time.\n\n3. Hold BOOTSEL, then connect that Pico to your PC or Mac with a USB data cable. Release the button when RPI-RP2 appears. This installer supports the RP2040 boards used by these cartridges.\n\n"
                + "4. Select the RPI-RP2 drive in MPE and choose Erase selected board. MPE sends its built-in eraser directly. Keep USB connected and wait for RPI-RP2 to disappear and return after the full erase and verification. Select that SAME board again, then choose Install firmware. MPE sends the matching factory firmware directly; the drive disappears as the Pico restarts.\n\n"
                + $"{(device == "a8duo" ? "5. Repeat for the second board using its matching firmware file. " : "5. ")}Disconnect USB before closing the case and reconnecting your cartridge."
                + (DeviceBackends.IsAtari(device) ? " Reconnect normal USB storage, refresh, and confirm the completed BOOTSEL installation. MPE checks the running firmware before preparing your library." : device == "a5200pico" ? " Reconnect normal TRITARI5200 USB storage and refresh before preparing your library." : device == "picoleco" ? " Reconnect normal PiCOLECO USB storage and refresh before preparing your library." : " Prepare the SD card after firmware setup. Preparing the SD card alone does not flash the Pico.");
    }

    internal static string LaterFor(string device)
    {
        // The three explicit branches cover 5200, PiCOLECO and TI; every other device, including
        // a8pico and a8duo, gets the generic USB-updater text.
        if (device == "a5200pico") return "For Atari 5200 with the 16 MB purple RP2040 A5200Pico cartridge. Remove the cartridge from the console before connecting USB. Choose its normal TRITARI5200 storage in MPE. Tritari is the resident launcher. Doom and OutRun are separate .MPE games opened from Tritari. Use Review & Prepare to install the selected games and matching firmware. Keep USB connected while MPE safely ejects the cartridge and verifies its running version after it returns. First installation uses Help → Firmware Setup and the matching BOOTSEL factory image.";
        if (device == "picoleco") return "PiCOLECO firmware uses the guided BOOTSEL installer. Back up your cartridge library first. Do not copy MPE.uf2 onto normal PiCOLECO storage.";
        if (device == "ti99") return "Later PicoPEB updates use the prepared PICOPEB-UPDATE.MHU on the SD card at TI power-on. Keep power on until the update finishes.";
        return "After the matching full firmware is installed and confirmed, compatible routine updates use MPE's USB updater or the FIRMWARE.UPD file on normal cartridge storage. You normally keep the case closed. Follow MPE's update instructions and keep power connected until verification finishes.";
    }

    /// <summary>
    /// Line height is 1.5 times the font size, so size 14 gives 21. Wrapping lets text reflow,
    /// because the window's ScrollViewer disables horizontal scrolling.
    /// </summary>
    static TextBlock Text(string text, double size = 14, bool bold = false) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5
    };

    /// <summary>
    /// Returns the Bitmap alongside the Border because the caller is responsible for disposing it.
    /// The height keeps the diagram's 426×230 pixel ratio: the default width 426 gives height 230,
    /// and width 213 gives 115. A missing resource throws InvalidDataException.
    /// </summary>
    internal static (Border Border, Bitmap Bitmap) CreateDiagram(double width = 426)
    {
        // The stream is disposed when the method returns, after the Bitmap has been constructed
        // from it.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)
            ?? throw new InvalidDataException("The BOOTSEL button diagram is missing.");
        var bitmap = new Bitmap(stream);
        var image = new Image
        {
            Source = bitmap, MaxWidth = width, Height = width * 230.0 / 426.0,
            Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center
        };
        // Gives screen readers a description, because the image carries the only indication of
        // where the button is.
        Avalonia.Automation.AutomationProperties.SetName(image, "Red arrow pointing to the BOOTSEL button near the Pico USB connector");
        var border = new Border { Background = Brushes.White, Padding = new Thickness(8), Child = image };
        return (border, bitmap);
    }

    /// <summary>
    /// Throws for non-Pico devices. The returned window owns the diagram bitmap until it closes.
    /// </summary>
    internal static Window CreateWindow(string device, FirmwareOption? option = null)
    {
        if (!AppliesTo(device)) throw new ArgumentException("Choose a Pico-based cartridge for the BOOTSEL guide.");
        var window = new Window
        {
            Title = "BOOTSEL: the button inside your cartridge", Width = 720, Height = 760,
            MinWidth = 440, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(24) };
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var site = new Button { Content = "Open website guide", Margin = new Thickness(0, 0, 12, 0) };
        // The owner window is passed so the link helper can relate any prompt or error to this
        // dialog.
        site.Click += async (_, _) => await DesktopInfo.OpenLinkAsync(window, Website);
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(site);
        buttons.Children.Add(close);
        // The buttons are docked to the bottom and added before the scroller. This matters because
        // a DockPanel's last child fills the remaining space, so the scroller takes the rest and
        // the buttons stay visible however small the window is.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(Text("What is BOOTSEL?", 26, true));
        content.Children.Add(Text("BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access."));
        var diagram = CreateDiagram();
        content.Children.Add(diagram.Border);
        content.Children.Add(Text("Find this button on the Pico board inside your cartridge. The ordinary case reset button does not enter BOOTSEL mode.", 13));
        content.Children.Add(Text("First installation", 19, true));
        content.Children.Add(Text(FilesFor(device), 14, true));
        content.Children.Add(Text(StepsFor(device)));
        content.Children.Add(Text("Later updates: normally keep the case closed", 19, true));
        content.Children.Add(Text(LaterFor(device)));
        content.Children.Add(Text("BOOTSEL remains available for recovery. If no firmware drive appears, check that your cable carries data and hold the Pico's button before connecting USB. Do not use a firmware file intended for another cartridge or board."));
        if (device == "a8duo")
            content.Children.Add(Text("First-time setup erases and installs both Pico boards separately. Back up your Duo library first. Routine firmware updates keep your library and do not use the eraser."));
        // The detailed instructions appear only when a firmware option is supplied;
        // BootselGuideChecks creates windows without one.
        if (option != null)
        {
            content.Children.Add(new Expander
            {
                Header = "Detailed firmware instructions",
                Content = Text(DesktopInfo.SetupInstructions(option))
            });
        }

        // With horizontal scrolling disabled, the content width is constrained, which forces the
        // TextBlocks to wrap. BootselGuideChecks requires exactly one ScrollViewer.
        var scroller = new ScrollViewer
        {
            Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        root.Children.Add(scroller);
        window.Content = root;
        // Releases the decoded diagram when the window closes, whether it was shown as a dialog or
        // only created and closed, as in the checks.
        window.Closed += (_, _) => diagram.Bitmap.Dispose();
        return window;
    }

    internal static async Task ShowAsync(Window owner, string device, FirmwareOption? option = null)
    {
        // Completes only after the modal dialog has been closed.
        await CreateWindow(device, option).ShowDialog(owner);
    }

    internal static Task ShowFirmwareSetupAsync(Window owner, string device, FirmwareOption option)
    {
        // Non-Pico devices get a plain text dialog containing the same setup instructions instead
        // of the BOOTSEL window.
        return (AppliesTo(device)
            ? ShowAsync(owner, device, option)
            : DesktopInfo.ShowTextAsync(owner, "Firmware setup", DesktopInfo.SetupInstructions(option),
                [("Setup & editions", "https://vendor.example/support/game-compilers#mpe-setup")]));
    }
}

/// <summary>
/// Self-tests that throw InvalidDataException with the message of the first requirement that fails.
/// </summary>
internal static class BootselGuideChecks
{
    internal static void Run()
    {
        static void Require(bool ok, string message)
        {
            if (!ok) throw new InvalidDataException(message);
        }

        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("pico-bootsel-button.png")
            ?? throw new InvalidDataException("BOOTSEL diagram must be embedded for offline help.");
        // Compares the SHA-256 of the embedded diagram bytes with a pinned lowercase hex digest,
        // so any change to the image file fails the check.
        Require(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == "0ad4a1468eab0768bbd75ec776c9cb2f2f8e148f820d25ce08da8ff8f8b92dfb",
            "Keep the user-supplied BOOTSEL diagram unchanged.");
        // Every device must agree between AppliesTo and IsPico; only Pico devices go on to build
        // and inspect a window.
        foreach (var device in DeviceBackends.Devices)
        {
            Require(BootselGuide.AppliesTo(device) == DeviceBackends.IsPico(device), "Only Pico-based cartridges should offer BOOTSEL help.");
            if (!BootselGuide.AppliesTo(device)) continue;
            var window = BootselGuide.CreateWindow(device);
            // Single() throws if the window holds zero Images or more than one, so adding another
            // Image to the guide breaks this check.
            var image = window.GetLogicalDescendants().OfType<Image>().Single();
            // The decoded bitmap must be exactly 426×230 pixels, the size CreateDiagram's aspect
            // ratio assumes.
            Require(image.Source is Bitmap bitmap && bitmap.PixelSize.Width == 426 && bitmap.PixelSize.Height == 230,
                "The actual guide must display the complete button diagram.");
            Require(window.GetLogicalDescendants().OfType<ScrollViewer>().Count() == 1, "Firmware instructions must remain scrollable in a small window.");
            // The buttons must be exactly these two, in this order; adding any action button fails
            // the check.
            Require(window.GetLogicalDescendants().OfType<Button>().Select(button => button.Content?.ToString()).SequenceEqual(new[] { "Open website guide", "Close" }),
                "Reading BOOTSEL help must not offer an install or confirmation action.");
            Require(BootselGuide.StepsFor(device).Contains("Hold BOOTSEL, then connect") && BootselGuide.StepsFor(device).Contains("USB data cable"),
                "First-install instructions must preserve the button-before-USB sequence.");
            if (device == "a8duo")
            {
                Require(BootselGuide.FilesFor(device).Contains("A8PicoDuo-A.uf2") && BootselGuide.FilesFor(device).Contains("A8PicoDuo-B.uf2") && !BootselGuide.FilesFor(device).Contains("A8PicoCart-MPE.uf2"),
                    "Duo must show its two matching board images, without substituting Solo firmware.");
            }
            if (device == "ti99")
            {
                // TI text must name the install image and must not contain the Atari confirmation
                // wording.
                Require(BootselGuide.FilesFor(device).Contains("PICOPEB-INSTALL.uf2") && !BootselGuide.StepsFor(device).Contains("Confirm BOOTSEL"),
                    "PicoPEB instructions must not request Atari protected-startup confirmation.");
            }
            // Closing the window also disposes its diagram bitmap through the Closed handler.
            window.Close();
        }
    }
}

internal static class BootselGuidePreview
{
    /// <summary>
    /// Returns 0 after writing both files. Exceptions propagate to the caller, but only after the
    /// finally block has closed the window.
    /// </summary>
    internal static int Render(string file, string device, int width, int height)
    {
        var window = BootselGuide.CreateWindow(device);
        window.Width = width;
        window.Height = height;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is placed far off-screen, with no decorations, taskbar entry or activation,
        // so it can be shown for rendering without appearing to the user.
        window.Position = new PixelPoint(-32000, -32000);
        window.SystemDecorations = SystemDecorations.None;

        try
        {
            // The window is shown and laid out at exactly the requested size, then queued
            // dispatcher work is run so the layout has settled before capture.
            window.Show();
            window.Measure(new Size(width, height));
            window.Arrange(new Rect(0, 0, width, height));
            window.UpdateLayout();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            // The output of this first render is discarded. Dispatcher jobs and a further layout
            // pass run before the second render, which is the one that is saved.
            using (var surface = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
                surface.Render(window);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // GetFullPath guarantees a directory part even for a bare file name: "shot.png"
            // resolves under the current directory, and that directory is created if it is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
            bitmap.Render(window);
            bitmap.Save(file);
            var layout = new { ok = true, kind = "bootsel", device, width, height, diagram = "pico-bootsel-button.png", firmware = BootselGuide.FilesFor(device), selected = false };
            // The sidecar sits next to the image with its extension replaced, so "out/a8pico.png"
            // gets "out/a8pico.layout.json". The same JSON is also written to standard output.
            File.WriteAllText(Path.ChangeExtension(file, ".layout.json"), JsonSerializer.Serialize(layout));
            Console.WriteLine(JsonSerializer.Serialize(layout));
            return 0;
        }
        finally
        {
            window.Close();
        }
    }
}

internal static class CardDiscovery
{
    /// <summary>
    /// Matches the drive label a Pico presents in BOOTSEL mode, ignoring case.
    /// </summary>
    internal static bool IsBootselStorage(string label) => string.Equals(label, "RPI-RP2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the top-level dict of a plist as alternating key and value elements. A &lt;true/&gt;
    /// or &lt;false/&gt; value has no text, so its element name becomes the value:
    /// &lt;key&gt;WritableVolume&lt;/key&gt;&lt;true/&gt; gives "true", and
    /// &lt;integer&gt;42&lt;/integer&gt; gives "42". A trailing unpaired element is ignored, a
    /// non-key in a key position throws IOException, and a duplicate key throws from
    /// Dictionary.Add.
    /// </summary>
    internal static Dictionary<string, string> ParseInfo(string xml)
    {
        XElement[] values = XDocument.Parse(xml).Root?.Element("dict")?.Elements().ToArray()
            ?? throw new IOException("Storage information is unavailable.");
        var info = new Dictionary<string, string>();
        for (var i = 0; i + 1 < values.Length; i += 2)
        {
            if (values[i].Name != "key") throw new IOException("Invalid storage information.");
            info.Add(values[i].Value, values[i + 1].Name.LocalName is "true" or "false" ? values[i + 1].Name.LocalName : values[i + 1].Value);
        }
        return info;
    }

    internal static CardTarget Describe(string root)
    {
        // Only Windows and macOS are handled; every other OS throws.
        if (OperatingSystem.IsWindows()) return WindowsCardDiscovery.Describe(root);
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Storage setup in this desktop build requires macOS.");
        root = Path.GetFullPath(root).TrimEnd('/');
        // The volume must be a direct child of /Volumes: "/Volumes/CARD" passes, while
        // "/Volumes/CARD/x" fails. Substring(9) skips the nine characters of "/Volumes/", and a
        // bare "/Volumes/" becomes "/Volumes" after trimming and fails StartsWith.
        if (!root.StartsWith("/Volumes/", StringComparison.Ordinal) || root.Substring(9).Contains('/'))
            throw new IOException("Select a mounted SD card or cartridge volume.");
        FileIntegrity.RejectLinks(root, root);
        var start = new ProcessStartInfo("/usr/sbin/diskutil") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each argument separately, so volume names that contain spaces need
        // no quoting.
        foreach (string argument in new[] { "info", "-plist", root }) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException("Storage information is unavailable.");
        // Both pipes are drained concurrently before waiting, so a child that fills one pipe
        // cannot block while the other is being read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        // After 10 seconds the whole process tree is killed, and the selection fails with a
        // timeout.
        if (!process.WaitForExit(10_000)) { process.Kill(true); throw new IOException("Storage information timed out."); }
        if (process.ExitCode != 0) throw new IOException("The selected storage is unavailable. " + error.GetAwaiter().GetResult());
        return DescribeMacVolume(root, ParseInfo(output.GetAwaiter().GetResult()));
    }

    /// <summary>
    /// Works on an already parsed dictionary, so it repeats the /Volumes path check for callers
    /// that bypass Describe.
    /// </summary>
    internal static CardTarget DescribeMacVolume(string root, IReadOnlyDictionary<string, string> info)
    {
        root = root.TrimEnd('/');
        if (!root.StartsWith("/Volumes/", StringComparison.Ordinal) || root.Substring(9).Contains('/'))
            throw new IOException("Select a mounted SD card or cartridge volume.");
        string Value(string name) => info.GetValueOrDefault(name, "");
        bool removable = Value("RemovableMedia") == "true" || Value("Removable") == "true" || Value("Ejectable") == "true";
        // This condition parses as mount mismatch OR (Internal is not "false" AND not removable)
        // OR not writable. An internal volume therefore passes only if one of the removable flags
        // is "true", and a missing Internal key counts as internal.
        if (Value("MountPoint") != root || Value("Internal") is not ("false") && !removable || Value("WritableVolume") != "true")
            throw new IOException("Choose writable removable SD or external cartridge storage.");
        // VolumeUUID is preferred, with DiskUUID as the fallback; free space likewise falls back
        // from VolumeFreeSpace to FreeSpace.
        string uuid = Value("VolumeUUID");
        if (uuid.Length == 0) uuid = Value("DiskUUID");
        string freeValue = Value("VolumeFreeSpace");
        if (freeValue.Length == 0) freeValue = Value("FreeSpace");
        if (uuid.Length == 0 || !long.TryParse(Value("TotalSize"), out long total) || !long.TryParse(freeValue, out long free))
            throw new IOException("The storage identity could not be verified.");
        // Identity combines the UUID with the total size only, so free space changing as files are
        // written does not alter it; for example, "UUID:31914983424".
        return new CardTarget { Root = root, Label = Value("VolumeName"), FileSystem = Value("FilesystemType"), Identity = uuid + ":" + total.ToString(CultureInfo.InvariantCulture), TotalBytes = total, FreeBytes = free };
    }

    /// <summary>
    /// On Windows the listing is delegated. On any other OS without /Volumes, the list is empty.
    /// </summary>
    internal static List<CardTarget> List()
    {
        if (OperatingSystem.IsWindows()) return WindowsCardDiscovery.List();
        var cards = new List<CardTarget>();
        if (!OperatingSystem.IsMacOS() || !Directory.Exists("/Volumes")) return cards;
        foreach (string path in Directory.EnumerateDirectories("/Volumes"))
        {
            // Volumes that Describe rejects with IOException or UnauthorizedAccessException, such
            // as internal or read-only disks, are skipped rather than listed.
            try { cards.Add(Describe(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return cards;
    }

    /// <summary>
    /// Describes the volume again and requires the same Identity; an empty stored identity always
    /// fails. For Pico devices, a target that reports BOOTSEL storage is also rejected.
    /// </summary>
    internal static void Verify(string root, string identity, string device = "")
    {
        if (OperatingSystem.IsWindows()) { WindowsCardDiscovery.Verify(root, identity, device); return; }
        CardTarget current = Describe(root);
        if (string.IsNullOrEmpty(identity) || current.Identity != identity) throw new IOException("The selected storage changed. Select it again before continuing.");
        if (DeviceBackends.IsPico(device) && current.IsBootselStorage)
            throw new IOException("Choose the cartridge's normal storage for setup.");
    }
}
