/*
 * Registers a tool window titled "Device Explorer" that docks beside the window identified by
 * SolutionExplorerGuid. It hands the host one DeviceExplorerContent, created up front, as its UI,
 * and disposes that content when the window is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.ToolWindows;
using Microsoft.VisualStudio.RpcContracts.RemoteUI;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Hosts the Device Explorer tool window.
    /// </summary>
    [VisualStudioContribution]
    internal sealed class DeviceExplorerToolWindow : Microsoft.VisualStudio.Extensibility.ToolWindows.ToolWindow
    {
        private static readonly Guid SolutionExplorerGuid =
            new Guid("3ae79031-e1bc-11d0-8f78-00a0c9110057");

        private readonly DeviceExplorerContent _content;

        public DeviceExplorerToolWindow()
        {
            this.Title = "Device Explorer";
            // The lambda is passed instead of the value, so the content reads Extensibility when
            // it invokes it rather than at construction time.
            this._content = new DeviceExplorerContent(() => this.Extensibility);
        }

        public override ToolWindowConfiguration ToolWindowConfiguration => new()
        {
            Placement = ToolWindowPlacement.DockedTo(SolutionExplorerGuid),
            AllowAutoCreation = true,
        };

        public override Task<IRemoteUserControl> GetContentAsync(CancellationToken cancellationToken)
        {
            // Each call hands back the single instance made in the constructor rather than
            // building a new one.
            return Task.FromResult<IRemoteUserControl>(this._content);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The content is released only on explicit disposal, and the finalizer path
                // (disposing false) skips it.
                this._content.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
