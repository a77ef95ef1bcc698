using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Wires telemetry into the extension lifecycle.
    /// Initialization is fully fail-safe: any error is swallowed so the extension
    /// still activates when telemetry is unconfigured, unreachable or blocked.
    /// </summary>
    internal static class TelemetryStartup
    {
        /// <summary>Bootstraps telemetry.</summary>
        internal static void Initialize()
        {
            // Exceptions from reading the connection string and versions are swallowed too, since
            // the arguments are evaluated inside the try.
            try
            {
                TelemetrySetup.Initialize(
                    TelemetryConnection.Get(),
                    GetInformationalVersion(),
                    GetVisualStudioVersion());
            }
            catch
            {
                // Telemetry must never prevent the extension from loading.
            }
        }

        /// <summary>
        /// Runs once the extension package is loaded (InitializeAsync).
        /// Shows the notice when needed and reports an "extension loaded" event carrying
        /// a snapshot of the configurable settings.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <returns>Asynchronous task.</returns>
        internal static async Task OnPackageLoadedAsync(AsyncPackage package)
        {
            // When telemetry is off nothing runs, the notice included.
            if (!ExtensionTelemetry.IsEnabled)
            {
                return;
            }

            await TelemetryNotice.ShowIfNeededAsync(package, NanoFrameworkPackage.NanoFrameworkExtensionVersion);

            // Moves off the UI thread after the notice, so reading the settings and sending the
            // events don't run on it.
            await TaskScheduler.Default;

            try
            {
                TelemetryProperties settings = GetSettingsSnapshot();
                ExtensionTelemetry.TrackEvent("ExtensionLoaded", settings);

                // Send project telemetry events that are still pending.
                ProjectLoadTelemetry.SendPendingEvents();
            }
            catch
            {
                // Telemetry must never interfere with startup.
            }
        }

        /// <summary>
        /// Captures a snapshot of the configurable settings as a property bag.
        /// </summary>
        /// <returns>Setting properties.</returns>
        internal static TelemetryProperties GetSettingsSnapshot()
        {
            // Paths, the port and the exclusion list are reported only as set or not set, never
            // their content.
            return new TelemetryProperties
            {
                { "auto_update", NanoSettings.AutoUpdateEnabled },
                { "prerelease_updates", NanoSettings.IncludePrereleaseUpdates },
                { "virtual_device", NanoSettings.VirtualDeviceEnabled },
                { "vd_autoupdate_clr", NanoSettings.VirtualDeviceAutoUpdateNanoClr },
                { "vd_custom_clr", NanoSettings.VirtualDeviceUseLocalNanoClr },
                { "vd_port_set", !string.IsNullOrEmpty(NanoSettings.VirtualDevicePort) },
                { "deployment_image", NanoSettings.GenerateDeploymentImage },
                { "config_block_in_image", NanoSettings.IncludeConfigBlockInDeploymentImage },
                { "flash_dump_path_set", !string.IsNullOrEmpty(NanoSettings.FlashDumpCachePath) },
                { "disable_watchers", NanoSettings.DeviceWatchersDisabled },
                { "show_internal_errors", NanoSettings.ShowInternalErrors },
                { "port_blacklist_set", !string.IsNullOrEmpty(NanoSettings.PortExclusionList) },
                { "process_stacktrace", NanoSettings.ProcessStackTrace },
                { "network_discovery", NanoSettings.NetworkDiscoveryEnabled },
                { "mcuboot_smp_discovery", NanoSettings.McubootSmpDiscoveryEnabled },
                { "vd_network", NanoSettings.VirtualDeviceUsesNetwork }
            };
        }

        /// <summary>
        /// Reports an event for every setting whose value changed since the last snapshot.
        /// </summary>
        /// <param name="before">Previous snapshot.</param>
        /// <param name="after">Current snapshot.</param>
        internal static void TrackSettingsChanges(TelemetryProperties before, TelemetryProperties after)
        {
            if (before == null || after == null)
            {
                return;
            }

            try
            {
                foreach (KeyValuePair<string, object> setting in after)
                {
                    // For a key missing from before, Find returns a default pair whose null value
                    // differs from any non-null value, so a new setting counts as changed. Boxed
                    // booleans compare by value.
                    if (Equals(before.Find(s => s.Key == setting.Key).Value, setting.Value))
                    {
                        continue;
                    }

                    // One event per changed setting; keys present only in before are not reported.
                    ExtensionTelemetry.TrackEvent("SettingChanged", new TelemetryProperties
                    {
                        { "setting", setting.Key },
                        { "value", setting.Value }
                    });
                }
            }
            catch
            {
                // Telemetry must never throw.
            }
        }

        /// <summary>Flushes pending telemetry on extension shutdown (best effort).</summary>
        internal static void Shutdown()
        {
            // Blocks the caller for at most two seconds; the flush task keeps running past that.
            TelemetrySetup.Shutdown(TimeSpan.FromSeconds(2));
        }

        /// <summary>Gets the extension's informational version.</summary>
        /// <returns>Version or null.</returns>
        private static string GetInformationalVersion()
        {
            try
            {
                // Null when the attribute is missing; it is used as the service version.
                return typeof(TelemetryStartup).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Gets the running Visual Studio version (major.minor).</summary>
        /// <returns>Visual Studio version or null.</returns>
        private static string GetVisualStudioVersion()
        {
            try
            {
                FileVersionInfo fileVersion = Process.GetCurrentProcess().MainModule.FileVersionInfo;
                // Major and minor of the host executable's file version only; build and revision
                // are dropped.
                return $"{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}";
            }
            catch
            {
                return null;
            }
        }
    }
}
