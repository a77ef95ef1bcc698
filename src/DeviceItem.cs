/*
 * Wraps a NanoDeviceBase as a data-contract item for the device tree, fixing its icon and kind at
 * construction and deriving its description, lock flag, status text, opacity and tooltip from the
 * device's current state. Refresh recomputes those derived values. It runs once in the constructor
 * and again whenever the device raises AuthenticationStateChanged, after which the optional
 * callback given to the constructor is invoked. The constructor subscribes to that device event,
 * so Detach must be called before the item is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.UI;
using nanoFramework.Tools.Debugger;
using nanoFrameworkWireProtocol = nanoFramework.Tools.Debugger.WireProtocol;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Represents an entry in the device tree.
    /// </summary>
    [DataContract]
    internal sealed class DeviceItem : NotifyPropertyChangedObject
    {
        private const string VirtualDeviceDescriptionPrefix = "Virtual nanoDevice";
        private const double LockedItemOpacity = 0.6;
        private const string LockedDeviceStatus = "Token missing";
        private const string RejectedTokenStatus = "Token rejected";
        private const string LockedDeviceTooltip = "This device requires an authentication token and the extension doesn't have one. Double-click it to enter the token.";
        private const string RejectedTokenTooltip = "This device rejected the authentication token. Double-click it to enter the right one.";

        /// <summary>
        /// Only device details whose key is in this set, matched case-sensitively, reach the
        /// tooltip, and any other entries from GetDeviceDetails are dropped.
        /// </summary>
        private static readonly HashSet<string> DetailKeysForTooltip = new HashSet<string>(StringComparer.Ordinal)
        {
            "Target",
            "Booter",
            "Platform",
            "Firmware",
            "Connection",
            "CLR version",
            "nanoMCUboot",
            "CLR primary",
            "MCUboot",
            "Deployment available",
            "Deployment secondary",
            "CLR secondary",
            "Deployment primary",
        };

        private readonly Action _stateChanged;
        private string _toolTip;
        private string _description;
        private bool _isLocked;
        private string _statusText;

        public DeviceItem(NanoDeviceBase device, Action stateChanged = null)
        {
            this.Device = device;
            this._description = device.Description;
            this._stateChanged = stateChanged;
            // The null-conditional call combined with == true makes a null description count as
            // non-virtual instead of throwing.
            this.IsVirtual = device.Description?.StartsWith(VirtualDeviceDescriptionPrefix, StringComparison.Ordinal) == true;

            // Branch order matters: a virtual device gets the processor icon even if it also
            // reports MCUboot or TCP/IP, and a device matching none of the checks is treated as
            // serial.
            if (this.IsVirtual)
            {
                this.Icon = ImageMoniker.KnownValues.Processor;
                this.Kind = "Virtual device";
            }
            else if (device.IsMcubootSmp)
            {
                this.Icon = ImageMoniker.KnownValues.Processor;
                this.Kind = "MCUboot device";
            }
            else if (device.Transport == nanoFrameworkWireProtocol.TransportType.TcpIp)
            {
                this.Icon = ImageMoniker.KnownValues.Network;
                this.Kind = "Network device";
            }
            else
            {
                this.Icon = ImageMoniker.KnownValues.USB;
                this.Kind = "Serial device";
            }

            // Refresh runs before the event subscription, so the derived properties are filled
            // before any authentication change can reach the handler.
            this.Refresh();
            device.AuthenticationStateChanged += this.Device_AuthenticationStateChanged;
        }

        public NanoDeviceBase Device { get; }

        /// <summary>
        /// Unhooks the authentication-state handler. Call when the item is about to be
        /// discarded so the device doesn't keep this instance rooted through the
        /// event-handler list.
        /// </summary>
        public void Detach() => this.Device.AuthenticationStateChanged -= this.Device_AuthenticationStateChanged;

        private void Device_AuthenticationStateChanged(object sender, EventArgs e)
        {
            this.Refresh();
            // The owner's callback fires after Refresh, so it sees the already updated properties.
            this._stateChanged?.Invoke();
        }

        public bool IsVirtual { get; }

        [DataMember]
        public string Description
        {
            get => this._description;
            private set => this.SetProperty(ref this._description, value);
        }

        [DataMember]
        public bool IsLocked
        {
            get => this._isLocked;
            private set
            {
                // ItemOpacity is computed from _isLocked, so its change notification is raised
                // only when the lock flag actually changes.
                if (this.SetProperty(ref this._isLocked, value))
                {
                    this.RaiseNotifyPropertyChangedEvent(nameof(this.ItemOpacity));
                }
            }
        }

        /// <summary>
        /// Opacity of the item; dimmed while the device is locked.
        /// </summary>
        [DataMember]
        public double ItemOpacity => this._isLocked ? LockedItemOpacity : 1.0;

        /// <summary>
        /// Short note shown beside the device name (for example "Token missing").
        /// </summary>
        [DataMember]
        public string StatusText
        {
            get => this._statusText;
            private set => this.SetProperty(ref this._statusText, value);
        }

        [DataMember]
        public ImageMoniker Icon { get; }

        [DataMember]
        public string Kind { get; }

        [DataMember]
        public string ToolTip
        {
            get => this._toolTip;
            private set => this.SetProperty(ref this._toolTip, value);
        }
        public void Refresh()
        {
            this.Description = this.Device.Description;

            var authenticationNote = this.Device.AuthenticationState switch
            {
                DeviceAuthenticationState.Required => LockedDeviceTooltip,
                DeviceAuthenticationState.Rejected => RejectedTokenTooltip,
                _ => null,
            };

            // Both Required and Rejected lock the item, and every other state clears the lock, the
            // status text and the authentication note.
            this.IsLocked = this.Device.AuthenticationState is DeviceAuthenticationState.Required or DeviceAuthenticationState.Rejected;
            this.StatusText = this.Device.AuthenticationState switch
            {
                DeviceAuthenticationState.Required => LockedDeviceStatus,
                DeviceAuthenticationState.Rejected => RejectedTokenStatus,
                _ => null,
            };

            var details = DeviceOperations.GetDeviceDetails(this.Device)
                .Where(d => DetailKeysForTooltip.Contains(d.Key))
                .Select(d => $"{d.Key}: {d.Value}");

            // Null entries are filtered out, so an unlocked device's tooltip is its description
            // followed directly by lines like "Target: value" in GetDeviceDetails order. A locked
            // device gets the missing-token or rejected-token note between the two, and a null
            // description is skipped as well.
            this.ToolTip = string.Join(
                Environment.NewLine,
                new[] { this.Description, authenticationNote }
                    .Where(l => l != null)
                    .Concat(details));
        }

        /// <summary>
        /// Returns the cached description, which may be null.
        /// </summary>
        public override string ToString() => this.Description;
    }
}
