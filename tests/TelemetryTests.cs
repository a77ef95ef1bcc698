/*
 * Checks what the extension sends to Ide's local receiver and the notice it shows about telemetry.
 * WaitForItemAsync polls the received items, one JSON line each, for the first one that contains
 * all the given texts, and gives up after 30000 ms. The tests share one loaded extension, so the
 * opt-out test turns telemetry back on before it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.StandIn;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The telemetry of the extension, sent to a receiver on this machine.
    /// </summary>
    public class TelemetryTests
    {
        internal static Task<string> WaitForItemAsync(params string[] texts)
        {
            return VisualStudioStandIn.WaitForAsync(() => Ide.Telemetry.Items.Split('\n').FirstOrDefault(i => texts.All(i.Contains)), 30000);
        }

        [Fact]
        public async Task LoadingThePackageSendsExtensionLoadedAndShowsTheNoticeOnce()
        {
            await Ide.ExplorerAsync();

            // The notice is shown in the output pane and as an info bar. A single marker file is
            // also left in the nanoFramework directory, after which ShouldShowNotice returns false
            // for this version.
            Assert.Contains("\"virtual_device\"", await WaitForItemAsync("\"ExtensionLoaded\""));
            Assert.Contains("[Output .NET nanoFramework Extension] Telemetry: the .NET nanoFramework extension collects anonymous usage data", Ide.Output);
            Assert.Contains("[Info bar] The .NET nanoFramework extension collects anonymous usage data", Ide.Output);
            Assert.Single(Directory.GetFiles(TelemetrySetup.NanoFrameworkDirectory, "telemetry-notice-vs-v*"));
            Assert.False(TelemetryNotice.ShouldShowNotice(NanoFrameworkPackage.NanoFrameworkExtensionVersion, true, TelemetrySetup.NanoFrameworkDirectory));
        }

        [Fact]
        public async Task DeviceOperationsAndSettingChangesAreSentWithoutPersonalData()
        {
            DeviceExplorerRemoteViewModel explorer = await Ide.ExplorerAsync();
            await Ide.SelectAsync("COM11");
            await Ide.RunAsync(explorer.PingCommand);
            await VisualStudioStandIn.ShowOptionPageAsync(nameof(NanoOptionsPageGeneral));
            StandInWindow page = VisualStudioStandIn.TopWindow;
            ((NanoOptionsPageGeneral)page.DataContext).ProcessStackTrace = !NanoSettings.ProcessStackTrace;
            page.Apply();

            // The ping event carries its result. The port name and the temp folder path must
            // appear in no item.
            Assert.Contains("\"OK\"", await WaitForItemAsync("deviceexplorer.ping", "RequestData"));
            await WaitForItemAsync("\"SettingChanged\"", "process_stacktrace");
            Assert.DoesNotContain("COM11", Ide.Telemetry.Items);
            Assert.DoesNotContain(Ide.Folder, Ide.Telemetry.Items);
        }

        [Fact]
        public async Task OptingOutFromTheNoticeStopsTelemetry()
        {
            await Ide.ExplorerAsync();
            StandInInfoBar notice = await VisualStudioStandIn.WaitForAsync(() => VisualStudioStandIn.InfoBars.FirstOrDefault(b => b.Text.Contains("anonymous usage data")));

            // Clicks the Opt out action by its index among the info bar's actions.
            notice.Click(notice.Actions.ToList().IndexOf("Opt out"));
            await VisualStudioStandIn.WaitForAsync(() => Ide.Output.Contains("Telemetry: opted out.") ? notice : null);

            Assert.False(ExtensionTelemetry.IsEnabled);
            // After opting out, Initialize refuses even with a connection string. It still refuses
            // once the opt-out variable is cleared, so the opt-out isn't held only in that
            // variable.
            Assert.False(TelemetrySetup.Initialize(Ide.Telemetry.ConnectionString, "1.0", "17.0"));
            Environment.SetEnvironmentVariable("NANOFRAMEWORK_TELEMETRY_OPTOUT", null);
            Assert.False(TelemetrySetup.Initialize(null, "1.0", "17.0"));

            // back on for the other tests, the source of the pipeline shut down isn't left behind
            TelemetryStartup.Initialize();
            Assert.True(ExtensionTelemetry.IsEnabled);
            // A listener added to ActivitySource is asked about every existing source. Counting
            // the sources with the extension's name checks that re-initializing left exactly one,
            // and returning false subscribes to none of them.
            int sources = 0;
            ActivityListener listener = new ActivityListener
            {
                ShouldListenTo = source =>
                {
                    sources += source.Name == TelemetrySetup.ActivitySourceName ? 1 : 0;
                    return false;
                },
            };
            using (listener)
            {
                ActivitySource.AddActivityListener(listener);
            }

            Assert.Equal(1, sources);
        }
    }
}
