// Stand-in for the nanoFramework debugger library (nanoFramework.Tools.Debugger): the enums and the data types that
// the extension reads from a device, holding what the simulated devices (Board.cs) report.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using nanoFramework.Tools.Debugger.WireProtocol.Commands;

namespace nanoFramework.Tools.Debugger
{
    /// <summary>
    /// What a device reboots into.
    /// </summary>
    public enum RebootOptions
    {
        /// <summary>A full reboot, into nanoCLR.</summary>
        NormalReboot,

        /// <summary>Restarts nanoCLR only.</summary>
        ClrOnly,

        /// <summary>Reboots into nanoBooter.</summary>
        EnterNanoBooter,

        /// <summary>Reboots into the bootloader of the chip maker.</summary>
        EnterProprietaryBooter,

        /// <summary>Reboots into MCUboot serial recovery.</summary>
        BooterToMcuboot,
    }

    /// <summary>
    /// Areas of the flash that can be erased.
    /// </summary>
    [Flags]
    public enum EraseOptions
    {
        /// <summary>The deployment area.</summary>
        Deployment = 1,
    }

    /// <summary>
    /// Whether a device that requires an authentication token accepted one.
    /// </summary>
    public enum DeviceAuthenticationState
    {
        /// <summary>The device answers: it needs no token or it accepted the one it got.</summary>
        Unlocked,

        /// <summary>The device needs a token and didn't get one.</summary>
        Required,

        /// <summary>The device refused the token it got.</summary>
        Rejected,
    }

    /// <summary>
    /// Address mode of a network interface at startup.
    /// </summary>
    public enum AddressMode
    {
        /// <summary>Address from a DHCP server.</summary>
        DHCP,

        /// <summary>Fixed address.</summary>
        Static,

        /// <summary>Link-local address.</summary>
        AutoIP,
    }

    /// <summary>
    /// Type of a network interface.
    /// </summary>
    public enum NetworkInterfaceType
    {
        /// <summary>Wired Ethernet.</summary>
        Ethernet,

        /// <summary>Wi-Fi station.</summary>
        Wireless80211,
    }

    /// <summary>
    /// Authentication of a Wi-Fi network.
    /// </summary>
    public enum AuthenticationType
    {
        /// <summary>No authentication.</summary>
        None,

        /// <summary>Open system.</summary>
        Open,

        /// <summary>Shared key.</summary>
        Shared,

        /// <summary>WEP.</summary>
        WEP,

        /// <summary>WPA.</summary>
        WPA,

        /// <summary>WPA2.</summary>
        WPA2,
    }

    /// <summary>
    /// Encryption of a Wi-Fi network.
    /// </summary>
    public enum EncryptionType
    {
        /// <summary>No encryption.</summary>
        None,

        /// <summary>WEP.</summary>
        WEP,

        /// <summary>WPA.</summary>
        WPA,

        /// <summary>WPA2.</summary>
        WPA2,
    }

    /// <summary>
    /// Wi-Fi radio standards.
    /// </summary>
    [Flags]
    public enum RadioType
    {
        /// <summary>Whatever the device chooses.</summary>
        NotSpecified = 0,

        /// <summary>802.11a.</summary>
        Ieee80211a = 1,

        /// <summary>802.11b.</summary>
        Ieee80211b = 2,

        /// <summary>802.11g.</summary>
        Ieee80211g = 4,

        /// <summary>802.11n.</summary>
        Ieee80211n = 8,
    }

    /// <summary>
    /// Options of a Wi-Fi profile.
    /// </summary>
    [Flags]
    public enum Wireless80211_ConfigurationOptions
    {
        /// <summary>The profile isn't used.</summary>
        None = 0,

        /// <summary>The interface is enabled.</summary>
        Enable = 1,

        /// <summary>The device connects with this profile when it starts.</summary>
        AutoConnect = 2,

        /// <summary>The profile can be set by SmartConfig.</summary>
        SmartConfig = 4,
    }

    /// <summary>
    /// Slots of an MCUboot image.
    /// </summary>
    public enum MonitorImageSlot
    {
        /// <summary>The slot the image runs from.</summary>
        Primary = 0,

        /// <summary>The update slot.</summary>
        Secondary = 1,
    }

    /// <summary>
    /// Results of an image slot operation.
    /// </summary>
    public enum MonitorImageErrorCode
    {
        /// <summary>Done.</summary>
        None,

        /// <summary>The device didn't reply.</summary>
        NoReply,

        /// <summary>The device didn't acknowledge the request.</summary>
        NoAck,

        /// <summary>The device doesn't have the slot.</summary>
        NotAvailable,

        /// <summary>The flash area couldn't be opened.</summary>
        FlashOpenFailed,

        /// <summary>The flash erase failed.</summary>
        FlashEraseFailed,

        /// <summary>The slot is in use.</summary>
        Busy,
    }

    /// <summary>
    /// State of an MCUboot image slot.
    /// </summary>
    [Flags]
    public enum MonitorImageStateFlags
    {
        /// <summary>The image runs.</summary>
        Active = 1,

        /// <summary>The image was confirmed.</summary>
        Confirmed = 2,

        /// <summary>The image is swapped in at the next boot.</summary>
        Pending = 4,
    }

    /// <summary>
    /// A progress report of a long device operation.
    /// </summary>
    public sealed class MessageWithProgress
    {
        /// <summary>
        /// Creates the report.
        /// </summary>
        public MessageWithProgress(string message, uint current, uint total)
        {
            Message = message;
            Current = current;
            Total = total;
        }

        /// <summary>What is being done.</summary>
        public string Message { get; }

        /// <summary>Steps done.</summary>
        public uint Current { get; }

        /// <summary>Steps in all.</summary>
        public uint Total { get; }
    }

    /// <summary>
    /// What nanoCLR on a device supports.
    /// </summary>
    public sealed class CLRCapabilities
    {
        private readonly ICollection<string> _names;

        internal CLRCapabilities(ICollection<string> names) => _names = names;

        /// <summary>Whether the capabilities couldn't be read (the device doesn't run nanoCLR).</summary>
        public bool IsUnknown => _names == null;

        /// <summary>Floating point support.</summary>
        public bool FloatingPoint => Has();

        /// <summary>App domains support.</summary>
        public bool AppDomains => Has();

        /// <summary>Exception filters support.</summary>
        public bool ExceptionFilters => Has();

        /// <summary>Soft reboot support.</summary>
        public bool SoftReboot => Has();

        /// <summary>Profiling support.</summary>
        public bool Profiling => Has();

        /// <summary>Whether the MAC address of the network interface can be changed.</summary>
        public bool CanChangeMacAddress => Has();

        /// <summary>
        /// In this stub a capability is true only when its own property name is in the list, and
        /// every one is false when the list is null. The real class reads them from capability
        /// flags the device sends.
        /// </summary>
        private bool Has([CallerMemberName] string name = null) => _names?.Contains(name) == true;

        /// <summary>
        /// A native assembly of the firmware.
        /// </summary>
        public sealed class NativeAssemblyProperties
        {
            /// <summary>Name of the assembly.</summary>
            public string Name { get; internal set; }

            /// <summary>Version of the assembly.</summary>
            public Version Version { get; internal set; }

            /// <summary>Checksum of the assembly's native methods.</summary>
            public uint Checksum { get; internal set; }
        }
    }

    /// <summary>
    /// The firmware of a device, as nanoCLR reports it.
    /// </summary>
    public interface INanoFrameworkDeviceInfo
    {
        /// <summary>Whether the device answered.</summary>
        bool Valid { get; }

        /// <summary>Firmware version.</summary>
        Version SolutionBuildVersion { get; }

        /// <summary>Firmware build info.</summary>
        string SolutionBuildInfo { get; }

        /// <summary>HAL version.</summary>
        Version HalBuildVersion { get; }

        /// <summary>HAL build info.</summary>
        string HalBuildInfo { get; }

        /// <summary>Version of the target framework.</summary>
        Version TargetFrameworkVersion { get; }

        /// <summary>Native assemblies of the firmware.</summary>
        List<CLRCapabilities.NativeAssemblyProperties> NativeAssemblies { get; }
    }

    /// <summary>
    /// The device info of a simulated device.
    /// </summary>
    internal sealed class DeviceInfo : INanoFrameworkDeviceInfo
    {
        private readonly Board _board;

        internal DeviceInfo(Board board, bool valid)
        {
            _board = board;
            Valid = valid;
        }

        public bool Valid { get; }
        public Version SolutionBuildVersion => _board.ClrVersion;
        public string SolutionBuildInfo => _board.BuildInfo;
        /// <summary>
        /// In this stub the HAL version is always the nanoCLR version of the board, while a real
        /// device reports its HAL version separately.
        /// </summary>
        public Version HalBuildVersion => _board.ClrVersion;
        public string HalBuildInfo => _board.Platform + " HAL for " + _board.TargetName;
        public Version TargetFrameworkVersion => _board.TargetFrameworkVersion;
        public List<CLRCapabilities.NativeAssemblyProperties> NativeAssemblies => _board.NativeAssemblies.ToList();

        public override string ToString()
        {
            var text = new StringBuilder()
                .AppendLine($"HAL build info: {HalBuildInfo}, v{HalBuildVersion}")
                .AppendLine($"  Target:   {_board.TargetName}")
                .AppendLine($"  Platform: {_board.Platform}")
                .AppendLine()
                .AppendLine("Firmware build info:")
                .AppendLine($"  Version:          {SolutionBuildVersion}")
                .AppendLine($"  Build info:       {SolutionBuildInfo}")
                .AppendLine($"  Target framework: {TargetFrameworkVersion}")
                .AppendLine()
                .AppendLine("Native assemblies:");

            foreach (CLRCapabilities.NativeAssemblyProperties assembly in NativeAssemblies)
            {
                text.AppendLine($"  {assembly.Name,-40} v{assembly.Version}, checksum 0x{assembly.Checksum:X8}");
            }

            return text.ToString();
        }
    }

    /// <summary>
    /// What nanoBooter reports of its device.
    /// </summary>
    public sealed class TargetInfo
    {
        private readonly string _text;

        internal TargetInfo(Board board)
        {
            _text = $"Target:     {board.TargetName}{Environment.NewLine}" +
                $"Platform:   {board.Platform}{Environment.NewLine}" +
                $"nanoBooter: v{board.BooterVersion}{Environment.NewLine}" +
                $"nanoCLR:    v{board.ClrVersion}{Environment.NewLine}";
        }

        /// <summary>The target info, as shown in the Output window.</summary>
        public override string ToString() => _text;
    }
}

namespace nanoFramework.Tools.Debugger.WireProtocol
{
    /// <summary>
    /// What answers on a device.
    /// </summary>
    public enum ConnectionSource
    {
        /// <summary>Nothing answered.</summary>
        Unknown,

        /// <summary>nanoBooter.</summary>
        nanoBooter,

        /// <summary>nanoCLR.</summary>
        nanoCLR,
    }

    /// <summary>
    /// How a device is reached.
    /// </summary>
    public enum TransportType
    {
        /// <summary>A serial port.</summary>
        Serial,

        /// <summary>A network connection.</summary>
        TcpIp,
    }
}

namespace nanoFramework.Tools.Debugger.WireProtocol.Commands
{
    /// <summary>
    /// The memory map of a device.
    /// </summary>
    public static class Monitor_MemoryMap
    {
        /// <summary>
        /// A memory region: flags 1 for RAM, 2 for FLASH.
        /// </summary>
        public sealed class Range
        {
            /// <summary>Start address.</summary>
            public uint m_address;

            /// <summary>Size in bytes.</summary>
            public uint m_length;

            /// <summary>1 for RAM, 2 for FLASH.</summary>
            public uint m_flags;
        }
    }

    /// <summary>
    /// The flash sector map of a device.
    /// </summary>
    public static class Monitor_FlashSectorMap
    {
        internal static readonly string[] Usages = { "nanoBooter", "nanoCLR", "Config", "Deployment", "Storage" };

        /// <summary>
        /// A flash region.
        /// </summary>
        public sealed class FlashSectorData
        {
            /// <summary>Start address.</summary>
            public uint StartAddress;

            /// <summary>Number of blocks.</summary>
            public uint NumBlocks;

            /// <summary>Bytes in each block.</summary>
            public uint BytesPerBlock;

            /// <summary>What the region holds (an index of the usages).</summary>
            public uint Flags;

            /// <summary>
            /// What the region holds, padded for a table; with <paramref name="includeFlags"/> the flags follow.
            /// </summary>
            public string UsageAsString(bool includeFlags) =>
                Usages[Flags].PadRight(12) + (includeFlags ? $" (0x{Flags:X4})" : string.Empty);
        }
    }

    /// <summary>
    /// The deployment map of a device.
    /// </summary>
    public static class Monitor_DeploymentMap
    {
        /// <summary>
        /// A deployed assembly.
        /// </summary>
        public sealed class DeploymentData
        {
            /// <summary>Address of the assembly.</summary>
            public uint m_address;

            /// <summary>Size in bytes.</summary>
            public uint m_size;

            /// <summary>CRC of the assembly.</summary>
            public uint m_CRC;
        }
    }

    /// <summary>
    /// The MCUboot image slots of a device.
    /// </summary>
    public static class Monitor_ImageInfo
    {
        /// <summary>
        /// An image slot.
        /// </summary>
        public sealed class Entry
        {
            /// <summary>Image: 0 for nanoCLR, 1 for the deployment.</summary>
            public int ImageIndex;

            /// <summary>Slot: 0 primary, 1 secondary.</summary>
            public int SlotIndex;

            /// <summary>Non-zero when the slot holds an image.</summary>
            public uint ValidHeader;

            /// <summary>MonitorImageStateFlags of the slot.</summary>
            public uint Flags;

            /// <summary>Version of the image.</summary>
            public ImageVersion Version = new ImageVersion();
        }

        /// <summary>
        /// Version of an MCUboot image.
        /// </summary>
        public sealed class ImageVersion
        {
            /// <summary>Major version.</summary>
            public byte MajorVersion;

            /// <summary>Minor version.</summary>
            public byte MinorVersion;

            /// <summary>Revision.</summary>
            public ushort RevisionNumber;

            /// <summary>Build number.</summary>
            public uint BuildNumber;

            /// <summary>The version, as MCUboot writes it.</summary>
            public override string ToString() =>
                $"{MajorVersion}.{MinorVersion}.{RevisionNumber}" + (BuildNumber > 0 ? $"+{BuildNumber}" : string.Empty);
        }
    }
}

namespace nanoFramework.Tools.Debugger.Extensions
{
    /// <summary>
    /// The maps of a device as text for the Output window.
    /// </summary>
    public static class MonitorExtensions
    {
        /// <summary>The memory map as a table.</summary>
        public static string ToStringForOutput(this List<Monitor_MemoryMap.Range> map) =>
            Table("Type     Start       Size", map.Select(r =>
                $"{((r.m_flags & 1) != 0 ? "RAM" : (r.m_flags & 2) != 0 ? "FLASH" : "Other"),-8} 0x{r.m_address:X8}  0x{r.m_length:X8}"));

        /// <summary>The flash sector map as a table; with <paramref name="includeFlags"/> the usage flags too.</summary>
        public static string ToStringForOutput(this List<Monitor_FlashSectorMap.FlashSectorData> map, bool includeFlags) =>
            Table("Start       Blocks  Bytes/block  Usage", map.Select(s =>
                $"0x{s.StartAddress:X8}  {s.NumBlocks,6}  0x{s.BytesPerBlock:X8}   {s.UsageAsString(includeFlags)}"));

        /// <summary>The deployed assemblies as a table, or "Empty".</summary>
        public static string ToStringForOutput(this List<Monitor_DeploymentMap.DeploymentData> map) =>
            map.Count == 0 ? "Empty" : Table("Address     Size        CRC", map.Select(d =>
                $"0x{d.m_address:X8}  0x{d.m_size:X8}  0x{d.m_CRC:X8}"));

        private static string Table(string header, IEnumerable<string> rows) =>
            string.Join(Environment.NewLine, new[] { header, new string('-', header.Length) }.Concat(rows));
    }
}

namespace nanoFramework.Tools.Debugger.Mcumgr
{
    /// <summary>
    /// What an MCUboot device in serial recovery reports over SMP.
    /// </summary>
    public sealed class McubootSmpInfo
    {
        /// <summary>The device info, null when the device didn't answer.</summary>
        public McumgrDeviceInfo DeviceInfo { get; internal set; }

        /// <summary>The image slots.</summary>
        public List<McumgrImageInfo> Images { get; internal set; }

        /// <summary>Why the image slots couldn't be read, or null.</summary>
        public string ImageListError { get; internal set; }
    }

    /// <summary>
    /// The device info of an MCUboot device.
    /// </summary>
    public sealed class McumgrDeviceInfo
    {
        /// <summary>Version of MCUboot.</summary>
        public string McubootVersion { get; internal set; }

        /// <summary>Version of nanoFramework's MCUboot.</summary>
        public string NanoMcubootVersion { get; internal set; }

        /// <summary>Version of nanoCLR in the CLR image.</summary>
        public string ClrVersion { get; internal set; }

        /// <summary>Information of the maker.</summary>
        public string OemInfo { get; internal set; }

        /// <summary>Whether a deployment image is stored.</summary>
        public bool DeploymentAvailable { get; internal set; }
    }

    /// <summary>
    /// An image slot of an MCUboot device.
    /// </summary>
    public sealed class McumgrImageInfo
    {
        /// <summary>Image: 0 for nanoCLR, 1 for the deployment.</summary>
        public int Image { get; internal set; }

        /// <summary>Slot: 0 primary, 1 secondary.</summary>
        public int Slot { get; internal set; }

        /// <summary>Version of the image, null for an empty slot.</summary>
        public string Version { get; internal set; }

        /// <summary>The image runs.</summary>
        public bool Active { get; internal set; }

        /// <summary>The image was confirmed.</summary>
        public bool Confirmed { get; internal set; }

        /// <summary>The image is swapped in at the next boot.</summary>
        public bool Pending { get; internal set; }

        /// <summary>The swap is permanent.</summary>
        public bool Permanent { get; internal set; }

        /// <summary>The slot holds a bootable image.</summary>
        public bool Bootable { get; internal set; }
    }
}
