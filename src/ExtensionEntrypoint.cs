using Microsoft.VisualStudio.Extensibility;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// The VisualStudio.Extensibility entry point of the extension; its contributions are the Device Explorer
    /// command and tool window. It runs in the Visual Studio process, next to the package.
    /// </summary>
    [VisualStudioContribution]
    internal sealed class ExtensionEntrypoint : Microsoft.VisualStudio.Extensibility.Extension
    {
        /// <inheritdoc/>
        public override ExtensionConfiguration ExtensionConfiguration => new ExtensionConfiguration
        {
            RequiresInProcessHosting = true,
        };
    }
}
