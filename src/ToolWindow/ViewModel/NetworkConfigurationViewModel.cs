using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility.UI;
using Microsoft.VisualStudio.Shell;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.Debugger.DeviceConfiguration;

namespace nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel
{
    /// <summary>
    /// Data context of the network configuration dialog: the network block, the Wi-Fi profiles and the certificates of a device.
    /// </summary>
    [DataContract]
    internal sealed class NetworkConfigurationViewModel : NotifyPropertyChangedObject
    {
        private readonly CancellationTokenSource _closeDialog = new CancellationTokenSource();
        private readonly NetworkConfigurationProperties _network;
        private readonly List<WifiProfileViewModel> _profilesToDelete = new List<WifiProfileViewModel>();
        private readonly DialogTelemetry _telemetry;

        private ChoiceItem _addressMode;
        private string _ipv4Address;
        private string _ipv4NetMask;
        private string _ipv4GatewayAddress;
        private string _ipv4DnsAddress1;
        private string _ipv4DnsAddress2;
        private string _macAddress;
        private string _savedNetworkValues;
        private WifiProfileViewModel _selectedProfile;
        private string _statusMessage;
        private int _storedRootCaSize;
        private int _storedDeviceCertificateSize;
        private bool _isSaving;
        private Task<string> _pendingSave;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkConfigurationViewModel"/> class with what the device stores.
        /// </summary>
        public NetworkConfigurationViewModel(
            NanoDeviceBase device,
            NetworkConfigurationProperties networkConfiguration,
            List<Wireless80211ConfigurationProperties> wifiConfigurations,
            ConfigurationStorageInfo storageInfo,
            bool canChangeMacAddress)
        {
            Device = device;
            DeviceDescription = device.Description;
            CanChangeMacAddress = canChangeMacAddress;

            _network = networkConfiguration;
            AddressModes = ChoiceItem.ListFor(networkConfiguration.StartupAddressMode, true);
            _addressMode = AddressModes.First(m => m.Value == (int)networkConfiguration.StartupAddressMode);
            _ipv4Address = networkConfiguration.IPv4Address ?? string.Empty;
            _ipv4NetMask = networkConfiguration.IPv4NetMask ?? string.Empty;
            _ipv4GatewayAddress = networkConfiguration.IPv4GatewayAddress ?? string.Empty;
            _ipv4DnsAddress1 = networkConfiguration.IPv4DNSAddress1 ?? string.Empty;
            _ipv4DnsAddress2 = networkConfiguration.IPv4DNSAddress2 ?? string.Empty;
            _macAddress = networkConfiguration.MacAddress ?? string.Empty;
            _savedNetworkValues = NetworkValues;

            _storedRootCaSize = device.DebugEngine?.GetRootCaBundle()?.Length ?? 0;
            _storedDeviceCertificateSize = device.DebugEngine?.GetDeviceCertificate()?.Length ?? 0;

            _telemetry = DialogTelemetry.Start(this, "networkConfiguration", ExtensionTelemetry.DeviceProperties(device));

            SaveCommand = Command("save", parameter => SaveAsync());
            CloseCommand = new AsyncCommand(async (parameter, cancellationToken) =>
            {
                if (!HasUnsavedChanges || ConfirmDiscardAsync == null || await ConfirmDiscardAsync())
                {
                    _closeDialog.Cancel();
                }
            });
            AddProfileCommand = Command("addProfile", parameter => AddProfile(new WifiProfileViewModel(null, new Wireless80211ConfigurationProperties
            {
                Id = NewProfileId(),
                Ssid = string.Empty,
                Password = string.Empty,
                Authentication = AuthenticationType.WPA2,
                Encryption = EncryptionType.WPA2,
                Radio = RadioType.Ieee80211b | RadioType.Ieee80211g | RadioType.Ieee80211n,
                Wireless80211Options = Wireless80211_ConfigurationOptions.Enable | Wireless80211_ConfigurationOptions.AutoConnect,
            })));
            DuplicateProfileCommand = Command("duplicateProfile", parameter => AddProfile((parameter as WifiProfileViewModel ?? _selectedProfile)?.Duplicate(NewProfileId())));
            DeleteProfileCommand = Command("deleteProfile", parameter => DeleteProfile(parameter as WifiProfileViewModel ?? _selectedProfile));
            ImportRootCaCommand = Command("importRootCa", parameter => ImportCertificateAsync(parameter as string, rootCa: true));
            ImportDeviceCertificateCommand = Command("importDeviceCertificate", parameter => ImportCertificateAsync(parameter as string, rootCa: false));
            ClearRootCaCommand = Command("clearRootCa", parameter => SetCertificate(true, new CertificateData(null)));
            ClearDeviceCertificateCommand = Command("clearDeviceCertificate", parameter => SetCertificate(false, new CertificateData(null)));

            for (int slot = 0; slot < wifiConfigurations.Count; slot++)
            {
                WifiProfiles.Add(Hook(new WifiProfileViewModel((uint)slot, wifiConfigurations[slot])));
            }

            _selectedProfile = WifiProfiles.FirstOrDefault();
            Refresh();
        }

        /// <summary>
        /// Gets the device being configured.
        /// </summary>
        public NanoDeviceBase Device { get; }

        /// <summary>
        /// Gets the description of the device.
        /// </summary>
        [DataMember]
        public string DeviceDescription { get; }

        /// <summary>
        /// Gets the title of the dialog.
        /// </summary>
        [DataMember]
        public string DialogTitle => "Network configuration - " + DeviceDescription;

        /// <summary>
        /// Gets the token cancelled when the dialog closes.
        /// </summary>
        public CancellationToken CloseToken => _closeDialog.Token;

        /// <summary>
        /// Gets or sets the question asked before unsaved changes are discarded; true discards them.
        /// </summary>
        public Func<Task<bool>> ConfirmDiscardAsync { get; set; }

        /// <summary>
        /// Gets the startup address modes to choose from.
        /// </summary>
        [DataMember]
        public List<ChoiceItem> AddressModes { get; }

        /// <summary>
        /// Gets or sets the startup address mode.
        /// </summary>
        [DataMember]
        public ChoiceItem StartupAddressMode
        {
            get => _addressMode;
            set => SetNetworkValue(ref _addressMode, value ?? _addressMode);
        }

        /// <summary>
        /// Gets a value indicating whether the device uses the static address below.
        /// </summary>
        [DataMember]
        public bool IsStaticAddress => _addressMode.Value == (int)AddressMode.Static;

        /// <summary>
        /// Gets or sets the IPv4 address.
        /// </summary>
        [DataMember]
        public string IPv4Address
        {
            get => _ipv4Address;
            set => SetNetworkValue(ref _ipv4Address, value ?? string.Empty);
        }

        /// <summary>
        /// Gets or sets the IPv4 subnet mask.
        /// </summary>
        [DataMember]
        public string IPv4NetMask
        {
            get => _ipv4NetMask;
            set => SetNetworkValue(ref _ipv4NetMask, value ?? string.Empty);
        }

        /// <summary>
        /// Gets or sets the IPv4 gateway address.
        /// </summary>
        [DataMember]
        public string IPv4GatewayAddress
        {
            get => _ipv4GatewayAddress;
            set => SetNetworkValue(ref _ipv4GatewayAddress, value ?? string.Empty);
        }

        /// <summary>
        /// Gets or sets the primary DNS server address.
        /// </summary>
        [DataMember]
        public string IPv4DNSAddress1
        {
            get => _ipv4DnsAddress1;
            set => SetNetworkValue(ref _ipv4DnsAddress1, value ?? string.Empty);
        }

        /// <summary>
        /// Gets or sets the secondary DNS server address.
        /// </summary>
        [DataMember]
        public string IPv4DNSAddress2
        {
            get => _ipv4DnsAddress2;
            set => SetNetworkValue(ref _ipv4DnsAddress2, value ?? string.Empty);
        }

        /// <summary>
        /// Gets or sets the MAC address; it only changes on devices that allow it.
        /// </summary>
        [DataMember]
        public string MacAddress
        {
            get => _macAddress;
            set
            {
                if (CanChangeMacAddress)
                {
                    SetNetworkValue(ref _macAddress, value ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device can change its MAC address.
        /// </summary>
        [DataMember]
        public bool CanChangeMacAddress { get; }

        /// <summary>
        /// Gets what is wrong with the network values, null when nothing is.
        /// </summary>
        [DataMember]
        public string NetworkError { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the network block differs from the one stored on the device.
        /// </summary>
        public bool IsNetworkModified => NetworkValues != _savedNetworkValues;

        /// <summary>
        /// Gets the Wi-Fi profiles.
        /// </summary>
        [DataMember]
        public ObservableList<WifiProfileViewModel> WifiProfiles { get; } = new ObservableList<WifiProfileViewModel>();

        /// <summary>
        /// Gets or sets the selected Wi-Fi profile.
        /// </summary>
        [DataMember]
        public WifiProfileViewModel SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                if (SetProperty(ref _selectedProfile, value))
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets the deleted profiles which are still stored on the device.
        /// </summary>
        public List<WifiProfileViewModel> WifiProfilesToDelete => _profilesToDelete.ToList();

        /// <summary>
        /// Gets the modified profiles which are stored on the device.
        /// </summary>
        public List<WifiProfileViewModel> WifiProfilesToSave => WifiProfiles.Where(p => !p.IsNew && p.IsModified).ToList();

        /// <summary>
        /// Gets the profiles which aren't stored on the device yet.
        /// </summary>
        public List<WifiProfileViewModel> WifiProfilesToAdd => WifiProfiles.Where(p => p.IsNew).ToList();

        /// <summary>
        /// Gets the root CA to store (size 0 deletes it), null when it wasn't changed.
        /// </summary>
        public CertificateData RootCaToSave { get; private set; }

        /// <summary>
        /// Gets the device certificate to store (size 0 deletes it), null when it wasn't changed.
        /// </summary>
        public CertificateData DeviceCertificateToSave { get; private set; }

        /// <summary>
        /// Gets the state of the root CA.
        /// </summary>
        [DataMember]
        public string RootCaText => DescribeCertificate(RootCaToSave, _storedRootCaSize);

        /// <summary>
        /// Gets the state of the device certificate.
        /// </summary>
        [DataMember]
        public string DeviceCertificateText => DescribeCertificate(DeviceCertificateToSave, _storedDeviceCertificateSize);

        /// <summary>
        /// Gets a value indicating whether there are changes the device doesn't have yet.
        /// </summary>
        [DataMember]
        public bool HasUnsavedChanges => IsNetworkModified || _profilesToDelete.Count > 0 || WifiProfiles.Any(p => p.IsModified) || RootCaToSave != null || DeviceCertificateToSave != null;

        /// <summary>
        /// Gets the outcome of the last save or import.
        /// </summary>
        [DataMember]
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Gets the command which stores the changes on the device.
        /// </summary>
        [DataMember]
        public AsyncCommand SaveCommand { get; }

        /// <summary>
        /// Gets the command which closes the dialog, asking first when there are unsaved changes.
        /// </summary>
        [DataMember]
        public AsyncCommand CloseCommand { get; }

        /// <summary>
        /// Gets the command which adds a Wi-Fi profile.
        /// </summary>
        [DataMember]
        public AsyncCommand AddProfileCommand { get; }

        /// <summary>
        /// Gets the command which duplicates the selected (or given) Wi-Fi profile.
        /// </summary>
        [DataMember]
        public AsyncCommand DuplicateProfileCommand { get; }

        /// <summary>
        /// Gets the command which deletes the selected (or given) Wi-Fi profile.
        /// </summary>
        [DataMember]
        public AsyncCommand DeleteProfileCommand { get; }

        /// <summary>
        /// Gets the command which imports the root CA from the file given as argument (asks for one without).
        /// </summary>
        [DataMember]
        public AsyncCommand ImportRootCaCommand { get; }

        /// <summary>
        /// Gets the command which imports the device certificate from the file given as argument (asks for one without).
        /// </summary>
        [DataMember]
        public AsyncCommand ImportDeviceCertificateCommand { get; }

        /// <summary>
        /// Gets the command which deletes the root CA.
        /// </summary>
        [DataMember]
        public AsyncCommand ClearRootCaCommand { get; }

        /// <summary>
        /// Gets the command which deletes the device certificate.
        /// </summary>
        [DataMember]
        public AsyncCommand ClearDeviceCertificateCommand { get; }

        private string NetworkValues => string.Join("\x1", _addressMode.Value, _ipv4Address, _ipv4NetMask, _ipv4GatewayAddress, _ipv4DnsAddress1, _ipv4DnsAddress2, _macAddress);

        /// <summary>
        /// Gets the network block as edited.
        /// </summary>
        public NetworkConfigurationProperties BuildNetworkConfiguration()
        {
            _network.StartupAddressMode = (AddressMode)_addressMode.Value;
            _network.IPv4Address = _ipv4Address;
            _network.IPv4NetMask = _ipv4NetMask;
            _network.IPv4GatewayAddress = _ipv4GatewayAddress;
            _network.IPv4DNSAddress1 = _ipv4DnsAddress1;
            _network.IPv4DNSAddress2 = _ipv4DnsAddress2;
            _network.MacAddress = _macAddress;
            return _network;
        }

        /// <summary>
        /// Records that the device stores the network block as edited.
        /// </summary>
        public void MarkNetworkSaved()
        {
            _savedNetworkValues = NetworkValues;
        }

        /// <summary>
        /// Records that the device deleted <paramref name="profile"/>: the profiles stored after it move down one slot.
        /// </summary>
        public void MarkProfileDeleted(WifiProfileViewModel profile)
        {
            _profilesToDelete.Remove(profile);

            foreach (WifiProfileViewModel other in WifiProfiles.Concat(_profilesToDelete).Where(p => p.Slot > profile.Slot))
            {
                other.Slot--;
            }
        }

        /// <summary>
        /// Records that the device stores the imported certificates.
        /// </summary>
        public void MarkCertificatesSaved()
        {
            _storedRootCaSize = RootCaToSave?.CertificateSize ?? _storedRootCaSize;
            _storedDeviceCertificateSize = DeviceCertificateToSave?.CertificateSize ?? _storedDeviceCertificateSize;
            RootCaToSave = null;
            DeviceCertificateToSave = null;
        }

        /// <summary>
        /// Waits for the save in progress, if any.
        /// </summary>
        public Task WaitForSaveAsync()
        {
            return _pendingSave ?? Task.CompletedTask;
        }

        /// <summary>
        /// Reports the dialog as closed, with what the user did in it.
        /// </summary>
        public void TrackClosed()
        {
            _telemetry.Complete();
        }

        private AsyncCommand Command(string action, Func<object, Task> execute)
        {
            return new AsyncCommand((parameter, cancellationToken) =>
            {
                _telemetry.AddAction(action);
                return execute(parameter);
            });
        }

        private async Task SaveAsync()
        {
            _isSaving = true;
            Refresh();

            try
            {
                _pendingSave = Task.Run(() => DeviceOperations.ApplyNetworkConfiguration(this));
                StatusMessage = await _pendingSave ?? "All changes were saved to " + DeviceDescription + ".";
            }
            finally
            {
                _isSaving = false;
                Refresh();
            }
        }

        private Task AddProfile(WifiProfileViewModel profile)
        {
            if (profile != null)
            {
                WifiProfiles.Add(Hook(profile));
                SelectedProfile = profile;
                Refresh();
            }

            return Task.CompletedTask;
        }

        private Task DeleteProfile(WifiProfileViewModel profile)
        {
            int index = WifiProfiles.IndexOf(profile);
            if (index >= 0)
            {
                WifiProfiles.RemoveAt(index);
                profile.Changed -= Profile_Changed;

                if (!profile.IsNew)
                {
                    _profilesToDelete.Add(profile);
                }

                SelectedProfile = WifiProfiles.Count == 0 ? null : WifiProfiles[Math.Min(index, WifiProfiles.Count - 1)];
                Refresh();
            }

            return Task.CompletedTask;
        }

        private uint NewProfileId()
        {
            return WifiProfiles.Concat(_profilesToDelete).Select(p => p.Id).DefaultIfEmpty().Max() + 1;
        }

        private WifiProfileViewModel Hook(WifiProfileViewModel profile)
        {
            profile.Changed += Profile_Changed;
            return profile;
        }

        private void Profile_Changed(object sender, EventArgs e)
        {
            Refresh();
        }

        private async Task ImportCertificateAsync(string path, bool rootCa)
        {
            if (path == null)
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                path = AskForCertificateFile(rootCa ? "Import root CA" : "Import device certificate");

                if (path == null)
                {
                    return;
                }
            }

            try
            {
                byte[] certificate = File.ReadAllBytes(path);

                if (certificate.Length == 0)
                {
                    StatusMessage = path + " is empty.";
                    return;
                }

                await SetCertificate(rootCa, new CertificateData(certificate));
                StatusMessage = Path.GetFileName(path) + " will be stored on the device when you save.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Couldn't read " + path + ": " + ex.Message;
            }
        }

        // WPF: kept apart so that nothing else needs its assembly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string AskForCertificateFile(string title)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = title,
                Filter = "Certificate files (*.pem;*.crt;*.cer;*.der)|*.pem;*.crt;*.cer;*.der|All files (*.*)|*.*",
            };

            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private Task SetCertificate(bool rootCa, CertificateData certificate)
        {
            if (rootCa)
            {
                RootCaToSave = certificate;
            }
            else
            {
                DeviceCertificateToSave = certificate;
            }

            Refresh();
            return Task.CompletedTask;
        }

        private static string DescribeCertificate(CertificateData pending, int storedSize)
        {
            if (pending != null)
            {
                return pending.CertificateSize > 0 ? pending.CertificateSize + " bytes, not saved yet" : "Deleted when you save";
            }

            return storedSize > 0 ? storedSize + " bytes stored on the device" : "None";
        }

        private void SetNetworkValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (SetProperty(ref field, value, propertyName))
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            WifiProfileViewModel startupProfile = WifiProfiles.FirstOrDefault(p =>
                ((Wireless80211_ConfigurationOptions)p.Options.Value).HasFlag(Wireless80211_ConfigurationOptions.AutoConnect));

            foreach (WifiProfileViewModel profile in WifiProfiles)
            {
                profile.HasDuplicateSsid = profile.Ssid.Length > 0 && WifiProfiles.Count(p => p.Ssid == profile.Ssid) > 1;
                profile.IsUsedAtStartup = profile == startupProfile;
            }

            NetworkError = ValidateNetwork();

            bool profilesValid = !_isSaving && !WifiProfiles.Any(p => p.HasErrors);
            SaveCommand.CanExecute = profilesValid && NetworkError == null;
            AddProfileCommand.CanExecute = profilesValid;
            DuplicateProfileCommand.CanExecute = profilesValid && _selectedProfile != null;
            DeleteProfileCommand.CanExecute = profilesValid && _selectedProfile != null;

            RaiseNotifyPropertyChangedEvent(nameof(NetworkError));
            RaiseNotifyPropertyChangedEvent(nameof(IsStaticAddress));
            RaiseNotifyPropertyChangedEvent(nameof(RootCaText));
            RaiseNotifyPropertyChangedEvent(nameof(DeviceCertificateText));
            RaiseNotifyPropertyChangedEvent(nameof(HasUnsavedChanges));
        }

        private string ValidateNetwork()
        {
            bool isStatic = IsStaticAddress;
            var addresses = new[]
            {
                (_ipv4Address, "IPv4 address", isStatic),
                (_ipv4NetMask, "subnet mask", isStatic),
                (_ipv4GatewayAddress, "gateway address", false),
                (_ipv4DnsAddress1, "primary DNS address", false),
                (_ipv4DnsAddress2, "secondary DNS address", false),
            };

            foreach ((string text, string name, bool required) in addresses)
            {
                if (text.Length == 0 && required)
                {
                    return "The " + name + " is required.";
                }

                if (text.Length > 0 && !(text.Split('.').Length == 4 && IPAddress.TryParse(text, out IPAddress address) && address.AddressFamily == AddressFamily.InterNetwork))
                {
                    return "The " + name + " isn't a valid IPv4 address.";
                }
            }

            if (CanChangeMacAddress && _macAddress.Length > 0 && !Regex.IsMatch(_macAddress, "^[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}$"))
            {
                return "The MAC address must be six hexadecimal bytes, like 00:11:22:33:44:55.";
            }

            return null;
        }

        /// <summary>
        /// A certificate to store on the device.
        /// </summary>
        internal sealed class CertificateData
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="CertificateData"/> class; null deletes the stored one.
            /// </summary>
            public CertificateData(byte[] certificate)
            {
                Certificate = certificate;
            }

            /// <summary>
            /// Gets the certificate bytes.
            /// </summary>
            public byte[] Certificate { get; }

            /// <summary>
            /// Gets the size of the certificate, 0 to delete the stored one.
            /// </summary>
            public int CertificateSize => Certificate?.Length ?? 0;
        }
    }
}
