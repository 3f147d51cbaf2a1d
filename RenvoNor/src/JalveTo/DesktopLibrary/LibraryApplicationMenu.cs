using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
namespace JalveTo.DesktopLibrary;

/// <summary>
/// The native application menu (the macOS application menu) with the product's About command.
/// </summary>
public static class LibraryApplicationMenu
{
    /// <summary>
    /// Names the application and replaces the default native menu with one About item. The item
    /// passes the current main window to showAbout when it is chosen, so the window only has to
    /// exist by then.
    /// </summary>
    public static void Apply(Application app, string title, Func<Window, Task> showAbout)
    {
        app.Name = title;
        var about = new NativeMenuItem("About " + title);
        about.Click += async (_, _) =>
        {
            if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
                await showAbout(window);
        };
        NativeMenu.SetMenu(app, new NativeMenu { Items = { about } });
    }
}
