/*
 * Holds the settings for one firmware install (target device, owning window, device settings,
 * chosen option and release version) and uses them to filter catalog titles and label them for
 * that device.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalveTo.DesktopLibrary;

namespace RenvoNor;

internal sealed partial class DesktopWindow
{
    private sealed partial class FirmwareInstallScope {
    /// <summary>
    /// These fields are declared non-null but start unassigned, so set them before calling either
    /// helper.
    /// </summary>
    public string device=null!; public DesktopWindow window=null!;
    public DeviceSettings state=null!; public bool includeDesktop; public FirmwareOption option=null!;
    public string releaseVersion = null!;
    internal bool SupportsDevice(TitleDefinition title) => title.Supports(device);
    internal string DisplayTitle(TitleDefinition title) => LibrarySummary.TitleFor(title, window.Device);
}
}
