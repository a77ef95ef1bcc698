/*
 * Runs the Device Explorer commands against the selected device (ping, capability query, erase,
 * reboot, network configuration and device token entry), drives the nanoCLR virtual device and the
 * device watchers, and assembles device details from cached capabilities. InitializeAsync has to
 * run first: it resolves the comm service and the optional virtual device service, registers the
 * messenger handlers and subscribes to the settings. Each device command goes through
 * RunDeviceOperationAsync, which marks the extension busy, moves to a pool thread, takes global
 * exclusive access, binds the debug engine, may connect, runs the command and then releases
 * everything. The busy counter, operation text, enumeration flag and capabilities cache are shared
 * static state, and every change to them is announced through StateChanged.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Microsoft.VisualStudio.Shell;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.Debugger.DeviceConfiguration;
using nanoFramework.Tools.Debugger.Extensions;
using nanoFramework.Tools.Debugger.Mcumgr;
using nanoFramework.Tools.Debugger.NFDevice;
using nanoFramework.Tools.Debugger.WireProtocol;
using nanoFramework.Tools.Debugger.WireProtocol.Commands;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;
using CommunityToolkit.Mvvm.Messaging;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Operations on the nanoDevices, mirroring the Device Explorer toolbar and context menu operations.
    /// </summary>
    internal static class DeviceOperations
    {
        /// <summary>
        /// Passed to GlobalExclusiveDeviceAccess.TryGet as its wait limit; when access isn't
        /// granted within it, the command stops with a "another application is using the device"
        /// warning and a NoExclusiveAccess telemetry outcome.
        /// </summary>
        private const int ExclusiveAccessTimeout = 3000;
        /// <summary>
        /// Image index used for both slot erasures in EraseMcubootSlots, so only this image's
        /// secondary and primary slots are cleared by the erase command.
        /// </summary>
        private const uint McubootDeploymentImageIndex = 1;

        // Messenger recipient.
        private static readonly object s_messageRecipient = new object();
        // Serializes the virtual device operations.
        private static readonly SemaphoreSlim s_virtualDeviceLock = new SemaphoreSlim(1, 1);

        // Cached capabilities of the devices.
        private static readonly Dictionary<NanoDeviceBase, DeviceCapabilitiesData> s_capabilitiesCache =
            new Dictionary<NanoDeviceBase, DeviceCapabilitiesData>();

        /// <summary>
        /// Set once by InitializeAsync and used by rescans, the watcher switch and the selection
        /// handler; it stays null until InitializeAsync has run.
        /// </summary>
        private static INanoDeviceCommService s_nanoDeviceCommService;
        /// <summary>
        /// Optional: it is null when the package doesn't provide the service, and then the virtual
        /// device members report not running, not busy and not toggleable, and
        /// RunVirtualDeviceOperationAsync returns at once.
        /// </summary>
        private static IVirtualDeviceService s_virtualDeviceService;
        /// <summary>
        /// Virtual device operations started here and not yet finished, counted from before they
        /// wait for the lock, so IsVirtualDeviceBusy is already true while an operation is queued.
        /// </summary>
        private static int s_runningVirtualDeviceOperations;
        /// <summary>
        /// Set only while ApplyVirtualDeviceEnabledAsync writes the setting back to false after a
        /// failed start; OnSettingChanged reads it to avoid scheduling another apply for that
        /// write.
        /// </summary>
        [ThreadStatic]
        private static bool s_revertingVirtualDeviceEnabled;
        /// <summary>
        /// Number of operations between BeginOperation and EndOperation, covering device commands,
        /// the token prompt and virtual device operations alike; IsBusy is true whenever it is
        /// above zero.
        /// </summary>
        private static int s_runningOperations;
        /// <summary>
        /// Text of the most recently begun operation; it is cleared only when the counter drops
        /// back to zero, so with two overlapping operations the text of the later one remains until
        /// both end.
        /// </summary>
        private static string s_operationText;
        /// <summary>
        /// True from the start of a rescan or watcher start until the enumeration-completed message
        /// arrives, or until the start attempt throws.
        /// </summary>
        private static bool s_isEnumerating;

        /// <summary>
        /// Raised with a null sender and empty arguments, from whichever thread made the change
        /// (pool threads included), whenever busy state, enumeration, selection, the device list, a
        /// setting or the virtual device service changes; subscribers re-read the static
        /// properties.
        /// </summary>
        public static event EventHandler StateChanged;

        /// <summary>
        /// Read again on every access; callers that may run before the package has created it use
        /// the null-conditional form.
        /// </summary>
        private static DeviceExplorerViewModel ViewModel => NanoFrameworkPackage.DeviceExplorerViewModel;

        /// <summary>
        /// Volatile reads pair with the Volatile and Interlocked writes done on pool threads, so UI
        /// queries see current values.
        /// </summary>
        public static string OperationText => Volatile.Read(ref s_operationText);
        public static bool IsBusy => Volatile.Read(ref s_runningOperations) > 0;
        public static bool IsEnumerating => Volatile.Read(ref s_isEnumerating);

        //--//

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Assumes.Present throws when the service can't be resolved, so the rest of the class
            // may use s_nanoDeviceCommService without null checks.
            object service = await package.GetServiceAsync(typeof(NanoDeviceCommService));
            Assumes.Present(service);
            s_nanoDeviceCommService = service as INanoDeviceCommService;

            // All three registrations share one recipient object; WeakReferenceMessenger holds
            // recipients weakly, and the static field keeps this one alive for the extension's
            // lifetime.
            WeakReferenceMessenger.Default.Register<DeviceExplorerViewModel.Messages.SelectedNanoDeviceHasChangedMessage>(
                s_messageRecipient,
                (r, message) => OnSelectedDeviceChanged());
            WeakReferenceMessenger.Default.Register<DeviceExplorerViewModel.Messages.NanoDevicesCollectionHasChangedMessage>(
                s_messageRecipient,
                (r, message) => RaiseStateChanged());
            WeakReferenceMessenger.Default.Register<DeviceExplorerViewModel.Messages.NanoDeviceEnumerationCompletedMessage>(
                s_messageRecipient,
                (r, message) => OnDeviceEnumerationCompleted());

            ViewModel.NanoDeviceCommService = s_nanoDeviceCommService;
            // Starts as enumerating only when watchers are enabled and the debug client hasn't
            // completed its first enumeration; the completion message later clears it through
            // OnDeviceEnumerationCompleted.
            s_isEnumerating = !NanoSettings.DeviceWatchersDisabled && !s_nanoDeviceCommService.DebugClient.IsDevicesEnumerationComplete;

            // The virtual device service is optional; the `as` cast leaves the field null when the
            // resolved object doesn't implement the interface.
            s_virtualDeviceService = await package.GetServiceAsync(typeof(VirtualDeviceService)) as IVirtualDeviceService;
            if (s_virtualDeviceService != null)
            {
                // Forwards the service's own start and stop notifications so the toolbar re-reads
                // IsVirtualDeviceRunning and IsVirtualDeviceBusy.
                s_virtualDeviceService.StateChanged += (sender, e) => RaiseStateChanged();
            }

            // Settings changes drive the virtual device: toggling VirtualDeviceEnabled anywhere
            // starts or stops it through OnSettingChanged.
            NanoSettings.SettingChanged += OnSettingChanged;
        }

        //--//

        public static bool CanRunDeviceOperation
        {
            get
            {
                // Any running operation, a virtual device one included, disables every device
                // command, so commands never overlap from this class.
                if (IsBusy)
                {
                    return false;
                }

                NanoDeviceBase selectedDevice = ViewModel?.SelectedDevice;

                // ViewModel isn't null here since a selected device was read from it; a selection
                // that still waits for its device token, or an empty device list, also disables
                // the commands.
                return selectedDevice != null && !IsLocked(selectedDevice) && ViewModel.AvailableDevicesSnapshot.Count > 0;
            }
        }

        /// <summary>
        /// A null option means the default reboot chosen in RebootAsync, so it is accepted like
        /// NormalReboot.
        /// </summary>
        public static bool CanReboot(RebootOptions? rebootOption)
        {
            if (!CanRunDeviceOperation)
            {
                return false;
            }

            NanoDeviceBase device = ViewModel.SelectedDevice;

            // Any reboot target of an MCUboot device is the same SMP reset.
            if (device.IsMcubootSmp)
            {
                // SMP devices accept only the default or NormalReboot; for example ClrOnly or
                // EnterNanoBooter on an SMP device returns false.
                return rebootOption == null || rebootOption == RebootOptions.NormalReboot;
            }

            // Booter targets need a serial (non TcpIp) connection and the matching booter flag;
            // ClrOnly needs a debug engine already connected to nanoCLR; NormalReboot and any
            // other value fall through to true.
            return rebootOption switch
            {
                RebootOptions.EnterNanoBooter => !IsNetworkDevice(device) && device.HasNanoBooter,
                RebootOptions.EnterProprietaryBooter => !IsNetworkDevice(device) && device.HasProprietaryBooter,
                RebootOptions.BooterToMcuboot => !IsNetworkDevice(device) && device.HasMCUboot,
                RebootOptions.ClrOnly => device.DebugEngine?.IsConnectedTonanoCLR ?? false,
                _ => true,
            };
        }

        /// <summary>
        /// Rescans are offered only when watchers are on and no enumeration is already running.
        /// </summary>
        public static bool CanRescan => !NanoSettings.DeviceWatchersDisabled && !IsEnumerating;

        /// <summary>
        /// Busy either when this class has a virtual device operation in flight or when the service
        /// reports one started elsewhere.
        /// </summary>
        public static bool IsVirtualDeviceBusy => Volatile.Read(ref s_runningVirtualDeviceOperations) > 0 ||
            (s_virtualDeviceService?.IsOperationRunning ?? false);
        public static bool IsVirtualDeviceRunning => s_virtualDeviceService?.VirtualDeviceIsRunning ?? false;
        /// <summary>
        /// Toggling needs the service, its own permission to start or stop, and no virtual device
        /// operation in progress.
        /// </summary>
        public static bool CanToggleVirtualDevice => s_virtualDeviceService != null && s_virtualDeviceService.CanStartStopVirtualDevice && !IsVirtualDeviceBusy;
        /// <summary>
        /// Restart and update additionally require the virtual device to be enabled in the
        /// settings.
        /// </summary>
        public static bool CanRunVirtualDeviceOperation => CanToggleVirtualDevice && NanoSettings.VirtualDeviceEnabled;

        /// <summary>
        /// Pings the selected device, to check if it is responding.
        /// </summary>
        public static Task PingAsync()
        {
            // Uses connect: true, so the runner connects before the ping; a failed connection is
            // reported as not responding and the ping is never sent.
            return RunDeviceOperationAsync(
                "deviceexplorer.ping",
                "Pinging {0}...",
                connect: true,
                (device, description, telemetry) =>
                {
                    // Only Unknown counts as no reply in telemetry, while the message below treats
                    // every result other than nanoBooter or nanoCLR as no reply.
                    ConnectionSource pingResult = device.Ping();
                    telemetry
                        .SetProperty("ping_result", pingResult)
                        .Complete(pingResult == ConnectionSource.Unknown ? "NoReply" : "OK");

                    if (pingResult == ConnectionSource.nanoBooter)
                    {
                        Report(description + " is active running nanoBooter.");
                    }
                    else if (pingResult == ConnectionSource.nanoCLR)
                    {
                        Report(description + " is active running nanoCLR.");
                    }
                    else
                    {
                        Report("No reply from " + description, isWarning: true);
                    }

                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Queries the capabilities of the selected device, and outputs them to the Output window.
        /// </summary>
        public static Task QueryCapabilitiesAsync()
        {
            // The view model is captured on the calling thread and reused inside the delegate,
            // which runs on a pool thread.
            DeviceExplorerViewModel deviceExplorer = ViewModel;

            // Runs with connect: false because ConnectAndReadCapabilities does its own connection,
            // requiring the device to allow the reply.
            return RunDeviceOperationAsync(
                "deviceexplorer.capabilities",
                "Querying {0} capabilities...",
                connect: false,
                (device, description, telemetry) =>
                {
                    if (!ConnectAndReadCapabilities(device, deviceExplorer))
                    {
                        Report("Error retrieving device information from " + description + ". Please reconnect device.", isWarning: true);
                        telemetry.Complete("DeviceInfoFailed");
                        return Task.CompletedTask;
                    }

                    telemetry
                        .SetProperty("connection_source", deviceExplorer.LastDeviceConnectionSource)
                        .Complete("OK");
                    // Prints the view model buffers that ReadCapabilities just filled; the section
                    // printed depends on LastDeviceConnectionSource.
                    OutputCapabilities(deviceExplorer);
                    Report(description + " capabilities are in the Output window.");
                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Reads the capabilities of the selected device, if they haven't been read yet.
        /// </summary>
        public static Task ReadCapabilitiesIfNeededAsync()
        {
            // Reads the selection here as well so the cached check below can skip starting an
            // operation at all.
            DeviceExplorerViewModel deviceExplorer = ViewModel;
            NanoDeviceBase device = deviceExplorer?.SelectedDevice;

            // Returns a completed task for no selection, for SMP devices and for devices already
            // in the cache, so repeated selection changes don't query the device again.
            if (device == null || device.IsMcubootSmp || GetCachedCapabilitiesData(device) != null)
            {
                // MCUboot devices don't have capabilities.
                return Task.CompletedTask;
            }

            // Quiet mode suppresses the access, connection and exception messages, leaving only
            // telemetry; the runner also silently skips the read when another operation is busy.
            return RunDeviceOperationAsync(
                "deviceexplorer.readdetails",
                "Reading {0} details...",
                connect: false,
                (device, description, telemetry) =>
                {
                    bool succeeded = ConnectAndReadCapabilities(device, deviceExplorer);
                    telemetry.Complete(succeeded ? "OK" : "DeviceInfoFailed");
                    return Task.CompletedTask;
                },
                quiet: true);
        }

        /// <summary>
        /// Discards the cached capabilities of a device, or of all of them.
        /// </summary>
        public static void InvalidateCapabilities(NanoDeviceBase device = null)
        {
            // Uses the same lock as every other cache access, so clearing can't interleave with
            // StoreCapabilities pruning or inserting.
            lock (s_capabilitiesCache)
            {
                if (device == null)
                {
                    s_capabilitiesCache.Clear();
                }
                else
                {
                    s_capabilitiesCache.Remove(device);
                }
            }
        }

        /// <summary>
        /// Deletes the deployment area of the selected device.
        /// </summary>
        public static Task EraseDeploymentAsync()
        {
            var deviceExplorer = ViewModel;

            // Progress<T> captures the synchronization context of the thread creating it, so these
            // callbacks post back to the caller's context while the erase runs on a pool thread.
            var logProgressIndicator = new Progress<string>(MessageCentre.InternalErrorWriteLine);

            var progressIndicator = new Progress<MessageWithProgress>(m => MessageCentre.StartMessageWithProgress(m));

            return RunDeviceOperationAsync(
                "deviceexplorer.erase",
                "Erasing {0} deployment area...",
                connect: false,
                (device, description, telemetry) =>
                {
                    // Connects requiring the device to allow the reply; on failure the last
                    // connected hash is reset so the view model doesn't keep treating this device
                    // as connected.
                    if (!NetworkDeviceAuthentication.Run(device, () => device.DebugEngine.Connect(requireAllowReply: true)))
                    {
                        deviceExplorer.LastDeviceConnectedHash = 0;
                        ReportNotResponding(description, telemetry);
                        return Task.CompletedTask;
                    }

                    try
                    {
                        // The hash and cached capabilities are dropped before erasing because the
                        // deployment map changes; the next capability read fetches fresh data.
                        deviceExplorer.LastDeviceConnectedHash = 0;
                        InvalidateCapabilities(device);

                        // MCUboot devices erase their deployment image slots through the image
                        // commands, others use the generic deployment erase with progress
                        // reporting.
                        bool erased = device.HasMCUboot
                            ? EraseMcubootDeploymentSlots(device, description)
                            : device.Erase(EraseOptions.Deployment, progressIndicator, logProgressIndicator);

                        if (erased)
                        {
                            Report(description + " deployment area erased.");
                            telemetry.Complete("OK");
                        }
                        else
                        {
                            Report("Error erasing " + description + " deployment area.", isWarning: true);
                            telemetry.Complete("Failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        telemetry.Fail(ex, "deviceexplorer.erase");
                        Report("Error erasing " + description + " deployment area.", isWarning: true);
                    }

                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Returns false without touching the slots when a running nanoCLR can't be paused,
        /// otherwise the result of the slot erasures.
        /// </summary>
        private static bool EraseMcubootDeploymentSlots(NanoDeviceBase device, string description)
        {
            bool succeeded = true;

            // MCUboot partitions can't be touched while the nanoCLR is running, so the execution is paused first.
            bool resumeExecution = device.DebugEngine.IsConnectedTonanoCLR;
            if (resumeExecution && !device.DebugEngine.PauseExecution())
            {
                Report("Couldn't pause the execution on " + description + ", the deployment slots weren't erased.", isWarning: true);
                return false;
            }

            try
            {
                succeeded = EraseMcubootSlots(device, description);
            }
            finally
            {
                // In finally so the CLR restarts even when an erase throws; a failed restart is
                // only reported and doesn't change the returned result.
                if (resumeExecution && !device.RebootDevice(RebootOptions.ClrOnly))
                {
                    Report("Couldn't restart the CLR on " + description + ", reboot the device.", isWarning: true);
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Attempts both slots even when the first fails and returns false if any failed; for
        /// example a missing secondary (NotAvailable) and an erased primary give one warning and
        /// false.
        /// </summary>
        private static bool EraseMcubootSlots(NanoDeviceBase device, string description)
        {
            bool succeeded = true;

            // Slot 1 is erased first, then slot 0.
            foreach (MonitorImageSlot slot in new[] { MonitorImageSlot.Secondary, MonitorImageSlot.Primary })
            {
                (MonitorImageErrorCode errorCode, bool erased) = device.DebugEngine.EraseImage(McubootDeploymentImageIndex, (uint)slot);
                if (!erased)
                {
                    // Turns each known error code into a readable reason; codes not listed fall
                    // back to their enum name.
                    string reason = errorCode switch
                    {
                        MonitorImageErrorCode.NoReply => "the device didn't reply",
                        MonitorImageErrorCode.NoAck => "the device didn't acknowledge the request",
                        MonitorImageErrorCode.NotAvailable => "the device doesn't have this slot",
                        MonitorImageErrorCode.FlashOpenFailed => "the flash area couldn't be opened",
                        MonitorImageErrorCode.FlashEraseFailed => "the flash erase failed",
                        MonitorImageErrorCode.Busy => "the device is busy",
                        _ => errorCode.ToString(),
                    };

                    // The slot enum name is lowercased, giving messages such as "Error erasing the
                    // secondary deployment slot of ...".
                    Report("Error erasing the " + slot.ToString().ToLowerInvariant() + " deployment slot of " + description + ": " + reason + ".", isWarning: true);
                    succeeded = false;
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Reboots the selected device. The default value will trigger a requested reboot directed to CLR.
        /// </summary>
        public static Task RebootAsync(RebootOptions? rebootOption)
        {
            // Captured on the calling thread because the delegate runs on a pool thread and resets
            // the connected hash.
            DeviceExplorerViewModel deviceExplorer = ViewModel;

            return RunDeviceOperationAsync(
                "deviceexplorer.reboot",
                "Rebooting {0}...",
                connect: false,
                (device, description, telemetry) =>
                {
                    // SMP devices have no debug engine connection to make, so the connect step
                    // below is skipped for them.
                    bool isSmpDevice = device.IsMcubootSmp;

                    if (!isSmpDevice &&
                        !NetworkDeviceAuthentication.Run(device, () => device.DebugEngine.Connect(requireAllowReply: true)))
                    {
                        deviceExplorer.LastDeviceConnectedHash = 0;
                        ReportNotResponding(description, telemetry);
                        return Task.CompletedTask;
                    }

                    try
                    {
                        // Reset and cache dropped before the reboot since the device's connection
                        // and capabilities change afterwards.
                        deviceExplorer.LastDeviceConnectedHash = 0;
                        InvalidateCapabilities(device);

                        // With no option given, a non-SMP device connected to nanoCLR gets ClrOnly
                        // and everything else NormalReboot; for example a device sitting in
                        // nanoBooter gets NormalReboot.
                        RebootOptions option = rebootOption ??
                            (!isSmpDevice && device.DebugEngine.IsConnectedTonanoCLR ? RebootOptions.ClrOnly : RebootOptions.NormalReboot);

                        MessageCentre.OutputMessage("Sending reboot command to " + description + ".");
                        var requestReceived = new Progress<string>(MessageCentre.InternalErrorWriteLine);
                        bool sent = device.RebootDevice(option, requestReceived);
                        // A failed send is an error right away, except BooterToMcuboot on a
                        // non-SMP device, which gets its own explanation below.
                        if (!sent && (isSmpDevice || option != RebootOptions.BooterToMcuboot))
                        {
                            telemetry.Complete("Failed");
                            Report("Error sending reboot command to " + description + ".", isWarning: true);
                            return Task.CompletedTask;
                        }

                        // SMP devices reset and reappear through enumeration, so the user is told
                        // to rescan if they don't.
                        if (isSmpDevice)
                        {
                            Report(description + " is rebooting. Rescan the devices if it doesn't show up again.");
                        }

                        if (option == RebootOptions.BooterToMcuboot)
                        {
                            // Reached only for a non-SMP device, since an SMP failure already
                            // returned above.
                            if (!sent)
                            {
                                telemetry.Complete("Failed");
                                Report(description + " didn't enter MCUboot serial recovery. The target needs MCUboot and support to soft reboot.", isWarning: true);
                                return Task.CompletedTask;
                            }

                            Report(description + " is rebooting into MCUboot serial recovery. It will show up as an MCUboot device, rescan the devices if it doesn't.");
                        }

                        // The telemetry records the option actually sent, including the default
                        // chosen above.
                        telemetry
                            .SetProperty("reboot_type", option)
                            .Complete("OK");
                    }
                    catch (Exception ex)
                    {
                        telemetry.Fail(ex, "deviceexplorer.reboot");
                        Report("Error sending reboot command to " + description + ".", isWarning: true);
                    }

                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Reads the device network configurations, lets <paramref name="editConfiguration"/> edit them and, finally, uploads them to the device.
        /// </summary>
        public static Task EditNetworkConfigurationAsync(Func<NetworkConfigurationViewModel, Task> editConfiguration)
        {
            // Runs with connect: false because the delegate connects itself, requiring the device
            // to allow the reply.
            return RunDeviceOperationAsync(
                "deviceexplorer.networkconfig",
                "Reading {0} network configuration...",
                connect: false,
                async (device, description, telemetry) =>
                {
                    if (!NetworkDeviceAuthentication.Run(device, () => device.DebugEngine.Connect(requireAllowReply: true)))
                    {
                        ReportNotResponding(description, telemetry);
                        return;
                    }

                    NetworkConfigurationViewModel configuration;

                    try
                    {
                        // A null storage info means the firmware can't answer the configuration
                        // storage query, which is reported as needing a firmware update.
                        ConfigurationStorageInfo storageInfo = device.DebugEngine.GetConfigurationStorageInfo();
                        if (storageInfo == null)
                        {
                            Report("The firmware of " + description + " can't change its network configuration. Update the firmware of the device.", isWarning: true);
                            telemetry.Complete("FirmwareUpdateRequired", fault: true);
                            return;
                        }

                        List<NetworkConfigurationProperties> networkConfigurations = device.DebugEngine.GetAllNetworkConfigurations();
                        List<Wireless80211ConfigurationProperties> wifiConfigurations = device.DebugEngine.GetAllWireless80211Configurations();

                        // Two empty lists mean the device has no network interface at all, so the
                        // dialog isn't opened.
                        if (networkConfigurations.Count == 0 && wifiConfigurations.Count == 0)
                        {
                            Report(description + " doesn't have network capabilities. Can't open Network Configuration dialog.", isWarning: true);
                            telemetry.Complete("NoNetworkCapabilities", fault: true);
                            return;
                        }

                        // Only the first network configuration block is edited; a Wi-Fi-only
                        // device gets a default-constructed block instead.
                        NetworkConfigurationProperties networkConfiguration = networkConfigurations.Count > 0
                            ? networkConfigurations[0]
                            : new NetworkConfigurationProperties();

                        // MAC address editing is allowed only when the capabilities say so; with
                        // no capabilities it stays off.
                        configuration = new NetworkConfigurationViewModel(
                            device,
                            networkConfiguration,
                            wifiConfigurations,
                            storageInfo,
                            device.DebugEngine.Capabilities?.CanChangeMacAddress ?? false);

                        telemetry
                            .SetProperty("wireless", wifiConfigurations.Count > 0)
                            .SetProperty("wifi_profiles", wifiConfigurations.Count);
                    }
                    catch (Exception ex)
                    {
                        telemetry.Fail(ex, "deviceexplorer.networkconfig");
                        Report("Error reading " + description + " configurations.", isWarning: true);
                        return;
                    }

                    // The operation text is cleared but the busy counter stays up, so other device
                    // commands remain disabled while the dialog is open.
                    MessageCentre.UpdateProgressMessage("Editing the network configuration of " + description + "...");
                    SetOperationText(null);

                    // The dialog is modal, so the device stays busy until it is answered.
                    await editConfiguration(configuration);
                    // Completes as OK once the dialog returns, whether or not anything was
                    // applied; failures while applying are tracked by ApplyNetworkConfiguration.
                    telemetry.Complete("OK");
                });
        }

        /// <summary>
        /// Applies the edited network configuration to the device.
        /// </summary>
        /// <returns>Null when the full configuration was uploaded, otherwise the reason why the upload stopped.</returns>
        public static string ApplyNetworkConfiguration(NetworkConfigurationViewModel configuration)
        {
            // Throws when called on the UI thread, since each configuration call blocks on the
            // device.
            ThreadHelper.ThrowIfOnUIThread(nameof(ApplyNetworkConfiguration));

            var device = configuration.Device;
            var description = configuration.DeviceDescription;

            // Binds a debug engine when none is present, so the configuration calls below have one
            // to use.
            if (device.DebugEngine == null)
            {
                device.CreateDebugEngine();
            }

            // Built before the try so the finally block can include its address mode and interface
            // type in telemetry.
            var networkConfiguration = configuration.BuildNetworkConfiguration();
            var profilesToDelete = configuration.WifiProfilesToDelete;
            var profilesToSave = configuration.WifiProfilesToSave;
            var profilesToAdd = configuration.WifiProfilesToAdd;

            // Holds the total number of profiles in the dialog, not how many were saved.
            var saved = new NetworkConfigSavedCounts { WifiProfiles = configuration.WifiProfiles.Count };
            string failedStep = null;
            string message = null;
            // Keeps the device error of the failing step; it stays None on success and when an
            // exception is thrown.
            ConfigurationOperationError error = ConfigurationOperationError.None;

            try
            {
                MessageCentre.StartProgressMessage("Uploading network configuration to " + description + "...");

                // Wi-Fi profiles deleted first, the slots they used are freed for the new ones.
                foreach (var profile in profilesToDelete.OrderByDescending(p => p.Slot))
                {
                    MessageCentre.UpdateProgressMessage("Deleting Wi-Fi profile " + profile.SlotText + " from " + description + "...");

                    var deleteResult = device.DebugEngine.DeleteConfigurationBlock(
                        DeviceConfigurationOption.Wireless80211Network,
                        profile.Slot.Value,
                        requireAllowReply: true);

                    // Earlier steps remain applied on the device and marked in the view model, so
                    // after a failure a new apply sends only what is still pending.
                    if (!deleteResult.Success)
                    {
                        error = deleteResult.Error;
                        failedStep = "wireless_delete";
                        message = "The Wi-Fi profile in slot " + profile.SlotText + " (" + profile.Title + ") wasn't deleted: " +
                            DescribeError(deleteResult.Error);
                        return message;
                    }

                    // Marking each step right after it succeeds keeps the view model matching the
                    // device if a later step fails.
                    configuration.MarkProfileDeleted(profile);
                    saved.WifiProfilesDeleted++;
                    MessageCentre.OutputMessage(description + " Wi-Fi profile " + profile.SlotText + " deleted.");
                }

                // Then the network configuration block.
                if (configuration.IsNetworkModified)
                {
                    // The network configuration block is always written at index 0.
                    ConfigurationOperationResult networkResult = device.DebugEngine.ReplaceConfigurationBlock(networkConfiguration, 0);
                    if (!networkResult.Success)
                    {
                        error = networkResult.Error;
                        failedStep = "network";
                        message = "The network configuration wasn't saved: " + DescribeError(networkResult.Error);
                        return message;
                    }

                    configuration.MarkNetworkSaved();
                    saved.Network = true;
                    MessageCentre.OutputMessage(description + " network configuration updated.");
                }

                // The existing Wi-Fi profiles keeping their slot.
                foreach (var profile in profilesToSave)
                {
                    MessageCentre.UpdateProgressMessage("Uploading Wi-Fi profile " + profile.SlotText + " to " + description + "...");

                    // The profile's own slot is reused, and keepStoredPassword lets the device
                    // keep its stored password when the profile says so.
                    ConfigurationOperationResult saveResult = device.DebugEngine.ReplaceConfigurationBlock(
                        profile.ToModel(),
                        profile.Slot.Value,
                        keepStoredPassword: profile.KeepsStoredPassword);

                    if (!saveResult.Success)
                    {
                        error = saveResult.Error;
                        failedStep = "wireless";
                        message = "The Wi-Fi profile in slot " + profile.SlotText + " (" + profile.Title + ") wasn't saved: " +
                            DescribeError(saveResult.Error);
                        return message;
                    }

                    // Records the slot and the Id the device returned, so the profile is treated
                    // as saved afterwards.
                    profile.MarkSaved(profile.Slot.Value, saveResult.Id);
                    saved.WifiProfilesSaved++;
                    MessageCentre.OutputMessage(description + " Wi-Fi profile " + profile.SlotText + " updated.");
                }

                // The new Wi-Fi profiles
                foreach (var profile in profilesToAdd)
                {
                    MessageCentre.UpdateProgressMessage("Adding Wi-Fi profile " + profile.Title + " to " + description + "...");

                    // New profiles are appended and the device picks the slot; a missing
                    // BlockIndex is stored as slot 0 by GetValueOrDefault.
                    ConfigurationOperationResult addResult = device.DebugEngine.AddConfigurationBlock(profile.ToModel());
                    if (!addResult.Success)
                    {
                        error = addResult.Error;
                        failedStep = "wireless_add";
                        message = "The Wi-Fi profile " + profile.Title + " wasn't added: " + DescribeError(addResult.Error);
                        return message;
                    }

                    profile.MarkSaved((uint)addResult.BlockIndex.GetValueOrDefault(), addResult.Id);
                    saved.WifiProfilesAdded++;
                    MessageCentre.OutputMessage(description + " Wi-Fi profile " + profile.SlotText + " added.");
                }

                // And, finally, the imported certificates.
                if (configuration.RootCaToSave != null)
                {
                    MessageCentre.UpdateProgressMessage("Uploading Root CA file to " + description + "...");

                    // A zero-size certificate means the user cleared it, so the stored bundle is
                    // deleted instead of replaced.
                    ConfigurationOperationResult rootCaResult = configuration.RootCaToSave.CertificateSize > 0
                        ? device.DebugEngine.StoreRootCaBundle(configuration.RootCaToSave.Certificate)
                        : device.DebugEngine.DeleteRootCaBundle();

                    // BlockNotFound is accepted, since deleting a bundle that isn't stored leaves
                    // the intended state.
                    if (!rootCaResult.Success && rootCaResult.Error != ConfigurationOperationError.BlockNotFound)
                    {
                        error = rootCaResult.Error;
                        failedStep = "rootCa";
                        message = "The Root CA wasn't saved: " + DescribeError(rootCaResult.Error);
                        return message;
                    }

                    saved.RootCa = true;
                }

                if (configuration.DeviceCertificateToSave != null)
                {
                    MessageCentre.UpdateProgressMessage("Uploading device certificate file to " + description + "...");

                    ConfigurationOperationResult certificateResult = configuration.DeviceCertificateToSave.CertificateSize > 0
                        ? device.DebugEngine.StoreDeviceCertificate(configuration.DeviceCertificateToSave.Certificate)
                        : device.DebugEngine.DeleteDeviceCertificate();

                    if (!certificateResult.Success && certificateResult.Error != ConfigurationOperationError.BlockNotFound)
                    {
                        error = certificateResult.Error;
                        failedStep = "deviceCertificate";
                        message = "The device certificate wasn't saved: " + DescribeError(certificateResult.Error);
                        return message;
                    }

                    saved.DeviceCertificate = true;
                }

                // Certificates are marked saved only after both certificate steps succeed.
                configuration.MarkCertificatesSaved();
                return null;
            }
            catch (Exception ex)
            {
                // Keeps a step already recorded; an exception from any step is otherwise logged as
                // the "exception" step.
                failedStep ??= "exception";
                message = "Error saving the network configuration: " + ex.Message;
                ExtensionTelemetry.TrackException(ex, "deviceexplorer.networkconfig.save");
                return message;
            }
            finally
            {
                // Runs on every return, and a non-null message marks a failure path whose reason
                // goes to the Output window.
                if (message != null)
                {
                    MessageCentre.OutputMessage("Error updating " + description + " network configuration. " + message);
                }

                // Balances the StartProgressMessage at the top of the try, on success and failure
                // alike.
                MessageCentre.StopProgressMessage();

                // Telemetry is sent once for every attempt, with null failedStep meaning the full
                // configuration was uploaded.
                TrackNetworkConfigSaved(networkConfiguration, failedStep, error, saved);
            }
        }

        /// <summary>
        /// Each reason is a lowercase clause ending with a period, appended after a colon by the
        /// callers; unlisted errors use the enum name, such as "BlockNotFound.".
        /// </summary>
        private static string DescribeError(ConfigurationOperationError error) => error switch
        {
            ConfigurationOperationError.TooManyBlocks => "the device can't store more of these.",
            ConfigurationOperationError.DataTooLarge => "there isn't enough room in the configuration storage of the device.",
            ConfigurationOperationError.AcquireBlockFailed => "the device doesn't have enough memory to do it.",
            ConfigurationOperationError.UpdateFailed => "the device didn't accept the values.",
            ConfigurationOperationError.DuplicateBlock => "there is already a profile with the same Id.",
            ConfigurationOperationError.BlockInUse => "the network interface is using it.",
            ConfigurationOperationError.NotSupported => "the device doesn't support it.",
            ConfigurationOperationError.StorageError => "the configuration storage of the device reported an error.",
            ConfigurationOperationError.FirmwareUpdateRequired => "the device firmware has to be updated.",
            ConfigurationOperationError.NoReply => "the device didn't reply.",
            _ => error + ".",
        };

        //--//

        /// <summary>
        /// Scans the available devices again.
        /// </summary>
        public static void RescanDevices()
        {
            // Ignored while watchers are disabled or an enumeration is already running.
            if (!CanRescan)
            {
                return;
            }

            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "rescan" } });
            // The enumerating flag is set before the search starts and is cleared by the
            // enumeration-completed message.
            SetEnumerating(true);
            MessageCentre.StartDeviceSearch();
            try
            {
                // This call returns before enumeration finishes; the completion arrives later as a
                // messenger notification.
                s_nanoDeviceCommService.DebugClient.ReScanDevices();
            }
            catch (Exception ex)
            {
                // Stop the progress bar right away, DeviceOperations.IsEnumerating would stay true
                // forever if the ReScanDevices didn't complete.
                ExtensionTelemetry.TrackException(ex, "deviceexplorer.rescan");
                MessageCentre.StopDeviceSearch();
                SetEnumerating(false);
            }
        }

        /// <summary>
        /// Stops or starts the device watchers for the new connected devices.
        /// </summary>
        public static void SetDeviceWatchersDisabled(bool disabled)
        {
            // Returns when nothing changes, so neither telemetry nor watcher calls are repeated.
            if (NanoSettings.DeviceWatchersDisabled == disabled)
            {
                return;
            }

            // The setting is stored before the watchers are started or stopped.
            NanoSettings.DeviceWatchersDisabled = disabled;
            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties
            {
                { "command", "disableDeviceWatchers" },
                { "value", disabled }
            });

            if (!disabled)
            {
                MessageCentre.InternalErrorWriteLine("Starting device watchers");
                SetEnumerating(true);
                MessageCentre.StartDeviceSearch();

                try
                {
                    // If starting throws, the search progress and enumerating flag are restored
                    // and the exception is rethrown to the caller.
                    s_nanoDeviceCommService.DebugClient.StartDeviceWatchers();
                }
                catch
                {
                    MessageCentre.StopDeviceSearch();
                    SetEnumerating(false);
                    throw;
                }
            }
            else
            {
                MessageCentre.InternalErrorWriteLine("Stopping device watchers");
                // The flag is cleared first, since a stopped watcher never sends the
                // enumeration-completed message.
                SetEnumerating(false);
                MessageCentre.StopDeviceSearch();
                s_nanoDeviceCommService.DebugClient.StopDeviceWatchers();
                // Resets the view model's enumeration state so a later restart starts enumerating
                // from scratch.
                ViewModel.ResetEnumerationFlag();
                MessageCentre.OutputMessage(Environment.NewLine);
                MessageCentre.OutputMessage("***********************************************************************************");
                MessageCentre.OutputMessage("** Device Watchers are DISABLED. You won't be able to connect to any nanoDevice. **");
                MessageCentre.OutputMessage("***********************************************************************************");
                MessageCentre.OutputMessage(Environment.NewLine);
            }
        }

        /// <summary>
        /// Changes if internal errors must be shown.
        /// </summary>
        public static void SetShowInternalErrors(bool show)
        {
            // Returns when unchanged, avoiding a duplicate telemetry event.
            if (NanoSettings.ShowInternalErrors == show)
            {
                return;
            }

            NanoSettings.ShowInternalErrors = show;

            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties
            {
                { "command", "showInternalErrors" },
                { "value", show }
            });
        }

        /// <summary>
        /// Whether the device is reached over the network.
        /// </summary>
        public static bool IsNetworkDevice(NanoDeviceBase device)
        {
            // Only TcpIp devices count as network devices; null gives false.
            return device is not null && device.Transport == TransportType.TcpIp;
        }

        /// <summary>
        /// Whether the device still requires the device token, before it answers.
        /// </summary>
        public static bool IsLocked(NanoDeviceBase device)
        {
            // Any state other than Unlocked counts as locked, a rejected token included; null
            // gives false.
            return device is not null && device.AuthenticationState != DeviceAuthenticationState.Unlocked;
        }

        /// <summary>
        /// Whether the selected device has to be unlocked.
        /// </summary>
        public static bool CanEnterDeviceToken => !IsBusy && IsLocked(ViewModel?.SelectedDevice);

        /// <summary>
        /// Stores the device token of the selected device, and tries the connection again with it.
        /// </summary>
        public static async Task EnterDeviceTokenAsync()
        {
            // Returns at once when there is no selection or it is already unlocked.
            NanoDeviceBase device = ViewModel?.SelectedDevice;
            if (!IsLocked(device))
            {
                return;
            }

            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand",
                new TelemetryProperties { { "command", "enterDeviceToken" }, { "state", device.AuthenticationState.ToString() } });

            // Description and connection Id are captured before the background work so messages
            // name the device as it was when the command started.
            string description = device.Description;
            string deviceId = device.ConnectionId;
            // Marks the extension busy without taking exclusive device access, since the work here
            // is the prompt and an authentication retry.
            BeginOperation("Authenticating " + description + "...");
            try
            {
                // The dialog blocks the calling thread, so it is shown out of the UI thread.
                await Task.Run(() =>
                {
                    // Nothing is retried when the prompt doesn't store a token; the previous
                    // rejection is passed so the prompt can say so.
                    if (!NetworkDeviceAuthentication.PromptAndStore(deviceId, description,
                        requestRejectedBefore: device.AuthenticationState == DeviceAuthenticationState.Rejected))
                    {
                        return;
                    }

                    // The retry result decides the message: Unlocked, Rejected, or any other state
                    // meaning the device still waits or didn't answer.
                    switch (device.RetryAuthentication(true))
                    {
                        case DeviceAuthenticationState.Unlocked:
                            Report(device.Description + " accepted the token.");
                            break;
                        case DeviceAuthenticationState.Rejected:
                            Report(description + " rejected the token. Check it and try again.", isWarning: true);
                            break;
                        default:
                            Report(description + " still requires its token, or it didn't answer. Try again in a few seconds.", isWarning: true);
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                ExtensionTelemetry.TrackException(ex, "deviceexplorer.enterdevicetoken");
                Report("Error authenticating " + description + ": " + ex.Message, isWarning: true);
            }
            finally
            {
                // Runs even when the prompt throws, so the busy counter always drops back.
                EndOperation();
            }
        }

        /// <summary>
        /// Starts or stops the nanoCLR virtual device.
        /// </summary>
        public static void SetVirtualDeviceEnabled(bool enabled)
        {
            // Returns when unchanged; otherwise the setting write triggers OnSettingChanged, which
            // starts or stops the virtual device.
            if (NanoSettings.VirtualDeviceEnabled == enabled)
            {
                return;
            }

            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties
            {
                { "command", "virtualDevice" },
                { "value", enabled }
            });
            NanoSettings.VirtualDeviceEnabled = enabled;
        }

        /// <summary>
        /// Restarts the nanoCLR virtual device.
        /// </summary>
        public static Task RestartVirtualDeviceAsync()
        {
            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "restartVirtualDevice" } });
            // Stops the device when it is running and then starts it in either case, so a restart
            // also starts a stopped device.
            return RunVirtualDeviceOperationAsync("Restarting the virtual device...", async service =>
            {
                if (service.VirtualDeviceIsRunning)
                {
                    service.StopVirtualDevice(false);
                }

                await service.StartVirtualDeviceAsync(true, "deviceexplorer.restart");
            });
        }

        /// <summary>
        /// Updates the nanoCLR tool of the virtual device.
        /// </summary>
        public static Task UpdateNanoClrAsync()
        {
            ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "updateNanoClr" } });
            // The device is stopped for the update and restarted only if it was running before.
            return RunVirtualDeviceOperationAsync("Updating nanoCLR...", async service =>
            {
                bool wasRunning = service.VirtualDeviceIsRunning;
                if (wasRunning)
                {
                    service.StopVirtualDevice(false);
                }

                service.InstallNanoClrTool();
                // UpdateNanoClr runs only when the tool install left it installed.
                if (service.NanoClrIsInstalled)
                {
                    service.UpdateNanoClr();
                }

                if (wasRunning)
                {
                    await service.StartVirtualDeviceAsync(true, "deviceexplorer.update");
                }
            });
        }

        /// <summary>
        /// Any setting change refreshes the commands; only a VirtualDeviceEnabled change also
        /// starts or stops the device.
        /// </summary>
        private static void OnSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            // Auto-generated properties notify with the property name.
            if (e.PropertyName == nameof(NanoSettings.VirtualDeviceEnabled) && !s_revertingVirtualDeviceEnabled)
            {
                // Not awaited; RunVirtualDeviceOperationAsync catches and logs failures of the
                // operation.
                _ = ApplyVirtualDeviceEnabledAsync();
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// Starts or stops the virtual device to match the setting, switching the setting back off
        /// when a start fails.
        /// </summary>
        private static Task ApplyVirtualDeviceEnabledAsync()
        {
            // This value only picks the progress text; the operation reads the setting again once
            // it holds the lock.
            bool enable = NanoSettings.VirtualDeviceEnabled;

            return RunVirtualDeviceOperationAsync(
                enable ? "Starting the virtual device..." : "Stopping the virtual device...",
                async service =>
                {
                    // Apply the most recent value, the setting might have changed while waiting for the lock.
                    enable = NanoSettings.VirtualDeviceEnabled;

                    // Nothing happens when the state already matches, for example enabling while
                    // the device is already running.
                    if (enable && !service.VirtualDeviceIsRunning)
                    {
                        service.InstallNanoClrTool();
                        if (!service.NanoClrIsInstalled)
                        {
                            MessageCentre.OutputVirtualDeviceMessage("ERROR: the nanoclr tool isn't installed, the virtual device can't be started.");
                        }

                        // The start is only attempted when the tool is installed; either failure
                        // leaves the device stopped.
                        if (!service.NanoClrIsInstalled || !await service.StartVirtualDeviceAsync(requestedFromSettings: true, "deviceexplorer"))
                        {
                            // The setting survived the failed start, switch it back off.
                            s_revertingVirtualDeviceEnabled = true;
                            try
                            {
                                // Writing the setting raises SettingChanged again; the flag stops
                                // that handler from scheduling another apply, while it still
                                // raises StateChanged.
                                NanoSettings.VirtualDeviceEnabled = false;
                            }
                            finally
                            {
                                s_revertingVirtualDeviceEnabled = false;
                            }
                        }
                    }
                    else if (!enable && service.VirtualDeviceIsRunning)
                    {
                        service.StopVirtualDevice(false);
                    }
                });
        }

        /// <summary>
        /// Serializes virtual device operations through s_virtualDeviceLock, and runs each one on a
        /// pool thread with busy state shown for its whole duration.
        /// </summary>
        private static async Task RunVirtualDeviceOperationAsync(string progressText, Func<IVirtualDeviceService, Task> operation)
        {
            IVirtualDeviceService service = s_virtualDeviceService;
            if (service == null)
            {
                return;
            }

            // The counter and busy state rise before waiting for the lock, so the toggle commands
            // disable at once.
            Interlocked.Increment(ref s_runningVirtualDeviceOperations);
            BeginOperation(progressText);

            try
            {
                // The operation might wait for a while (e.g., update the nanoCLR tool), so run it out of the UI thread.
                await Task.Run(async () =>
                {
                    // Wait for any operation already running outside this extension, e.g. VirtualDeviceStartStopCmd.
                    await s_virtualDeviceLock.WaitAsync();
                    try
                    {
                        // Polls every 500 milliseconds until the service reports no operation
                        // running.
                        while (service.IsOperationRunning)
                        {
                            await Task.Delay(500);
                        }

                        await operation(service);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and tracked, not rethrown, so callers awaiting
                        // this method see it complete normally.
                        MessageCentre.InternalErrorWriteLine("VirtualDevice: " + ex.Message);
                        ExtensionTelemetry.TrackException(ex, "deviceexplorer.virtualdevice");
                    }
                    finally
                    {
                        // Released in finally so a failing operation doesn't block the next one.
                        s_virtualDeviceLock.Release();
                    }
                });
            }
            finally
            {
                // Decremented after the whole Task.Run completes, matching the increment made
                // before it.
                Interlocked.Decrement(ref s_runningVirtualDeviceOperations);
                EndOperation();
            }
        }

        //--//

        /// <summary>
        /// Gets the details of a device, as shown in the peek window.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, string>> GetDeviceDetails(NanoDeviceBase device)
        {
            // Returns an empty list for a null device, so callers can always enumerate the result.
            var details = new List<KeyValuePair<string, string>>();

            if (device == null)
            {
                return details;
            }

            // Skips null or empty values, so details the device didn't report are left out instead
            // of shown blank.
            void Add(string name, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    details.Add(new KeyValuePair<string, string>(name, value));
                }
            }

            try
            {
                Add("Device", device.Description);
                Add("Target", device.TargetName);
                Add("Platform", device.Platform);
                // Trim drops the trailing space when the connection Id is empty, giving only the
                // transport name.
                Add("Connection", $"{device.Transport} {device.ConnectionId}".Trim());
                Add("CLR version", KnownVersion(device.CLRVersion));

                INanoFrameworkDeviceInfo deviceInfo = device.DeviceInfo;
                // Firmware details come from the device info only when it is marked valid.
                if (deviceInfo?.Valid == true)
                {
                    Add("Firmware", KnownVersion(deviceInfo.SolutionBuildVersion));
                    Add("Firmware info", deviceInfo.SolutionBuildInfo);
                    Add("HAL", KnownVersion(deviceInfo.HalBuildVersion));
                    Add("Target framework", KnownVersion(deviceInfo.TargetFrameworkVersion));
                }

                Add("Booter", DescribeBooter(device));
                // The booter version is listed only for devices with nanoBooter; a null value is
                // dropped by Add.
                Add("nanoBooter version", device.HasNanoBooter ? KnownVersion(device.BooterVersion) : null);
                Add("Serial number", device.SerialNumber);

                // MCUboot details are added last, after the general ones.
                AddMcubootDetails(device, Add);
            }
            catch (Exception ex)
            {
                // A failure must not break the caller with an exception.
                MessageCentre.InternalErrorWriteLine("Error reading details of " + device.Description + ": " + ex.Message);
            }

            return details;
        }

        /// <summary>
        /// Gets the cached memory map, flash sector map, deployment map and system info of a device.
        /// </summary>
        public static DeviceCapabilitiesData GetCachedCapabilitiesData(NanoDeviceBase device)
        {
            // Null returns null without taking the lock.
            if (device == null)
            {
                return null;
            }

            lock (s_capabilitiesCache)
            {
                // Keyed by device instance; a device not in the cache gives null.
                return s_capabilitiesCache.TryGetValue(device, out DeviceCapabilitiesData data) ? data : null;
            }
        }

        /// <summary>
        /// Gets the cached capabilities of a device, as displayed in the Output window.
        /// </summary>
        public static string GetCachedCapabilities(NanoDeviceBase device)
        {
            return GetCachedCapabilitiesData(device)?.Text;
        }

        /// <summary>
        /// Gets the details of a device, as displayed in the Output window, ready to be copied to the clipboard.
        /// </summary>
        public static string GetDeviceDetailsText(NanoDeviceBase device)
        {
            // Each detail becomes a "Key: Value" line, followed by the cached capabilities text
            // after a blank line when there is any.
            var builder = new StringBuilder();

            foreach (KeyValuePair<string, string> detail in GetDeviceDetails(device))
            {
                builder.AppendLine(detail.Key + ": " + detail.Value);
            }

            string capabilities = GetCachedCapabilities(device);
            if (!string.IsNullOrEmpty(capabilities))
            {
                builder.AppendLine();
                builder.AppendLine(capabilities.Trim());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Null-safe form of the device flag: null gives false.
        /// </summary>
        public static bool IsMcubootSmp(NanoDeviceBase device)
        {
            return device?.IsMcubootSmp == true;
        }

        /// <summary>
        /// The CLR version can appear twice, once from the general details and once from the SMP
        /// info, since the list allows repeated keys.
        /// </summary>
        private static void AddMcubootDetails(NanoDeviceBase device, Action<string, string> add)
        {
            McumgrDeviceInfo managementInfo = device.McubootSmpInfo?.DeviceInfo;
            if (managementInfo is not null)
            {
                add("MCUboot", managementInfo.McubootVersion);
                add("nanoMCUboot", managementInfo.NanoMcubootVersion);
                add("CLR version", managementInfo.ClrVersion);
                add("OEM", managementInfo.OemInfo);
                add("Deployment available", managementInfo.DeploymentAvailable ? "Yes" : "No");
            }

            foreach (McubootSlotInfo slot in GetMcubootSlots(device))
            {
                // The key joins image and slot with a space; the value is the version, with the
                // states in parentheses when there are any.
                add(slot.Image + " " + slot.Slot, string.IsNullOrEmpty(slot.State) ? slot.Version : $"{slot.Version} ({slot.State})");
            }

            // An image list error from the SMP info is shown as its own detail line.
            if (!string.IsNullOrEmpty(device.McubootSmpInfo?.ImageListError))
            {
                add("Image list", device.McubootSmpInfo.ImageListError);
            }
        }

        /// <summary>
        /// Gets the images of an MCUboot device, as reported by either management protocol.
        /// </summary>
        internal static IReadOnlyList<McubootSlotInfo> GetMcubootSlots(NanoDeviceBase device)
        {
            // Returns an empty list for a null device, or when neither source has image data.
            var slots = new List<McubootSlotInfo>();

            if (device == null)
            {
                return slots;
            }

            if (device.IsMcubootSmp)
            {
                // SMP devices report images through their management info; a missing image list
                // gives no entries.
                foreach (McumgrImageInfo image in device.McubootSmpInfo?.Images ?? new List<McumgrImageInfo>())
                {
                    var states = new List<string>();
                    if (image.Active) states.Add("active");
                    if (image.Confirmed) states.Add("confirmed");
                    if (image.Pending) states.Add("pending");
                    if (image.Permanent) states.Add("permanent");
                    if (image.Bootable) states.Add("bootable");

                    slots.Add(new McubootSlotInfo(image.Image, image.Slot, image.Version, string.Join(", ", states)));
                }
            }
            else
            {
                // Non-SMP devices use the image table stored by ReadCapabilities, which is read
                // only for MCUboot devices connected to nanoCLR.
                List<Monitor_ImageInfo.Entry> imageInfo = GetCachedCapabilitiesData(device)?.ImageInfo;
                if (imageInfo != null)
                {
                    foreach (Monitor_ImageInfo.Entry entry in imageInfo)
                    {
                        var states = new List<string>();
                        // The raw flags are cast to the state enum and each set flag adds its
                        // name, for example Active and Pending give "active, pending".
                        var flags = (MonitorImageStateFlags)entry.Flags;
                        if (flags.HasFlag(MonitorImageStateFlags.Active)) states.Add("active");
                        if (flags.HasFlag(MonitorImageStateFlags.Confirmed)) states.Add("confirmed");
                        if (flags.HasFlag(MonitorImageStateFlags.Pending)) states.Add("pending");

                        // A zero ValidHeader shows "empty"; otherwise the version is
                        // major.minor.revision plus "+build" when build is above zero, for example
                        // 1.2.3 with build 4 gives "1.2.3+4".
                        string version = entry.ValidHeader == 0
                            ? "empty"
                            : $"{entry.Version.MajorVersion}.{entry.Version.MinorVersion}.{entry.Version.RevisionNumber}" +
                              (entry.Version.BuildNumber > 0 ? $"+{entry.Version.BuildNumber}" : string.Empty);

                        slots.Add(new McubootSlotInfo(entry.ImageIndex, entry.SlotIndex, version, string.Join(", ", states)));
                    }
                }
            }

            return slots;
        }

        /// <summary>
        /// Returns the version, unless the device didn't report one.
        /// </summary>
        private static string KnownVersion(Version version)
        {
            return version != null && (version.Major > 0 || version.Minor > 0 || version.Build > 0 || version.Revision > 0) ? version.ToString() : null;
        }

        /// <summary>
        /// Lists each booter kind the device has, joined by commas, or "none".
        /// </summary>
        private static string DescribeBooter(NanoDeviceBase device)
        {
            var types = new List<string>();
            if (device.HasNanoBooter) types.Add("nanoBooter");
            if (device.HasProprietaryBooter) types.Add("proprietary bootloader");
            if (device.HasMCUboot || device.IsMcubootSmp) types.Add("MCUboot");

            return types.Count > 0 ? string.Join(", ", types) : "none";
        }

        /// <summary>
        /// Wraps every device command: busy state, pool thread, telemetry scope, global exclusive
        /// access, debug engine binding and optional connection, then cleanup in reverse order.
        /// </summary>
        private static async Task RunDeviceOperationAsync(string operationName, string progressMessageFormat, bool connect, Func<NanoDeviceBase, string, TelemetryOperation, Task> operation, bool quiet = false)
        {
            NanoDeviceBase device = ViewModel.SelectedDevice;
            // Returns before BeginOperation, so no EndOperation is owed when the command can't
            // run.
            if (device == null || !CanRunDeviceOperation)
            {
                return;
            }

            string description = device.Description;

            // Begun on the calling thread so IsBusy is true before the pool work starts and a
            // second command can't slip in.
            BeginOperation(string.Format(progressMessageFormat, description));

            // The device operations block, so they run out of the UI thread.
            await Task.Run(async () =>
            {
                using TelemetryOperation telemetry = ExtensionTelemetry.StartOperation(operationName);
                GlobalExclusiveDeviceAccess exclusiveAccess = null;

                try
                {
                    // Device properties are attached first so every telemetry outcome, failures
                    // included, carries them.
                    telemetry.SetProperties(ExtensionTelemetry.DeviceProperties(device));

                    // only proceed with GLOBAL exclusive access on the device
                    exclusiveAccess = GlobalExclusiveDeviceAccess.TryGet(device, ExclusiveAccessTimeout);

                    // Without exclusive access the command stops; quiet mode suppresses only the
                    // user message, not the telemetry.
                    if (exclusiveAccess == null)
                    {
                        if (!quiet)
                        {
                            Report("Cannot access " + description + ", another application is using the device.", isWarning: true);
                        }

                        telemetry.Complete("NoExclusiveAccess");
                        return;
                    }

                    // the engine has to be bound before anything that touches the device
                    if (device.DebugEngine == null && !device.IsMcubootSmp)
                    {
                        // SMP devices have no debug engine, so none is created for them.
                        device.CreateDebugEngine();
                    }

                    // Connects only when asked; commands that connect with requireAllowReply pass
                    // false and connect themselves.
                    if (connect && !device.IsMcubootSmp && !NetworkDeviceAuthentication.Run(device, () => device.DebugEngine.Connect()))
                    {
                        if (!quiet)
                        {
                            ReportNotResponding(description, telemetry);
                        }
                        return;
                    }

                    // The delegate completes telemetry itself on its normal paths; this catch
                    // handles what it throws.
                    await operation(device, description, telemetry);
                }
                catch (Exception ex)
                {
                    telemetry.Fail(ex, operationName);
                    if (!quiet)
                    {
                        Report("Error accessing " + description + ": " + ex.Message, isWarning: true);
                    }
                }
                finally
                {
                    // Runs on every path inside the task, early returns included: the engine is
                    // stopped before exclusive access is released, then the busy state ends.
                    device.DebugEngine?.Stop(true);
                    exclusiveAccess?.Dispose();
                    EndOperation();
                }
            });
        }

        /// <summary>
        /// Reads (in CLR mode) or retrieves (in Bootloader mode) the capabilities of the device.
        /// </summary>
        private static bool ReadCapabilities(NanoDeviceBase device, DeviceExplorerViewModel deviceExplorer)
        {
            // Returns true only when capabilities were read and cached; any exception gives false.
            try
            {
                // Connected to nanoCLR gives the full capability set; otherwise only the booter's
                // target info is available.
                if (device.DebugEngine.IsConnectedTonanoCLR)
                {
                    // get CLR info
                    INanoFrameworkDeviceInfo deviceInfo = device.GetDeviceInfo(true);
                    // All maps are read before the validity check, so a failure in any of these
                    // calls ends in the catch below.
                    var memoryMap = device.DebugEngine.MemoryMap;
                    var flashSectorMap = device.DebugEngine.FlashSectorMap;
                    var deploymentMap = device.DebugEngine.GetDeploymentMap();

                    if (!deviceInfo.Valid)
                    {
                        return false;
                    }

                    // Absent maps are shown as "Empty" in the view model buffers that
                    // OutputCapabilities prints.
                    deviceExplorer.DeviceMemoryMap = new StringBuilder(memoryMap?.ToStringForOutput() ?? "Empty");
                    deviceExplorer.DeviceFlashSectorMap = new StringBuilder(flashSectorMap?.ToStringForOutput(false) ?? "Empty");
                    deviceExplorer.DeviceDeploymentMap = new StringBuilder(deploymentMap?.ToStringForOutput() ?? "Empty");
                    deviceExplorer.DeviceSystemInfo = new StringBuilder(deviceInfo?.ToString() ?? "Empty");

                    // read the booters table too, so the image slots of the device can be listed.
                    List<Monitor_ImageInfo.Entry> imageInfo = device.HasMCUboot ? device.DebugEngine.GetImageInfo() : null;

                    // Cached with nanoCLR as source and the device info text as the Output window
                    // text.
                    StoreCapabilities(new DeviceCapabilitiesData(device, ConnectionSource.nanoCLR, deviceInfo,
                        memoryMap, flashSectorMap, deploymentMap, device.DebugEngine.Capabilities, null, deviceInfo.ToString(), imageInfo));
                }
                else
                {
                    // only target info available
                    TargetInfo targetInfo = device.DebugEngine?.TargetInfo;

                    // With no target info there is nothing to show, so the read counts as failed.
                    if (targetInfo == null)
                    {
                        return false;
                    }

                    deviceExplorer.TargetInfo = new StringBuilder(targetInfo?.ToString() ?? "Empty");

                    // Booter devices cache only target info, used both as the details and as the
                    // Output window text.
                    StoreCapabilities(new DeviceCapabilitiesData(device, ConnectionSource.nanoBooter, null, null, null, null, null, targetInfo.ToString(), targetInfo.ToString(), null));
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the capabilities of the device, connecting to it first.
        /// </summary>
        private static bool ConnectAndReadCapabilities(NanoDeviceBase device, DeviceExplorerViewModel deviceExplorer)
        {
            // Reset first so any failed connection or read leaves no connected device recorded.
            deviceExplorer.LastDeviceConnectedHash = 0;

            if (!NetworkDeviceAuthentication.Run(device, () => device.DebugEngine.Connect(requireAllowReply: true)))
            {
                return false;
            }

            // The description hash marks which device the view model buffers belong to; it is
            // reset again if the read fails.
            deviceExplorer.LastDeviceConnectedHash = device.Description.GetHashCode();
            deviceExplorer.LastDeviceConnectionSource = device.DebugEngine.ConnectionSource;

            if (!ReadCapabilities(device, deviceExplorer))
            {
                deviceExplorer.LastDeviceConnectedHash = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Caches the capabilities, discarding the ones of devices that are no longer available.
        /// </summary>
        private static void StoreCapabilities(DeviceCapabilitiesData data)
        {
            // The snapshot is read before the lock; when it is null nothing is pruned.
            var available = ViewModel?.AvailableDevicesSnapshot;

            lock (s_capabilitiesCache)
            {
                // The property values are only kept while the device is known.
                foreach (NanoDeviceBase cachedDevice in s_capabilitiesCache.Keys.Where(d => available != null && !available.Contains(d)).ToList())
                {
                    // Removal runs over a copied key list, since removing while iterating the
                    // dictionary's keys would throw.
                    s_capabilitiesCache.Remove(cachedDevice);
                }

                // Inserts or replaces the entry for the device.
                s_capabilitiesCache[data.Device] = data;
            }
        }

        /// <summary>
        /// Outputs the cached capabilities of the last connected device.
        /// </summary>
        private static void OutputCapabilities(DeviceExplorerViewModel deviceExplorer)
        {
            // Prints the full CLR sections or the booter target information; any other connection
            // source prints nothing.
            if (deviceExplorer.LastDeviceConnectionSource == ConnectionSource.nanoCLR)
            {
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage("System Information");
                MessageCentre.OutputMessage(deviceExplorer.DeviceSystemInfo.ToString());
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(deviceExplorer.DeviceMemoryMap.ToString());
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(deviceExplorer.DeviceFlashSectorMap.ToString());
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage("Deployment Map");
                MessageCentre.OutputMessage(deviceExplorer.DeviceDeploymentMap.ToString());
                MessageCentre.OutputMessage(string.Empty);
            }
            else if (deviceExplorer.LastDeviceConnectionSource == ConnectionSource.nanoBooter)
            {
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage(string.Empty);
                MessageCentre.OutputMessage("Target Information");
                MessageCentre.OutputMessage(deviceExplorer.TargetInfo.ToString());
            }
        }

        //--//

        /// <summary>
        /// Counters of the items saved by the network configuration dialog.
        /// </summary>
        private sealed class NetworkConfigSavedCounts
        {
            public bool Network { get; set; }
            /// <summary>
            /// Total profiles in the dialog, sent for context next to the saved, added and deleted
            /// counts.
            /// </summary>
            public int WifiProfiles { get; set; }
            public int WifiProfilesSaved { get; set; }
            public int WifiProfilesAdded { get; set; }
            public int WifiProfilesDeleted { get; set; }
            public bool RootCa { get; set; }
            public bool DeviceCertificate { get; set; }
        }

        private static void TrackNetworkConfigSaved(
            NetworkConfigurationProperties configuration,
            string failedStep,
            ConfigurationOperationError result,
            NetworkConfigSavedCounts saved)
        {
            // Sent once per apply with the counts reached before any failure, so partial uploads
            // can be told apart.
            ExtensionTelemetry.TrackEvent("NetworkConfigSaved", new TelemetryProperties
            {
                { "dhcp", configuration.StartupAddressMode == AddressMode.DHCP },
                { "wireless", configuration.InterfaceType == NetworkInterfaceType.Wireless80211 },
                { "network_saved", saved.Network },
                { "wifi_profiles", saved.WifiProfiles },
                { "wifi_profiles_saved", saved.WifiProfilesSaved },
                { "wifi_profiles_added", saved.WifiProfilesAdded },
                { "wifi_profiles_deleted", saved.WifiProfilesDeleted },
                { "root_ca_uploaded", saved.RootCa },
                { "device_cert_uploaded", saved.DeviceCertificate },
                { "failed_step", failedStep },   // null when the full configuration was uploaded
                { "result", result },
            });
        }

        private static void ReportNotResponding(string description, TelemetryOperation telemetry)
        {
            // Also completes the telemetry as NotConnecting, so callers return right after this
            // call.
            Report(description + " is not responding, please reboot the device.", isWarning: true);
            telemetry.Complete("NotConnecting");
        }

        private static void Report(string message, bool isWarning = false)
        {
            // Every user-facing result goes to the Output window through MessageCentre.
            MessageCentre.OutputMessage(message);
        }

        private static void BeginOperation(string text)
        {
            // Increment, text and progress happen in this order, and StateChanged is raised last
            // so subscribers see all three updated.
            Interlocked.Increment(ref s_runningOperations);
            Volatile.Write(ref s_operationText, text);
            MessageCentre.StartProgressMessage(text);
            RaiseStateChanged();
        }

        private static void SetOperationText(string text)
        {
            // Changes the text without touching the counter, so the extension stays busy.
            Volatile.Write(ref s_operationText, text);
            RaiseStateChanged();
        }

        private static void EndOperation()
        {
            MessageCentre.StopProgressMessage();

            // Only the last finishing operation clears the text; for example with two running, the
            // first EndOperation leaves the text set.
            if (Interlocked.Decrement(ref s_runningOperations) == 0)
            {
                Volatile.Write(ref s_operationText, null);
            }

            RaiseStateChanged();
        }

        private static void SetEnumerating(bool value)
        {
            // Written volatilely since the completion message may arrive on any thread.
            Volatile.Write(ref s_isEnumerating, value);
            RaiseStateChanged();
        }

        private static void OnSelectedDeviceChanged()
        {
            // Passes the new selection's description to the comm service, or null when nothing is
            // selected.
            s_nanoDeviceCommService?.SelectDevice(ViewModel.SelectedDevice?.Description);
            RaiseStateChanged();
        }

        private static void OnDeviceEnumerationCompleted()
        {
            // Enumeration has finished, so rescans become available again.
            SetEnumerating(false);
        }

        private static void RaiseStateChanged()
        {
            // Raised with a null sender since the class is static.
            StateChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
