using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.UI;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Remote view for the nanoFramework Device Explorer connection panel.
    /// </summary>
    internal sealed class DeviceExplorerContent : RemoteUserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceExplorerContent"/> class.
        /// </summary>
        /// <param name="getExtensibility">Factory returning the current Visual Studio Extensibility API instance.</param>
        public DeviceExplorerContent(Func<VisualStudioExtensibility> getExtensibility) : this(new DeviceExplorerRemoteViewModel(getExtensibility))
        {
        }

        /// <summary>
        /// Kept so the control can initialize and dispose the same view model it hands to the base
        /// class.
        /// </summary>
        private readonly DeviceExplorerRemoteViewModel _viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceExplorerContent"/> class.
        /// </summary>
        /// <param name="viewModel">View model with the device-explorer business logic.</param>
        private DeviceExplorerContent(DeviceExplorerRemoteViewModel viewModel) : base(viewModel)
        {
            _viewModel = viewModel;
        }

        /// <inheritdoc />
        public override async Task ControlLoadedAsync(CancellationToken cancellationToken)
        {
            await base.ControlLoadedAsync(cancellationToken);
            // The view model initializes once the control has loaded rather than at construction,
            // and only after the base loaded handling completes.
            await _viewModel.InitializeAsync(cancellationToken);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The public constructor creates this view model, so the control owns it and
                // disposes it here. This happens only when disposing is true, so the finalizer
                // path leaves managed objects alone.
                _viewModel.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
