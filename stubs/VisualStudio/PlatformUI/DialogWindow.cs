// Stand-in for Visual Studio's Microsoft.VisualStudio.PlatformUI.DialogWindow (Microsoft.VisualStudio.Shell.15.0):
// the themed WPF dialog window of Visual Studio. Only the members the extension calls.
using System.Windows;

namespace Microsoft.VisualStudio.PlatformUI
{
    /// <summary>
    /// A WPF window shown as a Visual Studio dialog.
    /// </summary>
    public class DialogWindow : Window
    {
        /// <summary>
        /// Gets or sets a value indicating whether the window has a minimize button.
        /// </summary>
        public bool HasMinimizeButton { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the window has a maximize button.
        /// </summary>
        public bool HasMaximizeButton { get; set; }

        /// <summary>
        /// Shows the window as a modal dialog.
        /// </summary>
        /// <returns>The dialog result.</returns>
        public bool? ShowModal()
        {
            return ShowDialog();
        }
    }
}
