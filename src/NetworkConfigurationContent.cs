/*
 * A remote UI control that hands a NetworkConfigurationViewModel to RemoteUserControl as its data
 * context and adds no behaviour of its own.
 */
using Microsoft.VisualStudio.Extensibility.UI;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    internal sealed class NetworkConfigurationContent : RemoteUserControl
    {
        public NetworkConfigurationContent(NetworkConfigurationViewModel viewModel)
            : base(viewModel)
        {
        }
    }
}
