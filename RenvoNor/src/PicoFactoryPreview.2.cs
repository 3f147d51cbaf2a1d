/*
 * Renders the factory wizard for a device name into an image file without using hardware. It
 * builds a placeholder recipe with that device's board roles, gives the wizard a host that lists
 * no drives and throws on any other hardware call, and places the window offscreen with no
 * decorations or taskbar entry. After forcing layout, it renders the window to a bitmap, saves it,
 * then writes the same metadata JSON to a ".layout.json" file and to the console, and returns 0.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text.Json;

namespace RenvoNor;

// Offscreen preview. It never enumerates or initializes hardware.
internal static class PicoFactoryPreview
{
    internal static int Render(string file, string device, int width, int height)
    {
        (string Role, string Label)[] boards = device == "a8duo"
            ? [("DuoA", "U1 / Library A"), ("DuoB", "U2 / Library B")]
            : device == "a8pico"
                ? [("Solo", "A8PicoCart / Solo")]
                : [("PicoPEB", "PicoPEB")];
        PicoFactoryRecipe recipe = new()
        {
            Device = device,
            Version = "preview",
            Boards = [.. boards.Select(role => new PicoFactoryBoard { Role = role.Role, Label = role.Label })]
        };
        // The window is far outside any normal screen area and is not activated, so Show below
        // does not take focus or appear visibly.
        PicoFactoryWizard wizard = new("", recipe, new PreviewHost(), null, null)
        {
            // Render offscreen instead of raising an operating-system window.
            Width = width, Height = height,
            ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(-32000, -32000),
            SystemDecorations = SystemDecorations.None
        };
        try
        {
            wizard.Show();
            // Measuring and arranging at the exact bitmap size, running queued dispatcher jobs,
            // then updating layout gives the render a settled layout at width by height.
            wizard.Measure(new Size(width, height));
            wizard.Arrange(new Rect(0, 0, width, height));
            Dispatcher.UIThread.RunJobs();
            wizard.UpdateLayout();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using RenderTargetBitmap bitmap = new(
                new PixelSize(width, height), new Vector(96, 96));
            bitmap.Render(wizard);
            bitmap.Save(file);
            // onScreen and activated are fixed at false to match the window settings above; the
            // anonymous property names become the JSON keys.
            var metadata = new
            {
                wizard = true, mode = "factory", device,
                width, height, onScreen = false, activated = false
            };
            // The metadata sits next to the image, so "out/wizard.png" gets
            // "out/wizard.layout.json".
            File.WriteAllText(Path.ChangeExtension(file, ".layout.json"),
                JsonSerializer.Serialize(metadata));
            Console.WriteLine(JsonSerializer.Serialize(metadata));
            return 0;
        }
        finally
        {
            // Closing in finally disposes of the window even when rendering or saving throws.
            wizard.Close();
        }
    }

    private sealed class PreviewHost : IPicoBootselHost
    {
        public IReadOnlyList<PicoBootselVolume> List() => [];
        public PicoBootselVolume Inspect(string root) =>
            throw new InvalidOperationException("Preview cannot access hardware.");
        public bool Present(PicoBootselVolume volume) =>
            throw new InvalidOperationException("Preview cannot access hardware.");
        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) =>
            throw new InvalidOperationException("Preview cannot write hardware.");
    }
}
