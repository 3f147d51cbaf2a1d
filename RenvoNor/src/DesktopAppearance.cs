/*
 * Installs the Fluent theme with a custom dark palette and registers a per-variant toolbar border
 * brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace RenvoNor;

static class DesktopAppearance
{
    /// <summary>
    /// Every call adds another FluentTheme to app.Styles.
    /// </summary>
    internal static void Apply(Application app)
    {
        var fluent = new FluentTheme();
        // Only the dark palette is overridden. The Alt colours reuse one RGB value with alpha
        // prefixes 33, 66, 99 and CC, giving rising opacity.
        fluent.Palettes[Avalonia.Styling.ThemeVariant.Dark] = new ColorPaletteResources
        {
            RegionColor = Color.Parse("#282C32"), AltHigh = Color.Parse("#282C32"),
            AltLow = Color.Parse("#33282C32"), AltMediumLow = Color.Parse("#66282C32"),
            AltMedium = Color.Parse("#99282C32"), AltMediumHigh = Color.Parse("#CC282C32"),
            BaseHigh = Color.Parse("#E2E6EC"), ChromeLow = Color.Parse("#282C32"),
            ChromeMediumLow = Color.Parse("#32373F"), ChromeMedium = Color.Parse("#434B56"),
            ChromeHigh = Color.Parse("#687484")
        };
        app.Styles.Add(fluent);
        // Both variants define the same key, so lookups resolve to the active variant's brush.
        app.Resources.ThemeDictionaries[Avalonia.Styling.ThemeVariant.Dark] = new ResourceDictionary
            { ["MpeToolbarBorderBrush"] = new SolidColorBrush(Color.Parse("#606C7B")) };
        app.Resources.ThemeDictionaries[Avalonia.Styling.ThemeVariant.Light] = new ResourceDictionary
            { ["MpeToolbarBorderBrush"] = new SolidColorBrush(Color.Parse("#B7C0CB")) };
    }

}
