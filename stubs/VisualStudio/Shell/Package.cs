// Stand-in for Visual Studio's Microsoft.VisualStudio.Shell package model (Package, AsyncPackage, DialogPage,
// AsyncServiceProvider, ServiceProvider and the async service container): packages are created by the stand-in's
// shell when loaded by Guid, get their services from it and offer their own services through AddService.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.StandIn;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>Creates a service of a package when it is first asked for.</summary>
    public delegate Task<object> AsyncServiceCreatorCallback(IAsyncServiceContainer container, CancellationToken cancellationToken, Type serviceType);

    /// <summary>A container of services created on demand.</summary>
    public interface IAsyncServiceContainer
    {
    }

    /// <summary>Progress of a package initialization.</summary>
    public class ServiceProgressData
    {
    }

    /// <summary>
    /// A Visual Studio package.
    /// </summary>
    public abstract class Package : IDisposable
    {
        private readonly Dictionary<Type, DialogPage> _pages = new Dictionary<Type, DialogPage>();

        /// <summary>Gets a service of Visual Studio or a promoted service of a package.</summary>
        public static object GetGlobalService(Type serviceType) => VisualStudioStandIn.GetService(serviceType);

        /// <summary>Gets the options page of the given type, created and loaded once.</summary>
        public DialogPage GetDialogPage(Type dialogPageType)
        {
            lock (_pages)
            {
                if (!_pages.TryGetValue(dialogPageType, out DialogPage page))
                {
                    _pages[dialogPageType] = page = (DialogPage)Activator.CreateInstance(dialogPageType);
                    page.LoadSettingsFromStorage();
                }

                return page;
            }
        }

        /// <summary>Opens the options page of the given type.</summary>
        public void ShowOptionPage(Type optionsPageType) => VisualStudioStandIn.ShowOptionPage(GetDialogPage(optionsPageType));

        /// <inheritdoc/>
        public void Dispose() => Dispose(true);

        /// <summary>Releases the package when Visual Studio closes.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// A package initialized asynchronously, off the UI thread.
    /// </summary>
    public abstract class AsyncPackage : Package, IAsyncServiceContainer
    {
        private readonly Dictionary<Type, AsyncLazy<object>> _services = new Dictionary<Type, AsyncLazy<object>>();

        /// <summary>Gets the JoinableTaskFactory of the package.</summary>
        public JoinableTaskFactory JoinableTaskFactory => ThreadHelper.JoinableTaskFactory;

        /// <summary>Adds a service; <paramref name="promote"/> offers it to the whole of Visual Studio.</summary>
        public void AddService(Type serviceType, AsyncServiceCreatorCallback callback, bool promote)
        {
            AsyncLazy<object> service = new AsyncLazy<object>(() => callback(this, CancellationToken.None, serviceType), JoinableTaskFactory);
            lock (_services)
            {
                _services.Add(serviceType, service);
            }

            if (promote)
            {
                VisualStudioStandIn.AddService(serviceType, service);
            }
        }

        /// <summary>Gets a service of the package, or else of Visual Studio.</summary>
        public Task<object> GetServiceAsync(Type serviceType)
        {
            lock (_services)
            {
                if (_services.TryGetValue(serviceType, out AsyncLazy<object> service))
                {
                    return service.GetValueAsync();
                }
            }

            return VisualStudioStandIn.GetServiceAsync(serviceType);
        }

        /// <summary>Initializes the package; called once, when it is loaded.</summary>
        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress) => Task.CompletedTask;

        internal Task InitializeAsync() => InitializeAsync(CancellationToken.None, new Progress<ServiceProgressData>());
    }

    /// <summary>
    /// A page of Tools > Options.
    /// </summary>
    public class DialogPage : Component
    {
        /// <summary>Reads the settings into the page's properties.</summary>
        public virtual void LoadSettingsFromStorage()
        {
        }

        /// <summary>Writes the page's properties to the settings.</summary>
        public virtual void SaveSettingsToStorage()
        {
        }
    }

    /// <summary>
    /// The asynchronous provider of the global services.
    /// </summary>
    public sealed class AsyncServiceProvider
    {
        /// <summary>Gets the provider of the global services.</summary>
        public static AsyncServiceProvider GlobalProvider { get; } = new AsyncServiceProvider();

        /// <summary>Gets a global service.</summary>
        public Task<object> GetServiceAsync(Type serviceType) => VisualStudioStandIn.GetServiceAsync(serviceType);
    }

    /// <summary>
    /// A managed service provider over a COM one (or over the global services).
    /// </summary>
    public sealed class ServiceProvider : IServiceProvider
    {
        private readonly OLE.Interop.IServiceProvider _provider;

        /// <summary>Initializes a new instance of the <see cref="ServiceProvider"/> class over a COM provider.</summary>
        public ServiceProvider(OLE.Interop.IServiceProvider sp)
        {
            _provider = sp;
        }

        /// <summary>Gets the provider of the global services.</summary>
        public static ServiceProvider GlobalProvider { get; } = new ServiceProvider(null);

        /// <inheritdoc/>
        public object GetService(Type serviceType)
        {
            if (_provider == null)
            {
                return Package.GetGlobalService(serviceType);
            }

            Guid service = serviceType.GUID;
            Guid unknown = new Guid("00000000-0000-0000-C000-000000000046");
            return _provider.QueryService(ref service, ref unknown, out object result) == VSConstants.S_OK ? result : null;
        }
    }
}
