using System;
using System.Threading.Tasks;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Starts, stops and updates the nanoCLR virtual device.
    /// </summary>
    internal interface IVirtualDeviceService
    {
        /// <summary>
        /// Raised whenever an operation starts or ends, or the virtual device starts or stops.
        /// </summary>
        event EventHandler StateChanged;

        /// <summary>
        /// Whether an install, update, start or stop is running.
        /// </summary>
        bool IsOperationRunning { get; }

        /// <summary>
        /// Whether the virtual device is running.
        /// </summary>
        bool VirtualDeviceIsRunning { get; }

        /// <summary>
        /// Whether the virtual device can be started and stopped on this machine.
        /// </summary>
        bool CanStartStopVirtualDevice { get; }

        /// <summary>
        /// Whether the nanoclr tool was found, as of the last <see cref="InstallNanoClrTool"/>.
        /// </summary>
        bool NanoClrIsInstalled { get; }

        /// <summary>
        /// Makes sure the nanoclr tool is installed, telling how to install it when it isn't.
        /// </summary>
        void InstallNanoClrTool();

        /// <summary>
        /// Updates the nanoCLR instance the virtual device runs.
        /// </summary>
        void UpdateNanoClr();

        /// <summary>
        /// Starts the virtual device on the port of the settings.
        /// </summary>
        /// <returns>True when the virtual device runs.</returns>
        Task<bool> StartVirtualDeviceAsync(bool requestedFromSettings, string telemetrySource);

        /// <summary>
        /// Stops the virtual device, saying so in the virtual device pane unless <paramref name="quiet"/>.
        /// </summary>
        void StopVirtualDevice(bool quiet);
    }
}
