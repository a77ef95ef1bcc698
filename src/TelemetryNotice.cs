using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Tells users telemetry is collected, how to opt out and how to find out what gets collected. The notice is shown once per
    /// major version of the extension, every time a user updates the extension it is shown again. The sentinel file is written
    /// before showing the notice on purpose: if Visual Studio is closed while the notice is visible the info bar cannot be shown
    /// again, so that session must still count as having shown it.
    /// </summary>
    internal sealed class TelemetryNotice : IVsInfoBarUIEvents
    {
        /// <summary>
        /// Action contexts are matched by the switch in OnActionItemClicked; the two values must
        /// stay distinct.
        /// </summary>
        private const string LearnMoreAction = "learnMore";
        private const string OptOutAction = "optOut";

        /// <summary>
        /// Cookie from Advise, needed by OnClosed to unadvise; each notice is its own instance, so
        /// it holds only its own cookie.
        /// </summary>
        private uint _eventsCookie;

        private TelemetryNotice()
        {
        }

        /// <summary>
        /// Shows the notice if needed. Never throws, opted out users never see it.
        /// </summary>
        /// <returns>A task completing once the notice handling is done.</returns>
        internal static async Task ShowIfNeededAsync(AsyncPackage package, Version extensionVersion)
        {
            try
            {
                // This call already writes the sentinel, so any failure after it still counts as
                // shown for this major version.
                if (!ShouldShowNotice(extensionVersion, ExtensionTelemetry.IsEnabled, TelemetrySetup.NanoFrameworkDirectory))
                {
                    return;
                }

                // The output pane text is written before the info bar, so the notice is still
                // given when the info bar services are unavailable.
                MessageCentre.OutputMessage("Telemetry: the .NET nanoFramework extension collects anonymous usage data (features used, boards and firmware versions, operation outcomes and errors) to help improve it.");
                MessageCentre.OutputMessage("No file paths, project names, serial ports, serial numbers or other personal data are collected. To opt out set the environment variable NANOFRAMEWORK_TELEMETRY_OPTOUT=1 (or DO_NOT_TRACK=1) and restart Visual Studio.");
                MessageCentre.OutputMessage("Read more at " + TelemetrySetup.NoticeUrl);
                MessageCentre.OutputMessage(Environment.NewLine);

                TelemetryNotice notice = new TelemetryNotice();
                await notice.ShowInfoBarAsync(package);
            }
            catch
            {
                // ignore all exceptions
            }
        }

        /// <summary>
        /// Decides if the notice should be shown and records that it was done for this major version of the extension.
        /// </summary>
        /// <returns>True if the notice should be shown, false otherwise.</returns>
        internal static bool ShouldShowNotice(Version extensionVersion, bool telemetryEnabled, string sentinelDirectory)
        {
            // Opted-out users return before any sentinel is written, so they still see the notice
            // if they later opt back in.
            if (!telemetryEnabled)
            {
                return false;
            }

            try
            {
                // Only the major version is used, e.g. 2.3.1 gives "telemetry-notice-vs-v2", so
                // minor and patch updates show nothing; a null version gives "v0".
                string sentinelFile = Path.Combine(sentinelDirectory, $"telemetry-notice-vs-v{extensionVersion?.Major ?? 0}");
                if (File.Exists(sentinelFile))
                {
                    return false;
                }

                // record decision before showing notice, eg if VS is closed while the notice is shown
                Directory.CreateDirectory(sentinelDirectory);
                // Only the file's existence is checked; the timestamp inside is informational.
                File.WriteAllText(sentinelFile, DateTime.UtcNow.ToString("O"));

                return true;
            }
            catch
            {
                // do not show anything if anything goes wrong
                return false;
            }
        }

        /// <summary>
        /// Shows an info bar in the main Visual Studio window with a learn more link and an opt out button.
        /// </summary>
        /// <returns>A task completing once the info bar was shown or if anything went wrong.</returns>
        private async Task ShowInfoBarAsync(AsyncPackage package)
        {
            // The shell services and info bar APIs below need the UI thread.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();

            IVsShell shell = await package.GetServiceAsync(typeof(SVsShell)) as IVsShell;
            IVsInfoBarUIFactory factory = await package.GetServiceAsync(typeof(SVsInfoBarUIFactory)) as IVsInfoBarUIFactory;
            // The sentinel is already written here, so a missing service means no info bar for
            // this major version.
            if (shell == null || factory == null)
            {
                return;
            }

            InfoBarTextSpan text = new InfoBarTextSpan("The .NET nanoFramework extension collects anonymous usage data to help improve it. This includes features used, boards and firmware versions, operation outcomes and errors. No file paths, project names, serial ports, serial numbers or other personal data are collected.");

            InfoBarModel model = new InfoBarModel(
                new[] { text },
                new IVsInfoBarActionItem[] {
                    new InfoBarHyperlink("Learn more", LearnMoreAction),
                    new InfoBarButton("Opt out", OptOutAction)
                },
                KnownMonikers.StatusInformation,
                isCloseButtonVisible: true);

            IVsInfoBarUIElement infoBar = factory.CreateInfoBar(model);
            // Advise before adding the bar to the host, so no click or close event is missed.
            infoBar.Advise(this, out _eventsCookie);

            shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out object property);
            // Without the main window host the bar is never shown, and the sentinel still counts
            // it as shown.
            if (property is IVsInfoBarHost host)
            {
                host.AddInfoBar(infoBar);
            }
        }

        /// <summary>
        /// Handles the close button on the info bar.
        /// </summary>
        public void OnClosed(IVsInfoBarUIElement infoBarUIElement)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnClosed));

            infoBarUIElement.Unadvise(_eventsCookie);
        }

        /// <summary>
        /// Handles clicks on the learn more link and the opt out button.
        /// </summary>
        public void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnActionItemClicked));

            switch (actionItem.ActionContext as string)
            {
                case LearnMoreAction:
                    try
                    {
                        // UseShellExecute opens the URL with the default handler; failing to open
                        // it must not break the UI event.
                        Process.Start(new ProcessStartInfo(TelemetrySetup.NoticeUrl) { UseShellExecute = true });
                    }
                    catch
                    {
                        // ignore all exceptions
                    }

                    break;

                case OptOutAction:
                    // Opt out first, so telemetry stops even if closing the bar fails.
                    OptOut();
                    infoBarUIElement.Close();
                    break;
            }
        }

        /// <summary>
        /// Opts the current user out: disables collection for the current session, releases all telemetry resources and persists
        /// opting out across Visual Studio restarts by setting the per user environment variable.
        /// </summary>
        private static void OptOut()
        {
            // The process-level variable affects this session at once; the user-level one below is
            // what survives restarts.
            Environment.SetEnvironmentVariable("NANOFRAMEWORK_TELEMETRY_OPTOUT", "1");
            TelemetrySetup.Shutdown(TimeSpan.Zero);
            MessageCentre.OutputMessage("Telemetry: opted out. The environment variable NANOFRAMEWORK_TELEMETRY_OPTOUT=1 was set for the current user.");
            // Setting a user-level variable broadcasts an environment change that can block, so it
            // runs off the UI thread.
            Task.Run(() =>
            {
                try
                {
                    Environment.SetEnvironmentVariable("NANOFRAMEWORK_TELEMETRY_OPTOUT", "1", EnvironmentVariableTarget.User);
                }
                catch
                {
                    MessageCentre.OutputMessage("Telemetry: failed to set the environment variable NANOFRAMEWORK_TELEMETRY_OPTOUT. Please set it manually to opt out permanently.");
                }
            });
        }
    }
}
