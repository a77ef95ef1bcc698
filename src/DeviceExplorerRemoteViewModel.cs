using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Shell;
using Microsoft.VisualStudio.Extensibility.UI;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.RpcContracts.Notifications;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Data-context of the out-of-process Device Explorer: commands, dialogs and telemetry stay here while
    /// the WPF tree lives in the Visual Studio process.
    /// </summary>
    [SuppressMessage("Usage", "VSEXTPREVIEW_RUI1:The types passed to DataTemplate must support (de)serialization.",
        Justification = "Some members at the leaves explicitly excluded")]
    [DataContract]
    internal sealed class DeviceExplorerRemoteViewModel : NotifyPropertyChangedObject, IDisposable
    {
        private const string DeviceWatchersDisabledMessage = "Device watchers are disabled. Devices won't be found until they are enabled again.";
        private const string TroubleshootingUrl = "https://docs.devicetools.example/content/getting-started-guides/trouble-shooting-guide.html";

        private readonly Func<VisualStudioExtensibility> _getExtensibility;
        /// <summary>
        /// This lock guards only the command and state update in UpdateCommandStates.
        /// </summary>
        private readonly object _stateLock = new();
        /// <summary>
        /// Devices whose automatic capability read was attempted and hasn't produced cached data.
        /// </summary>
        private readonly HashSet<NanoDeviceBase> _devicesRead = new();
        private ToolWindow.ViewModel.DeviceExplorerViewModel _deviceExplorer;
        private bool _initialized;
        private DeviceItem _selectedDevice;
        private bool _hasDevices;
        private bool _showEmptyState;
        private bool _showProgress;
        private string _progressText;
        private string _infoBarText;
        private bool _showInfoBar;
        private bool _showInternalErrors;
        private bool _deviceWatchersDisabled;
        private bool _rebootOptionsAvailable;
        private bool _virtualDeviceEnabled;
        private bool _canToggleVirtualDevice;
        private string _virtualDeviceToggleText;
        private string _virtualDeviceToolTip;
        private bool _selectedDeviceIsVirtual;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceExplorerRemoteViewModel"/> class.
        /// </summary>
        /// <param name="getExtensibility">Provides the VisualStudioExtensibility instance of the extension.</param>
        public DeviceExplorerRemoteViewModel(Func<VisualStudioExtensibility> getExtensibility)
        {
            _getExtensibility = getExtensibility;

            PingCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.PingAsync();
                });

            CapabilitiesCommand = new AsyncCommand(
                async (parameter, cancellationToken) =>
                {
                    await DeviceOperations.QueryCapabilitiesAsync();
                    // The properties are republished after the query so the window shows the new
                    // capabilities.
                    await RefreshSelectedDeviceAsync(showPropertiesWindow: true);
                });

            EraseCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.EraseDeploymentAsync();
                });

            NetworkConfigurationCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return EditNetworkConfigurationAsync();
                });

            RebootCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.RebootAsync(null);
                });

            RebootClrCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.RebootAsync(RebootOptions.ClrOnly);
                });

            RebootNanoBooterCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.RebootAsync(RebootOptions.EnterNanoBooter);
                });

            RebootBootloaderCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.RebootAsync(RebootOptions.EnterProprietaryBooter);
                });

            RebootMcubootCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.RebootAsync(RebootOptions.BooterToMcuboot);
                });

            RescanCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    // The rescan is started synchronously; the command itself finishes right away.
                    DeviceOperations.RescanDevices();
                    return Task.CompletedTask;
                });

            EnableDeviceWatchersCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    // This goes through the property setter, so the watchers are restarted and the
                    // info bar is hidden.
                    DeviceWatchersDisabled = false;
                    return Task.CompletedTask;
                });

            EnterDeviceTokenCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.EnterDeviceTokenAsync();
                });

            RestartVirtualDeviceCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.RestartVirtualDeviceAsync();
                });

            UpdateNanoClrCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return DeviceOperations.UpdateNanoClrAsync();
                });

            SettingsCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return ShowSettingsAsync();
                });

            CopyDetailsCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return CopyDetailsAsync();
                });

            PropertiesCommand = new AsyncCommand(
                async (parameter, cancellationToken) =>
                {
                    // enter the device token if needed; otherwise read the details again
                    if (DeviceOperations.CanEnterDeviceToken)
                    {
                        await DeviceOperations.EnterDeviceTokenAsync();
                    }
                    else
                    {
                        // The capabilities are read only if not cached yet, then shown in the
                        // properties window.
                        await DeviceOperations.ReadCapabilitiesIfNeededAsync();
                        await RefreshSelectedDeviceAsync(showPropertiesWindow: true);
                    }
                });

            HelpCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return ShowHelpAsync();
                });

            OpenLinkCommand = new AsyncCommand(
                (parameter, cancellationToken) =>
                {
                    return OpenLinkAsync(parameter as string);
                });

            // This replaces any prompt set earlier; Dispose clears it only if it is still this
            // one.
            NetworkDeviceAuthentication.TokenPrompt = PromptForTokenAsync;

            // Before InitializeAsync there is no hosting view-model or selection, so rescan, copy
            // details and properties start disabled.
            UpdateCommandStates();
        }

        /// <summary>
        /// The devices to show in the tree.
        /// </summary>
        [DataMember]
        public ObservableList<DeviceItem> Devices { get; } = new ObservableList<DeviceItem>();

        /// <summary>
        /// Gets or sets the selected device.
        /// </summary>
        [DataMember]
        public DeviceItem SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (SetProperty(ref _selectedDevice, value))
                {
                    OnSelectedDeviceChangedByUser(value);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether at least one device is shown.
        /// </summary>
        [DataMember]
        public bool HasDevices
        {
            get => _hasDevices;
            private set => SetProperty(ref _hasDevices, value);
        }

        /// <summary>
        /// Gets a value indicating whether to show the empty state (no devices found).
        /// </summary>
        [DataMember]
        public bool ShowEmptyState
        {
            get => _showEmptyState;
            private set => SetProperty(ref _showEmptyState, value);
        }

        /// <summary>
        /// Gets a value indicating whether to show the progress indicator.
        /// </summary>
        [DataMember]
        public bool ShowProgress
        {
            get => _showProgress;
            private set => SetProperty(ref _showProgress, value);
        }

        /// <summary>
        /// Gets the text of the progress indicator.
        /// </summary>
        [DataMember]
        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        /// <summary>
        /// Gets the text of the information bar.
        /// </summary>
        [DataMember]
        public string InfoBarText
        {
            get => _infoBarText;
            private set => SetProperty(ref _infoBarText, value);
        }

        /// <summary>
        /// Gets a value indicating whether to show the information bar.
        /// </summary>
        [DataMember]
        public bool ShowInfoBar
        {
            get => _showInfoBar;
            private set => SetProperty(ref _showInfoBar, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show internal diagnostic messages in the Output Window.
        /// </summary>
        [DataMember]
        public bool ShowInternalErrors
        {
            get => _showInternalErrors;
            set
            {
                if (SetProperty(ref _showInternalErrors, value))
                {
                    DeviceOperations.SetShowInternalErrors(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the device watchers are disabled.
        /// </summary>
        [DataMember]
        public bool DeviceWatchersDisabled
        {
            get => _deviceWatchersDisabled;
            set
            {
                // The flag, info bar and toolbar update at once. The watchers themselves are
                // toggled off the calling thread, and the command states are refreshed again once
                // that finishes.
                if (SetProperty(ref _deviceWatchersDisabled, value))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(DeviceWatchersEnabled));
                    UpdateInfoBar();
                    UpdateCommandStates();

                    // the watchers are stopped and started on a worker thread; the toolbar state follows
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            DeviceOperations.SetDeviceWatchersDisabled(value);
                        }
                        catch (Exception ex)
                        {
                            ExtensionTelemetry.TrackException(ex, "deviceexplorer.watchers");
                        }

                        UpdateCommandStates();
                    });
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the device watchers are enabled (the reverse of DeviceWatchersDisabled).
        /// </summary>
        [DataMember]
        public bool DeviceWatchersEnabled
        {
            get => !_deviceWatchersDisabled;
            // This routes through DeviceWatchersDisabled so the change notifications and the
            // watcher toggle happen once, whichever property the view binds.
            set => DeviceWatchersDisabled = !value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether virtual devices are enabled.
        /// </summary>
        [DataMember]
        public bool VirtualDeviceEnabled
        {
            get => _virtualDeviceEnabled;
            set
            {
                // The toolbar is refreshed before the virtual device is toggled, and
                // DeviceOperations raises StateChanged for its later state changes.
                if (SetProperty(ref _virtualDeviceEnabled, value))
                {
                    UpdateCommandStates();
                    DeviceOperations.SetVirtualDeviceEnabled(value);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the virtual device can be started or stopped.
        /// </summary>
        [DataMember]
        public bool CanToggleVirtualDevice
        {
            get => _canToggleVirtualDevice;
            private set => SetProperty(ref _canToggleVirtualDevice, value);
        }

        /// <summary>
        /// Gets the text of the start/stop virtual device button.
        /// </summary>
        [DataMember]
        public string VirtualDeviceToggleText
        {
            get => _virtualDeviceToggleText;
            private set => SetProperty(ref _virtualDeviceToggleText, value);
        }

        /// <summary>
        /// Gets the tool tip of the start/stop virtual device button.
        /// </summary>
        [DataMember]
        public string VirtualDeviceToolTip
        {
            get => _virtualDeviceToolTip;
            private set => SetProperty(ref _virtualDeviceToolTip, value);
        }

        /// <summary>
        /// Gets a value indicating whether the selected device is a virtual device.
        /// </summary>
        [DataMember]
        public bool SelectedDeviceIsVirtual
        {
            get => _selectedDeviceIsVirtual;
            private set => SetProperty(ref _selectedDeviceIsVirtual, value);
        }

        /// <summary>
        /// Gets a value indicating whether the selected device has reboot options available on its menu.
        /// </summary>
        [DataMember]
        public bool RebootOptionsAvailable
        {
            get => _rebootOptionsAvailable;
            private set => SetProperty(ref _rebootOptionsAvailable, value);
        }

        /// <summary>
        /// Gets the troubleshooting link.
        /// </summary>
        [DataMember]
        public string TroubleshootingLink => TroubleshootingUrl;

        /// <summary>
        /// Gets the command which pings the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand PingCommand { get; }

        /// <summary>
        /// Gets the command which queries the capabilities of the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand CapabilitiesCommand { get; }

        /// <summary>
        /// Gets the command which erases the deployment of the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand EraseCommand { get; }

        /// <summary>
        /// Gets the command which edits the network configuration of the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand NetworkConfigurationCommand { get; }

        /// <summary>
        /// Gets the command which reboots the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand RebootCommand { get; }

        /// <summary>
        /// Gets the command which reboots the nanoCLR of the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand RebootClrCommand { get; }

        /// <summary>
        /// Gets the command which reboots the selected device into nanoBooter.
        /// </summary>
        [DataMember]
        public AsyncCommand RebootNanoBooterCommand { get; }

        /// <summary>
        /// Gets the command which reboots the selected device into the bootloader.
        /// </summary>
        [DataMember]
        public AsyncCommand RebootBootloaderCommand { get; }

        /// <summary>
        /// Gets the command which reboots the selected device into MCUBoot.
        /// </summary>
        [DataMember]
        public AsyncCommand RebootMcubootCommand { get; }

        /// <summary>
        /// Gets the command which rescans for devices.
        /// </summary>
        [DataMember]
        public AsyncCommand RescanCommand { get; }

        /// <summary>
        /// Gets the command which enables the device watchers.
        /// </summary>
        [DataMember]
        public AsyncCommand EnableDeviceWatchersCommand { get; }

        /// <summary>
        /// Gets the command which enters the token of the selected network device.
        /// </summary>
        [DataMember]
        public AsyncCommand EnterDeviceTokenCommand { get; }

        /// <summary>
        /// Gets the command which restarts the selected virtual device.
        /// </summary>
        [DataMember]
        public AsyncCommand RestartVirtualDeviceCommand { get; }

        /// <summary>
        /// Gets the command which updates the nanoCLR of the selected virtual device.
        /// </summary>
        [DataMember]
        public AsyncCommand UpdateNanoClrCommand { get; }

        /// <summary>
        /// Gets the command which opens the nanoFramework options page.
        /// </summary>
        [DataMember]
        public AsyncCommand SettingsCommand { get; }

        /// <summary>
        /// Gets the command which copies the details of the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand CopyDetailsCommand { get; }

        /// <summary>
        /// Gets the command which shows the details of the selected device.
        /// </summary>
        [DataMember]
        public AsyncCommand PropertiesCommand { get; }

        /// <summary>
        /// Gets the command which shows the help dialog.
        /// </summary>
        [DataMember]
        public AsyncCommand HelpCommand { get; }

        /// <summary>
        /// Gets the command which opens the web link passed as parameter.
        /// </summary>
        [DataMember]
        public AsyncCommand OpenLinkCommand { get; }

        /// <summary>
        /// Initializes the view-model: hooks the events of the hosting view-model and fills the tree.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            if (_initialized)
            {
                return;
            }

            // make sure the package has loaded the device explorer view-model
            await EnsurePackageLoadedAsync(cancellationToken);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Checked again after the awaits, because another call may have completed
            // initialization while this one was waiting for the package or the main thread.
            if (_initialized)
            {
                return;
            }

            ToolWindow.ViewModel.DeviceExplorerViewModel deviceExplorer = NanoFrameworkPackage.DeviceExplorerViewModel;
            if (deviceExplorer is null)
            {
                MessageCentre.InternalErrorWriteLine("Device Explorer: the .NET nanoFramework package isn't initialized.");
                return;
            }

            _deviceExplorer = deviceExplorer;
            // This is set only once the hosting view-model exists. If the package wasn't ready,
            // the early return above leaves it false, so a later call can try again.
            _initialized = true;

            // The backing fields are loaded from the settings directly, not through the setters.
            // This avoids running their side effects on load: stopping or starting the watchers,
            // toggling the virtual device, changing the Output Window setting. The change events
            // are raised by hand below so the remote view picks the values up.
            _showInternalErrors = NanoSettings.ShowInternalErrors;
            _deviceWatchersDisabled = NanoSettings.DeviceWatchersDisabled;
            _virtualDeviceEnabled = NanoSettings.VirtualDeviceEnabled;
            RaiseNotifyPropertyChangedEvent(nameof(ShowInternalErrors));
            RaiseNotifyPropertyChangedEvent(nameof(DeviceWatchersDisabled));
            RaiseNotifyPropertyChangedEvent(nameof(DeviceWatchersEnabled));
            RaiseNotifyPropertyChangedEvent(nameof(VirtualDeviceEnabled));

            // The handlers are attached before the first sync, so changes from here on are caught.
            _deviceExplorer.PropertyChanged += DeviceExplorer_PropertyChanged;
            _deviceExplorer.AvailableDevices.CollectionChanged += AvailableDevices_CollectionChanged;
            DeviceOperations.StateChanged += DeviceOperations_StateChanged;
            NanoSettings.SettingChanged += NanoSettings_SettingChanged;

            SyncDevices();
            SyncSelection();
            UpdateInfoBar();
            UpdateCommandStates();
        }

        /// <summary>
        /// Releases the events of the hosting view-model.
        /// </summary>
        public void Dispose()
        {
            DeviceOperations.StateChanged -= DeviceOperations_StateChanged;
            NanoSettings.SettingChanged -= NanoSettings_SettingChanged;

            // TokenPrompt is shared by all instances, and the latest constructed one wins. It is
            // cleared only while it still points to this instance's method (delegate equality
            // compares target and method), so disposing an older instance leaves a newer
            // instance's prompt in place.
            if (NetworkDeviceAuthentication.TokenPrompt == PromptForTokenAsync)
            {
                NetworkDeviceAuthentication.TokenPrompt = null;
            }

            if (_deviceExplorer is not null)
            {
                _deviceExplorer.PropertyChanged -= DeviceExplorer_PropertyChanged;
                _deviceExplorer.AvailableDevices.CollectionChanged -= AvailableDevices_CollectionChanged;
            }
        }

        private void DeviceExplorer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ToolWindow.ViewModel.DeviceExplorerViewModel.AvailableDevices))
            {
                if (sender is ToolWindow.ViewModel.DeviceExplorerViewModel deviceExplorer)
                {
                    // Removing before adding makes sure the handler is attached at most once, even
                    // if the same collection is announced again.
                    deviceExplorer.AvailableDevices.CollectionChanged -= AvailableDevices_CollectionChanged;
                    deviceExplorer.AvailableDevices.CollectionChanged += AvailableDevices_CollectionChanged;
                }

                // Devices must be synced before the selection, because SyncSelection looks the
                // selected device up among the items in Devices.
                SyncDevices();
                SyncSelection();
            }
            else if (e.PropertyName == nameof(ToolWindow.ViewModel.DeviceExplorerViewModel.SelectedDevice))
            {
                SyncSelection();
            }
        }

        private void AvailableDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SyncDevices();
            SyncSelection();
        }

        /// <summary>
        /// Keeps the Devices collection in sync with the devices of the hosting view-model.
        /// </summary>
        private void SyncDevices()
        {
            // This takes a snapshot, so changes to the hosting collection while syncing can't
            // break the loops below.
            List<NanoDeviceBase> availableDevices = _deviceExplorer.AvailableDevices.ToList();

            // remove the devices which are gone, unplugging their observers
            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                if (!availableDevices.Contains(Devices[i].Device))
                {
                    // Detach runs before the item is dropped, so a removed device no longer calls
                    // back into this view-model.
                    Devices[i].Detach();
                    Devices.RemoveAt(i);
                }
            }

            // add the new devices, reusing the ones which are already shown
            foreach (NanoDeviceBase device in availableDevices)
            {
                // Items are matched by device reference. An existing item is kept as is, which
                // keeps its state and any selection on it.
                if (!Devices.Any(d => d.Device == device))
                {
                    Devices.Add(new DeviceItem(device, UpdateCommandStates));
                }
            }

            UpdateCommandStates();
        }

        /// <summary>
        /// Brings the selection of this view-model in line with the hosting view-model, reading the device details the first time a device is selected.
        /// </summary>
        private void SyncSelection()
        {
            NanoDeviceBase selectedDevice = _deviceExplorer.SelectedDevice;
            // If the host selects a device that has no item yet, the selection here becomes null
            // until the next sync.
            DeviceItem deviceItem = selectedDevice is null ? null : Devices.FirstOrDefault(d => d.Device == selectedDevice);

            // The field is set directly, not through SelectedDevice, so
            // OnSelectedDeviceChangedByUser doesn't run. Otherwise a selection coming from the
            // hosting view-model would be pushed straight back to it.
            if (deviceItem != _selectedDevice)
            {
                _selectedDevice = deviceItem;
                RaiseNotifyPropertyChangedEvent(nameof(SelectedDevice));
            }

            // read the capabilities the first time a device is selected
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await RefreshSelectedDeviceAsync(showPropertiesWindow: false);

                // The conditions short-circuit, so _devicesRead.Add only marks a device when a
                // read is really about to start. If the device is already marked, Add returns
                // false and the automatic read is skipped.
                if (selectedDevice is not null
                    && DeviceOperations.GetCachedCapabilitiesData(selectedDevice) is null
                    && DeviceOperations.CanRunDeviceOperation
                    && _devicesRead.Add(selectedDevice))
                {
                    await DeviceOperations.ReadCapabilitiesIfNeededAsync();

                    // Only a successful read unmarks the device. A device whose read left no
                    // cached data stays marked, so selecting it again won't retry automatically;
                    // PropertiesCommand can still read it.
                    if (DeviceOperations.GetCachedCapabilitiesData(selectedDevice) is not null)
                    {
                        _devicesRead.Remove(selectedDevice);
                    }

                    await RefreshSelectedDeviceAsync(showPropertiesWindow: false);
                }
            }).FileAndForget("nanoFramework/vs-extension/DeviceExplorerRemoteViewModel/1");

            UpdateCommandStates();
        }

        /// <summary>
        /// Selects the device the user clicked.
        /// </summary>
        private void OnSelectedDeviceChangedByUser(DeviceItem item)
        {
            // A null selection from the remote view isn't pushed to the host; clearing the
            // selection there only happens from the host side.
            if (item is null)
            {
                return;
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // The device may have disappeared between the click and the switch to the main
                // thread; a device no longer listed is not selected.
                if (_deviceExplorer is not null && _deviceExplorer.AvailableDevices.Contains(item.Device))
                {
                    _deviceExplorer.SelectedDevice = item.Device;
                }
            }).FileAndForget("nanoFramework/vs-extension/DeviceExplorerRemoteViewModel/2");
        }

        private void DeviceOperations_StateChanged(object sender, EventArgs e)
        {
            UpdateCommandStates();
        }

        private void NanoSettings_SettingChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NanoSettings.VirtualDeviceEnabled))
            {
                // The setting changed elsewhere, such as on the options page, so only the field is
                // updated. Going through the property setter would write the value back to
                // DeviceOperations and start another round of changes.
                _virtualDeviceEnabled = NanoSettings.VirtualDeviceEnabled;
                RaiseNotifyPropertyChangedEvent(nameof(VirtualDeviceEnabled));
                UpdateCommandStates();
            }
            else if (e.PropertyName == nameof(NanoSettings.DeviceWatchersDisabled))
            {
                // the options page changes it too
                _deviceWatchersDisabled = NanoSettings.DeviceWatchersDisabled;
                RaiseNotifyPropertyChangedEvent(nameof(DeviceWatchersDisabled));
                RaiseNotifyPropertyChangedEvent(nameof(DeviceWatchersEnabled));
                UpdateInfoBar();
                UpdateCommandStates();
            }
        }

        private void UpdateCommandStates()
        {
            // this can happen from worker threads too (the StateChanged events), so be sure there is only one at a time
            lock (_stateLock)
            {
                UpdateCommandStatesCore();
            }
        }

        private void UpdateCommandStatesCore()
        {
            // Devices reached through MCUboot SMP don't take the regular operations, so ping,
            // capabilities, erase and network configuration stay off for them. With no selection,
            // null is passed.
            bool canRunOperation = DeviceOperations.CanRunDeviceOperation && !DeviceOperations.IsMcubootSmp(_selectedDevice?.Device);
            PingCommand.CanExecute = canRunOperation;
            CapabilitiesCommand.CanExecute = canRunOperation;
            EraseCommand.CanExecute = canRunOperation;
            NetworkConfigurationCommand.CanExecute = canRunOperation;

            RebootCommand.CanExecute = DeviceOperations.CanReboot(null);
            RebootClrCommand.CanExecute = DeviceOperations.CanReboot(RebootOptions.ClrOnly);
            RebootNanoBooterCommand.CanExecute = DeviceOperations.CanReboot(RebootOptions.EnterNanoBooter);
            RebootBootloaderCommand.CanExecute = DeviceOperations.CanReboot(RebootOptions.EnterProprietaryBooter);
            RebootMcubootCommand.CanExecute = DeviceOperations.CanReboot(RebootOptions.BooterToMcuboot);
            // The plain RebootCommand is left out on purpose: this flag only says whether the
            // submenu of special reboot targets has anything to offer.
            RebootOptionsAvailable = RebootClrCommand.CanExecute
                || RebootNanoBooterCommand.CanExecute
                || RebootBootloaderCommand.CanExecute
                || RebootMcubootCommand.CanExecute;

            RescanCommand.CanExecute = _deviceExplorer is not null && DeviceOperations.CanRescan;

            CopyDetailsCommand.CanExecute = _selectedDevice is not null;
            PropertiesCommand.CanExecute = _selectedDevice is not null;

            EnterDeviceTokenCommand.CanExecute = DeviceOperations.CanEnterDeviceToken;

            RestartVirtualDeviceCommand.CanExecute = DeviceOperations.CanRunVirtualDeviceOperation;
            UpdateNanoClrCommand.CanExecute = DeviceOperations.CanRunVirtualDeviceOperation;

            bool hasDevices = Devices.Count > 0;
            bool isEnumerating = DeviceOperations.IsEnumerating;
            bool virtualDeviceBusy = DeviceOperations.IsVirtualDeviceBusy;
            string operationText = DeviceOperations.OperationText;

            HasDevices = hasDevices;
            // The empty state is hidden during a search, so "no devices" doesn't flash while
            // devices are still being enumerated.
            ShowEmptyState = !hasDevices && !isEnumerating;
            SelectedDeviceIsVirtual = _selectedDevice?.IsVirtual ?? false;
            UpdateVirtualDeviceToggle(virtualDeviceBusy);

            // Precedence is the running operation text, then the virtual device set-up, then the
            // device search. With none of them, the text is null and the progress indicator hides.
            ProgressText = operationText ?? (virtualDeviceBusy ? "Setting up the virtual device..." : null) ?? (isEnumerating ? "Searching for devices..." : null);
            ShowProgress = ProgressText is not null;
        }

        /// <summary>
        /// Updates the start/stop virtual device button.
        /// </summary>
        private void UpdateVirtualDeviceToggle(bool busy)
        {
            CanToggleVirtualDevice = DeviceOperations.CanToggleVirtualDevice;

            if (busy)
            {
                // While busy, the text still follows the enabled flag; only the tool tip tells the
                // user to wait.
                VirtualDeviceToggleText = _virtualDeviceEnabled ? "Stop virtual device" : "Start virtual device";
                VirtualDeviceToolTip = "Virtual device: busy, wait for the current operation to finish";
            }
            else if (_virtualDeviceEnabled)
            {
                VirtualDeviceToggleText = "Stop virtual device";
                VirtualDeviceToolTip = DeviceOperations.IsVirtualDeviceRunning
                    ? "Virtual device: running. Click to stop it"
                    : "Virtual device: enabled, not running. Click to disable it";
            }
            else
            {
                VirtualDeviceToggleText = "Start virtual device";
                VirtualDeviceToolTip = "Virtual device: stopped. Click to start a virtual device (nanoCLR) on this machine";
            }
        }

        private void UpdateInfoBar()
        {
            // The info bar only carries the watcher message; with watchers on, it has no text and
            // hides.
            InfoBarText = _deviceWatchersDisabled ? DeviceWatchersDisabledMessage : null;
            ShowInfoBar = InfoBarText is not null;
        }

        private async Task RefreshSelectedDeviceAsync(bool showPropertiesWindow)
        {
            // _selectedDevice is read once on the main thread. Refresh and publish then work on
            // that captured item, even if the selection changes meanwhile.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            DeviceItem selectedDevice = _selectedDevice;

            // Refresh and the publish run on the thread pool, off the UI thread.
            await TaskScheduler.Default;
            selectedDevice?.Refresh();
            await DeviceProperties.PublishAsync(selectedDevice?.Device, showPropertiesWindow);
        }

        private Task EditNetworkConfigurationAsync()
        {
            return DeviceOperations.EditNetworkConfigurationAsync(async configuration =>
            {
                try
                {
                    NetworkConfigurationContent content = new(configuration);

                    // If the user dismisses the prompt, or the default choice is taken (index 1,
                    // "Keep editing"), the result is false, so nothing is discarded unless
                    // "Discard" is picked explicitly.
                    configuration.ConfirmDiscardAsync = () =>
                    {
                        return _getExtensibility().Shell().ShowPromptAsync(
                            "There are unsaved changes. Discard them?",
                            new PromptOptions<bool>
                            {
                                Choices =
                                {
                                    { "Discard", true },
                                    { "Keep editing", false },
                                },
                                DefaultChoiceIndex = 1,
                                DismissedReturns = false,
                            },
                            configuration.CloseToken);
                    };

                    await _getExtensibility().Shell().ShowDialogAsync(
                        content,
                        configuration.DialogTitle,
                        options: new DialogOption(DialogButton.Close, DialogResult.Close),
                        closeToken: configuration.CloseToken);
                }
                catch (OperationCanceledException)
                {
                    // the dialog was closed through its close token
                }
                catch (Exception ex)
                {
                    MessageCentre.InternalErrorWriteLine($"Error showing the network configuration: {ex}");
                    ExtensionTelemetry.TrackException(ex, "deviceexplorer.networkconfig.dialog");
                }

                // wait for a pending save before reporting the dialog as closed
                await configuration.WaitForSaveAsync();
                configuration.TrackClosed();
            });
        }

        /// <summary>
        /// Token prompt for the network NanoDevice types: shows the network device dialog in this, out-of-process, view-model.
        /// </summary>
        private async Task<string> PromptForTokenAsync(string deviceId, string description, bool wasRejected)
        {
            NetworkDeviceViewModel viewModel = NetworkDeviceViewModel.ForToken(description, wasRejected);
            NetworkDeviceViewModel result = await ShowNetworkDeviceDialogAsync(viewModel);
            // The dialog view-model comes back even when showing the dialog failed. In that case,
            // or when the user didn't accept, no token is returned (null).
            return result.Accepted ? result.ResultToken : null;
        }

        private async Task<NetworkDeviceViewModel> ShowNetworkDeviceDialogAsync(NetworkDeviceViewModel viewModel)
        {
            try
            {
                NetworkDeviceContent content = new(viewModel);

                await _getExtensibility().Shell().ShowDialogAsync(
                    content,
                    viewModel.DialogTitle,
                    options: new DialogOption(DialogButton.Close, DialogResult.Close),
                    closeToken: viewModel.CloseToken);
            }
            catch (OperationCanceledException)
            {
                // the dialog was closed through its close token
            }
            catch (Exception ex)
            {
                MessageCentre.InternalErrorWriteLine($"Error showing the network device dialog: {ex}");
                ExtensionTelemetry.TrackException(ex, "deviceexplorer.networkdevice.dialog");
            }

            // The caller reads the outcome from the view-model it passed in, not from the dialog
            // result.
            return viewModel;
        }

        private async Task ShowSettingsAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "settings" } });
                await NanoFrameworkPackage.ShowOptionPageAsync<NanoOptionsPageGeneral>();
            }
            catch (Exception ex)
            {
                MessageCentre.InternalErrorWriteLine($"Error showing the options: {ex}");
                ExtensionTelemetry.TrackException(ex, "deviceexplorer.settings");
            }
        }

        private async Task ShowHelpAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "help" } });
                HelpDialog helpDialog = new();
                // The help dialog is modal and can be neither minimized nor maximized.
                helpDialog.HasMinimizeButton = false;
                helpDialog.HasMaximizeButton = false;
                helpDialog.ShowModal();
            }
            catch (Exception ex)
            {
                MessageCentre.InternalErrorWriteLine($"Error showing the help dialog: {ex}");
                ExtensionTelemetry.TrackException(ex, "deviceexplorer.help");
            }
        }

        private async Task CopyDetailsAsync()
        {
            NanoDeviceBase device = _selectedDevice?.Device;

            if (device is null)
            {
                return;
            }

            // The details text is built before the switch; Clipboard.SetText must then run on the
            // main (STA) thread.
            string text = DeviceOperations.GetDeviceDetailsText(device);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                Clipboard.SetText(text);
                MessageCentre.OutputMessage("Details of " + device.Description + " copied to the clipboard.");
                ExtensionTelemetry.TrackEvent("DeviceExplorerCommand", new TelemetryProperties { { "command", "copyDetails" } });
            }
            catch (Exception ex)
            {
                // the clipboard can be busy, another application using it maybe
                MessageCentre.OutputMessage("Couldn't copy the details of " + device.Description + " to the clipboard: " + ex.Message);
            }
        }

        private async Task OpenLinkAsync(string url)
        {
            // A null or empty link is ignored; no browser is opened and nothing is tracked.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.OpenSystemBrowser(url);
            ExtensionTelemetry.TrackHyperlinkClicked(new Uri(url), "deviceExplorer");
        }

        private static async Task EnsurePackageLoadedAsync(CancellationToken cancellationToken)
        {
            // If the view-model already exists, the package is loaded and no main-thread switch is
            // needed.
            if (NanoFrameworkPackage.DeviceExplorerViewModel is not null)
            {
                return;
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // load the package so it creates the device explorer view-model
            if (await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(SVsShell)) is IVsShell7 shell)
            {
                Guid packageGuid = new Guid(NanoFrameworkPackage.PackageGuidString);
                await shell.LoadPackageAsync(ref packageGuid);
            }
        }
    }
}
