using System.Windows;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Gives the extension's WPF dialogs the look of Visual Studio's own dialogs.
    /// </summary>
    internal static class DialogIcon
    {
        /// <summary>
        /// Shows <paramref name="window"/> without an icon and without a taskbar button, as Visual Studio dialogs are.
        /// </summary>
        public static void Apply(Window window)
        {
            // Both settings only change appearance. The owner and modality are left to the caller.
            window.Icon = null;
            window.ShowInTaskbar = false;
        }
    }
}
