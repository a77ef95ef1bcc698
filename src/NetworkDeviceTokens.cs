using System.Linq;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Checks the authentication tokens of the network devices, and keeps each device's token in the user settings
    /// of Visual Studio.
    /// </summary>
    internal static class NetworkDeviceTokens
    {
        /// <summary>
        /// A subcollection of the settings collection. Each device id is the name of a value
        /// holding its token.
        /// </summary>
        private const string CollectionPath = "nanoFramework\\DeviceTokens";
        private const int MaxLength = 64;

        /// <summary>
        /// Each access builds a new settings manager; nothing is cached here.
        /// </summary>
        private static WritableSettingsStore Store =>
            new ShellSettingsManager(ServiceProvider.GlobalProvider).GetWritableSettingsStore(SettingsScope.UserSettings);

        /// <summary>
        /// Checks a token.
        /// </summary>
        /// <returns>Null when the token may be sent, else what is wrong with it.</returns>
        public static string Validate(string token)
        {
            // A null token throws NullReferenceException here. Length counts UTF-16 characters, so
            // 64 is the largest accepted.
            if (token.Length > MaxLength)
            {
                return $"The token can't be longer than {MaxLength} characters.";
            }

            // Accepts only '!' through '~' (0x21–0x7E). Space, control characters, DEL and all
            // non-ASCII are refused. For example, "abc-123" passes but "ab cd" fails.
            if (token.Any(c => c <= ' ' || c > '~'))
            {
                return "Only printable ASCII characters, without spaces, are supported in the token.";
            }

            // An empty token passes both checks.
            return null;
        }

        /// <summary>
        /// Gets the stored token of a device.
        /// </summary>
        /// <returns>The token, or null when none is stored.</returns>
        public static string Get(string deviceId) => Store.GetString(CollectionPath, deviceId, null);

        /// <summary>
        /// Stores the token of a device.
        /// </summary>
        public static void Set(string deviceId, string token)
        {
            WritableSettingsStore store = Store;
            // Ensures the collection exists, so the first write for any device has somewhere to
            // go.
            store.CreateCollection(CollectionPath);
            // Overwrites any token stored earlier for the same device id.
            store.SetString(CollectionPath, deviceId, token);
        }
    }
}
