using System.Reflection;
using Avalonia.Media.Imaging;
namespace JalveTo.DesktopLibrary;

/// <summary>
/// Game screenshots for the library cards. The screenshots themselves are not shipped with this
/// build: one embedded placeholder image ("library-artwork.png") serves every key, in both the
/// ready and the missing-originals state.
/// </summary>
public static class LibraryArtwork
{
    const string Resource = "library-artwork.png";
    // Loaded once and shared by every card; a missing resource stays null.
    static readonly Lazy<Bitmap?> placeholder = new(Load);

    /// <summary>
    /// Returns the card image for key, or null when the key is empty or no image is embedded.
    /// missingOriginals asks for the image shown while the title's original files are missing.
    /// </summary>
    public static Bitmap? Get(string key, bool missingOriginals = false) =>
        string.IsNullOrEmpty(key) ? null : placeholder.Value;

    static Bitmap? Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource);
        return stream is null ? null : new Bitmap(stream);
    }
}
