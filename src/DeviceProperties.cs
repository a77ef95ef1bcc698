/*
 * Builds a read-only PropertyBag that describes a nanoFramework device and publishes it as the
 * selection of the Device Explorer tool window, so the Properties window shows it. PublishAsync
 * builds the bag on the caller's thread and then switches to the UI thread. It finds the Device
 * Explorer frame by its caption, gets that frame's ITrackSelection service and pushes a
 * SelectionContainer to it. When asked, it also force-creates the Properties window and docks it
 * under Device Explorer through reflection on shell types found by name. Failures are written to
 * MessageCentre and not rethrown. McubootSlotInfo turns numeric image and slot indices into
 * display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.Debugger.Extensions;
using nanoFramework.Tools.Debugger.Mcumgr;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Display form of one MCUboot image slot, as listed by DeviceOperations.GetMcubootSlots and
    /// shown by AddMcuboot.
    /// </summary>
    internal sealed class McubootSlotInfo
    {
        public McubootSlotInfo(int image, int slot, string version, string state)
        {
            // Image 1 becomes "Deployment" and image 0 becomes "CLR"; any other number becomes
            // text such as "Image 2".
            Image = image == 1
                ? "Deployment"
                : (image == 0 ? "CLR" : string.Format("Image {0}", image));
            // Slot 0 becomes "primary" and slot 1 becomes "secondary"; any other number becomes
            // text such as "slot 3".
            Slot = slot == 1 ? "secondary" : (slot == 0 ? "primary" : string.Format("slot {0}", slot));
            Version = string.IsNullOrEmpty(version) ? "unknown" : version;
            // The state is kept as given. AddMcuboot leaves out the state in parentheses when it
            // is null or empty.
            State = state;
        }

        public string Image { get; }
        public string Slot { get; }
        public string Version { get; }
        public string State { get; }
    }

    /// <summary>
    /// Publishes a NanoDevice as the selected object of the native VS Device Explorer,
    /// so that the properties of the device are shown in the Properties window.
    /// </summary>
    internal static class DeviceProperties
    {
        /// <summary>
        /// These category names group the rows in the Properties window. McubootCategory is also
        /// used as the row name of the Booter row that says whether MCUboot is present.
        /// </summary>
        private const string DeviceCategory = "Device";
        private const string FirmwareCategory = "Firmware";
        private const string BooterCategory = "Booter";
        private const string McubootCategory = "MCUboot";
        private const string CapabilitiesCategory = "Capabilities";
        private const string MemoryCategory = "Memory";
        private const string AssembliesCategory = "Native assemblies";
        /// <summary>
        /// GetDeviceExplorerFrame needs an exact caption match, so a Device Explorer frame with a
        /// different caption isn't found.
        /// </summary>
        private const string DeviceExplorerCaption = "Device Explorer";

        /// <summary>
        /// GUID of the legacy Device Explorer.
        /// </summary>
        private static readonly Guid s_legacyDeviceExplorerGuid = new Guid("CCD64499-4029-4B29-9518-00E9B10C876E");

        /// <summary>
        /// GUID of the Properties window.
        /// </summary>
        private static readonly Guid s_propertiesWindowGuid = new Guid("{EEFA5220-E298-11D0-8F78-00A0C9110057}");

        /// <summary>
        /// Publishes the device as the selected object of the Device Explorer. When <paramref name="showPropertiesWindow"/>
        /// is true, the Device Explorer and the Properties window are shown too.
        /// </summary>
        public static async Task PublishAsync(NanoDeviceBase device, bool showPropertiesWindow = false)
        {
            // A null device gives a null bag. The empty SelectionContainer that is then pushed
            // clears whatever the Properties window showed before.
            PropertyBag properties = device == null ? null : Create(device);

            // Every step from here on uses shell frame and selection APIs, and the helpers check
            // that they run on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                // The frame is null when no frame matches. In that case no selection is published
                // and docking is skipped.
                IVsWindowFrame deviceExplorerFrame = GetDeviceExplorerFrame();
                if (showPropertiesWindow)
                {
                    // Show the Device Explorer before publishing the selection, so that the
                    // window is created if it wasn't shown before.
                    deviceExplorerFrame?.Show();
                }

                ITrackSelection trackSelection = GetTrackSelection(deviceExplorerFrame);
                if (trackSelection != null)
                {
                    // The container is created even without properties, because pushing an empty
                    // container is how the previous selection gets cleared.
                    SelectionContainer container = new SelectionContainer(true, false);
                    if (properties != null)
                    {
                        container.SelectableObjects = new object[] { properties };
                        container.SelectedObjects = new object[] { properties };
                    }

                    trackSelection.OnSelectChange(container);
                }

                // Open the Properties window only if it is explicitly requested, so that it
                // doesn't pop up every time the device is selected.
                if (showPropertiesWindow && await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(SVsUIShell)) is IVsUIShell uiShell)
                {
                    // A static readonly field can't be passed by ref, so FindToolWindow gets a
                    // local copy of the GUID.
                    Guid propertiesWindowGuid = s_propertiesWindowGuid;
                    // FTW_fForceCreate creates the Properties window if it doesn't exist yet, so a
                    // frame can come back even when the window was never opened.
                    if (uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref propertiesWindowGuid, out IVsWindowFrame propertiesFrame) == VSConstants.S_OK
                        && propertiesFrame != null)
                    {
                        // Show it docked under the Device Explorer.
                        propertiesFrame.ShowNoActivate();
                        // DockUnderDeviceExplorer returns without doing anything when
                        // deviceExplorerFrame is null.
                        DockUnderDeviceExplorer(propertiesFrame, deviceExplorerFrame);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the returned task completes normally even when
                // showing or selecting failed.
                MessageCentre.InternalErrorWriteLine($"Error showing the device properties: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the properties of a device.
        /// </summary>
        public static PropertyBag Create(NanoDeviceBase device)
        {
            // The bag is named after the device description. That name is what the Properties
            // window shows as the selected object.
            PropertyBag properties = new PropertyBag(device.Description, "nanoDevice");

            // If reading any device value throws, the rows added before the failure are kept and
            // the partial bag is still returned.
            try
            {
                // Add drops null and empty values, so device fields that aren't known produce no
                // row at all.
                properties
                    .Add(DeviceCategory, "Name", device.Description)
                    .Add(DeviceCategory, "Target", device.TargetName)
                    .Add(DeviceCategory, "Platform", device.Platform)
                    .Add(DeviceCategory, "Transport", device.Transport.ToString())
                    .Add(DeviceCategory, "Port", device.ConnectionId)
                    .Add(DeviceCategory, "Serial number", device.SerialNumber);

                // Cache the info, as the getter may ask the device each time it is called.
                INanoFrameworkDeviceInfo deviceInfo = device.DeviceInfo;
                // An invalid device info is treated as missing. Every info?. access below then
                // yields null, and those firmware rows are skipped.
                INanoFrameworkDeviceInfo info = deviceInfo != null && deviceInfo.Valid ? deviceInfo : null;

                // The nanoBooter row shows the booter version when it is non-zero, "Yes" when the
                // version is unset, and "No" when there is no nanoBooter. The MCUboot row is "Yes"
                // if either MCUboot flag is set.
                properties
                    .Add(FirmwareCategory, "CLR version", VersionOrNull(device.CLRVersion), "Version of nanoCLR running on the device.")
                    .Add(FirmwareCategory, "Firmware version", VersionOrNull(info?.SolutionBuildVersion))
                    .Add(FirmwareCategory, "Build info", info?.SolutionBuildInfo)
                    .Add(FirmwareCategory, "HAL version", VersionOrNull(info?.HalBuildVersion))
                    .Add(FirmwareCategory, "HAL build info", info?.HalBuildInfo)
                    .Add(FirmwareCategory, "Target framework", VersionOrNull(info?.TargetFrameworkVersion))
                    .Add(BooterCategory, "nanoBooter", device.HasNanoBooter ? (VersionOrNull(device.BooterVersion) ?? "Yes") : "No")
                    .Add(BooterCategory, "Proprietary bootloader", device.HasProprietaryBooter ? "Yes" : "No")
                    .Add(BooterCategory, McubootCategory, device.HasMCUboot || device.IsMcubootSmp ? "Yes" : "No");

                AddMcuboot(properties, device);

                // In MCUboot SMP mode the capabilities are replaced by a single State row, and the
                // cached capabilities data isn't read.
                if (device.IsMcubootSmp)
                {
                    properties.Add(CapabilitiesCategory, "State", "Running MCUboot SMP", "The device is in MCUboot serial recovery.");
                }
                else
                {
                    // Only cached data is used here, so nothing new is read from the device. A
                    // null cache produces the "Not read" row in AddCapabilities.
                    AddCapabilities(properties, DeviceOperations.GetCachedCapabilitiesData(device));
                }
            }
            catch (Exception ex)
            {
                MessageCentre.InternalErrorWriteLine($"Error reading the properties of {device.Description}: {ex.Message}");
            }

            return properties;
        }

        /// <summary>
        /// MCUboot info, as reported by mcumgr.
        /// </summary>
        private static void AddMcuboot(PropertyBag properties, NanoDeviceBase device)
        {
            // The info is null when the device has no SMP info. All four rows below then have null
            // values and are skipped by Add.
            McumgrDeviceInfo info = device.McubootSmpInfo?.DeviceInfo;

            properties
                .Add(McubootCategory, "MCUboot version", info?.McubootVersion)
                .Add(McubootCategory, "nanoMCUboot version", info?.NanoMcubootVersion)
                .Add(McubootCategory, "CLR version", info?.ClrVersion, "Version of nanoCLR in the CLR image, as reported by the bootloader.")
                .Add(McubootCategory, "OEM", info?.OemInfo);

            // The flag is a bool and would never be dropped by Add, so it is added only when info
            // exists.
            if (info != null)
            {
                properties.Add(McubootCategory, "Deployment available", YesNo(info.DeploymentAvailable));
            }

            // Each slot becomes one row named after its image and slot. For example, CLR image
            // slot 0 with version "1.0.0" and state "pending" becomes the row "CLR primary" with
            // the value "1.0.0 (pending)".
            foreach (McubootSlotInfo slot in DeviceOperations.GetMcubootSlots(device))
            {
                properties.Add(
                    McubootCategory,
                    $"{slot.Image} {slot.Slot}",
                    string.IsNullOrEmpty(slot.State) ? slot.Version : $"{slot.Version} ({slot.State})",
                    $"Version and state of the {slot.Slot} slot of the {slot.Image.ToLowerInvariant()} image.");
            }

            // Shown only if the image slots couldn't be read.
            if (!string.IsNullOrEmpty(device.McubootSmpInfo?.ImageListError))
            {
                // The non-empty check above guarantees that McubootSmpInfo isn't null here.
                properties.Add(
                    McubootCategory,
                    "Image list",
                    device.McubootSmpInfo.ImageListError,
                    "Why the image slots couldn't be read.");
            }
        }

        private static void AddCapabilities(PropertyBag properties, DeviceCapabilitiesData data)
        {
            // Null means the capabilities haven't been cached for this device.
            if (data == null)
            {
                // Capabilities weren't read yet.
                properties.Add(
                    CapabilitiesCategory,
                    "State",
                    "Not read",
                    "The device couldn't be read yet. Use Device capabilities in Device Explorer to read it.");

                return;
            }

            properties.Add(
                CapabilitiesCategory,
                "Running",
                data.ConnectionSource.ToString(),
                "What was running on the device when it was queried.");

            // The early return skips the capabilities, the memory maps and the native assemblies
            // for a device running nanoBooter.
            if (data.ConnectionSource == WireProtocol.ConnectionSource.nanoBooter)
            {
                // nanoBooter only reports the target info.
                properties.Add(CapabilitiesCategory, "Target info", data.TargetInfo);

                return;
            }

            // The type pattern also rejects null capabilities, so these rows appear only for a
            // known CLRCapabilities value.
            if (data.Capabilities is CLRCapabilities capabilities && !capabilities.IsUnknown)
            {
                properties
                    .Add(CapabilitiesCategory, "Floating point", YesNo(capabilities.FloatingPoint))
                    .Add(CapabilitiesCategory, "App domains", YesNo(capabilities.AppDomains))
                    .Add(CapabilitiesCategory, "Exception filters", YesNo(capabilities.ExceptionFilters))
                    .Add(CapabilitiesCategory, "Soft reboot", YesNo(capabilities.SoftReboot))
                    .Add(CapabilitiesCategory, "Profiling", YesNo(capabilities.Profiling));
            }

            // For a null map the lifted comparison null > 0 is false, so the same check skips both
            // null and empty maps.
            if (data.MemoryMap?.Count > 0)
            {
                // The nested bag appears as one expandable row. Its collapsed text comes from
                // PropertyBag.ToString, for example "3 regions".
                PropertyBag regions = new PropertyBag($"{data.MemoryMap.Count} regions");
                foreach (WireProtocol.Commands.Monitor_MemoryMap.Range range in data.MemoryMap)
                {
                    // Bit 1 means RAM and bit 2 means FLASH, and RAM wins when both are set: flags
                    // 3 give "RAM", flags 2 give "FLASH" and flags 4 give "Other".
                    string type = (range.m_flags & 1) != 0 ? "RAM" : (range.m_flags & 2) != 0 ? "FLASH" : "Other";
                    // Rows in the nested bag have no category. The address in the row name keeps
                    // regions of the same type apart, for example "RAM 0x20000000".
                    regions.Add(null, $"{type} 0x{range.m_address:X8}", FormatSize(range.m_length));
                }

                properties.Add(MemoryCategory, "Memory map", regions);
            }

            if (data.FlashSectorMap?.Count > 0)
            {
                PropertyBag sectors = new PropertyBag($"{data.FlashSectorMap.Count} regions");
                foreach (WireProtocol.Commands.Monitor_FlashSectorMap.FlashSectorData sector in data.FlashSectorMap)
                {
                    // For example, 4 blocks of 16384 bytes appear as "4 x 16 kB (64 kB)" after the
                    // trimmed usage text.
                    sectors.Add(
                        null,
                        $"0x{sector.StartAddress:X8}",
                        $"{sector.UsageAsString(false).Trim()}, {sector.NumBlocks} x {FormatSize(sector.BytesPerBlock)} ({FormatSize(sector.NumBlocks * sector.BytesPerBlock)})");
                }

                properties.Add(MemoryCategory, "Flash sector map", sectors);
            }

            // Unlike the other maps, an empty deployment map is still shown, as "0 assemblies".
            if (data.DeploymentMap != null)
            {
                PropertyBag assemblies = new PropertyBag($"{data.DeploymentMap.Count} assemblies");
                for (int index = 0; index < data.DeploymentMap.Count; index++)
                {
                    WireProtocol.Commands.Monitor_DeploymentMap.DeploymentData assembly = data.DeploymentMap[index];
                    // The index prefix makes each row name unique even if two entries share an
                    // address.
                    assemblies.Add(null, $"[{index}] 0x{assembly.m_address:X8}", $"{FormatSize(assembly.m_size)}, CRC 0x{assembly.m_CRC:X8}");
                }

                properties.Add(MemoryCategory, "Deployment map", assemblies);
            }

            if (data.DeviceInfo?.NativeAssemblies is List<CLRCapabilities.NativeAssemblyProperties> nativeAssemblies && nativeAssemblies.Count > 0)
            {
                // The native assemblies are listed by name, ignoring case. An assembly without a
                // version shows only its checksum.
                foreach (CLRCapabilities.NativeAssemblyProperties native in nativeAssemblies.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
                {
                    properties.Add(
                        AssembliesCategory,
                        native.Name,
                        native.Version == null ? $"0x{native.Checksum:X8}" : $"v{native.Version} 0x{native.Checksum:X8}");
                }
            }
        }

        /// <summary>
        /// Version(0, 0) and Version(0, 0, 0, 0) aren't equal, because an unset build and revision
        /// are -1, so both forms of an unset version are tested.
        /// </summary>
        private static string VersionOrNull(Version version) =>
            version != null && version != new Version(0, 0) && version != new Version(0, 0, 0, 0) ? version.ToString() : null;

        private static string YesNo(bool value) => value ? "Yes" : "No";

        /// <summary>
        /// Uses the largest unit that divides the size exactly: 2097152 gives "2 MB", 3072 gives "3
        /// kB", 1536 gives "1536 bytes" and 0 gives "0 bytes".
        /// </summary>
        private static string FormatSize(uint bytes)
        {
            if (bytes >= 1024 * 1024 && (bytes % (1024 * 1024)) == 0)
            {
                return $"{bytes / (1024 * 1024)} MB";
            }
            else if (bytes >= 1024 && (bytes % 1024) == 0)
            {
                return $"{bytes / 1024} kB";
            }

            return $"{bytes} bytes";
        }

        /// <summary>
        /// Docks the Properties window under the Device Explorer, so that the device
        /// properties are shown below the device list. The Device Explorer and the
        /// Properties window are different tool windows, so they are docked through the
        /// internal DockOperations helper located by name. UI thread only.
        /// </summary>
        private static void DockUnderDeviceExplorer(IVsWindowFrame propertiesFrame, IVsWindowFrame deviceExplorerFrame)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DockUnderDeviceExplorer));

            try
            {
                // Without the Device Explorer frame there is nothing to dock against.
                if (deviceExplorerFrame == null)
                {
                    return;
                }

                // The FrameView objects are read by reflection. Either can be null when the frame
                // type has no such property.
                object propertiesView = GetFrameView(propertiesFrame);
                object deviceExplorerView = GetFrameView(deviceExplorerFrame);
                if (propertiesView == null || deviceExplorerView == null)
                {
                    return;
                }

                // Only if both windows share the same parent.
                PropertyInfo parentProperty = propertiesView.GetType().GetProperty("Parent");
                // When neither view has a Parent property, both values are null and Equals returns
                // true, so docking still goes ahead.
                if (!Equals(parentProperty?.GetValue(propertiesView), parentProperty?.GetValue(deviceExplorerView)))
                {
                    return;
                }

                // Look for the DockOperations and the DockDirection types along the
                // hierarchy of the frame view.
                Type dockOperations = null;
                Type dockDirection = null;
                // Each type up the view's base-type chain is tried until its assembly contains
                // DockOperations. dockDirection therefore comes from that same assembly, or from
                // the last one tried.
                for (Type type = propertiesView.GetType(); type != null && dockOperations == null; type = type.BaseType)
                {
                    dockOperations = type.Assembly.GetType(
                        "Microsoft.VisualStudio.PlatformUI.Shell.DockOperations");

                    dockDirection = type.Assembly.GetType(
                        "Microsoft.VisualStudio.PlatformUI.Shell.DockDirection");
                }

                // Only public methods are searched, and the first method named Dock with three
                // parameters is taken. Invoke is then called with a null target, as for a static
                // method.
                MethodInfo dock = dockOperations?.GetMethods().FirstOrDefault(
                    m => m.Name == "Dock" && m.GetParameters().Length == 3);

                if (dock == null || dockDirection == null)
                {
                    MessageCentre.InternalErrorWriteLine(
                        "Couldn't dock the Properties window under Device Explorer: DockOperations not found.");

                    return;
                }

                // Dock the Properties window at the bottom of the Device Explorer.
                dock.Invoke(null, new object[] { deviceExplorerView, propertiesView, Enum.Parse(dockDirection, "Bottom") });
                // The window is shown again after docking, without taking focus from the current
                // window.
                propertiesFrame.ShowNoActivate();
            }
            catch (Exception ex)
            {
                // Any reflection or docking failure is only logged, and the Properties window
                // stays wherever the shell put it.
                MessageCentre.InternalErrorWriteLine($"Couldn't dock the Properties window under Device Explorer: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the internal FrameView of a window frame.
        /// </summary>
        private static object GetFrameView(IVsWindowFrame frame) =>
            frame.GetType().GetProperty("FrameView")?.GetValue(frame);

        /// <summary>
        /// Gets the frame's OLE service provider through VSFPROPID_SPFrame and wraps it to query
        /// STrackSelection. It returns null when the frame is null, the property fails, or the
        /// service doesn't implement ITrackSelection.
        /// </summary>
        private static ITrackSelection GetTrackSelection(IVsWindowFrame frame)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetTrackSelection));

            if (frame != null && frame.GetProperty((int)__VSFPROPID.VSFPROPID_SPFrame, out object frameServices) == VSConstants.S_OK)
            {
                if (frameServices is Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
                {
                    return new Microsoft.VisualStudio.Shell.ServiceProvider(serviceProvider)
                        .GetService(typeof(STrackSelection)) as ITrackSelection;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the native Device Explorer tool window, found by its caption.
        /// </summary>
        private static IVsWindowFrame GetDeviceExplorerFrame()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDeviceExplorerFrame));

            // A missing shell service or a failed enumeration is treated the same as finding no
            // frame.
            if (!(Package.GetGlobalService(typeof(SVsUIShell)) is IVsUIShell uiShell) ||
                uiShell.GetToolWindowEnum(out IEnumWindowFrames enumerator) != VSConstants.S_OK)
            {
                return null;
            }

            // A one-element buffer is used, so Next fetches the tool windows one at a time.
            IVsWindowFrame[] frames = new IVsWindowFrame[1];
            while (enumerator.Next(1, frames, out uint fetched) == VSConstants.S_OK)
            {
                // Stops when the enumerator reports success but hands back no frame.
                if (fetched != 1)
                {
                    break;
                }

                // Only the frame with the default caption that isn't the legacy Device Explorer is taken.
                if (frames[0].GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out object caption) != VSConstants.S_OK ||
                    (caption as string != DeviceExplorerCaption ||
                    (frames[0].GetGuidProperty((int)__VSFPROPID.VSFPROPID_GuidPersistenceSlot, out Guid slot) == VSConstants.S_OK &&
                     slot == s_legacyDeviceExplorerGuid)))
                {
                    // Skips frames whose caption can't be read or differs from
                    // DeviceExplorerCaption, and the frame whose persistence slot is the legacy
                    // Device Explorer GUID.
                    continue;
                }

                // The first frame that passes the checks is returned, even if other frames would
                // match too.
                return frames[0];
            }

            return null;
        }
    }
}
