// Stand-in for Visual Studio's Microsoft.VisualStudio.Shell.SelectionContainer and VsShellUtilities: a selection for
// the Properties window, and opening the system browser (written as "[Browser] <url>").
using System.Collections;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.StandIn;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// The objects a window selects, for the Properties window.
    /// </summary>
    public class SelectionContainer : ISelectionContainer
    {
        /// <summary>Initializes a new instance of the <see cref="SelectionContainer"/> class.</summary>
        public SelectionContainer(bool selectableReadOnly, bool selectedReadOnly)
        {
        }

        /// <summary>Gets or sets the objects that can be selected.</summary>
        public ICollection SelectableObjects { get; set; }

        /// <inheritdoc/>
        public ICollection SelectedObjects { get; set; }
    }

    /// <summary>
    /// Helpers of the shell.
    /// </summary>
    public static class VsShellUtilities
    {
        /// <summary>Opens the url in the browser of the system.</summary>
        public static void OpenSystemBrowser(string url) => VisualStudioStandIn.Write("[Browser] ", url);
    }
}
