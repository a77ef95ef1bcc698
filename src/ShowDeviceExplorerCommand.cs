/*
 * A VisualStudio.Extensibility command placed in the View > Other Windows menu, with a localized
 * display name and a custom icon shown with its text. When run, it records a telemetry event and
 * then shows and activates DeviceExplorerToolWindow.
 */
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Commands;
using System.Threading;
using System.Threading.Tasks;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    [VisualStudioContribution]
    internal sealed class ShowDeviceExplorerCommand : Command
    {
        /// <inheritdoc/>
        public override CommandConfiguration CommandConfiguration => new CommandConfiguration("%nanoFramework.DeviceExplorer.ShowCommand.DisplayName%")
        {
            Placements = new[]
            {
                CommandPlacement.KnownPlacements.ViewOtherWindowsMenu,
            },
            // DisplayName is localized and references an entry in .vsextension\string-resources.json.
            Icon = new(ImageMoniker.Custom("NanoFramework"), IconSettings.IconAndText),
        };

        /// <inheritdoc/>
        public override async Task ExecuteCommandAsync(IClientContext context, CancellationToken cancellationToken)
        {
            // The event is recorded before the window is shown, so it is counted even if showing
            // the window fails or is cancelled.
            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "show" } });
            // activate: true gives the tool window focus. The cancellation token lets the caller
            // abandon the show request.
            await this.Extensibility.Shell().ShowToolWindowAsync<DeviceExplorerToolWindow>(activate: true, cancellationToken);
        }
    }
}
