// Stand-in for VisualStudio.Extensibility's tool windows (Microsoft.VisualStudio.Extensibility.ToolWindows: ToolWindow,
// ToolWindowConfiguration, ToolWindowPlacement).
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.RpcContracts.RemoteUI;

namespace Microsoft.VisualStudio.Extensibility.ToolWindows
{
    /// <summary>A tool window contributed by an extension.</summary>
    public abstract class ToolWindow : ExtensionPart, IDisposable
    {
        /// <summary>Gets or sets the caption of the window.</summary>
        public string Title { get; set; }

        /// <summary>Gets where and how the window is placed.</summary>
        public virtual ToolWindowConfiguration ToolWindowConfiguration => null;

        /// <summary>Gets the remote UI control of the window.</summary>
        public abstract Task<IRemoteUserControl> GetContentAsync(CancellationToken cancellationToken);

        /// <inheritdoc/>
        public void Dispose() => Dispose(true);

        /// <summary>Releases the window.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Where and how a tool window is placed.</summary>
    public class ToolWindowConfiguration
    {
        /// <summary>Gets or sets where the window opens first.</summary>
        public ToolWindowPlacement Placement { get; set; }

        /// <summary>Gets or sets a value indicating whether Visual Studio may create the window by itself.</summary>
        public bool AllowAutoCreation { get; set; }
    }

    /// <summary>Where a tool window opens first.</summary>
    public sealed class ToolWindowPlacement
    {
        /// <summary>Docked to the tool window with the given Guid.</summary>
        public static ToolWindowPlacement DockedTo(Guid guid) => new ToolWindowPlacement();
    }
}
