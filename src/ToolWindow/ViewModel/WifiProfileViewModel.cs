/*
 * Edits one Wi-Fi profile from a device's wireless configuration. The constructor copies a
 * Wireless80211ConfigurationProperties into editable fields and snapshots them. The bound setters
 * update those fields, revalidate and raise Changed, and ToModel turns the fields back into a
 * model. IsModified compares the fields with the snapshot, and validation errors appear only while
 * a profile is modified. After the model has been stored, MarkSaved gives the profile its slot,
 * clears the password and takes a new snapshot, so it reads as unmodified again.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility.UI;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.Debugger.DeviceConfiguration;

namespace nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel
{
    [DataContract]
    internal sealed class WifiProfileViewModel : NotifyPropertyChangedObject
    {
        /// <summary>
        /// The SSID limit is in characters, but it is checked after the ASCII test, so it is also a
        /// byte count.
        /// </summary>
        private const int SsidMaxLength = 32;
        /// <summary>
        /// This is the upper password length for WPA and WPA2, and for authentication types without
        /// a rule of their own.
        /// </summary>
        private const int PasswordMaxLength = 63;

        private string _ssid;
        private string _password;
        private ChoiceItem _authentication;
        private ChoiceItem _encryption;
        private ChoiceItem _radio;
        private ChoiceItem _options;
        private bool _isPasswordVisible;
        private bool _isUsedAtStartup;
        /// <summary>
        /// Set from outside the class. It only feeds SsidMessage, and HasErrors ignores it, so it
        /// blocks nothing here.
        /// </summary>
        private bool _hasDuplicateSsid;
        private uint? _slot;

        // What's on the device right now, to tell a modified profile from a stored one.
        private string _savedValues;

        // Slot is null for a profile that hasn't been saved yet.
        public WifiProfileViewModel(uint? slot, Wireless80211ConfigurationProperties model)
        {
            _slot = slot;
            Id = model.Id;

            // The four option lists are built before the matching items are picked below. First
            // throws if the model holds a value that has no item in its list.
            AuthenticationOptions = ChoiceItem.ListFor<AuthenticationType>(model.Authentication, true);
            EncryptionOptions = ChoiceItem.ListFor<EncryptionType>(model.Encryption, true);
            RadioOptions = ChoiceItem.ListFor<RadioType>(model.Radio, false);
            ConfigurationOptions = ChoiceItem.ListFor<Wireless80211_ConfigurationOptions>(model.Wireless80211Options, true);

            _ssid = model.Ssid ?? string.Empty;
            _authentication = AuthenticationOptions.First(o => o.Value == (int)model.Authentication);
            _encryption = EncryptionOptions.First(o => o.Value == (int)model.Encryption);
            _radio = RadioOptions.First(o => o.Value == (int)model.Radio);
            _options = ConfigurationOptions.First(o => o.Value == (int)model.Wireless80211Options);

            // Passwords can't be read from the device. A new profile, or a copy of one, starts
            // out with the one it was given.
            _password = IsNew ? model.Password ?? string.Empty : string.Empty;

            // The snapshot is taken after all fields are set and before Validate. A saved profile
            // therefore starts unmodified and shows no errors, while a new one is validated at
            // once because IsNew counts as modified.
            _savedValues = CurrentValues;

            ToggleShowPasswordCommand = new AsyncCommand((parameter, cancellationToken) =>
            {
                IsPasswordVisible = !IsPasswordVisible;
                return Task.CompletedTask;
            });

            Validate();
        }

        // Raised whenever the user changes a value.
        public event EventHandler Changed;

        public uint? Slot
        {
            get => _slot;
            set
            {
                // A slot change alters IsNew, SlotText, PasswordHint and AutomationName, so each
                // of them is announced here.
                if (SetProperty(ref _slot, value))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(SlotText));
                    RaiseNotifyPropertyChangedEvent(nameof(IsNew));
                    RaiseNotifyPropertyChangedEvent(nameof(PasswordHint));
                    RaiseNotifyPropertyChangedEvent(nameof(AutomationName));
                }
            }
        }

        [DataMember]
        public bool IsNew => _slot == null;

        public uint Id { get; set; }

        /// <summary>
        /// Slots are shown one-based: slot 0 reads "1" and slot 3 reads "4".
        /// </summary>
        [DataMember]
        public string SlotText => _slot == null ? "New" : (_slot.Value + 1).ToString();

        [DataMember]
        public List<ChoiceItem> AuthenticationOptions { get; }

        [DataMember]
        public List<ChoiceItem> EncryptionOptions { get; }

        [DataMember]
        public List<ChoiceItem> RadioOptions { get; }

        [DataMember]
        public List<ChoiceItem> ConfigurationOptions { get; }

        [DataMember]
        public string Ssid
        {
            get => _ssid;
            set => SetText(ref _ssid, value ?? string.Empty);
        }

        [DataMember]
        public string Password
        {
            get => _password;
            set
            {
                if (SetText(ref _password, value ?? string.Empty))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(MaskedPassword));
                }
            }
        }

        // A saved profile with an empty password keeps the one stored on the device.
        public bool KeepsStoredPassword => !IsNew && _password.Length == 0;

        [DataMember]
        public string PasswordHint => IsNew ? null : "Passwords can't be read from the device. Leave it empty to keep the stored one.";

        [DataMember]
        public string MaskedPassword => new string('•', _password.Length);

        [DataMember]
        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set
            {
                if (SetProperty(ref _isPasswordVisible, value))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(IsPasswordHidden));
                }
            }
        }

        [DataMember]
        public bool IsPasswordHidden => !_isPasswordVisible;

        [DataMember]
        public AsyncCommand ToggleShowPasswordCommand { get; }

        [DataMember]
        public ChoiceItem Authentication
        {
            get => _authentication;
            // A null choice falls back to the current item, so the field is never left null for
            // CurrentValues, Summary and ToModel.
            set => SetValue(ref _authentication, value ?? _authentication, nameof(Authentication));
        }

        [DataMember]
        public ChoiceItem Encryption
        {
            get => _encryption;
            set => SetValue(ref _encryption, value ?? _encryption, nameof(Encryption));
        }

        [DataMember]
        public ChoiceItem Radio
        {
            get => _radio;
            set => SetValue(ref _radio, value ?? _radio, nameof(Radio));
        }

        [DataMember]
        public ChoiceItem Options
        {
            get => _options;
            set => SetValue(ref _options, value ?? _options, nameof(Options));
        }

        [DataMember]
        public string Title => string.IsNullOrEmpty(_ssid) ? "(no SSID)" : _ssid;

        /// <summary>
        /// Radio is left out of the summary, and empty display names are dropped so no separator is
        /// left dangling.
        /// </summary>
        [DataMember]
        public string Summary => string.Join(" · ", new[] { _authentication.DisplayName, _encryption.DisplayName, _options.DisplayName }.Where(s => !string.IsNullOrEmpty(s)));

        [DataMember]
        public bool IsUsedAtStartup
        {
            get => _isUsedAtStartup;
            set
            {
                if (SetProperty(ref _isUsedAtStartup, value))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(AutomationName));
                    RaiseNotifyPropertyChangedEvent(nameof(UsedAtStartupText));
                }
            }
        }

        /// <summary>
        /// A new profile always counts as modified. A saved one counts only while some field
        /// differs from the snapshot, so changing a value and changing it back makes it unmodified
        /// again.
        /// </summary>
        [DataMember]
        public bool IsModified => IsNew || CurrentValues != _savedValues;

        [DataMember]
        public bool HasDuplicateSsid
        {
            get => _hasDuplicateSsid;
            set
            {
                if (SetProperty(ref _hasDuplicateSsid, value))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(SsidMessage));
                }
            }
        }

        // Errors outrank the duplicate warning.
        [DataMember]
        public string SsidMessage => SsidError ?? (_hasDuplicateSsid ? "Another profile has the same SSID." : null);

        [DataMember]
        public string UsedAtStartupText => !_isUsedAtStartup ? string.Empty : "The device connects with this profile when it starts.";

        [DataMember]
        public string SsidError { get; private set; }

        [DataMember]
        public string PasswordError { get; private set; }

        [DataMember]
        public bool HasErrors => SsidError != null || PasswordError != null;

        /// <summary>
        /// For slot 0 with SSID "Home" used at startup, this starts "Slot 1, Home, " followed by
        /// Summary and then ", used at startup". "modified" is added only for saved profiles, since
        /// a new one is always modified.
        /// </summary>
        [DataMember]
        public string AutomationName => (IsNew ? "New profile" : "Slot " + SlotText) + ", " + Title + ", " + Summary + (IsUsedAtStartup ? ", used at startup" : string.Empty) + (IsModified && !IsNew ? ", modified" : string.Empty) + (HasErrors ? ", has errors" : string.Empty);

        /// <summary>
        /// This holds every field the user edits, the password included, joined with a control
        /// character; IsModified compares it with _savedValues. IsUsedAtStartup is not part of it,
        /// so toggling that never marks the profile modified.
        /// </summary>
        private string CurrentValues => string.Join("\x1", _ssid, _password, _authentication.Value, _encryption.Value, _radio.Value, _options.Value);

        public WifiProfileViewModel Duplicate(uint id)
        {
            var copy = ToModel();
            copy.Id = id;

            // Carries over the password entered in this profile.
            copy.Password = _password;

            // The copy gets a null slot, so the constructor treats it as new and keeps its
            // password instead of clearing it.
            return new WifiProfileViewModel(null, copy);
        }

        /// <summary>
        /// Each choice's integer value is cast back to its enum. The password is whatever was
        /// entered, so for a saved profile with KeepsStoredPassword true it is empty.
        /// </summary>
        public Wireless80211ConfigurationProperties ToModel()
        {
            return new Wireless80211ConfigurationProperties
            {
                Id = Id,
                Ssid = _ssid,
                Password = _password,
                Authentication = (AuthenticationType)_authentication.Value,
                Encryption = (EncryptionType)_encryption.Value,
                Radio = (RadioType)_radio.Value,
                Wireless80211Options = (Wireless80211_ConfigurationOptions)_options.Value,
            };
        }

        public void MarkSaved(uint slot, uint? id)
        {
            // Slot goes first so IsNew is already false for the snapshot and for Validate. With
            // the snapshot then matching the fields, IsModified is false and Validate clears all
            // errors.
            Slot = slot;

            if (id != null)
            {
                Id = id.Value;
            }

            // As the network stack leaves it - see KeepsStoredPassword.
            _password = string.Empty;
            _savedValues = CurrentValues;
            Validate();

            // The password and snapshot are written directly rather than through setters, so these
            // notifications are raised by hand and Changed is not raised.
            RaiseNotifyPropertyChangedEvent(nameof(Password));
            RaiseNotifyPropertyChangedEvent(nameof(MaskedPassword));
            RaiseNotifyPropertyChangedEvent(nameof(IsModified));
            RaiseNotifyPropertyChangedEvent(nameof(AutomationName));
        }

        public override string ToString()
        {
            return SlotText + " · " + Title;
        }

        private bool SetText(ref string field, string value)
        {
            // An unchanged value returns false and does nothing. Otherwise the value is stored and
            // OnValueChanged revalidates and notifies.
            if (field == value)
            {
                return false;
            }

            field = value;

            return OnValueChanged();
        }

        private bool SetValue<T>(ref T field, T value, string propertyName)
        {
            // This goes on to OnValueChanged only when SetProperty reports a change.
            if (!SetProperty(ref field, value, propertyName))
            {
                return false;
            }

            return OnValueChanged();
        }

        private bool OnValueChanged()
        {
            // Validate runs before these notifications so HasErrors, which AutomationName uses, is
            // current when listeners read it.
            Validate();

            RaiseNotifyPropertyChangedEvent(nameof(Title));
            RaiseNotifyPropertyChangedEvent(nameof(Summary));
            RaiseNotifyPropertyChangedEvent(nameof(IsModified));
            RaiseNotifyPropertyChangedEvent(nameof(AutomationName));

            // Changed is raised only here, so it fires for edits of the SSID, the password and the
            // four choices. It does not fire for Slot, IsUsedAtStartup, HasDuplicateSsid or
            // MarkSaved.
            Changed?.Invoke(this, EventArgs.Empty);

            return true;
        }

        private void Validate()
        {
            // An unmodified profile shows no errors.
            bool editing = IsModified;

            // A saved profile with an empty password box is never flagged, whatever its
            // authentication. The check uses the current authentication, and changing the
            // authentication revalidates through OnValueChanged.
            SsidError = editing ? ValidateSsid(_ssid) : null;
            PasswordError = editing && !KeepsStoredPassword ? ValidatePassword(_password, (AuthenticationType)_authentication.Value) : null;

            RaiseNotifyPropertyChangedEvent(nameof(SsidError));
            RaiseNotifyPropertyChangedEvent(nameof(SsidMessage));
            RaiseNotifyPropertyChangedEvent(nameof(PasswordError));
            RaiseNotifyPropertyChangedEvent(nameof(HasErrors));
        }

        private static string ValidateSsid(string ssid)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                return "The SSID is required.";
            }

            // The UTF-8 byte count equals the length only for ASCII text.
            if (System.Text.Encoding.UTF8.GetByteCount(ssid) != ssid.Length)
            {
                return "Only ASCII characters are supported in the SSID.";
            }

            // The tests run in order and only the first failure is returned. A 40-character
            // non-ASCII SSID reports the ASCII error. "café" fails that test too, because its 4
            // characters take 5 bytes.
            if (ssid.Length > SsidMaxLength)
            {
                return $"The SSID can't be longer than {SsidMaxLength} characters.";
            }

            return null;
        }

        private static string ValidatePassword(string password, AuthenticationType authentication)
        {
            // ASCII is checked first for every authentication type, so the length limits below
            // count bytes as well as characters.
            if (System.Text.Encoding.UTF8.GetByteCount(password) != password.Length)
            {
                return "Only ASCII characters are supported in the password.";
            }

            switch (authentication)
            {
                case AuthenticationType.Shared:
                case AuthenticationType.WEP:
                    // 5/10 for 40-bit keys, 13/26 for 104-bit ones.
                    if (password.Length is not (5 or 13) &&
                        !((password.Length is 10 or 26) && password.All(Uri.IsHexDigit)))
                    {
                        // So "abcde" passes, "0123456789" passes as 10 hex digits, and
                        // "012345678g" fails: it has 10 characters but not all are hex.
                        return "WEP keys have 5 or 13 characters, or 10 or 26 hexadecimal digits.";
                    }

                    break;

                case AuthenticationType.WPA:
                case AuthenticationType.WPA2:
                    // An 8-character password passes; 7 or 64 characters fail.
                    if (password.Length is < 8 or > PasswordMaxLength)
                    {
                        return $"WPA and WPA2 passwords have 8 to {PasswordMaxLength} characters.";
                    }

                    break;

                default:
                    // Other authentication types have only the upper limit, so an empty password
                    // is accepted for them.
                    if (password.Length > PasswordMaxLength)
                    {
                        return $"The password can't be longer than {PasswordMaxLength} characters.";
                    }

                    break;
            }

            return null;
        }
    }
}
