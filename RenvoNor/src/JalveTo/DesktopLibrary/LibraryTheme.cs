/*
 * Holds the app's fixed light colour set as shared brushes and installs it into an Avalonia
 * application. Apply adds a Fluent theme whose Light palette reuses several of the same hex
 * colours. It then pins the app to the light variant and adds app-wide Window and Button styles
 * that draw on the brushes above.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace JalveTo.DesktopLibrary;
public static class LibraryTheme
{
    /// <summary>
    /// Brushes are parsed once, when the class is first used. The palette in Apply repeats the
    /// colours of Canvas, Inset, Ink and Accent as literals, so changing a brush here does not
    /// change the Fluent palette, and both must be edited together.
    /// </summary>
    public static readonly IBrush Canvas=Brush.Parse("#F7F7F5");
    public static readonly IBrush Surface=Brush.Parse("#FFFFFF");
    public static readonly IBrush Inset=Brush.Parse("#F0F1EE");
    public static readonly IBrush Ink=Brush.Parse("#222B29");
    public static readonly IBrush Secondary=Brush.Parse("#626B67");
    public static readonly IBrush Line=Brush.Parse("#DDDFDA");
    public static readonly IBrush Accent=Brush.Parse("#236B57");
    public static readonly IBrush AccentSoft=Brush.Parse("#E6F1E9"),SelectedLine=Brush.Parse("#9CBFAD"),ImageFrame=Brush.Parse("#222729");
    public static void Apply(Application app)
    {
        var fluent=new FluentTheme();
        fluent.Palettes[ThemeVariant.Light]=new ColorPaletteResources
        {
            RegionColor=Color.Parse("#F7F7F5"),
            BaseHigh=Color.Parse("#222B29"),
            Accent=Color.Parse("#236B57"),
            AltHigh=Colors.White,
            ChromeLow=Color.Parse("#F7F7F5"),
            ChromeMediumLow=Color.Parse("#F0F1EE")
        };
        app.Styles.Add(fluent);
        // Only the Light palette is customised, so forcing the light variant keeps a dark system
        // setting from switching the app to the stock dark palette.
        app.RequestedThemeVariant=ThemeVariant.Light;
        app.Styles.Add(new Style(s=>s.OfType<Window>()){Setters={
            new Setter(TemplatedControl.BackgroundProperty,Canvas),new Setter(TemplatedControl.ForegroundProperty,Ink)}});
        app.Styles.Add(new Style(s=>s.OfType<Button>())
        {
            Setters=
            {
                new Setter(Layoutable.MinHeightProperty,36d),
                new Setter(TemplatedControl.PaddingProperty,new Thickness(13,7)),
                new Setter(TemplatedControl.CornerRadiusProperty,new CornerRadius(8)),
                new Setter(TemplatedControl.FontSizeProperty,13d),
                new Setter(TemplatedControl.BorderThicknessProperty,new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty,Line),
                new Setter(TemplatedControl.BackgroundProperty,Surface),
                new Setter(TemplatedControl.ForegroundProperty,Ink),
                new Setter(ContentControl.HorizontalContentAlignmentProperty,HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty,VerticalAlignment.Center)
            }
        });
    }
}
