using Avalonia.Controls;

namespace RenvoNor;

sealed partial class DesktopWindow : Window
{
    /// <summary>
    /// One factory setup run: the window it reports to, and the Pico device and firmware option
    /// whose factory recipe RunFactorySetupAsync loads.
    /// </summary>
    sealed partial class FactorySetupRun
    {
        public DesktopWindow window;
        public string device;
        public FirmwareOption option;
    }
}
