/*
 * Tests drive the Device Explorer tool window through the Ide helper and check two things: the
 * view model's state, and the text log in Ide.Output, whose entries start with a bracketed tag
 * naming the window or service that wrote them. Each test starts from Ide.ExplorerAsync or
 * Ide.SelectAsync. It then reads results from the explorer's Devices, commands and flags, or from
 * NanoSettings and the files in Ide.Folder. Waits go through VisualStudioStandIn.WaitForAsync,
 * whose lambdas return null until the expected state arrives. Tests that disable the device
 * watchers or change a setting restore both before they end.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.StandIn;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The Device Explorer tool window: its device list, the selection, the device watchers, settings and links.
    /// </summary>
    public class DeviceExplorerTests
    {
        [Fact]
        public async Task ShowDeviceExplorerCommandListsTheDevicesWithTheirKind()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();

            Assert.Contains("[Tool window Device Explorer] Devices:", Ide.Output);
            // Kind is checked for three connection forms: a plain COM port, a host:port network
            // address and a port whose device boots through MCUboot, and each form gets its own
            // label.
            Assert.Equal("Serial device", explorer.Devices.Single(d => d.Device.ConnectionId == "COM10").Kind);
            Assert.Equal("Network device", explorer.Devices.Single(d => d.Device.ConnectionId == "nanodevice.local:31337").Kind);
            Assert.Equal("MCUboot device", explorer.Devices.Single(d => d.Device.ConnectionId == "COM18").Kind);
            // The tooltip carries the booter for the MCUboot device and the platform for the
            // serial one.
            Assert.Contains("Booter: MCUboot", explorer.Devices.Single(d => d.Device.ConnectionId == "COM18").ToolTip);
            Assert.Contains("Platform: ESP32", explorer.Devices.Single(d => d.Device.ConnectionId == "COM10").ToolTip);
        }

        [Fact]
        public async Task SelectingADeviceReadsItsDetailsOnceAndShowsItsProperties()
        {
            // Selecting COM10, moving to COM11 and coming back lets the test check that the return
            // reuses the details already read.
            DeviceItem item = await Ide.SelectAsync("COM10");
            await Ide.SelectAsync("COM11");
            await Ide.SelectAsync("COM10");

            Assert.NotNull(DeviceOperations.GetCachedCapabilitiesData(item.Device));
            // Exactly one "Reading ... details... in progress" line may appear, so the second
            // selection of COM10 must not start a new read.
            Assert.Single(Ide.Output.Split('\n').Where(l => l.Contains("Reading " + item.Description + " details...") && l.Contains("in progress")));
            // LastIndexOf takes the most recent properties dump for the device, the one written by
            // the final selection.
            string properties = Ide.Output.Substring(Ide.Output.LastIndexOf("[Properties] " + item.Description));
            Assert.Contains("Native assemblies", properties);
            Assert.Contains("mscorlib", properties);
        }

        [Fact]
        public async Task DisabledDeviceWatchersFindNoDeviceUntilEnabledAgain()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            string devicesFile = Path.Combine(Ide.Folder, "devices.xml");

            // ShowInternalErrors is on only around the wait for the disabled message, and it is
            // off again before the device list changes.
            explorer.ShowInternalErrors = true;
            explorer.DeviceWatchersDisabled = true;
            await VisualStudioStandIn.WaitForAsync(() => Ide.Output.Contains("Device Watchers are DISABLED") ? explorer : null);
            explorer.ShowInternalErrors = false;
            // Adds a COM20 entry just before the closing tag of devices.xml. The 1.5 second delay
            // gives a running watcher time to find it, so its absence shows the watchers are
            // really stopped.
            File.WriteAllText(devicesFile, File.ReadAllText(devicesFile).Replace("</devices>", "<device port='COM20' target='ESP32_REV0' platform='ESP32'/></devices>"));
            await Task.Delay(1500);

            // The disabled state must show in four places: the info bar text, a disabled Rescan,
            // the persisted setting and the output message.
            Assert.Equal("Device watchers are disabled. Devices won't be found until they are enabled again.", explorer.InfoBarText);
            Assert.False(explorer.RescanCommand.CanExecute);
            Assert.DoesNotContain(explorer.Devices, d => d.Device.ConnectionId == "COM20");
            Assert.True(NanoSettings.DeviceWatchersDisabled);
            Assert.Contains("[Output .NET nanoFramework Extension] Stopping device watchers", Ide.Output);

            // Enabling again must find COM20 from the file with no rescan; the info bar hides and
            // the setting clears.
            await Ide.RunAsync(explorer.EnableDeviceWatchersCommand);
            await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.FirstOrDefault(d => d.Device.ConnectionId == "COM20"));
            Assert.False(explorer.ShowInfoBar);
            Assert.False(NanoSettings.DeviceWatchersDisabled);
        }

        [Fact]
        public async Task RescanCommandSearchesTheDevicesAgain()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();

            // The output length is recorded so the later Substring searches only text written
            // after the rescan began, not an older "animation off".
            int start = Ide.Output.Length;
            await explorer.RescanCommand.ExecuteAsync(null, default);

            // the search animation stops with the enumeration
            await VisualStudioStandIn.WaitForAsync(() => Ide.Output.Substring(start).Contains("[Status bar] (animation off)") ? explorer : null);
            // Rescan is unavailable while it enumerates, so CanExecute coming back marks the end,
            // and by then the progress flag must be off.
            await VisualStudioStandIn.WaitForAsync(() => explorer.RescanCommand.CanExecute ? explorer : null);
            Assert.False(explorer.ShowProgress);
        }

        [Fact]
        public async Task SettingsCommandOpensTheOptionsPageAndApplyingItKeepsTheChange()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();

            await Ide.RunAsync(explorer.SettingsCommand);
            // The options page opens as a window of Kind "Options"; LastOrDefault picks the newest
            // one.
            StandInWindow page = await VisualStudioStandIn.WaitForAsync(() => VisualStudioStandIn.Windows.LastOrDefault(w => w.Kind == "Options"));
            ((NanoOptionsPageGeneral)page.DataContext).PortExclusionList = "COM1;COM2";
            page.Apply();

            // After Apply the value is both in NanoSettings and written to settings.xml.
            Assert.Equal("COM1;COM2", NanoSettings.PortExclusionList);
            Assert.Contains("COM1;COM2", File.ReadAllText(Path.Combine(Ide.Folder, "settings.xml")));
            // NanoSettings is shared, so the exclusion list is emptied to keep it out of other
            // tests.
            NanoSettings.PortExclusionList = string.Empty;

            // the page stops the device watchers, and the tool window follows
            int start = Ide.Output.Length;
            ((NanoOptionsPageGeneral)page.DataContext).DeviceWatchersDisabled = true;
            // Disabling the watchers from the page must reach the already open tool window and
            // raise its info bar.
            page.Apply();
            Assert.Contains("Device Watchers are DISABLED", Ide.Output.Substring(start));
            Assert.True(explorer.ShowInfoBar);

            // Re-enables the watchers and waits until the setting is clear and Rescan is
            // available, leaving them running for later tests.
            await Ide.RunAsync(explorer.EnableDeviceWatchersCommand);
            await VisualStudioStandIn.WaitForAsync(() => !NanoSettings.DeviceWatchersDisabled && explorer.RescanCommand.CanExecute ? explorer : null);
        }

        [Fact]
        public async Task OpenLinkCommandOpensTheBrowser()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();

            // The link is passed as the command argument, and RunAsync returns the output the
            // command produced.
            string output = await Ide.RunAsync(explorer.OpenLinkCommand, explorer.TroubleshootingLink);

            Assert.Contains("[Browser] " + explorer.TroubleshootingLink, output);
        }

        [Fact]
        public async Task DeviceDetailsTextHoldsTheDetailsAndTheCapabilities()
        {
            DeviceItem item = await Ide.SelectAsync("COM10");

            // The details text is built after selection has read the device, so it combines the
            // serial number, the connection and the native assembly list.
            string details = DeviceOperations.GetDeviceDetailsText(item.Device);

            Assert.Contains("Serial number: SN10", details);
            Assert.Contains("Connection: Serial COM10", details);
            Assert.Contains("mscorlib", details);
        }
    }
}
