/*
 * Tests the token flow of the TcpIp device from the shared device list, which starts locked: with
 * no token stored, it shows dimmed and can't be pinged. The steps run in order and share the
 * device's state. Cancelling leaves it unchanged, a wrong token marks it rejected, and the right
 * token unlocks it and is stored for its connection. Each step starts a command without awaiting
 * it, answers the dialog that TokenDialogAsync finds, and then awaits the command's output.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.StandIn;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The authentication token of a network device, entered in the token dialog.
    /// </summary>
    public class NetworkDeviceTests
    {
        private static async Task<NetworkDeviceViewModel> TokenDialogAsync()
        {
            StandInWindow dialog = await VisualStudioStandIn.WaitForAsync(() => VisualStudioStandIn.TopWindow?.DataContext is NetworkDeviceViewModel ? VisualStudioStandIn.TopWindow : null);
            return (NetworkDeviceViewModel)dialog.DataContext;
        }

        [Fact]
        public async Task TheRightTokenUnlocksTheDeviceAndAWrongOneIsRejected()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            DeviceItem item = await Ide.SelectAsync("nanodevice.local:31337");
            Assert.Equal("Token missing", item.StatusText);
            Assert.Equal(0.6, item.ItemOpacity);
            Assert.False(explorer.PingCommand.CanExecute);

            // cancelled: nothing changes
            Task<string> properties = Ide.RunAsync(explorer.PropertiesCommand);
            await (await TokenDialogAsync()).CancelCommand.ExecuteAsync(null, default);
            Assert.DoesNotContain("the token.", await properties);
            Assert.Equal("Token missing", item.StatusText);

            Task<string> wrong = Ide.RunAsync(explorer.EnterDeviceTokenCommand);
            NetworkDeviceViewModel dialog = await TokenDialogAsync();
            // A space makes the token invalid, so OK stays disabled until a valid token is typed.
            dialog.Token = "not a token";
            Assert.Equal("Only printable ASCII characters, without spaces, are supported in the token.", dialog.TokenError);
            Assert.False(dialog.OkCommand.CanExecute);
            dialog.Token = "wrong-token";
            await dialog.OkCommand.ExecuteAsync(null, default);
            Assert.Contains("ESP32_S3 @ nanodevice.local:31337 rejected the token. Check it and try again.", await wrong);
            Assert.Equal("Token rejected", item.StatusText);

            Task<string> right = Ide.RunAsync(explorer.EnterDeviceTokenCommand);
            dialog = await TokenDialogAsync();
            // After a rejection, the next dialog's introduction says the earlier token was
            // rejected.
            Assert.Contains("rejected the authentication token", dialog.Introduction);
            dialog.Token = "s3cret-token";
            await dialog.OkCommand.ExecuteAsync(null, default);
            Assert.Contains("ESP32_S3 @ nanodevice.local:31337 accepted the token.", await right);
            Assert.False(item.IsLocked);
            // The accepted token is stored under the connection id, and ping then works on the
            // unlocked device.
            Assert.Equal("s3cret-token", NetworkDeviceTokens.Get("nanodevice.local:31337"));
            Assert.Contains("is active running nanoCLR.", await Ide.RunAsync(explorer.PingCommand));
        }
    }
}
