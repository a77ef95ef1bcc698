using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility.UI;
using Microsoft.VisualStudio.Shell.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// Visual Studio (the stand-in) with the extension loaded once for all the tests, on simulated devices of their own:
    /// each test uses its own device, so that the state a test leaves on a device doesn't reach another test.
    /// </summary>
    internal static class Ide
    {
        /// <summary>
        /// There is a new folder for each run, so runs never share devices.xml, settings or the
        /// nanoclr folder.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "nanoFramework-vs-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each device belongs to one test, so erases, reboots and saved profiles never reach
        /// another test. COM13 leaves the list during its test.
        /// </summary>
        private const string Devices = @"<devices>
  <device port='COM10' target='ESP32_REV0' platform='ESP32' serialNumber='SN10' clrVersion='1.12.0.53' proprietaryBooter='true' capabilities='FloatingPoint SoftReboot'>
    <memory type='RAM' address='0x3FFB0000' size='0x00050000'/>
    <sector usage='Deployment' address='0x001C0000' blocks='1' blockSize='0x00230000'/>
    <native name='mscorlib' version='100.5.0.19'/>
    <assembly name='Blinky' size='1320'/>
  </device>
  <device port='COM11' target='ST_NUCLEO64_F091RC' platform='STM32' running='nanoBooter' nanoBooter='true' booterVersion='1.12.0.10' capabilities='SoftReboot'/>
  <device port='COM12' target='ESP32_REV0' platform='ESP32' responsive='false'/>
  <device port='COM13' target='ESP32_REV0' platform='ESP32' nanoBooter='true' proprietaryBooter='true' capabilities='SoftReboot'>
    <sector usage='Deployment' address='0x001C0000' blocks='1' blockSize='0x00230000'/>
    <assembly name='Blinky' size='1320'/>
  </device>
  <device port='COM14' target='NRF52840_DK' platform='NRF52' mcuboot='true' capabilities='SoftReboot'>
    <sector usage='Deployment' address='0x000F0000' blocks='4' blockSize='0x00004000'/>
    <image index='0' slot='0' version='1.12.0.60' flags='Active Confirmed'/>
    <image index='1' slot='0' version='1.0.0.3' flags='Active Confirmed'/>
    <image index='1' slot='1' version='1.0.0.4' flags='Pending'/>
  </device>
  <device port='COM16' target='ESP32_REV0' platform='ESP32' capabilities='CanChangeMacAddress' configStorage='4096' maxWifiProfiles='3'>
    <network interface='Wireless80211' mode='DHCP' mac='24:0A:C4:16:00:01'/>
    <wifi id='1' ssid='HomeNetwork' password='home-pass-1' authentication='WPA2' encryption='WPA2' options='Enable AutoConnect'/>
    <wifi id='2' ssid='Workshop' password='workshop-22' authentication='WPA2' encryption='WPA2' options='Enable'/>
  </device>
  <device port='COM17' target='ESP32_REV0' platform='ESP32' configStorage='4096' maxWifiProfiles='1'>
    <network interface='Wireless80211' mode='DHCP' mac='24:0A:C4:16:00:02'/>
    <wifi id='1' ssid='Lab' password='lab-password' authentication='WPA2' encryption='WPA2' options='Enable AutoConnect'/>
  </device>
  <device port='COM18' target='ESP32_C3' platform='ESP32' running='MCUboot' mcubootVersion='2.1.0' capabilities='SoftReboot'>
    <image index='0' slot='0' version='1.12.0.61' flags='Active Confirmed'/>
  </device>
  <device port='nanodevice.local:31337' transport='TcpIp' target='ESP32_S3' platform='ESP32' token='s3cret-token'/>
</devices>";

        /// <summary>
        /// Gets the telemetry items sent by the extension, received on this machine.
        /// </summary>
        internal static readonly TelemetryReceiver Telemetry = new TelemetryReceiver();

        private static readonly StringWriter s_out = new StringWriter();

        // its writes lock the writer itself, as reading does
        private static readonly TextWriter s_synchronizedOut = TextWriter.Synchronized(s_out);
        private static DeviceExplorerRemoteViewModel s_explorer;

        /// <summary>
        /// The files and variables must be in place before LoadExtension at the end, which starts
        /// the extension on them.
        /// </summary>
        static Ide()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "devices.xml"), Devices);
            Environment.SetEnvironmentVariable("NANOFRAMEWORK_DEVICES", Path.Combine(Folder, "devices.xml"));
            Environment.SetEnvironmentVariable("VS_STANDIN_SETTINGS", Path.Combine(Folder, "settings.xml"));
            Environment.SetEnvironmentVariable("NANOCLR_STANDIN_DIR", Path.Combine(Folder, "nanoclr"));
            // Only a home under the per-run test path is ever deleted.
            if (Directory.Exists(TelemetrySetup.NanoFrameworkDirectory) && TelemetrySetup.NanoFrameworkDirectory.StartsWith("/tmp/nanoFramework-vs-tests-home/"))
            {
                // a new home for each run (tests.runsettings)
                Directory.Delete(TelemetrySetup.NanoFrameworkDirectory, true);
            }

            // The telemetry goes to the local receiver instead of a real ingestion endpoint.
            Environment.SetEnvironmentVariable("NANOFRAMEWORK_TELEMETRY_CONNECTION_STRING", Telemetry.ConnectionString);
            VisualStudioStandIn.Out = s_synchronizedOut;
            VisualStudioStandIn.LoadExtension(typeof(DeviceOperations).Assembly);
        }

        /// <summary>
        /// Gets what Visual Studio showed so far.
        /// </summary>
        internal static string Output
        {
            get
            {
                // ToString never runs in the middle of a write.
                lock (s_synchronizedOut)
                {
                    return s_out.ToString();
                }
            }
        }

        /// <summary>
        /// Opens the Device Explorer, as View > Other Windows > Device Explorer does, once the devices are listed.
        /// </summary>
        internal static async Task<DeviceExplorerRemoteViewModel> ExplorerAsync()
        {
            // The first call opens the window and later calls reuse it. This relies on the tests
            // running one at a time (CollectionBehavior above).
            if (s_explorer == null)
            {
                await VisualStudioStandIn.RunCommandAsync(nameof(ShowDeviceExplorerCommand));
                s_explorer = (DeviceExplorerRemoteViewModel)VisualStudioStandIn.Windows.Single(w => w.Title == "Device Explorer").DataContext;
                // This waits for the device list to fill and for the scan to end.
                await VisualStudioStandIn.WaitForAsync(() => s_explorer.Devices.Count >= 8 && !s_explorer.ShowProgress ? s_explorer : null);
            }

            return s_explorer;
        }

        /// <summary>
        /// Selects the device on a port, as a click in the device list does, and waits for what the selection starts.
        /// </summary>
        internal static async Task<DeviceItem> SelectAsync(string port)
        {
            DeviceExplorerRemoteViewModel explorer = await ExplorerAsync();
            // The device may not be listed yet, for example right after a reboot.
            DeviceItem item = await VisualStudioStandIn.WaitForAsync(() => explorer.Devices.FirstOrDefault(d => d.Device.ConnectionId == port));
            explorer.SelectedDevice = item;
            // The selection reaches the package view model later, so this waits for it and then
            // for the operations it starts.
            await VisualStudioStandIn.WaitForAsync(() => NanoFrameworkPackage.DeviceExplorerViewModel.SelectedDevice == item.Device ? item : null);
            await IdleAsync();
            return item;
        }

        /// <summary>
        /// Runs a command as a click does and gives what Visual Studio showed meanwhile.
        /// </summary>
        internal static async Task<string> RunAsync(AsyncCommand command, object parameter = null)
        {
            // Only text written after this offset is returned. Starting from idle keeps earlier
            // operations out of it.
            int start = Output.Length;
            await command.ExecuteAsync(parameter, default);
            // The command can return before the device operations it started have ended.
            await IdleAsync();
            return Output.Substring(start);
        }

        /// <summary>
        /// Waits until no device operation has run for a while.
        /// </summary>
        internal static async Task IdleAsync()
        {
            // The loop returns after 300 ms in a row without a busy check, polling every 20 ms.
            // For example, a busy check at 250 ms means it returns at about 550 ms at the
            // earliest.
            Stopwatch idle = Stopwatch.StartNew();
            Stopwatch waited = Stopwatch.StartNew();
            while (idle.ElapsedMilliseconds < 300)
            {
                // Fails the test after 60 s in all, instead of hanging.
                Assert.True(waited.ElapsedMilliseconds < 60000, "A device operation didn't end.");
                await Task.Delay(20);
                if (DeviceOperations.IsBusy || DeviceOperations.IsVirtualDeviceBusy)
                {
                    idle.Restart();
                }
            }
        }
    }
}
