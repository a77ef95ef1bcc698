using System.ComponentModel;
using System.Reflection;
using Microsoft.VisualStudio.Shell;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// The General page of the .NET nanoFramework options, showing and changing <see cref="NanoSettings"/>.
    /// </summary>
    public sealed class NanoOptionsPageGeneral : DialogPage
    {
        /// <summary>
        /// These names group the properties in the options grid. Properties sharing a constant
        /// appear together.
        /// </summary>
        private const string UpdatesCategory = "Updates";
        private const string VirtualDeviceCategory = "Virtual device";
        private const string DeploymentCategory = "Deployment";
        private const string DevicesCategory = "Devices";

        /// <summary>Gets or sets a value indicating whether the extension updates itself.</summary>
        [Category(UpdatesCategory), DisplayName("Automatic updates"), Description("Update the extension when a new version is available.")]
        public bool AutoUpdateEnabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the updates include preview versions.</summary>
        [Category(UpdatesCategory), DisplayName("Include preview versions"), Description("Update to preview versions too.")]
        public bool IncludePrereleaseUpdates { get; set; }

        /// <summary>Gets or sets a value indicating whether the virtual device is enabled.</summary>
        [Category(VirtualDeviceCategory), DisplayName("Enable virtual device"), Description("Run a virtual nanoDevice (nanoCLR) on this machine.")]
        public bool VirtualDeviceEnabled { get; set; }

        /// <summary>Gets or sets a value indicating whether nanoCLR is updated before the virtual device starts.</summary>
        [Category(VirtualDeviceCategory), DisplayName("Update nanoCLR"), Description("Update the nanoCLR instance before starting the virtual device.")]
        public bool VirtualDeviceAutoUpdateNanoClr { get; set; }

        /// <summary>Gets or sets a value indicating whether the local nanoCLR instance is used as it is.</summary>
        [Category(VirtualDeviceCategory), DisplayName("Use local nanoCLR"), Description("Run the local nanoCLR instance as it is, without updating it.")]
        public bool VirtualDeviceUseLocalNanoClr { get; set; }

        /// <summary>Gets or sets the serial port of the virtual device.</summary>
        [Category(VirtualDeviceCategory), DisplayName("Serial port"), Description("Serial port of the virtual device. Empty for the default one.")]
        public string VirtualDevicePort { get; set; }

        /// <summary>Gets or sets a value indicating whether the virtual device has network access.</summary>
        [Category(VirtualDeviceCategory), DisplayName("Network access"), Description("Give the virtual device network access.")]
        public bool VirtualDeviceUsesNetwork { get; set; }

        /// <summary>Gets or sets a value indicating whether a deployment image is generated.</summary>
        [Category(DeploymentCategory), DisplayName("Generate deployment image"), Description("Generate a deployment image file when deploying.")]
        public bool GenerateDeploymentImage { get; set; }

        /// <summary>Gets or sets a value indicating whether the deployment image includes the configuration block.</summary>
        [Category(DeploymentCategory), DisplayName("Include configuration block"), Description("Include the configuration block of the device in the deployment image.")]
        public bool IncludeConfigBlockInDeploymentImage { get; set; }

        /// <summary>Gets or sets the folder where the flash dumps are cached.</summary>
        [Category(DeploymentCategory), DisplayName("Flash dump cache"), Description("Folder where the flash dumps are cached. Empty for none.")]
        public string FlashDumpCachePath { get; set; }

        /// <summary>Gets or sets a value indicating whether the device watchers are disabled.</summary>
        [Category(DevicesCategory), DisplayName("Disable device watchers"), Description("Don't look for connected devices.")]
        public bool DeviceWatchersDisabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the internal errors are shown.</summary>
        [Category(DevicesCategory), DisplayName("Show internal errors"), Description("Show the internal errors in the Output window.")]
        public bool ShowInternalErrors { get; set; }

        /// <summary>Gets or sets the serial ports that are never scanned.</summary>
        [Category(DevicesCategory), DisplayName("Excluded ports"), Description("Serial ports that are never scanned, separated by semicolons.")]
        public string PortExclusionList { get; set; }

        /// <summary>Gets or sets a value indicating whether the stack traces are processed.</summary>
        [Category(DevicesCategory), DisplayName("Process stack traces"), Description("Process the stack traces that the device outputs.")]
        public bool ProcessStackTrace { get; set; }

        /// <summary>Gets or sets a value indicating whether the devices on the network are discovered.</summary>
        [Category(DevicesCategory), DisplayName("Network discovery"), Description("Look for devices on the network.")]
        public bool NetworkDiscoveryEnabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the MCUboot devices are discovered.</summary>
        [Category(DevicesCategory), DisplayName("MCUboot discovery"), Description("Look for devices in MCUboot serial recovery.")]
        public bool McubootSmpDiscoveryEnabled { get; set; }

        /// <inheritdoc/>
        public override void LoadSettingsFromStorage()
        {
            // Copies each public instance property declared on this page from the static
            // NanoSettings property of the same name. Every such property needs a same-named,
            // same-typed static property on NanoSettings. Otherwise GetProperty returns null
            // (NullReferenceException) or SetValue throws.
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                property.SetValue(this, typeof(NanoSettings).GetProperty(property.Name).GetValue(null));
            }
        }

        /// <inheritdoc/>
        public override void SaveSettingsToStorage()
        {
            // Taken before any write so the telemetry can compare old and new values.
            TelemetryProperties before = TelemetryStartup.GetSettingsSnapshot();

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // This page never writes DeviceWatchersDisabled through NanoSettings itself. The
                // value goes to DeviceOperations instead.
                if (property.Name == nameof(DeviceWatchersDisabled))
                {
                    // the watchers stop and start with the setting
                    DeviceOperations.SetDeviceWatchersDisabled(DeviceWatchersDisabled);
                    // Skips the generic store write below for this one property.
                    continue;
                }

                // Same name rule as in LoadSettingsFromStorage. The NanoSettings setters raise
                // SettingChanged only for values that differ, so saving an unchanged page raises
                // nothing.
                typeof(NanoSettings).GetProperty(property.Name).SetValue(null, property.GetValue(this));
            }

            // The second snapshot is taken after all writes, so it holds the saved values.
            TelemetryStartup.TrackSettingsChanges(before, TelemetryStartup.GetSettingsSnapshot());
        }
    }
}
