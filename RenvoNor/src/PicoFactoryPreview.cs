/*
 * Builds a setup recipe for the chosen device, shows the factory wizard off screen with a host
 * that cannot reach hardware, and saves a bitmap of it to the given file. It also writes a JSON
 * summary next to that file and prints the same JSON to the console.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.Text.Json;

namespace RenvoNor;

internal static class PicoFactoryPreview
{
    /// <summary>
    /// The device string picks the boards. "a8duo" gives two boards, "a8pico" gives one Solo board,
    /// and any other value gives a single PicoPEB board. It returns 0 once both files are written.
    /// Exceptions still propagate after the window is closed.
    /// </summary>
    internal static int Render(string file, string device, int width, int height)
    {
        (string role, string label)[] pairs = device == "a8duo"
            ? [("DuoA", "U1 / Library A"), ("DuoB", "U2 / Library B")]
            : device == "a8pico"
                ? [("Solo", "A8PicoCart / Solo")]
                : [("PicoPEB", "PicoPEB")];
        var recipe = new PicoFactoryRecipe { Device = device, Version = "preview", Boards = pairs.Select(role => new PicoFactoryBoard { Role = role.role, Label = role.label }).ToList() };
        // The off-screen position and the lack of decorations and activation let the window render
        // without appearing to the user.
        var window = new PicoFactoryWizard("", recipe, new PreviewHost())
        {
            Width = width, Height = height, ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Position = new PixelPoint(-32000, -32000),
            SystemDecorations = SystemDecorations.None
        };
        try
        {
            window.Show();
            // Measuring and arranging, running queued dispatcher jobs and then updating layout
            // make the visual tree complete before it is captured.
            window.Measure(new Size(width, height)); window.Arrange(new Rect(0, 0, width, height));
            Avalonia.Threading.Dispatcher.UIThread.RunJobs(); window.UpdateLayout();
            var folder = Path.GetDirectoryName(file);
            // A bare file name has no directory part, so creation is skipped and the file goes to
            // the current directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
            bitmap.Render(window); bitmap.Save(file);
            var output = new { ok = true, mode = "factory", device, width, height, busy = false, verified = false };
            // The extension is swapped, so "out/a.png" produces "out/a.layout.json".
            File.WriteAllText(Path.ChangeExtension(file, ".layout.json"), JsonSerializer.Serialize(output));
            Console.WriteLine(JsonSerializer.Serialize(output));
            return 0;
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// List reports no volumes and every other member throws, so any hardware step in the wizard
    /// fails instead of touching a device.
    /// </summary>
    private sealed class PreviewHost : IPicoBootselHost
    {
        public IReadOnlyList<PicoBootselVolume> List() => [];
        public PicoBootselVolume Inspect(string root) => throw new InvalidOperationException("Preview cannot access hardware.");
        public bool Present(PicoBootselVolume volume) => throw new InvalidOperationException("Preview cannot access hardware.");
        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) => throw new InvalidOperationException("Preview cannot write hardware.");
    }
}
