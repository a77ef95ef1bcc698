/*
 * A remote UI control that passes a NetworkDeviceViewModel to RemoteUserControl as its data
 * context and has no logic of its own.
 */
using Microsoft.VisualStudio.Extensibility.UI;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    internal sealed class NetworkDeviceContent : RemoteUserControl
    {
        public NetworkDeviceContent(NetworkDeviceViewModel viewModel)
            : base(viewModel)
        {
        }
    }
}
