/*
 * Renders one frame of the desktop interface to a PNG, writes a JSON layout record beside it, and
 * prints that JSON to the console. Render reads the command-line flag pairs, checks them, sets up
 * Avalonia without starting its run loop and forces the light theme. It then hands off to the
 * guide or factory renderer, the review or report helper, or its own library and preparation path,
 * each drawn in a DesktopWindow that is not activated and has no chrome. Each path lays out,
 * renders and discards one frame, settles, renders and saves the real frame, checks the shown text
 * or geometry, throws on any mismatch, and returns 0 once the JSON is written.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalveTo.DesktopLibrary;
using System.Globalization;
using System.Text.Json;
using Path = System.IO.Path;

namespace RenvoNor;

internal static class DesktopPreview
{
    /// <summary>
    /// Returns 0 after a successful capture; every rejected option, failed check or missing control
    /// surfaces as an exception instead of a nonzero code.
    /// </summary>
    internal static int Render(string[] args)
    {
        // Ordinal keys, so flag names must match case exactly.
        Dictionary<string, string> options = new(StringComparer.Ordinal);
        // Arguments are consumed as flag/value pairs. The usage error is thrown for a trailing
        // flag without a value, for any flag outside the accepted set, and for a repeated flag,
        // because TryAdd returns false on a duplicate key; a value is never checked for looking
        // like a flag.
        for (int index = 0; index < args.Length; index += 2)
            if (index + 1 >= args.Length ||
                !args[index].AsSpan().SequenceEqual("--render-preview") &&
                !args[index].AsSpan().SequenceEqual("--theme") &&
                !args[index].AsSpan().SequenceEqual("--width") &&
                !args[index].AsSpan().SequenceEqual("--height") &&
                !args[index].AsSpan().SequenceEqual("--device") &&
                !args[index].AsSpan().SequenceEqual("--view") &&
                !args[index].AsSpan().SequenceEqual("--query") &&
                !args[index].AsSpan().SequenceEqual("--page") ||
                !options.TryAdd(args[index], args[index + 1]))
                throw new ArgumentException("Use --render-preview OUTPUT.png [--theme dark|light] [--width N] [--height N] [--device teensy|teensy128|kff2|a8pico|a8duo] [--query TITLE] [--page N].");
        // The output path is made absolute so that the JSON reports a full path and the directory
        // lookup before saving has a parent.
        string output = Path.GetFullPath(options["--render-preview"]);
        if (!string.Equals(Path.GetExtension(output), ".png", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a .png preview output.");
        // The theme name is checked and later copied into the JSON as the requested theme, but the
        // application theme is set to light below regardless.
        string themeName = options.TryGetValue("--theme", out string? value) ? value : "dark";
        if (themeName != "dark" && themeName != "light")
            throw new ArgumentException("Choose --theme dark or light.");
        // The device defaults to "teensy" and must be one of the names in DeviceBackends.Devices.
        string device = options.TryGetValue("--device", out string? deviceName) ? deviceName : "teensy";
        if (!DeviceBackends.Devices.AsSpan().Contains(device))
            throw new ArgumentException("Choose a supported device tab.");
        string view = options.TryGetValue("--view", out string? viewName) ? viewName : "library";
        if (view != "library" && view != "review" && view != "report" && view != "failed" &&
            view != "cancelled" && view != "preparing" && view != "cancelling" &&
            view != "bootsel" && view != "factory")
            throw new ArgumentException("Choose --view library, review, report, failed, cancelled, preparing, cancelling, bootsel or factory.");
        // The view selects exactly one rendering branch: the guide and factory views return early,
        // review and the three report views use dedicated helpers, and library, preparing and
        // cancelling share the main window path below.
        bool renderingBootselGuide = view == "bootsel";
        bool renderingFactory = view == "factory";
        bool renderingPreparation = view == "preparing" || view == "cancelling";
        bool renderingLibrary = view == "library";
        bool renderingReview = view == "review";
        bool renderingReport = view == "report" || view == "failed" || view == "cancelled";
        // Every view except library, preparing and cancelling counts as a supporting view;
        // supporting views reject query and page and get a narrower default and minimum width.
        bool renderingSupportingView = !renderingLibrary && !renderingPreparation;
        string query = (options.TryGetValue("--query", out string? queryText) ? queryText : "").Trim();
        if (query.Length > 128) throw new ArgumentException("Use a short preview title query.");
        // Page 0 means no paging. When --page is given, its value must parse to 1 through 100, so
        // the fallback of 1 is never used.
        int page = options.ContainsKey("--page") ? IntOption("--page", 1, 1, 100) : 0;
        if (renderingSupportingView && (query.Length > 0 || page > 0))
            throw new ArgumentException("Query and page apply only to the library preview.");
        // Example: with the review view and no --width, width is 700 within 440..2560; the library
        // view with --width 800 fails because its minimum is 840.
        int width = IntOption("--width", renderingSupportingView ? 700 : 1040, renderingSupportingView ? 440 : 840, 2560);
        int height = IntOption("--height", 900, 620, 1800);
        // For "shots/lib.png" this yields "shots/lib.layout.json"; both must be absent, even for
        // the guide and factory views, which write only the PNG.
        string expectedLayoutOutput = Path.ChangeExtension(output, ".layout.json");
        /* One-frame desktop automation allowlist: the PNG is the deliverable and the JSON is its fresh geometry evidence. */
        if (File.Exists(output) || File.Exists(expectedLayoutOutput)) throw new IOException("Use fresh preview and layout output paths.");

        // SetupWithoutStarting creates Application.Current and its platform services without
        // entering a run loop, so the code below drives layout and the dispatcher itself.
        AppBuilder.Configure<DesktopApp>().UsePlatformDetect().SetupWithoutStarting();
        /* The library has one approved near-white presentation. Its native menu
           payload must therefore bind the light theme even when a host asks for
           dark during a testing preview. */
        Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
        // These views return before the main window exists and receive only the PNG path.
        if (renderingBootselGuide) return BootselGuidePreview.Render(output, device, width, height);
        if (renderingFactory)
        {
            if (!BootselGuide.AppliesTo(device)) throw new ArgumentException("Choose a Pico device for factory setup.");
            return PicoFactoryPreview.Render(output, device, width, height);
        }
        // The window is not activated, not shown in the taskbar, has no decorations and sits at a
        // large negative position, so Show can realize it without presenting it.
        var window = new DesktopWindow(preview: true)
        {
            Width = width,
            Height = height,
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(-32000, -32000),
            SystemDecorations = SystemDecorations.None
        };
        // The review and report helpers return before the try block below, so each helper is
        // responsible for closing this window.
        if (renderingReview) return RenderReview(window, output, expectedLayoutOutput, device, themeName, width, height);
        if (renderingReport) return RenderReport(window, output, expectedLayoutOutput, device, themeName, view, width, height);
        try
        {
            // The device must be selected before Show so the first layout already contains that
            // device's library.
            window.SelectTarget(device);
            if (renderingPreparation) window.SetPreparationPreviewState(view == "cancelling");
            window.Show();
            /* Explicit AutoSize measurement prevents a compact window from
               retaining its larger preparation or report layout. */
            window.Measure(new Size(width, height));
            window.Arrange(new Rect(0, 0, width, height));
            window.UpdateLayout();
            /* Binding and layout changes in later passes affect card geometry. */
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            if (query.Length > 0)
            {
                // Single throws unless exactly one TextBox carries this automation name. Setting
                // Text goes through the real control, and the following jobs and layout pass let
                // the library react to the typed query.
                window.GetVisualDescendants().OfType<TextBox>()
                    .Single(control => AutomationProperties.GetName(control) == "Find a game").Text = query;
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
            }
            var cards = window.LibraryState.Games;
            // An empty query matches every card; otherwise a card matches when its title contains
            // the query, ignoring case. Only bordered cards whose Tag id is in this set are
            // measured below.
            var matchingCards = cards.Where(card => query.Length == 0 ||
                card.Title.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (query.Length > 0 && matchingCards.Length == 0)
                throw new InvalidDataException("The preview query matches no offered game.");
            /* Atari screenshots are tracked by stable key: audit every corresponding file, rather than using a sample. */
            if (device is "a8pico" or "a8duo")
                foreach (var card in cards.Where(card => LibraryArtwork.Get(card.ArtworkKey, false) is null ||
                        LibraryArtwork.Get(card.ArtworkKey, true) is null))
                    throw new InvalidDataException("An offered Atari screenshot is missing: " + card.Id + " (" + card.ArtworkKey + ").");
            // The card grid is found by automation name, and its scroll viewer is the one whose
            // Content is that exact panel instance.
            var panel = window.GetVisualDescendants().OfType<StackPanel>()
                .Single(control => AutomationProperties.GetName(control) == "Game library");
            var libraryScroll = window.GetVisualDescendants().OfType<ScrollViewer>()
                .Single(control => ReferenceEquals(control.Content, panel));
            // Cards are the Border children of the WrapPanels inside the library panel, identified
            // by the string id in their Tag.
            var cardBorders = panel.Children.OfType<WrapPanel>().SelectMany(grid => grid.Children.OfType<Border>())
                .Where(border => border.Tag is string id && matchingCards.Any(card => card.Id == id)).ToArray();
            // Each card's top edge relative to the panel, rounded to two decimals, gives one entry
            // per grid row. Example: cards at Y 0, 0, 312.5 and 625 give rows [0, 312.5, 625], and
            // page 2 scrolls to offset 312.5.
            var rowPositions = cardBorders.Select(border =>
            {
                var point = border.TranslatePoint(new Point(), panel) ?? throw new InvalidDataException("Card geometry is unavailable.");
                return Math.Round(point.Y, 2);
            }).Distinct().Order().ToArray();
            /* Run the requested row's virtualizer before capture; offsets alone can leave its cards unrealized. */
            if (page > rowPositions.Length)
                throw new ArgumentException("This library has " + rowPositions.Length + " preview grid rows.");
            // Scrolling sets the vertical offset to the top of the requested row, then runs jobs
            // and layout so the scroll takes effect before the frames are rendered.
            if (page > 0)
            {
                libraryScroll.Offset = new Vector(0, rowPositions[page - 1]);
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
            }
            /* One-frame desktop automation only: render before card geometry is emitted, not as a product shortcut. */
            var requestedPixels = new PixelSize(width, height);
            var requestedDpi = new Vector(96, 96);
            // This frame is rendered and thrown away; the jobs and layout pass after it let
            // anything that rendering changed settle before geometry is read.
            using (var discardedFrame = new RenderTargetBitmap(requestedPixels, requestedDpi))
                discardedFrame.Render(window);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            var viewportPoint = libraryScroll.TranslatePoint(new Point(), window) ?? throw new InvalidDataException("Library viewport geometry is unavailable.");
            // The viewport is the scroll viewer's visible area in window coordinates and is used
            // to decide each card's visibility.
            var viewport = new Rect(viewportPoint, libraryScroll.Viewport);
            // Single throws if two offered games share an id, so each measured border maps to
            // exactly one game.
            var cardBindings = cardBorders.Select(border => (border, card: matchingCards.Single(card => card.Id == (string)border.Tag!))).ToArray();
            var cardRecords = cardBindings.Select(item =>
            {
                var border = item.border;
                // Card bounds are taken in window coordinates so they can be compared directly
                // with the viewport rectangle.
                var topLeft = border.TranslatePoint(new Point(), window) ?? throw new InvalidDataException("Unattached card.");
                var absoluteBounds = new Rect(topLeft, border.Bounds.Size);
                // SingleOrDefault yields null for a card without an Image, which then reports
                // imageBound false, and throws if a card holds more than one.
                var image = border.GetVisualDescendants().OfType<Avalonia.Controls.Image>().SingleOrDefault();
                var row = border.TranslatePoint(default, panel) ?? throw new InvalidDataException("Unattached card row.");
                // Rounded the same way as rowPositions, so the exact equality test for
                // requestedRow below compares like values.
                double rowPosition = Math.Round(row.Y, 2);
                return new
                {
                    id = item.card.Id, title = item.card.Title, artworkKey = item.card.ArtworkKey,
                    screenshotEmbedded = LibraryArtwork.Get(item.card.ArtworkKey, false) is not null,
                    imageBound = image?.Source is not null,
                    visible = absoluteBounds.Intersects(viewport),
                    fullyVisible = absoluteBounds.Left >= viewport.Left - 0.01 && absoluteBounds.Top >= viewport.Top - 0.01 &&
                        absoluteBounds.Right <= viewport.Right + 0.01 && absoluteBounds.Bottom <= viewport.Bottom + 0.01,
                    requestedRow = page > 0 && rowPosition == rowPositions[page - 1],
                    left = topLeft.X, top = topLeft.Y, width = border.Bounds.Width, height = border.Bounds.Height
                };
            }).ToArray();
            // For these devices, or whenever a query narrows the list, every measured card must
            // have an embedded screenshot and an Image with a source.
            if ((device is "a8pico" or "a8duo" || query.Length > 0) &&
                cardRecords.Any(card => !card.screenshotEmbedded || !card.imageBound))
                throw new InvalidDataException("The actual game card must bind its screenshot image.");
            // Cards in the requested row must lie inside the viewport, allowing 0.01 for rounding
            // on each edge.
            if (page > 0 && cardRecords.Any(card => card.requestedRow && !card.fullyVisible))
                throw new InvalidDataException("The requested preview row must be fully visible.");
            /* A preview action must observe, not invoke, a machine: prove the app-owned task guard before its first pixel. */
            if (renderingPreparation) window.AssertPreparationPreviewBusy(view == "cancelling");
            else window.AssertLibraryPreviewIdle();
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // This second render is the frame that is saved, taken after the discarded frame and
            // the settling pass.
            using (var frame = new RenderTargetBitmap(requestedPixels, requestedDpi))
            {
                frame.Render(window); frame.Save(output);
            }
            // The preparing view must show an enabled Cancel button, and the cancelling view a
            // disabled "Cancelling…" button. Single throws if the expected label is absent or
            // appears twice.
            var cancel = renderingPreparation ? window.GetVisualDescendants().OfType<Button>().Single(button => PreviewButtonName(button) == (view == "cancelling" ? "Cancelling…" : "Cancel")) : null;
            if (cancel is not null && (!cancel.IsVisible || cancel.Bounds.Width <= 0 ||
                    cancel.Bounds.Height <= 0 || cancel.IsEnabled != (view == "preparing")))
                throw new InvalidDataException("The actual preparation action must visibly offer Cancel, then disable its Cancelling state.");
            // Searched in the logical tree; a missing Help button gives null, which skips the
            // keyboard check and reports helpOpenedAndDismissed as false.
            var helpButton = window.GetLogicalDescendants().OfType<Button>().SingleOrDefault(button => PreviewButtonName(button) == "Help");
            var nativeMenu = NativeMenu.GetMenu(Application.Current!);
            var nativeCommandNames = nativeMenu?.Items.OfType<NativeMenuItem>().Select(item => item.Header).ToArray() ?? [];
            // The application name and an About entry must equal the fixed branding strings, and
            // no native menu header may mention Avalonia.
            if (Application.Current!.Name != "JalveTo Power Engine for 8-Bits" ||
                !nativeCommandNames.AsSpan().Contains("About JalveTo Power Engine for 8-Bits") ||
                nativeCommandNames.Any(header => header?.Contains("Avalonia", StringComparison.OrdinalIgnoreCase) == true))
                throw new InvalidOperationException("The native application menu must use product branding.");
            // Confirms that forcing the light theme at startup held for the window, whatever
            // --theme requested.
            if (window.ActualThemeVariant != ThemeVariant.Light)
                throw new InvalidOperationException("The approved library must stay light, including when previewing a dark host setting.");
            /* Layout is measured through common ancestry rather than a hard-coded header width. */
            var toolbarControls = window.GetVisualDescendants().OfType<Button>().Where(button => new[] { "Scan folder…", "Check for updates", "Help" }.Contains(PreviewButtonName(button))).ToArray();
            if (toolbarControls.Length != 3) throw new InvalidOperationException("Keep Scan, Updates and Help together in the shared toolbar.");
            var origins = toolbarControls.Select(button => button.TranslatePoint(new Point(), window) ?? throw new InvalidOperationException("Toolbar geometry is unavailable.")).ToArray();
            // Tops and heights must agree within 0.01 device-independent units across the three
            // buttons.
            if (origins.Max(point => point.Y) - origins.Min(point => point.Y) > .01 ||
                    toolbarControls.Max(button => button.Bounds.Height) - toolbarControls.Min(button => button.Bounds.Height) > .01)
                throw new InvalidOperationException("All three toolbar controls must share their top and height.");
            /* Exercise the durable command once through native focus chrome, Return and Escape, proving its command stays mounted. */
            bool helpCommandMatched = false;
            // Only a MenuFlyout attached to Help is exercised; any other flyout type leaves the
            // check skipped.
            var helpFlyout = helpButton?.Flyout as MenuFlyout;
            if (helpFlyout is not null)
            {
                try
                {
                    /* This is one programmatic keyboard opening, never a repeated activation or machine write. */
                    helpButton!.Focus(NavigationMethod.Tab);
                    // A synthetic Return key-down on the focused button must open the flyout once
                    // the dispatcher runs.
                    helpButton.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Return });
                    Dispatcher.UIThread.RunJobs();
                    if (!helpFlyout.IsOpen) throw new InvalidOperationException("Help must open from keyboard activation.");
                    // Escape is raised on the first menu item, so First throws if the flyout has
                    // no MenuItem; the flyout must then be closed.
                    helpFlyout.Items.OfType<MenuItem>().First().RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
                    Dispatcher.UIThread.RunJobs();
                    if (helpFlyout.IsOpen) throw new InvalidOperationException("Escape must dismiss Help without selecting a command.");
                    helpCommandMatched = true;
                }
                finally { helpFlyout.Hide(); }
            }
            // Records every visible, non-empty interactive control plus a few heading TextBlocks
            // chosen by exact text.
            var actualControlMetrics = window.GetVisualDescendants().OfType<Control>().Where(control =>
                    control.IsVisible && control.Bounds.Width > 0 && control.Bounds.Height > 0 &&
                    (control is Button or MenuItem or ComboBox or TabControl or ListBox or TextBox ||
                        control is TextBlock { Text: "Power Engine" or "Storage" or "Firmware" or "Scan a folder for supported games" }))
                .Select(control =>
                {
                    // A control that cannot be mapped into window coordinates is recorded with NaN
                    // coordinates instead of failing the capture.
                    var origin = control.TranslatePoint(new Point(), window) ?? new Point(double.NaN, double.NaN); return new
                    {
                        type = control.GetType().Name, name = AutomationProperties.GetName(control), text = control switch
                        {
                            Button button => PreviewButtonName(button), MenuItem menuItem => menuItem.Header?.ToString(),
                            TextBlock textBlock => textBlock.Text, _ => null
                        }, x = origin.X, y = origin.Y, width = control.Bounds.Width, height = control.Bounds.Height,
                        enabled = control.IsEnabled
                    };
                }).ToArray();
            // The record holds the requested and actual theme, the busy state, card geometry and
            // control metrics. The discovery, scan, write and activation fields are fixed literals
            // here, not measured values.
            string layout = JsonSerializer.Serialize(new
            {
                ok = true,
                file = output,
                geometryFile = expectedLayoutOutput,
                theme = themeName,
                actualTheme = window.ActualThemeVariant.ToString(),
                requestedWidth = width,
                requestedHeight = height,
                target = device,
                view,
                preparationPreview = renderingPreparation,
                busy = window.LibraryState.Busy,
                canCancel = window.LibraryState.CanCancel,
                cancellationRequested = window.LibraryState.CancellationRequested,
                note = "Actual Avalonia application controls, rendered offscreen without operating-system window chrome",
                targetDiscovery = false,
                storageScanned = false,
                writeEnabled = false,
                firmwareActivated = false,
                helpOpenedAndDismissed = helpCommandMatched,
                headlessFramebuffer = true,
                showWithoutActivate = true,
                nativeProduct = Application.Current!.Name,
                nativeCommandNames,
                gameCount = window.LibraryState.Games.Count,
                query,
                pageRow = page,
                rowCount = rowPositions.Length,
                visibleCards = cardRecords.Where(card => card.visible).ToArray(),
                cards = cardRecords,
                screenshots = cards.Select(card => new
                {
                    id = card.Id, artworkKey = card.ArtworkKey,
                    embedded = LibraryArtwork.Get(card.ArtworkKey, false) is not null && LibraryArtwork.Get(card.ArtworkKey, true) is not null
                }).ToArray(),
                activationCount = 0,
                writeCount = 0,
                scanCount = 0,
                actualControlMetrics
            }, new JsonSerializerOptions { WriteIndented = true });
            // The JSON goes to the layout file first and is then echoed to standard output for the
            // calling process.
            File.WriteAllText(expectedLayoutOutput, layout);
            Console.WriteLine(layout);
            return 0;
        }
        finally
        {
            // The preparation preview state is cleared before the window closes, whether capture
            // succeeded or threw.
            if (renderingPreparation) window.ClearPreparationPreviewState();
            window.Close();
        }

        // Reads a flag from the parsed options or formats the fallback. NumberStyles.None accepts
        // digits only, with no sign, spaces or separators, so "-5" or " 900" fail. The parsed
        // value must lie within minimum..maximum inclusive.
        int IntOption(string flag, int fallback, int minimum, int maximum)
        {
            string text = options.TryGetValue(flag, out string? optionText) ? optionText : fallback.ToString(CultureInfo.InvariantCulture);
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int result) || result < minimum || result > maximum)
                throw new ArgumentException($"{flag} must be between {minimum} and {maximum}.");
            return result;
        }
    }

    /// <summary>
    /// Returns the first non-null of the string Tag, the automation name, the Text of a TextBlock
    /// content, or the content's ToString, and "" otherwise. A Tag therefore overrides any visible
    /// label when buttons are matched by name.
    /// </summary>
    internal static string PreviewButtonName(Button button) => button.Tag as string ??
        AutomationProperties.GetName(button) ?? (button.Content as TextBlock)?.Text ?? button.Content?.ToString() ?? "";

    /// <summary>
    /// The review window comes from the owner after the device is selected, gets the same hidden,
    /// chrome-free placement, and is captured with a discarded frame followed by the saved one.
    /// </summary>
    private static int RenderReview(DesktopWindow owner, string file, string geometryFile, string device, string theme, int width, int height)
    {
        owner.SelectTarget(device);
        var review = owner.CreateEstimateReviewPreview();
        review.Width = width;
        review.Height = height;
        review.ShowInTaskbar = false;
        review.ShowActivated = false;
        review.WindowStartupLocation = WindowStartupLocation.Manual;
        review.Position = new PixelPoint(-32000, -32000);
        review.SystemDecorations = SystemDecorations.None;
        try
        {
            // Show realizes the window before measure and arrange force it to the requested size.
            review.Show(); review.Measure(new Size(width, height));
            review.Arrange(new Rect(0, 0, width, height));
            review.UpdateLayout(); Dispatcher.UIThread.RunJobs();
            // This discarded frame, with the jobs and layout pass after it, lets the review settle
            // before the saved capture.
            using (var frame = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
                frame.Render(review);
            Dispatcher.UIThread.RunJobs(); review.UpdateLayout();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var frame = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
            {
                frame.Render(review); frame.Save(file);
            }
            // All TextBlock texts in the logical tree are collected, with null read as "", for
            // both the check and the JSON.
            string[] texts = review.GetLogicalDescendants().OfType<TextBlock>().Select(item => item.Text ?? "").ToArray();
            // The review must be light and include the before and after labels plus some text
            // starting with "About ".
            if (review.ActualThemeVariant != ThemeVariant.Light || !texts.Contains("Free before") || !texts.Contains("Free after") ||
                    !texts.Any(value => value.StartsWith("About ")))
                throw new InvalidDataException("The actual review must display a light selection and space estimate report.");
            string layout = JsonSerializer.Serialize(new
            {
                ok = true, file, geometryFile, view = "review", target = device, theme, actualTheme = review.ActualThemeVariant.ToString(),
                requestedWidth = width, requestedHeight = height,
                note = "Actual Avalonia review controls with qualified reference output sizes and a labelled deterministic 64 MB storage fixture",
                headlessFramebuffer = true, targetDiscovery = false, storageScanned = false, writeEnabled = false, firmwareActivated = false,
                texts
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(geometryFile, layout);
            Console.WriteLine(layout);
            return 0;
        }
        finally { review.Close(); owner.Close(); }
    }

    /// <summary>
    /// Builds a fixed sample report whose outcome and rows follow the view and renders it through
    /// the owner's report window.
    /// </summary>
    private static int RenderReport(
        DesktopWindow owner, string file, string geometryFile, string device, string theme,
        string view, int width, int height)
    {
        owner.SelectTarget(device);
        // The view sets the outcome: "failed" and "cancelled" map to themselves and "report" to
        // completed. Row statuses follow it; for example, failed gives Prepared, Failed and Not
        // attempted, while report gives Installed, Current and Installed.
        var report = new LibraryPreparationReport
        {
            Outcome = view == "failed" ? "failed" : view == "cancelled" ? "cancelled" : "completed",
            Summary = view == "failed"
                ? "Example: a game could not be prepared. The remaining title was not attempted."
                : view == "cancelled"
                    ? "Example: installation review was cancelled. Prepared files were not installed."
                    : "Example: selected games were installed and verified.",
            Destination = "Example cartridge / GAMES",
            Target = "Example " + device,
            StartedAt = new DateTimeOffset(2026, 10, 21, 12, 0, 0, TimeSpan.Zero),
            FinishedAt = new DateTimeOffset(2026, 10, 21, 12, 1, 12, TimeSpan.Zero),
            Items =
            [
                new() { Title = "The Secret of Monkey Island", Status = view == "report" ? "Installed" : "Prepared",
                    Detail = view == "report" ? "Example installed output, verified on storage." : "Example prepared-local output; not installed.",
                    OutputPath = "Example cartridge / GAMES / MONKEY" },
                new() { Title = "Another World", Status = view == "failed" ? "Failed" : view == "cancelled" ? "Prepared" : "Current",
                    Detail = view == "failed" ? "Example error: output could not be written. See the activity log."
                        : view == "cancelled" ? "Example prepared-local output; not installed."
                        : "Example existing output; no replacement needed." },
                new() { Title = "Space Quest III", Status = view == "failed" ? "Not attempted" : view == "cancelled" ? "Prepared" : "Installed",
                    Detail = "Synthetic report fixture; no game conversion or storage write was performed." }
            ],
            Log = "Synthetic report preview.\nNo game conversion, physical storage scan or installation was performed."
        };
        // SizeToContent is set to Manual so the requested width and height are not overridden by
        // the window's content size.
        var preview = owner.CreatePreparationReportPreview(report);
        preview.Width = width; preview.Height = height;
        preview.SizeToContent = SizeToContent.Manual;
        preview.ShowInTaskbar = false; preview.ShowActivated = false;
        preview.WindowStartupLocation = WindowStartupLocation.Manual;
        preview.Position = new PixelPoint(-32000, -32000);
        preview.SystemDecorations = SystemDecorations.None;
        try
        {
            preview.Show();
            preview.Measure(new Size(width, height));
            preview.Arrange(new Rect(0, 0, width, height));
            preview.UpdateLayout(); Dispatcher.UIThread.RunJobs();
            // The first frame is discarded, then jobs and layout run before the saved render, as
            // in the other paths.
            using (var frame = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
                frame.Render(preview);
            Dispatcher.UIThread.RunJobs(); preview.UpdateLayout();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var frame = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96)))
            {
                frame.Render(preview); frame.Save(file);
            }
            string[] texts = preview.GetLogicalDescendants().OfType<TextBlock>().Select(item => item.Text ?? "").ToArray();
            // The window must be light and show the report's Heading, its Summary and the first
            // row's title as exact TextBlock texts.
            if (preview.ActualThemeVariant != ThemeVariant.Light || !texts.Contains(report.Heading) ||
                    !texts.Contains(report.Summary) || !texts.Contains(report.Items[0].Title))
                throw new InvalidDataException("The report must display its actual outcome and per-title results in the shared light interface.");
            string layout = JsonSerializer.Serialize(new
            {
                ok = true, file, geometryFile, view, target = device, theme,
                actualTheme = preview.ActualThemeVariant.ToString(),
                requestedWidth = width, requestedHeight = height,
                note = "Actual shared Avalonia preparation report with labelled synthetic operation results",
                headlessFramebuffer = true, targetDiscovery = false, storageScanned = false, writeEnabled = false, firmwareActivated = false,
                texts
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(geometryFile, layout);
            Console.WriteLine(layout);
            return 0;
        }
        finally { preview.Close(); owner.Close(); }
    }
}
