// Stand-in for VisualStudio.Extensibility's remote UI (Microsoft.VisualStudio.Extensibility.UI: RemoteUserControl,
// NotifyPropertyChangedObject, AsyncCommand, ObservableList): working view-model helpers, and a control whose XAML
// (a DataTemplate embedded as "<control type full name>.xaml") is loaded when Visual Studio shows it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.VisualStudio.RpcContracts.RemoteUI;

namespace Microsoft.VisualStudio.Extensibility.UI
{
    /// <summary>A control shown by Visual Studio from its XAML and its data context.</summary>
    public abstract class RemoteUserControl : IRemoteUserControl
    {
        /// <summary>Initializes a new instance of the <see cref="RemoteUserControl"/> class.</summary>
        protected RemoteUserControl(object dataContext)
        {
            DataContext = dataContext;
        }

        internal object DataContext { get; }

        /// <summary>Called once the control is shown.</summary>
        public virtual Task ControlLoadedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <inheritdoc/>
        public void Dispose() => Dispose(true);

        /// <summary>Releases the control.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>Loads the XAML as Visual Studio does: a missing or malformed resource throws.</summary>
        internal XDocument LoadXaml()
        {
            string name = GetType().FullName + ".xaml";
            using Stream stream = GetType().Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"The XAML of {GetType().Name} wasn't found: no resource {name} in {GetType().Assembly.GetName().Name}.");
            return XDocument.Load(stream);
        }
    }

    /// <summary>A data context object raising PropertyChanged.</summary>
    [DataContract]
    public abstract class NotifyPropertyChangedObject : INotifyPropertyChanged
    {
        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Sets the field and raises PropertyChanged when the value changes.</summary>
        /// <returns>True when the value changed.</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            RaiseNotifyPropertyChangedEvent(propertyName);
            return true;
        }

        /// <summary>Raises PropertyChanged.</summary>
        protected void RaiseNotifyPropertyChangedEvent([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>A command of a data context, executed by a button of the remote UI.</summary>
    [DataContract]
    public class AsyncCommand : NotifyPropertyChangedObject
    {
        private readonly Func<object, CancellationToken, Task> _executor;
        private bool _canExecute = true;

        /// <summary>Initializes a new instance of the <see cref="AsyncCommand"/> class.</summary>
        public AsyncCommand(Func<object, CancellationToken, Task> executor)
        {
            _executor = executor;
        }

        /// <summary>Gets or sets a value indicating whether the command is enabled.</summary>
        public bool CanExecute
        {
            get => _canExecute;
            set => SetProperty(ref _canExecute, value);
        }

        /// <summary>Executes the command as a click does, off the UI thread; a disabled command can't be executed.</summary>
        public Task ExecuteAsync(object parameter, CancellationToken cancellationToken)
        {
            if (!CanExecute)
            {
                throw new InvalidOperationException("The command is disabled.");
            }

            return Task.Run(() => _executor(parameter, cancellationToken), cancellationToken);
        }
    }

    /// <summary>A list raising CollectionChanged.</summary>
    public class ObservableList<T> : ObservableCollection<T>
    {
    }
}
