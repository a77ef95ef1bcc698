using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using nanoFramework.Tools.VisualStudio.Extension.ToolWindow.ViewModel;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// The package Visual Studio loads: starts telemetry, offers the services of the extension and the Device Explorer view model.
    /// </summary>
    [Guid(PackageGuidString)]
    public sealed class NanoFrameworkPackage : AsyncPackage
    {
        /// <summary>
        /// The Guid of the package.
        /// </summary>
        public const string PackageGuidString = "1b4aea27-9d6e-46a4-9868-f2d9a052c821";

        /// <summary>
        /// Set in InitializeAsync. ShowOptionPageAsync dereferences it, so calling that before the
        /// package has initialized throws NullReferenceException.
        /// </summary>
        private static NanoFrameworkPackage s_instance;

        /// <summary>
        /// Gets the view model of the Device Explorer, once the package is loaded.
        /// </summary>
        internal static DeviceExplorerViewModel DeviceExplorerViewModel { get; private set; }

        /// <summary>
        /// Gets the version of the extension.
        /// </summary>
        public static Version NanoFrameworkExtensionVersion => typeof(NanoFrameworkPackage).Assembly.GetName().Version;

        /// <summary>
        /// Shows an options page of the extension.
        /// </summary>
        /// <typeparam name="T">The type of the options page.</typeparam>
        public static async Task ShowOptionPageAsync<T>()
            where T : DialogPage
        {
            // ShowOptionPage has to run on the UI thread.
            await s_instance.JoinableTaskFactory.SwitchToMainThreadAsync();
            s_instance.ShowOptionPage(typeof(T));
        }

        /// <inheritdoc/>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Set first, so ShowOptionPageAsync already works while the later steps are still
            // awaiting.
            s_instance = this;
            TelemetryStartup.Initialize();

            // The services are keyed by their concrete types and promoted (true) to the global
            // service provider. Each factory runs on the first request, so no device client exists
            // until something asks for it.
            AddService(typeof(NanoDeviceCommService), (container, token, serviceType) => Task.FromResult<object>(new NanoDeviceCommService()), true);
            AddService(typeof(VirtualDeviceService), (container, token, serviceType) => Task.FromResult<object>(new VirtualDeviceService()), true);

            // The view model and DeviceOperations are created on the UI thread.
            // DeviceExplorerViewModel stays null until this point.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            DeviceExplorerViewModel = new DeviceExplorerViewModel();
            await DeviceOperations.InitializeAsync(this);

            // Telemetry hears of the load only after every step above has completed.
            await TelemetryStartup.OnPackageLoadedAsync(this);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // Telemetry is shut down only on an explicit Dispose, not from a finalizer.
            if (disposing)
            {
                TelemetryStartup.Shutdown();
            }

            base.Dispose(disposing);
        }
    }
}
