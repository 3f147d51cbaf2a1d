namespace RenvoNor;

internal sealed partial class DesktopWindow
{
    /// <summary>
    /// The selected normal A8PicoCart storage that saved automatic reports are read from; null in
    /// preview, for other cartridges, for RPI-RP2 and when no storage is selected.
    /// </summary>
    private CardTarget? a8Connection =>
        !preview && Device == "a8pico" && storage.SelectedItem is CardTarget { IsBootselStorage: false } card ? card : null;
}
