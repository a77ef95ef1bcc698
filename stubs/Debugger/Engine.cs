// Stand-in for the nanoFramework debugger library (nanoFramework.Tools.Debugger): the debug engine of a device,
// here reading and changing the state of a simulated board (Board.cs) while it is connected.

using System;
using System.Collections.Generic;
using System.Linq;
using nanoFramework.Tools.Debugger.DeviceConfiguration;
using nanoFramework.Tools.Debugger.WireProtocol;
using nanoFramework.Tools.Debugger.WireProtocol.Commands;

namespace nanoFramework.Tools.Debugger
{
    /// <summary>
    /// The debug engine of a device: the connection, the maps, the image slots and the configuration blocks.
    /// </summary>
    public sealed class Engine
    {
        private readonly NanoDeviceBase _device;
        private bool _connected;

        internal Engine(NanoDeviceBase device) => _device = device;

        /// <summary>What answered the last connection (or runs since the last reboot).</summary>
        public ConnectionSource ConnectionSource { get; internal set; }

        /// <summary>Whether nanoCLR answered.</summary>
        public bool IsConnectedTonanoCLR => ConnectionSource == ConnectionSource.nanoCLR;

        /// <summary>The nanoCLR capabilities; unknown while nanoBooter answers, null when disconnected.</summary>
        public CLRCapabilities Capabilities => !Answers ? null : new CLRCapabilities(IsConnectedTonanoCLR ? Board.Capabilities : null);

        /// <summary>What nanoBooter reports, null when disconnected.</summary>
        public TargetInfo TargetInfo => Answers ? new TargetInfo(Board) : null;

        /// <summary>The memory map, null when disconnected.</summary>
        public List<Monitor_MemoryMap.Range> MemoryMap => Answers ? Board.MemoryMap.ToList() : null;

        /// <summary>The flash sector map, null when disconnected.</summary>
        public List<Monitor_FlashSectorMap.FlashSectorData> FlashSectorMap => Answers ? Board.FlashSectorMap.ToList() : null;

        private Board Board => _device.Board;

        private bool Answers => _connected && _device.Answers;

        /// <summary>
        /// Connects to the device; a device that requires a token asks the port's token provider for it first.
        /// </summary>
        /// <returns>Whether the device answered.</returns>
        public bool Connect(bool requireAllowReply = false)
        {
            _device.Authenticate();
            _connected = _device.Answers;
            if (_connected)
            {
                ConnectionSource = _device.Running;
            }

            return _connected;
        }

        /// <summary>
        /// Closes the connection; what answered stays known.
        /// </summary>
        public void Stop(bool force) => _connected = false;

        /// <summary>The deployed assemblies, null when disconnected.</summary>
        public List<Monitor_DeploymentMap.DeploymentData> GetDeploymentMap() => Answers ? Board.Deployment.ToList() : null;

        /// <summary>The MCUboot image slots, null when disconnected.</summary>
        public List<Monitor_ImageInfo.Entry> GetImageInfo() => Answers ? Board.Images.ToList() : null;

        /// <summary>
        /// Pauses nanoCLR, so that the image slots can be written.
        /// </summary>
        public bool PauseExecution()
        {
            Board.Paused = Answers && _device.Running == ConnectionSource.nanoCLR;
            return Board.Paused;
        }

        /// <summary>
        /// Erases an image slot; erasing the primary deployment slot empties the deployment map.
        /// </summary>
        public (MonitorImageErrorCode, bool) EraseImage(uint imageIndex, uint slot)
        {
            int index = Board.Images.FindIndex(i => i.ImageIndex == imageIndex && i.SlotIndex == slot);
            MonitorImageErrorCode error = !Answers ? MonitorImageErrorCode.NoReply
                : index < 0 ? MonitorImageErrorCode.NotAvailable
                : Board.State == BoardState.NanoClr && !Board.Paused ? MonitorImageErrorCode.Busy
                : MonitorImageErrorCode.None;

            if (error == MonitorImageErrorCode.None)
            {
                Board.Images[index] = Board.Image(imageIndex, slot);
                if (imageIndex == 1 && slot == (uint)MonitorImageSlot.Primary)
                {
                    Board.Deployment.Clear();
                }
            }

            return (error, error == MonitorImageErrorCode.None);
        }

        /// <summary>
        /// The configuration storage, null when the firmware can't change its configuration.
        /// </summary>
        public ConfigurationStorageInfo GetConfigurationStorageInfo() =>
            Answers && Board.StorageSize > 0 ? new ConfigurationStorageInfo() : null;

        /// <summary>The network interface blocks.</summary>
        public List<NetworkConfigurationProperties> GetAllNetworkConfigurations() =>
            Check().Networks.Select(n => n.Clone()).ToList();

        /// <summary>The Wi-Fi profiles, without their passwords.</summary>
        public List<Wireless80211ConfigurationProperties> GetAllWireless80211Configurations() =>
            Check().WifiProfiles.Select(w =>
            {
                Wireless80211ConfigurationProperties profile = w.Clone();
                profile.Password = null;
                return profile;
            }).ToList();

        /// <summary>
        /// Deletes a block; the blocks after it move down one index.
        /// </summary>
        public ConfigurationOperationResult DeleteConfigurationBlock(DeviceConfigurationOption option, uint blockIndex, bool requireAllowReply = false)
        {
            System.Collections.IList blocks = option == DeviceConfigurationOption.Network ? Board.Networks : Board.WifiProfiles;
            ConfigurationOperationError error = !Answers ? ConfigurationOperationError.NoReply
                : blockIndex >= blocks.Count ? ConfigurationOperationError.BlockNotFound
                : ConfigurationOperationError.None;

            if (error == ConfigurationOperationError.None)
            {
                blocks.RemoveAt((int)blockIndex);
            }

            return new ConfigurationOperationResult(error, (int)blockIndex);
        }

        /// <summary>
        /// Replaces a network interface block; the MAC address only changes where the device can change it.
        /// </summary>
        public ConfigurationOperationResult ReplaceConfigurationBlock(NetworkConfigurationProperties configuration, uint blockIndex)
        {
            ConfigurationOperationError error = !Answers ? ConfigurationOperationError.NoReply
                : blockIndex >= Board.Networks.Count ? ConfigurationOperationError.BlockNotFound
                : !string.Equals(configuration.MacAddress ?? string.Empty, Board.Networks[(int)blockIndex].MacAddress ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    && !Board.Capabilities.Contains(nameof(CLRCapabilities.CanChangeMacAddress)) ? ConfigurationOperationError.UpdateFailed
                : ConfigurationOperationError.None;

            if (error == ConfigurationOperationError.None)
            {
                Board.Networks[(int)blockIndex] = configuration.Clone();
            }

            return new ConfigurationOperationResult(error, (int)blockIndex);
        }

        /// <summary>
        /// Replaces a Wi-Fi profile, keeping the stored password when asked.
        /// </summary>
        public ConfigurationOperationResult ReplaceConfigurationBlock(Wireless80211ConfigurationProperties configuration, uint blockIndex, bool keepStoredPassword = false)
        {
            List<Wireless80211ConfigurationProperties> profiles = Board.WifiProfiles;
            ConfigurationOperationError error = !Answers ? ConfigurationOperationError.NoReply
                : blockIndex >= profiles.Count ? ConfigurationOperationError.BlockNotFound
                : profiles.Where((p, i) => i != blockIndex && p.Id == configuration.Id).Any() ? ConfigurationOperationError.DuplicateBlock
                : ConfigurationOperationError.None;

            if (error == ConfigurationOperationError.None)
            {
                Wireless80211ConfigurationProperties stored = configuration.Clone();
                stored.Password = keepStoredPassword ? profiles[(int)blockIndex].Password : stored.Password;
                profiles[(int)blockIndex] = stored;
            }

            return new ConfigurationOperationResult(error, (int)blockIndex, configuration.Id);
        }

        /// <summary>
        /// Adds a Wi-Fi profile, within the device's profile limit and storage; Id 0 gets a new Id.
        /// </summary>
        public ConfigurationOperationResult AddConfigurationBlock(Wireless80211ConfigurationProperties configuration)
        {
            List<Wireless80211ConfigurationProperties> profiles = Board.WifiProfiles;
            ConfigurationOperationError error = !Answers ? ConfigurationOperationError.NoReply
                : profiles.Count >= Board.MaxWifiProfiles ? ConfigurationOperationError.TooManyBlocks
                : configuration.Id != 0 && profiles.Any(p => p.Id == configuration.Id) ? ConfigurationOperationError.DuplicateBlock
                : Board.UsedStorage + Board.WifiBlockSize > Board.StorageSize ? ConfigurationOperationError.DataTooLarge
                : ConfigurationOperationError.None;

            if (error != ConfigurationOperationError.None)
            {
                return new ConfigurationOperationResult(error);
            }

            Wireless80211ConfigurationProperties stored = configuration.Clone();
            stored.Id = stored.Id != 0 ? stored.Id : profiles.Select(p => p.Id).DefaultIfEmpty(0u).Max() + 1;
            profiles.Add(stored);
            return new ConfigurationOperationResult(error, profiles.Count - 1, stored.Id);
        }

        /// <summary>Stores the root CA bundle, replacing the stored one.</summary>
        public ConfigurationOperationResult StoreRootCaBundle(byte[] certificate) => Store(ref Board.RootCa, certificate);

        /// <summary>Deletes the root CA bundle.</summary>
        public ConfigurationOperationResult DeleteRootCaBundle() => Store(ref Board.RootCa, null);

        /// <summary>The stored root CA bundle, null when none is stored or when disconnected.</summary>
        public byte[] GetRootCaBundle() => Answers ? (byte[])Board.RootCa?.Clone() : null;

        /// <summary>Stores the device certificate, replacing the stored one.</summary>
        public ConfigurationOperationResult StoreDeviceCertificate(byte[] certificate) => Store(ref Board.DeviceCertificate, certificate);

        /// <summary>Deletes the device certificate.</summary>
        public ConfigurationOperationResult DeleteDeviceCertificate() => Store(ref Board.DeviceCertificate, null);

        /// <summary>The stored device certificate, null when none is stored or when disconnected.</summary>
        public byte[] GetDeviceCertificate() => Answers ? (byte[])Board.DeviceCertificate?.Clone() : null;

        // Stores (or deletes, for null) a certificate, within the storage.
        private ConfigurationOperationResult Store(ref byte[] stored, byte[] certificate)
        {
            ConfigurationOperationError error = !Answers ? ConfigurationOperationError.NoReply
                : certificate == null && stored == null ? ConfigurationOperationError.BlockNotFound
                : Board.UsedStorage - (stored?.Length ?? 0) + (certificate?.Length ?? 0) > Board.StorageSize ? ConfigurationOperationError.DataTooLarge
                : ConfigurationOperationError.None;

            if (error == ConfigurationOperationError.None)
            {
                stored = (byte[])certificate?.Clone();
            }

            return new ConfigurationOperationResult(error);
        }

        // The board, for reads that need the connection.
        private Board Check() => Answers ? Board : throw new InvalidOperationException(_device.Description + " isn't connected.");
    }
}
