// Stand-in for the devices behind the nanoFramework debugger library (nanoFramework.Tools.Debugger): a simulated
// board, read from a <device> element of the devices file (NANOFRAMEWORK_DEVICES), keeping its state while it is
// listed: what it runs, its deployment, image slots, configuration blocks and certificates.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using nanoFramework.Tools.Debugger.DeviceConfiguration;
using nanoFramework.Tools.Debugger.WireProtocol;
using nanoFramework.Tools.Debugger.WireProtocol.Commands;

namespace nanoFramework.Tools.Debugger
{
    /// <summary>
    /// What a simulated board runs.
    /// </summary>
    internal enum BoardState
    {
        NanoClr,
        NanoBooter,
        ProprietaryBooter,
        Mcuboot,
    }

    /// <summary>
    /// A simulated board. It shows as a nanoFramework device, or as an MCUboot SMP device while it runs MCUboot, or not
    /// at all while it is in the bootloader of the chip maker.
    /// </summary>
    internal sealed class Board
    {
        internal const uint NetworkBlockSize = 64;
        internal const uint WifiBlockSize = 128;

        internal Board(PortBase port, XElement device)
        {
            Port = port;
            Definition = device.ToString();
            ConnectionId = (string)device.Attribute("port");
            Transport = Enum(device, "transport", TransportType.Serial);
            TargetName = (string)device.Attribute("target") ?? "nanoDevice";
            Platform = (string)device.Attribute("platform") ?? TargetName;
            Description = (string)device.Attribute("description") ?? TargetName + " @ " + ConnectionId;
            SerialNumber = (string)device.Attribute("serialNumber");
            ClrVersion = Version(device, "clrVersion");
            BooterVersion = Version(device, "booterVersion");
            TargetFrameworkVersion = Version(device, "targetFramework") ?? new Version(1, 0, 0, 0);
            BuildInfo = (string)device.Attribute("buildInfo") ?? "nanoCLR running @ " + TargetName;
            State = Enum(device, "running", BoardState.NanoClr);
            HasNanoBooter = (bool?)device.Attribute("nanoBooter") ?? false;
            HasProprietaryBooter = (bool?)device.Attribute("proprietaryBooter") ?? false;
            HasMcuboot = (bool?)device.Attribute("mcuboot") ?? State == BoardState.Mcuboot;
            Responsive = (bool?)device.Attribute("responsive") ?? true;
            Token = (string)device.Attribute("token");
            Capabilities = new HashSet<string>(((string)device.Attribute("capabilities") ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
            StorageSize = Number(device, "configStorage", 4096);
            McubootVersion = (string)device.Attribute("mcubootVersion");
            NanoMcubootVersion = (string)device.Attribute("nanoMcubootVersion");
            OemInfo = (string)device.Attribute("oem");

            MemoryMap = device.Elements("memory").Select(e => new Monitor_MemoryMap.Range
            {
                m_address = Number(e, "address"),
                m_length = Number(e, "size"),
                m_flags = (string)e.Attribute("type") == "RAM" ? 1u : 2u,
            }).ToList();

            FlashSectorMap = device.Elements("sector").Select(e => new Monitor_FlashSectorMap.FlashSectorData
            {
                StartAddress = Number(e, "address"),
                NumBlocks = Number(e, "blocks", 1),
                BytesPerBlock = Number(e, "blockSize"),
                Flags = (uint)Array.IndexOf(Monitor_FlashSectorMap.Usages, (string)e.Attribute("usage")),
            }).ToList();

            NativeAssemblies = device.Elements("native").Select(e => new CLRCapabilities.NativeAssemblyProperties
            {
                Name = (string)e.Attribute("name"),
                Version = Version(e, "version"),
                Checksum = Hash((string)e.Attribute("name") + (string)e.Attribute("version")),
            }).ToList();

            // The assemblies follow each other from the start of the deployment area, 4-byte aligned.
            uint address = FlashSectorMap.FirstOrDefault(s => s.Flags == DeploymentUsage)?.StartAddress ?? 0;
            foreach (XElement assembly in device.Elements("assembly"))
            {
                uint size = Number(assembly, "size");
                Deployment.Add(new Monitor_DeploymentMap.DeploymentData { m_address = address, m_size = size, m_CRC = Hash((string)assembly.Attribute("name") + size) });
                address += (size + 3) & ~3u;
            }

            Images = device.Elements("image").Select(e => Image(Number(e, "index"), Number(e, "slot"), Version(e, "version"), Enum(e, "flags", (MonitorImageStateFlags)0))).ToList();

            Networks = device.Elements("network").Select(e => new NetworkConfigurationProperties
            {
                InterfaceType = Enum(e, "interface", NetworkInterfaceType.Ethernet),
                StartupAddressMode = Enum(e, "mode", AddressMode.DHCP),
                IPv4Address = (string)e.Attribute("ip"),
                IPv4NetMask = (string)e.Attribute("mask"),
                IPv4GatewayAddress = (string)e.Attribute("gateway"),
                IPv4DNSAddress1 = (string)e.Attribute("dns1"),
                IPv4DNSAddress2 = (string)e.Attribute("dns2"),
                MacAddress = (string)e.Attribute("mac"),
            }).Take(1).ToList();

            WifiProfiles = device.Elements("wifi").Select(e => new Wireless80211ConfigurationProperties
            {
                Id = Number(e, "id"),
                Ssid = (string)e.Attribute("ssid"),
                Password = (string)e.Attribute("password"),
                Authentication = Enum(e, "authentication", AuthenticationType.WPA2),
                Encryption = Enum(e, "encryption", EncryptionType.WPA2),
                Radio = Enum(e, "radio", RadioType.NotSpecified),
                Wireless80211Options = Enum(e, "options", Wireless80211_ConfigurationOptions.Enable),
            }).ToList();

            MaxWifiProfiles = Number(device, "maxWifiProfiles", (uint)WifiProfiles.Count);
            RootCa = Bytes(device.Element("rootCa"));
            DeviceCertificate = Bytes(device.Element("deviceCertificate"));

            Device = new NanoDeviceBase(this, false);
            SmpDevice = HasMcuboot ? new NanoDeviceBase(this, true) : null;
        }

        internal static uint DeploymentUsage => (uint)Array.IndexOf(Monitor_FlashSectorMap.Usages, "Deployment");

        internal PortBase Port { get; }
        internal string Definition { get; }
        internal string ConnectionId { get; }
        internal TransportType Transport { get; }
        internal string TargetName { get; }
        internal string Platform { get; }
        internal string Description { get; }
        internal string SerialNumber { get; }
        internal Version ClrVersion { get; }
        internal Version BooterVersion { get; }
        internal Version TargetFrameworkVersion { get; }
        internal string BuildInfo { get; }
        internal bool HasNanoBooter { get; }
        internal bool HasProprietaryBooter { get; }
        internal bool HasMcuboot { get; }
        internal bool Responsive { get; }
        internal string Token { get; }
        internal HashSet<string> Capabilities { get; }
        internal uint StorageSize { get; }
        internal uint MaxWifiProfiles { get; }
        internal string McubootVersion { get; }
        internal string NanoMcubootVersion { get; }
        internal string OemInfo { get; }
        internal List<Monitor_MemoryMap.Range> MemoryMap { get; }
        internal List<Monitor_FlashSectorMap.FlashSectorData> FlashSectorMap { get; }
        internal List<CLRCapabilities.NativeAssemblyProperties> NativeAssemblies { get; }
        internal List<Monitor_DeploymentMap.DeploymentData> Deployment { get; } = new List<Monitor_DeploymentMap.DeploymentData>();
        internal List<Monitor_ImageInfo.Entry> Images { get; }
        internal List<NetworkConfigurationProperties> Networks { get; }
        internal List<Wireless80211ConfigurationProperties> WifiProfiles { get; }

        internal byte[] RootCa;
        internal byte[] DeviceCertificate;

        internal BoardState State { get; set; }

        /// <summary>Whether nanoCLR was paused, so that the image slots can be written.</summary>
        internal bool Paused { get; set; }

        /// <summary>Whether the board left the devices file (or its nanoclr stopped).</summary>
        internal bool Removed { get; set; }

        /// <summary>The nanoFramework face of the board.</summary>
        internal NanoDeviceBase Device { get; }

        /// <summary>The MCUboot SMP face of the board, when it has MCUboot.</summary>
        internal NanoDeviceBase SmpDevice { get; }

        /// <summary>The face that shows now, or null while the board is in the bootloader of the chip maker.</summary>
        internal NanoDeviceBase Listed =>
            State == BoardState.Mcuboot ? SmpDevice : State == BoardState.ProprietaryBooter ? null : Device;

        /// <summary>Bytes of the configuration storage in use.</summary>
        internal uint UsedStorage => (uint)(Networks.Count * NetworkBlockSize + WifiProfiles.Count * WifiBlockSize +
            (RootCa?.Length ?? 0) + (DeviceCertificate?.Length ?? 0));

        /// <summary>
        /// An image slot; empty when there is no version.
        /// </summary>
        internal static Monitor_ImageInfo.Entry Image(uint index, uint slot, Version version = null, MonitorImageStateFlags flags = 0) =>
            new Monitor_ImageInfo.Entry
            {
                ImageIndex = (int)index,
                SlotIndex = (int)slot,
                ValidHeader = version == null ? 0u : 1u,
                Flags = (uint)flags,
                Version = version == null ? new Monitor_ImageInfo.ImageVersion() : new Monitor_ImageInfo.ImageVersion
                {
                    MajorVersion = (byte)version.Major,
                    MinorVersion = (byte)version.Minor,
                    RevisionNumber = (ushort)Math.Max(version.Build, 0),
                    BuildNumber = (uint)Math.Max(version.Revision, 0),
                },
            };

        private static T Enum<T>(XElement element, string name, T fallback)
            where T : struct =>
            element.Attribute(name) is XAttribute value ? (T)System.Enum.Parse(typeof(T), value.Value.Replace(' ', ','), true) : fallback;

        private static uint Number(XElement element, string name, uint fallback = 0)
        {
            string value = (string)element.Attribute(name);
            return value == null ? fallback
                : value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(value.Substring(2), 16) : uint.Parse(value);
        }

        private static Version Version(XElement element, string name) =>
            System.Version.TryParse((string)element.Attribute(name), out Version version) ? version : null;

        private static byte[] Bytes(XElement element) => element == null ? null : Convert.FromBase64String(element.Value.Trim());

        private static uint Hash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}
