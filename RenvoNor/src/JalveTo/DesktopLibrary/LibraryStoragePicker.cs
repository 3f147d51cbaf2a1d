using Avalonia.Controls;
using Avalonia.Platform.Storage;
namespace JalveTo.DesktopLibrary;

/// <summary>
/// Folder and file choices through the owner window's native storage pickers. Only one picker is
/// open at a time; a request made while one is open returns null.
/// </summary>
public sealed class LibraryStoragePicker
{
    private readonly Window owner;
    private readonly Action<string> log;

    public LibraryStoragePicker(Window owner, Action<string> log)
    {
        this.owner = owner;
        this.log = log;
    }

    /// <summary>
    /// True while a native picker is open.
    /// </summary>
    public bool IsPicking { get; private set; }

    /// <summary>
    /// Returns the chosen folder's local path, or null when the picker is dismissed.
    /// </summary>
    public async Task<string?> PickFolderAsync(string title)
    {
        if (IsPicking) return null;
        IsPicking = true;
        try
        {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
            return LocalPath(folders.FirstOrDefault());
        }
        finally { IsPicking = false; }
    }

    /// <summary>
    /// Returns the chosen file's local path, or null when the picker is dismissed. types limits
    /// the offered files; null offers every file.
    /// </summary>
    public async Task<string?> PickFileAsync(string title, IReadOnlyList<FilePickerFileType>? types)
    {
        if (IsPicking) return null;
        IsPicking = true;
        try
        {
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false, FileTypeFilter = types });
            return LocalPath(files.FirstOrDefault());
        }
        finally { IsPicking = false; }
    }

    // Only items on the local file system can be read by the converters; any other choice is
    // logged and treated as dismissed.
    private string? LocalPath(IStorageItem? item)
    {
        if (item is null) return null;
        string? path = item.TryGetLocalPath();
        log(path is null ? "The chosen item is not on a local drive: " + item.Name : "Chose " + path);
        return path;
    }
}
