/*
 * Tests the virtual device setting by changing PATH so the extension finds, or doesn't find, the
 * nanoclr stub. The stub folder is resolved from the test assembly's location. The original PATH
 * is kept in a static field so it can be restored, because PATH is shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Shell.StandIn;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The virtual device, run by the nanoclr tool (the stand-in in stubs/nanoclr).
    /// </summary>
    public class VirtualDeviceTests
    {
        private static readonly string s_path = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// CodeBase is a URI and is turned into a local file path. From its folder, the path goes
        /// up four directory levels and then into stubs/nanoclr.
        /// </summary>
        private static readonly string s_nanoclr = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(VirtualDeviceTests).Assembly.CodeBase).LocalPath), "../../../../stubs/nanoclr"));

        [Fact]
        public async Task TheVirtualDeviceStartsRestartsUpdatesAndStopsWithItsSetting()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            // Puts the stub folder first, with ':' as the separator, which is the Unix form of
            // PATH.
            Environment.SetEnvironmentVariable("PATH", s_nanoclr + ":" + s_path);

            // Turning the setting on adds a virtual device item to the list. Waiting for idle lets
            // its start finish before the restart.
            explorer.VirtualDeviceEnabled = true;
            DeviceItem item = await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.FirstOrDefault(d => d.IsVirtual));
            Assert.Equal("Virtual device", item.Kind);
            Assert.Equal(ImageMoniker.KnownValues.Processor, item.Icon);
            await Ide.IdleAsync();

            // Restart and update each end with the device running again on COM30, as seen in the
            // output written during each command.
            string restart = await Ide.RunAsync(explorer.RestartVirtualDeviceCommand);
            Assert.Contains("[Output .NET nanoFramework Virtual Device] Virtual device running on COM30", restart);
            string update = await Ide.RunAsync(explorer.UpdateNanoClrCommand);
            Assert.Contains("nanoCLR instance", update);
            Assert.Contains("Virtual device running on COM30", update);

            // Turning the setting off removes the item and clears the stored setting.
            explorer.VirtualDeviceEnabled = false;
            await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.Any(d => d.IsVirtual) ? null : explorer);
            Assert.False(NanoSettings.VirtualDeviceEnabled);
        }

        [Fact]
        public async Task WithoutTheNanoclrToolTheSettingSwitchesBackOff()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            // With no stub on PATH, starting fails and both the explorer flag and the stored
            // setting switch back off. PATH is then restored for later tests.
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");

            explorer.VirtualDeviceEnabled = true;
            await VisualStudioStandIn.WaitForAsync(() => NanoSettings.VirtualDeviceEnabled || explorer.VirtualDeviceEnabled ? null : explorer);
            Environment.SetEnvironmentVariable("PATH", s_path);

            Assert.Contains("ERROR: the nanoclr tool isn't installed, the virtual device can't be started.", Ide.Output);
        }
    }
}
