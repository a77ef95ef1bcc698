using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Follows a dialog while it is open and sends one DialogClosed event when it completes, with the actions taken and
    /// how long it was open.
    /// </summary>
    internal sealed class DialogTelemetry
    {
        private readonly string _name;
        private readonly TelemetryProperties _properties;
        /// <summary>
        /// Starts when the object is built, so duration_ms covers the time from Start to Complete.
        /// </summary>
        private readonly Stopwatch _openTime = Stopwatch.StartNew();
        private readonly List<string> _actions = new List<string>();
        /// <summary>
        /// 0 until Complete runs. It is set to 1 atomically, so Closed and a direct call can't both
        /// send the event.
        /// </summary>
        private int _completed;

        private DialogTelemetry(string name, TelemetryProperties properties)
        {
            _name = name;
            _properties = properties;
        }

        /// <summary>
        /// Starts following a dialog, completing when its Closed event is raised.
        /// </summary>
        /// <param name="dialog">The dialog, its Closed event is hooked through reflection so that no WPF type is referenced.</param>
        /// <param name="name">The dialog name.</param>
        /// <param name="properties">More properties to send with the event.</param>
        /// <returns>The dialog telemetry.</returns>
        internal static DialogTelemetry Start(object dialog, string name, TelemetryProperties properties)
        {
            DialogTelemetry telemetry = new DialogTelemetry(name, properties);
            // A null dialog, or one without a Closed event, is accepted. Complete must then be
            // called directly.
            dialog?.GetType().GetEvent("Closed")?.AddEventHandler(dialog, new EventHandler((sender, e) => telemetry.Complete()));
            return telemetry;
        }

        /// <summary>
        /// Records an action taken in the dialog.
        /// </summary>
        /// <param name="action">The action.</param>
        internal void AddAction(string action)
        {
            // Locked because actions may be recorded while Complete reads the list.
            lock (_actions)
            {
                _actions.Add(action);
            }
        }

        /// <summary>
        /// Sends the event, once.
        /// </summary>
        internal void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                return;
            }

            TelemetryProperties properties = new TelemetryProperties { { "dialog", _name } };
            lock (_actions)
            {
                // Joined in recorded order, so "open,save" comes with action_count 2.
                properties.Add("actions", string.Join(",", _actions));
                properties.Add("action_count", _actions.Count);
            }

            properties.Add("duration_ms", (long)_openTime.Elapsed.TotalMilliseconds);
            if (_properties != null)
            {
                // Caller properties are added after the standard ones.
                properties.AddRange(_properties);
            }

            ExtensionTelemetry.TrackEvent("DialogClosed", properties);
        }
    }
}
