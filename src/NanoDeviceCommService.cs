using System;
using System.Linq;
using nanoFramework.Tools.Debugger;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Gives the debug client that finds and talks to the nanoDevices.
    /// </summary>
    internal interface INanoDeviceCommService
    {
        /// <summary>
        /// Gets the debug client.
        /// </summary>
        PortBase DebugClient { get; }

        /// <summary>
        /// Selects the device the debugger and the deployment use, by its description.
        /// </summary>
        void SelectDevice(string description);
    }

    /// <summary>
    /// The service that gives the debug client, created from the settings of the extension.
    /// </summary>
    internal sealed class NanoDeviceCommService : INanoDeviceCommService
    {
        // The device the debugger and the deployment use.
        private NanoDeviceBase _device;

        /// <summary>
        /// Initializes a new instance of the <see cref="NanoDeviceCommService"/> class.
        /// </summary>
        public NanoDeviceCommService()
        {
            // The watcher flag is negated because the setting stores "disabled". The exclusion
            // list is split on ';', blanks dropped and names trimmed, so "COM3; COM5;;" gives COM3
            // and COM5. These settings are read only here, once per service instance.
            DebugClient = PortBase.CreateInstance(
                !NanoSettings.DeviceWatchersDisabled,
                NanoSettings.PortExclusionList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()),
                NanoSettings.NetworkDiscoveryEnabled,
                NanoSettings.McubootSmpDiscoveryEnabled);

            // The client asks for a device's token by its id. A device with no stored token gets
            // null.
            DebugClient.AuthenticationTokenProvider = NetworkDeviceTokens.Get;
        }

        /// <inheritdoc/>
        public PortBase DebugClient { get; }

        /// <inheritdoc/>
        public void SelectDevice(string description)
        {
            // Matches the description exactly and case-sensitively, and takes the first match.
            // When nothing matches, the previous selection is replaced with null.
            _device = DebugClient.NanoFrameworkDevices.FirstOrDefault(d => d.Description == description);
        }
    }
}
