/*
 * Tests run each Device Explorer toolbar command against a device chosen by its port. They read
 * the outcome from the text that RunAsync returns and from the cached capabilities data. The ports
 * behave differently: COM10 runs nanoCLR, COM11 runs nanoBooter, COM12 does not answer, and COM13
 * and COM14 serve the reboot paths, COM14 being an NRF52840_DK that can switch to MCUboot. After
 * an erase, CapabilitiesCommand runs again so the cache reflects the device's new state. The last
 * test takes the exclusive device access itself to show how commands behave while another owner
 * holds it.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.StandIn;
using nanoFramework.Tools.Debugger.NFDevice;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The device operations of the Device Explorer toolbar, on the simulated devices.
    /// </summary>
    public class DeviceOperationsTests
    {
        [Fact]
        public async Task PingCommandTellsWhatTheDeviceRuns()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();

            await Ide.SelectAsync("COM10");
            // The ping message names the target, the port and which firmware answered; a silent
            // device gets a reboot hint instead.
            Assert.Contains("ESP32_REV0 @ COM10 is active running nanoCLR.", await Ide.RunAsync(explorer.PingCommand));
            await Ide.SelectAsync("COM11");
            Assert.Contains("ST_NUCLEO64_F091RC @ COM11 is active running nanoBooter.", await Ide.RunAsync(explorer.PingCommand));
            await Ide.SelectAsync("COM12");
            Assert.Contains("ESP32_REV0 @ COM12 is not responding, please reboot the device.", await Ide.RunAsync(explorer.PingCommand));
        }

        [Fact]
        public async Task CapabilitiesCommandOutputsTheMapsAndShowsThePropertiesWindow()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM10");

            string output = await Ide.RunAsync(explorer.CapabilitiesCommand);

            // For a device running nanoCLR the command writes the system information and
            // deployment map to the output and then shows the properties window.
            Assert.Contains("[Output .NET nanoFramework Extension] System Information", output);
            Assert.Contains("Deployment Map", output);
            Assert.Contains("capabilities are in the Output window.", output);
            string properties = output.Substring(output.LastIndexOf("[Properties] ESP32_REV0 @ COM10"));
            Assert.Contains("Capabilities", properties);
            Assert.Contains("Memory", properties);
            Assert.Contains("Native assemblies", properties);

            await Ide.SelectAsync("COM11");
            // COM11, which runs nanoBooter, reports target information.
            Assert.Contains("Target Information", await Ide.RunAsync(explorer.CapabilitiesCommand));
        }

        [Fact]
        public async Task EraseCommandEmptiesTheDeploymentArea()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            DeviceItem item = await Ide.SelectAsync("COM10");

            Assert.Contains("ESP32_REV0 @ COM10 deployment area erased.", await Ide.RunAsync(explorer.EraseCommand));
            // CapabilitiesCommand runs so the cached data is read again after the erase, and only
            // then must the deployment map be empty.
            await Ide.RunAsync(explorer.CapabilitiesCommand);

            Assert.Empty(DeviceOperations.GetCachedCapabilitiesData(item.Device).DeploymentMap);
        }

        [Fact]
        public async Task EraseCommandErasesTheDeploymentSlotsOfAnMcubootDevice()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            DeviceItem item = await Ide.SelectAsync("COM14");

            string output = await Ide.RunAsync(explorer.EraseCommand);
            await Ide.RunAsync(explorer.CapabilitiesCommand);

            Assert.Contains("NRF52840_DK @ COM14 deployment area erased.", output);
            // On the MCUboot device every image at index 1 must lose its valid header, while image
            // 0 must keep one.
            Assert.All(DeviceOperations.GetCachedCapabilitiesData(item.Device).ImageInfo.Where(i => i.ImageIndex == 1), i => Assert.Equal(0, (int)i.ValidHeader));
            Assert.Contains(DeviceOperations.GetCachedCapabilitiesData(item.Device).ImageInfo, i => i.ImageIndex == 0 && i.ValidHeader != 0);
        }

        [Fact]
        public async Task RebootCommandsChangeWhatTheDeviceRuns()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM13");
            // COM13 offers no MCUboot reboot at all.
            Assert.False(explorer.RebootMcubootCommand.CanExecute);

            await Ide.RunAsync(explorer.RebootNanoBooterCommand);
            Assert.Contains("is active running nanoBooter.", await Ide.RunAsync(explorer.PingCommand));
            // While the device runs nanoBooter, the CLR reboot is unavailable.
            Assert.False(explorer.RebootClrCommand.CanExecute);

            await Ide.RunAsync(explorer.RebootCommand);
            Assert.Contains("is active running nanoCLR.", await Ide.RunAsync(explorer.PingCommand));

            await Ide.RunAsync(explorer.RebootBootloaderCommand);
            // After a reboot into the bootloader COM13 leaves the list; the lambda yields explorer
            // only once the port is gone.
            await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.Any(d => d.Device.ConnectionId == "COM13") ? null : explorer);
        }

        [Fact]
        public async Task RebootMcubootCommandTurnsTheDeviceIntoAnMcubootDeviceAndItsResetBringsItBack()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM14");

            string output = await Ide.RunAsync(explorer.RebootMcubootCommand);
            Assert.Contains("is rebooting into MCUboot serial recovery.", output);
            // The device comes back on the same port, now with the MCUboot kind.
            DeviceItem item = await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.FirstOrDefault(d => d.Device.ConnectionId == "COM14" && d.Kind == "MCUboot device"));

            // The item is selected again because the list now holds a new entry for COM14.
            await Ide.SelectAsync("COM14");
            Assert.False(explorer.PingCommand.CanExecute);
            Assert.False(explorer.RebootClrCommand.CanExecute);
            // Resetting from MCUboot brings the device back as a serial device, found by the wait
            // that follows.
            Assert.Contains("is rebooting. Rescan the devices if it doesn't show up again.", await Ide.RunAsync(explorer.RebootCommand));
            await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.FirstOrDefault(d => d.Device.ConnectionId == "COM14" && d.Kind == "Serial device"));
        }

        [Fact]
        public async Task DeviceOperationsWaitForTheExclusiveAccessWithTheCommandsDisabled()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            DeviceItem item = await Ide.SelectAsync("COM11");

            // The test holds exclusive access to COM11 for the whole using block.
            using (GlobalExclusiveDeviceAccess.TryGet(item.Device, 0))
            {
                // Ping is started but not awaited, so the commands can be observed while it waits
                // for access.
                Task<string> ping = Ide.RunAsync(explorer.PingCommand);
                await VisualStudioStandIn.WaitForAsync(() => explorer.PingCommand.CanExecute ? null : explorer);
                Assert.False(explorer.EraseCommand.CanExecute);
                // The waiting ping ends with the message that another application is using the
                // device.
                Assert.Contains("Cannot access ST_NUCLEO64_F091RC @ COM11, another application is using the device.", await ping);
            }

            // Once the using block releases the access, the commands are available again.
            Assert.True(explorer.PingCommand.CanExecute);
        }
    }
}
