/*
 * Holds the results of one capabilities query of a device: the device, what was running on it, its
 * device info, its memory, flash sector and deployment maps, its CLR capabilities and two strings.
 * The constructor only assigns its arguments to getter-only properties, so an instance never
 * changes which objects it refers to. In the code shown, DeviceProperties.AddCapabilities reads
 * these properties to fill the Properties window.
 */
using nanoFramework.Tools.Debugger;
using System.Collections.Generic;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    internal sealed class DeviceCapabilitiesData
    {
        /// <summary>
        /// The lists are stored as the same references that are passed in, so later changes to
        /// those lists by the caller show through these properties.
        /// </summary>
        public DeviceCapabilitiesData(
            NanoDeviceBase device,
            WireProtocol.ConnectionSource connectionSource,
            INanoFrameworkDeviceInfo deviceInfo,
            List<WireProtocol.Commands.Monitor_MemoryMap.Range> memoryMap,
            List<WireProtocol.Commands.Monitor_FlashSectorMap.FlashSectorData> flashSectorMap,
            List<WireProtocol.Commands.Monitor_DeploymentMap.DeploymentData> deploymentMap,
            CLRCapabilities capabilities,
            string targetInfo,
            string text,
            List<WireProtocol.Commands.Monitor_ImageInfo.Entry> imageInfo = null)
        {
            Device = device;
            ConnectionSource = connectionSource;
            DeviceInfo = deviceInfo;
            MemoryMap = memoryMap;
            FlashSectorMap = flashSectorMap;
            DeploymentMap = deploymentMap;
            Capabilities = capabilities;
            TargetInfo = targetInfo;
            Text = text;
            // Omitting imageInfo leaves ImageInfo null, so readers have to allow for a missing
            // image list.
            ImageInfo = imageInfo;
        }

        public List<WireProtocol.Commands.Monitor_ImageInfo.Entry> ImageInfo { get; }
        public NanoDeviceBase Device { get; }
        public WireProtocol.ConnectionSource ConnectionSource { get; }
        public INanoFrameworkDeviceInfo DeviceInfo { get; }
        public List<WireProtocol.Commands.Monitor_MemoryMap.Range> MemoryMap { get; }
        public List<WireProtocol.Commands.Monitor_FlashSectorMap.FlashSectorData> FlashSectorMap { get; }
        public List<WireProtocol.Commands.Monitor_DeploymentMap.DeploymentData> DeploymentMap { get; }
        public CLRCapabilities Capabilities { get; }
        /// <summary>
        /// When ConnectionSource is nanoBooter, AddCapabilities shows only this value and ignores
        /// the maps and capabilities.
        /// </summary>
        public string TargetInfo { get; }
        public string Text { get; }
    }
}
