using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using nanoFramework.Tools.Debugger;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Writes the messages of the extension to its Output window panes and to the status bar.
    /// </summary>
    internal static class MessageCentre
    {
        /// <summary>
        /// Fixed GUIDs make every write reach the same pane, created on first use.
        /// </summary>
        private static readonly Guid s_extensionPaneGuid = new Guid("8bc0fc1c-3d1a-4a6e-8f0e-2fd4c3b0b7a1");
        private static readonly Guid s_virtualDevicePaneGuid = new Guid("e0a84b6c-7c54-4f0f-9b8e-64c2a63d2f95");
        /// <summary>
        /// Serializes the find-or-create, so two threads can't both create a pane.
        /// </summary>
        private static readonly object s_lock = new object();

        /// <summary>
        /// One cookie for every progress call. The first Progress call fills it, and later calls,
        /// including the one that ends progress, reuse it.
        /// </summary>
        private static uint s_progressCookie;

        /// <summary>
        /// Writes a message to the .NET nanoFramework Extension pane.
        /// </summary>
        public static void OutputMessage(string message)
        {
            WriteToPane(s_extensionPaneGuid, ".NET nanoFramework Extension", message);
        }

        /// <summary>
        /// Writes an internal error, only while the internal errors are shown.
        /// </summary>
        public static void InternalErrorWriteLine(string message)
        {
            // Read on every call, so a changed setting applies at once.
            if (NanoSettings.ShowInternalErrors)
            {
                OutputMessage(message);
            }
        }

        /// <summary>
        /// Writes a message to the .NET nanoFramework Virtual Device pane.
        /// </summary>
        public static void OutputVirtualDeviceMessage(string message)
        {
            WriteToPane(s_virtualDevicePaneGuid, ".NET nanoFramework Virtual Device", message);
        }

        /// <summary>
        /// Shows a message with the progress bar in the status bar.
        /// </summary>
        public static void StartProgressMessage(string message)
        {
            UpdateStatusBar(statusBar =>
            {
                statusBar.SetText(message);
                statusBar.Progress(ref s_progressCookie, 1, message, 0, 0);
            });
        }

        /// <summary>
        /// Changes the message shown with the progress bar.
        /// </summary>
        public static void UpdateProgressMessage(string message)
        {
            UpdateStatusBar(statusBar => statusBar.SetText(message));
        }

        /// <summary>
        /// Hides the progress bar, showing a last message if there is one.
        /// </summary>
        public static void StopProgressMessage(string message = null)
        {
            UpdateStatusBar(statusBar =>
            {
                // Progress is ended first, then the text is cleared or replaced by the last
                // message.
                statusBar.Progress(ref s_progressCookie, 0, string.Empty, 0, 0);
                if (message == null)
                {
                    statusBar.Clear();
                }
                else
                {
                    statusBar.SetText(message);
                }
            });
        }

        /// <summary>
        /// Shows the progress of an operation that reports how far it went.
        /// </summary>
        public static void StartMessageWithProgress(MessageWithProgress message)
        {
            UpdateStatusBar(statusBar => statusBar.Progress(ref s_progressCookie, 1, message.Message, message.Current, message.Total));
        }

        /// <summary>
        /// Shows the search animation while the devices are searched.
        /// </summary>
        public static void StartDeviceSearch()
        {
            UpdateStatusBar(statusBar =>
            {
                // Starting and stopping the animation both name the same icon.
                object icon = (short)Constants.SBAI_Find;
                statusBar.Animation(1, ref icon);
                statusBar.SetText("Searching for nanoDevices...");
            });
        }

        /// <summary>
        /// Stops the search animation.
        /// </summary>
        public static void StopDeviceSearch()
        {
            UpdateStatusBar(statusBar =>
            {
                object icon = (short)Constants.SBAI_Find;
                statusBar.Animation(0, ref icon);
                statusBar.Clear();
            });
        }

        private static void WriteToPane(Guid paneGuid, string title, string message)
        {
            lock (s_lock)
            {
                if (Package.GetGlobalService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow)
                {
                    // CreatePane with 1 and 0 makes the pane visible and keeps it when the
                    // solution closes.
                    if (outputWindow.GetPane(ref paneGuid, out IVsOutputWindowPane pane) != VSConstants.S_OK || pane == null)
                    {
                        outputWindow.CreatePane(ref paneGuid, title, 1, 0);
                        outputWindow.GetPane(ref paneGuid, out pane);
                    }

                    // The thread-safe call lets any thread write without switching to the UI
                    // thread.
                    pane?.OutputStringThreadSafe(message + Environment.NewLine);
                }
            }
        }

        // The status bar is only used on the UI thread, in the order of the requests.
        private static void UpdateStatusBar(Action<IVsStatusbar> update)
        {
            // Callers return at once. Exceptions are dropped by Forget.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // When the status bar service isn't available, the update is skipped.
                if (Package.GetGlobalService(typeof(SVsStatusbar)) is IVsStatusbar statusBar)
                {
                    update(statusBar);
                }
            }).Task.Forget();
        }
    }
}
