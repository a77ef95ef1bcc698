using System;
using System.Collections.Generic;
using System.Threading;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// An operation sent as one request when it completes, with its result code and properties.
    /// </summary>
    internal sealed class TelemetryOperation : IDisposable
    {
        /// <summary>
        /// Null when telemetry is off or starting failed; every member checks it, so the object
        /// stays usable either way.
        /// </summary>
        private readonly object _activity;
        private readonly object _previousActivity;
        /// <summary>
        /// 0 until the first Complete, then 1; it is set even when there is no activity.
        /// </summary>
        private int _completed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryOperation"/> class, starting the request when telemetry
        /// is enabled.
        /// </summary>
        /// <param name="name">The operation name.</param>
        internal TelemetryOperation(string name)
        {
            if (!ExtensionTelemetry.IsEnabled)
            {
                return;
            }

            try
            {
                // Started with makeCurrent false, so Complete stops it with wasCurrent false and
                // the same previous activity.
                _activity = TelemetrySetup.StartActivity(name, makeCurrent: false, out _previousActivity);
            }
            catch
            {
                // Telemetry must never throw.
            }
        }

        /// <summary>
        /// Sets a property of the request.
        /// </summary>
        /// <param name="name">The property name.</param>
        /// <param name="value">The property value, null values are not sent.</param>
        /// <returns>This operation.</returns>
        public TelemetryOperation SetProperty(string name, object value)
        {
            // Properties set after completion are dropped, so they cannot change a request that
            // was already sent.
            if (_activity != null && value != null && Volatile.Read(ref _completed) == 0)
            {
                try
                {
                    TelemetrySetup.SetActivityTag(_activity, name, ExtensionTelemetry.ToTelemetryValue(value));
                }
                catch
                {
                    // Telemetry must never throw.
                }
            }

            return this;
        }

        /// <summary>
        /// Sets properties of the request.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <returns>This operation.</returns>
        public TelemetryOperation SetProperties(IEnumerable<KeyValuePair<string, object>> properties)
        {
            // A null collection is treated as empty.
            foreach (KeyValuePair<string, object> property in properties ?? Array.Empty<KeyValuePair<string, object>>())
            {
                SetProperty(property.Key, property.Value);
            }

            return this;
        }

        /// <summary>
        /// Completes the operation and sends the request; later calls do nothing.
        /// </summary>
        /// <param name="result">The result code.</param>
        /// <param name="fault">True if the operation failed.</param>
        public void Complete(string result, bool fault = false)
        {
            // Exchange both tests and sets the flag, so only the first of concurrent Complete,
            // Fail or Dispose calls stops the activity.
            if (Interlocked.Exchange(ref _completed, 1) != 0 || _activity == null)
            {
                return;
            }

            try
            {
                TelemetrySetup.StopActivity(_activity, result, !fault, wasCurrent: false, _previousActivity);
            }
            catch
            {
                // Telemetry must never throw.
            }
        }

        /// <summary>
        /// Completes the operation as failed by an exception, recording the exception type (never its message) and
        /// where it happened.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="operation">The operation that failed.</param>
        public void Fail(Exception ex, string operation)
        {
            // Properties are set before Complete because later ones are ignored; a null exception
            // gives no exception_type property.
            SetProperty("exception_type", ex?.GetType().FullName)
                .SetProperty("operation", operation)
                .Complete("Exception", fault: true);
        }

        /// <summary>
        /// Completes the operation as cancelled if nothing completed it.
        /// </summary>
        public void Dispose()
        {
            // In a using block, an operation never completed is reported as cancelled; after
            // Complete or Fail this does nothing.
            Complete("Cancelled");
        }
    }
}
