/*
 * Backs a dialog that asks for a device's authentication token. ForToken builds it with a title
 * and an introduction, and the bound Token property is checked on each change. OK and Cancel both
 * cancel CloseToken, so whoever waits on that token learns the dialog should close. After that,
 * Accepted says whether OK was chosen and ResultToken holds the entered text.
 */
#nullable disable

using System.Runtime.Serialization;
using System.Threading;
using Microsoft.VisualStudio.Extensibility.UI;

namespace nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel
{
    [DataContract]
    internal sealed class NetworkDeviceViewModel : NotifyPropertyChangedObject
    {
        /// <summary>
        /// Cancelled by both commands and exposed as CloseToken, so one cancellation serves as the
        /// close signal whichever button was pressed.
        /// </summary>
        private readonly CancellationTokenSource _closeDialog = new CancellationTokenSource();

        private bool _isTokenVisible;
        private string _token = string.Empty;

        private NetworkDeviceViewModel(string dialogTitle, string introduction)
        {
            DialogTitle = dialogTitle;
            Introduction = introduction;

            // Acceptance is recorded before cancelling, so anything woken through CloseToken
            // already sees Accepted as true.
            OkCommand = new AsyncCommand((parameter, cancellationToken) =>
            {
                Accepted = true;
                _closeDialog.Cancel();
                return System.Threading.Tasks.Task.CompletedTask;
            })
            {
                // Validate runs here while OkCommand is still null, so it skips the command and
                // its result seeds CanExecute instead. With the starting empty token this is
                // false.
                CanExecute = Validate(),
            };

            CancelCommand = new AsyncCommand((parameter, cancellationToken) =>
            {
                _closeDialog.Cancel();
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        // Asks for the token a device requires, or asks again after the device rejected one.
        public static NetworkDeviceViewModel ForToken(string deviceDescription, bool wasRejected)
        {
            return new NetworkDeviceViewModel(
                "Authentication token",
                wasRejected
                    ? deviceDescription + " rejected the authentication token. Enter the right one to connect."
                    : deviceDescription + " requires an authentication token. Enter it to connect.");
        }

        public CancellationToken CloseToken => _closeDialog.Token;

        public bool Accepted { get; private set; }

        public string ResultToken => _token;

        [DataMember]
        public string DialogTitle { get; }

        [DataMember]
        public string Introduction { get; }

        [DataMember]
        public string Token
        {
            get => _token;
            set
            {
                // Null is stored as empty. MaskedToken and validation are refreshed only when the
                // text really changed.
                if (SetProperty(ref _token, value ?? string.Empty))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(MaskedToken));
                    Validate();
                }
            }
        }

        /// <summary>
        /// One bullet per character, so a 6-character token shows six bullets.
        /// </summary>
        [DataMember]
        public string MaskedToken => new string('•', _token.Length);

        [DataMember]
        public bool IsTokenVisible
        {
            get => _isTokenVisible;
            set
            {
                if (SetProperty(ref _isTokenVisible, value))
                {
                    RaiseNotifyPropertyChangedEvent(nameof(IsTokenHidden));
                }
            }
        }

        [DataMember]
        public bool IsTokenHidden => !_isTokenVisible;

        [DataMember]
        public string TokenError { get; private set; }

        [DataMember]
        public AsyncCommand OkCommand { get; }

        [DataMember]
        public AsyncCommand CancelCommand { get; }

        private bool Validate()
        {
            string tokenError = NetworkDeviceTokens.Validate(_token);
            if (tokenError == null && _token.Length == 0)
            {
                // Nothing wrong yet - just nothing to send either.
                tokenError = string.Empty;
            }

            SetError(nameof(TokenError), ref tokenError);

            // Only a null error enables OK. An empty token, given the empty-string error above,
            // keeps OK disabled even though SetError shows it as no error.
            bool canExecute = tokenError == null;
            if (OkCommand != null)
            {
                OkCommand.CanExecute = canExecute;
            }

            return canExecute;
        }

        // An empty error is shown as no error.
        private void SetError(string propertyName, ref string error)
        {
            string normalized = string.IsNullOrEmpty(error) ? null : error;

            // Only TokenError is stored; any other name just raises a change notification.
            if (propertyName == nameof(TokenError))
            {
                TokenError = normalized;
            }

            RaiseNotifyPropertyChangedEvent(propertyName);
        }
    }
}
