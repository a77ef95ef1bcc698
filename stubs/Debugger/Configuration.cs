// Stand-in for the nanoFramework debugger library (nanoFramework.Tools.Debugger): the configuration blocks that a
// device keeps (network interface, Wi-Fi profiles) and the results of changing them; exclusive access to a device.

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace nanoFramework.Tools.Debugger.DeviceConfiguration
{
    /// <summary>
    /// Kinds of configuration blocks.
    /// </summary>
    public enum DeviceConfigurationOption
    {
        /// <summary>A network interface block.</summary>
        Network,

        /// <summary>A Wi-Fi profile block.</summary>
        Wireless80211Network,
    }

    /// <summary>
    /// Why a configuration operation failed.
    /// </summary>
    public enum ConfigurationOperationError
    {
        /// <summary>The operation succeeded.</summary>
        None,

        /// <summary>The device holds as many blocks of this kind as it can.</summary>
        TooManyBlocks,

        /// <summary>The configuration storage is full.</summary>
        DataTooLarge,

        /// <summary>The device couldn't get the memory for the block.</summary>
        AcquireBlockFailed,

        /// <summary>The device refused the values.</summary>
        UpdateFailed,

        /// <summary>A block with the same Id exists.</summary>
        DuplicateBlock,

        /// <summary>The network interface uses the block.</summary>
        BlockInUse,

        /// <summary>The device doesn't support the operation.</summary>
        NotSupported,

        /// <summary>The configuration storage failed.</summary>
        StorageError,

        /// <summary>The firmware is too old for the operation.</summary>
        FirmwareUpdateRequired,

        /// <summary>The device didn't reply.</summary>
        NoReply,

        /// <summary>There is no such block.</summary>
        BlockNotFound,
    }

    /// <summary>
    /// Result of a configuration operation.
    /// </summary>
    public sealed class ConfigurationOperationResult
    {
        internal ConfigurationOperationResult(ConfigurationOperationError error, int? blockIndex = null, uint? id = null)
        {
            Error = error;
            BlockIndex = blockIndex;
            Id = id;
        }

        /// <summary>Whether the operation succeeded.</summary>
        public bool Success => Error == ConfigurationOperationError.None;

        /// <summary>Why it failed.</summary>
        public ConfigurationOperationError Error { get; }

        /// <summary>Index of the block that was written.</summary>
        public int? BlockIndex { get; }

        /// <summary>Id of the Wi-Fi profile that was written.</summary>
        public uint? Id { get; }
    }

    /// <summary>
    /// Size and use of the configuration storage of a device.
    /// </summary>
    public sealed class ConfigurationStorageInfo
    {
    }

    /// <summary>
    /// The configuration block of a network interface.
    /// </summary>
    public sealed class NetworkConfigurationProperties
    {
        /// <summary>Type of the interface.</summary>
        public NetworkInterfaceType InterfaceType { get; set; }

        /// <summary>How the interface gets its address.</summary>
        public AddressMode StartupAddressMode { get; set; }

        /// <summary>IPv4 address.</summary>
        public string IPv4Address { get; set; }

        /// <summary>IPv4 network mask.</summary>
        public string IPv4NetMask { get; set; }

        /// <summary>IPv4 gateway.</summary>
        public string IPv4GatewayAddress { get; set; }

        /// <summary>First DNS server.</summary>
        public string IPv4DNSAddress1 { get; set; }

        /// <summary>Second DNS server.</summary>
        public string IPv4DNSAddress2 { get; set; }

        /// <summary>MAC address, as "00:11:22:33:44:55".</summary>
        public string MacAddress { get; set; }

        internal NetworkConfigurationProperties Clone() => (NetworkConfigurationProperties)MemberwiseClone();
    }

    /// <summary>
    /// A Wi-Fi profile block.
    /// </summary>
    public sealed class Wireless80211ConfigurationProperties
    {
        /// <summary>Id of the profile.</summary>
        public uint Id { get; set; }

        /// <summary>Network name.</summary>
        public string Ssid { get; set; }

        /// <summary>Password; devices don't give it back.</summary>
        public string Password { get; set; }

        /// <summary>Authentication.</summary>
        public AuthenticationType Authentication { get; set; }

        /// <summary>Encryption.</summary>
        public EncryptionType Encryption { get; set; }

        /// <summary>Radio standards.</summary>
        public RadioType Radio { get; set; }

        /// <summary>Options of the profile.</summary>
        public Wireless80211_ConfigurationOptions Wireless80211Options { get; set; }

        internal Wireless80211ConfigurationProperties Clone() => (Wireless80211ConfigurationProperties)MemberwiseClone();
    }
}

namespace nanoFramework.Tools.Debugger.NFDevice
{
    /// <summary>
    /// Exclusive access to a device, across the processes of this machine: a locked file per device in the temp folder.
    /// </summary>
    public sealed class GlobalExclusiveDeviceAccess : IDisposable
    {
        private readonly FileStream _lock;

        private GlobalExclusiveDeviceAccess(FileStream lockFile) => _lock = lockFile;

        /// <summary>
        /// Gets exclusive access to the device, waiting up to <paramref name="millisecondsTimeout"/> for another holder.
        /// </summary>
        /// <returns>The access, to dispose when done, or null when another holder kept it.</returns>
        public static GlobalExclusiveDeviceAccess TryGet(NanoDeviceBase device, int millisecondsTimeout)
        {
            string folder = Path.Combine(Path.GetTempPath(), "nanoFramework-device-locks");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, string.Concat(device.ConnectionId.Select(c => char.IsLetterOrDigit(c) ? c : '_')) + ".lock");
            Stopwatch waited = Stopwatch.StartNew();

            while (true)
            {
                FileStream stream = null;
                try
                {
                    // FileShare.None keeps out this process, the lock other processes.
                    stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    stream.Lock(0, 1);
                    return new GlobalExclusiveDeviceAccess(stream);
                }
                catch (IOException)
                {
                    stream?.Dispose();
                }

                if (waited.ElapsedMilliseconds >= millisecondsTimeout)
                {
                    return null;
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Gives the access back.
        /// </summary>
        public void Dispose() => _lock.Dispose();
    }
}
