using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using nanoFramework.Tools.Debugger;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Asks for the authentication token of the network devices that require one.
    /// </summary>
    internal static class NetworkDeviceAuthentication
    {
        /// <summary>
        /// Asks for a token: (device id, device description, whether the device rejected the previous one) -> the token,
        /// or null when cancelled.
        /// </summary>
        public static Func<string, string, bool, Task<string>> TokenPrompt { get; set; }

        /// <summary>
        /// Connects to the device; when it requires a token, or rejected the known one, asks for it and tries once more.
        /// </summary>
        /// <returns>Whether the device connected.</returns>
        public static bool Run(NanoDeviceBase device, Func<bool> connect)
        {
            // The first attempt uses whatever token is already stored for the device.
            if (connect())
            {
                return true;
            }

            DeviceAuthenticationState state = device.AuthenticationState;
            // Prompts only when the device reports Required or Rejected. Any other failure returns
            // false without asking. Rejected is passed on so the prompt can say the previous token
            // was refused.
            if ((state != DeviceAuthenticationState.Required && state != DeviceAuthenticationState.Rejected) ||
                !PromptAndStore(device.ConnectionId, device.Description, state == DeviceAuthenticationState.Rejected))
            {
                return false;
            }

            // Runs only after a new token was stored. There is a single retry, so if the new token
            // also fails the result is false and there is no further prompt.
            device.RetryAuthentication(true);
            return connect();
        }

        /// <summary>
        /// Asks for the token of a device, blocking the calling thread (never the UI thread) until it is answered,
        /// and stores an accepted one for that device.
        /// </summary>
        /// <returns>Whether a token was entered.</returns>
        public static bool PromptAndStore(string deviceId, string description, bool requestRejectedBefore)
        {
            // Read into a local once, so a concurrent change to TokenPrompt can't make the check
            // and the call see different delegates. With no prompt set, no token is entered.
            Func<string, string, bool, Task<string>> prompt = TokenPrompt;
            // JoinableTaskFactory.Run blocks the calling thread until the prompt's task completes.
            // A null result means cancelled.
            string token = prompt == null ? null : ThreadHelper.JoinableTaskFactory.Run(() => prompt(deviceId, description, requestRejectedBefore));
            if (token == null)
            {
                return false;
            }

            // Any non-null answer counts as entered, including an empty string, and replaces the
            // device's earlier token.
            NetworkDeviceTokens.Set(deviceId, token);
            return true;
        }
    }
}
