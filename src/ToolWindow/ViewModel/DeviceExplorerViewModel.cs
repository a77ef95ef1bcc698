using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.Debugger.WireProtocol;

namespace nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel
{
    /// <summary>
    /// The devices found by the debug client and the one selected, shared by the Device Explorer and the device operations.
    /// </summary>
    internal sealed class DeviceExplorerViewModel : ObservableObject
    {
        private INanoDeviceCommService _nanoDeviceCommService;
        /// <summary>
        /// Replaced as a whole on the UI thread, never changed in place, so readers on other
        /// threads see a complete list.
        /// </summary>
        private IReadOnlyList<NanoDeviceBase> _availableDevicesSnapshot = new NanoDeviceBase[0];
        private NanoDeviceBase _selectedDevice;
        private bool _enumerationCompleted;

        /// <summary>
        /// Gets the devices available, kept in step with the devices of the debug client on the UI thread.
        /// </summary>
        public ObservableCollection<NanoDeviceBase> AvailableDevices { get; } = new ObservableCollection<NanoDeviceBase>();

        /// <summary>
        /// Gets a copy of the available devices that any thread can read.
        /// </summary>
        public IReadOnlyList<NanoDeviceBase> AvailableDevicesSnapshot => _availableDevicesSnapshot;

        /// <summary>
        /// Gets or sets the selected device.
        /// </summary>
        public NanoDeviceBase SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // The message is sent only when a different device is set.
                if (SetProperty(ref _selectedDevice, value))
                {
                    WeakReferenceMessenger.Default.Send(new Messages.SelectedNanoDeviceHasChangedMessage());
                }
            }
        }

        /// <summary>
        /// Gets or sets the service that gives the debug client; setting it follows the devices of its debug client.
        /// </summary>
        public INanoDeviceCommService NanoDeviceCommService
        {
            get => _nanoDeviceCommService;
            set
            {
                // value must not be null. Every set adds its handlers again, and none are removed
                // here.
                _nanoDeviceCommService = value;
                value.DebugClient.NanoFrameworkDevices.CollectionChanged += DebugClientDevices_CollectionChanged;
                value.DebugClient.DeviceEnumerationCompleted += (sender, e) => UpdateAvailableDevices(enumerationCompleted: true);
                // Uses the client's own completion flag, so a client that already finished
                // enumerating is still handled as complete.
                UpdateAvailableDevices(value.DebugClient.IsDevicesEnumerationComplete);
            }
        }

        /// <summary>
        /// Gets or sets the hash of the description of the device last connected, 0 when none is.
        /// </summary>
        public int LastDeviceConnectedHash { get; set; }

        /// <summary>
        /// Gets or sets what the device last connected was running.
        /// </summary>
        public ConnectionSource LastDeviceConnectionSource { get; set; }

        /// <summary>
        /// Gets or sets the system information of the device last connected.
        /// </summary>
        public StringBuilder DeviceSystemInfo { get; set; }

        /// <summary>
        /// Gets or sets the memory map of the device last connected.
        /// </summary>
        public StringBuilder DeviceMemoryMap { get; set; }

        /// <summary>
        /// Gets or sets the flash sector map of the device last connected.
        /// </summary>
        public StringBuilder DeviceFlashSectorMap { get; set; }

        /// <summary>
        /// Gets or sets the deployment map of the device last connected.
        /// </summary>
        public StringBuilder DeviceDeploymentMap { get; set; }

        /// <summary>
        /// Gets or sets the target information of the device last connected, when it runs nanoBooter.
        /// </summary>
        public StringBuilder TargetInfo { get; set; }

        /// <summary>
        /// Forgets that the devices were enumerated, so that the next enumeration selects the only device found again.
        /// </summary>
        public void ResetEnumerationFlag()
        {
            _enumerationCompleted = false;
        }

        // The devices are copied on the thread that changes them, the copy is applied on the UI thread.
        private void DebugClientDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateAvailableDevices(enumerationCompleted: false);
        }

        private void UpdateAvailableDevices(bool enumerationCompleted)
        {
            // The copy is taken on the thread raising the change, so the UI thread never
            // enumerates the client's collection.
            List<NanoDeviceBase> devices = _nanoDeviceCommService.DebugClient.NanoFrameworkDevices.ToList();

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                bool changed = false;
                // Except compares by equality, so a device already listed keeps its position;
                // removals run before additions.
                foreach (NanoDeviceBase device in AvailableDevices.Except(devices).ToList())
                {
                    AvailableDevices.Remove(device);
                    changed = true;
                }

                foreach (NanoDeviceBase device in devices.Except(AvailableDevices).ToList())
                {
                    AvailableDevices.Add(device);
                    changed = true;
                }

                // Taken after both passes, so it matches AvailableDevices at this point.
                _availableDevicesSnapshot = AvailableDevices.ToList();

                // Clearing the selection goes through the setter and so sends the selection
                // message.
                if (_selectedDevice != null && !AvailableDevices.Contains(_selectedDevice))
                {
                    SelectedDevice = null;
                }

                // Sent only when a device was actually added or removed.
                if (changed)
                {
                    WeakReferenceMessenger.Default.Send(new Messages.NanoDevicesCollectionHasChangedMessage());
                }

                if (enumerationCompleted)
                {
                    // the first enumeration selects the device when it is the only one
                    if (!_enumerationCompleted && _selectedDevice == null && AvailableDevices.Count == 1)
                    {
                        SelectedDevice = AvailableDevices[0];
                    }

                    _enumerationCompleted = true;
                    // Runs on every completed enumeration, not only the first.
                    MessageCentre.StopDeviceSearch();
                    WeakReferenceMessenger.Default.Send(new Messages.NanoDeviceEnumerationCompletedMessage());
                }
            }).Task.Forget();
        }

        /// <summary>
        /// The messages the view model sends.
        /// </summary>
        public static class Messages
        {
            /// <summary>
            /// Sent when the selected device changed.
            /// </summary>
            public sealed class SelectedNanoDeviceHasChangedMessage
            {
            }

            /// <summary>
            /// Sent when devices were added or removed.
            /// </summary>
            public sealed class NanoDevicesCollectionHasChangedMessage
            {
            }

            /// <summary>
            /// Sent when the debug client completed the enumeration of the devices.
            /// </summary>
            public sealed class NanoDeviceEnumerationCompletedMessage
            {
            }
        }
    }
}
