using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// The settings of the extension, kept in the user settings store of Visual Studio.
    /// </summary>
    internal static class NanoSettings
    {
        /// <summary>
        /// Every setting is a value in this collection, keyed by its property name.
        /// </summary>
        private const string CollectionPath = "nanoFramework";

        /// <summary>
        /// Guards only the lazy creation of s_store. Reads and writes of values run outside it.
        /// </summary>
        private static readonly object s_lock = new object();
        private static WritableSettingsStore s_store;

        /// <summary>
        /// Raised after a setting changed, with the name of its property.
        /// </summary>
        public static event PropertyChangedEventHandler SettingChanged;

        /// <summary>Gets or sets a value indicating whether the extension updates itself.</summary>
        public static bool AutoUpdateEnabled { get => GetBoolean(true); set => SetBoolean(value, true); }

        /// <summary>Gets or sets a value indicating whether the updates include preview versions.</summary>
        public static bool IncludePrereleaseUpdates { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets a value indicating whether the virtual device (nanoCLR) is enabled.</summary>
        public static bool VirtualDeviceEnabled { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets a value indicating whether the nanoCLR of the virtual device is updated before it starts.</summary>
        public static bool VirtualDeviceAutoUpdateNanoClr { get => GetBoolean(true); set => SetBoolean(value, true); }

        /// <summary>Gets or sets a value indicating whether the virtual device runs the local nanoCLR instance as it is.</summary>
        public static bool VirtualDeviceUseLocalNanoClr { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets the serial port of the virtual device, empty for the default one.</summary>
        public static string VirtualDevicePort { get => GetString(); set => SetString(value); }

        /// <summary>Gets or sets a value indicating whether the virtual device has network access.</summary>
        public static bool VirtualDeviceUsesNetwork { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets a value indicating whether a deployment image is generated.</summary>
        public static bool GenerateDeploymentImage { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets a value indicating whether the deployment image includes the configuration block.</summary>
        public static bool IncludeConfigBlockInDeploymentImage { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets the folder where the flash dumps are cached, empty for none.</summary>
        public static string FlashDumpCachePath { get => GetString(); set => SetString(value); }

        /// <summary>Gets or sets a value indicating whether the device watchers are disabled.</summary>
        public static bool DeviceWatchersDisabled { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets a value indicating whether the internal errors are shown in the Output window.</summary>
        public static bool ShowInternalErrors { get => GetBoolean(false); set => SetBoolean(value, false); }

        /// <summary>Gets or sets the serial ports that are never scanned, separated by semicolons.</summary>
        public static string PortExclusionList { get => GetString(); set => SetString(value); }

        /// <summary>Gets or sets a value indicating whether the stack traces of the device are processed.</summary>
        public static bool ProcessStackTrace { get => GetBoolean(true); set => SetBoolean(value, true); }

        /// <summary>Gets or sets a value indicating whether the devices on the network are discovered.</summary>
        public static bool NetworkDiscoveryEnabled { get => GetBoolean(true); set => SetBoolean(value, true); }

        /// <summary>Gets or sets a value indicating whether the MCUboot devices are discovered through SMP.</summary>
        public static bool McubootSmpDiscoveryEnabled { get => GetBoolean(true); set => SetBoolean(value, true); }

        /// <summary>
        /// Created on first use rather than at load, so ServiceProvider.GlobalProvider must be
        /// available by then. The collection is created once so the first write has somewhere to
        /// go.
        /// </summary>
        private static WritableSettingsStore Store
        {
            get
            {
                lock (s_lock)
                {
                    if (s_store == null)
                    {
                        s_store = new ShellSettingsManager(ServiceProvider.GlobalProvider).GetWritableSettingsStore(SettingsScope.UserSettings);
                        if (!s_store.CollectionExists(CollectionPath))
                        {
                            s_store.CreateCollection(CollectionPath);
                        }
                    }

                    return s_store;
                }
            }
        }

        /// <summary>
        /// CallerMemberName makes the calling property's name the key. Renaming a property changes
        /// its key, so a value stored under the old name is no longer read and the default comes
        /// back.
        /// </summary>
        private static bool GetBoolean(bool defaultValue, [CallerMemberName] string name = null)
        {
            return Store.GetBoolean(CollectionPath, name, defaultValue);
        }

        /// <summary>
        /// A string never set reads as empty, not null.
        /// </summary>
        private static string GetString([CallerMemberName] string name = null)
        {
            return Store.GetString(CollectionPath, name, string.Empty);
        }

        /// <summary>
        /// The name is passed on explicitly; otherwise CallerMemberName inside GetBoolean would be
        /// "SetBoolean". The same default as the getter is used, so setting AutoUpdateEnabled to
        /// true while it is unset writes nothing and raises no event.
        /// </summary>
        private static void SetBoolean(bool value, bool defaultValue, [CallerMemberName] string name = null)
        {
            if (GetBoolean(defaultValue, name) != value)
            {
                Store.SetBoolean(CollectionPath, name, value);
                // Raised after the write, with a null sender because the class is static.
                SettingChanged?.Invoke(null, new PropertyChangedEventArgs(name));
            }
        }

        private static void SetString(string value, [CallerMemberName] string name = null)
        {
            // Null is treated and stored as empty. Setting null on an unset string is therefore no
            // change and raises no event.
            if (GetString(name) != (value ?? string.Empty))
            {
                Store.SetString(CollectionPath, name, value ?? string.Empty);
                SettingChanged?.Invoke(null, new PropertyChangedEventArgs(name));
            }
        }
    }
}
