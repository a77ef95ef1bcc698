/*
 * Drives the network configuration dialog against simulated devices from the shared Ide fixture.
 * Each test selects a device by port, opens the dialog through the explorer command, edits
 * addressing or Wi-Fi profiles, then saves and reopens it or closes it. OpenAsync and SaveAsync
 * keep the order the dialog needs: wait for device operations to settle before opening, and wait
 * for the save to finish before reading the status message. The tests rely on the devices Ide
 * writes: COM16 holds two profiles with room for three, and COM17 holds one profile with room for
 * one.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.StandIn;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The network configuration dialog, saving to the simulated devices.
    /// </summary>
    public class NetworkConfigurationTests
    {
        private static async Task<NetworkConfigurationViewModel> OpenAsync(DeviceExplorerRemoteViewModel explorer)
        {
            // Starts the command without awaiting it, so the test can reach the dialog while the
            // command is still running, and finds the dialog as the top window whose data context
            // is the dialog's view model.
            await Ide.IdleAsync();
            _ = Ide.RunAsync(explorer.NetworkConfigurationCommand);
            StandInWindow dialog = await VisualStudioStandIn.WaitForAsync(() => VisualStudioStandIn.TopWindow?.DataContext is NetworkConfigurationViewModel ? VisualStudioStandIn.TopWindow : null);
            return (NetworkConfigurationViewModel)dialog.DataContext;
        }

        private static async Task SaveAsync(NetworkConfigurationViewModel configuration)
        {
            // The save is awaited twice, first the command and then WaitForSaveAsync. That way
            // StatusMessage, read after this call, shows the outcome of the finished save.
            await configuration.SaveCommand.ExecuteAsync(null, default);
            await configuration.WaitForSaveAsync();
        }

        [Fact]
        public async Task SavingStoresTheNetworkBlockTheProfilesAndTheRootCaOnTheDevice()
        {
            // COM16 starts with HomeNetwork and Workshop. Only HomeNetwork has AutoConnect in its
            // options, and the dialog shows it as used at startup.
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM16");
            NetworkConfigurationViewModel configuration = await OpenAsync(explorer);
            Assert.Equal(new[] { "HomeNetwork", "Workshop" }, configuration.WifiProfiles.Select(p => p.Ssid));
            Assert.True(configuration.WifiProfiles[0].IsUsedAtStartup);

            configuration.StartupAddressMode = configuration.AddressModes.Single(m => m.DisplayName == "Static");
            configuration.IPv4Address = "192.168.1.50";
            configuration.IPv4NetMask = "255.255.255.0";
            configuration.IPv4GatewayAddress = "192.168.1.1";
            // Deleting Workshop, adding Garage and duplicating HomeNetwork leaves three profiles,
            // which fits COM16's maxWifiProfiles of 3. The duplicate is flagged, yet it is still
            // saved with a password of its own.
            await configuration.DeleteProfileCommand.ExecuteAsync(configuration.WifiProfiles[1], default);
            await configuration.AddProfileCommand.ExecuteAsync(null, default);
            configuration.SelectedProfile.Ssid = "Garage";
            configuration.SelectedProfile.Password = "garage-password";
            await configuration.DuplicateProfileCommand.ExecuteAsync(configuration.WifiProfiles[0], default);
            Assert.True(configuration.WifiProfiles[2].HasDuplicateSsid);
            configuration.WifiProfiles[2].Password = "home-password-2";
            // The imported text is 27 characters long, which is what the check after reopening
            // looks for in RootCaText.
            File.WriteAllText(Path.Combine(Ide.Folder, "ca.pem"), "-----BEGIN CERTIFICATE-----");
            await configuration.ImportRootCaCommand.ExecuteAsync(Path.Combine(Ide.Folder, "ca.pem"), default);
            await SaveAsync(configuration);
            Assert.Equal("All changes were saved to ESP32_REV0 @ COM16.", configuration.StatusMessage);
            await configuration.CloseCommand.ExecuteAsync(null, default);

            // Reopening reads the device again, so the values checked here are the ones the save
            // stored, with the profiles in the order HomeNetwork, Garage, duplicate.
            configuration = await OpenAsync(explorer);
            Assert.Equal("192.168.1.50", configuration.IPv4Address);
            Assert.Equal(new[] { "HomeNetwork", "Garage", "HomeNetwork" }, configuration.WifiProfiles.Select(p => p.Ssid));
            Assert.Contains("27", configuration.RootCaText);
            await configuration.CloseCommand.ExecuteAsync(null, default);
        }

        [Fact]
        public async Task AProfileBeyondTheLimitIsRefusedAndAnEmptySsidKeepsSaveDisabled()
        {
            // COM17 has room for one Wi-Fi profile and already holds Lab, so a second profile can
            // be edited in the dialog but is refused when saved.
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM17");
            NetworkConfigurationViewModel configuration = await OpenAsync(explorer);

            // A new profile starts with an empty SSID. That sets SsidError and disables both
            // saving and deleting until an SSID is entered.
            await configuration.AddProfileCommand.ExecuteAsync(null, default);
            Assert.Equal("The SSID is required.", configuration.SelectedProfile.SsidError);
            Assert.False(configuration.SaveCommand.CanExecute);
            Assert.False(configuration.DeleteProfileCommand.CanExecute);
            configuration.SelectedProfile.Ssid = "Second";
            configuration.SelectedProfile.Password = "second-password";
            // The save still runs on the full device, and the status message names the profile
            // that was refused.
            await SaveAsync(configuration);
            Assert.Equal("The Wi-Fi profile Second wasn't added: the device can't store more of these.", configuration.StatusMessage);

            // unsaved changes: closing asks first
            _ = configuration.CloseCommand.ExecuteAsync(null, default);
            // The close command is left running while the prompt is up. Answering with the first
            // choice discards the changes, and the dialog's CloseToken is then cancelled, which
            // ends the wait.
            StandInPrompt prompt = await VisualStudioStandIn.WaitForAsync(() => VisualStudioStandIn.Prompt);
            Assert.Equal("There are unsaved changes. Discard them?", prompt.Message);
            prompt.Answer(0);
            await VisualStudioStandIn.WaitForAsync(() => configuration.CloseToken.IsCancellationRequested ? configuration : null);
        }

        [Fact]
        public async Task ADeviceWithoutNetworkCapabilitiesIsReported()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM10");

            // COM10 has no network element and no configStorage in the device list, so the command
            // only writes a message, which RunAsync returns from the output.
            Assert.Contains("ESP32_REV0 @ COM10 doesn't have network capabilities. Can't open Network Configuration dialog.", await Ide.RunAsync(explorer.NetworkConfigurationCommand));
        }
    }
}
