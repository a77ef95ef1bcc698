using System;
using System.Collections.Generic;
using System.Linq;
using nanoFramework.Tools.Debugger;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// What the extension reports: events, exceptions and operations. Nothing is sent while opted out or while the
    /// pipeline isn't running (no connection string), and no call ever throws. The events carry no file paths,
    /// project names, serial ports or serial numbers.
    /// </summary>
    internal static class ExtensionTelemetry
    {
        /// <summary>
        /// Gets a value indicating whether telemetry is being sent.
        /// </summary>
        internal static bool IsEnabled => !IsOptedOut && TelemetrySetup.IsEnabled;

        /// <summary>
        /// Gets a value indicating whether the user opted out, with NANOFRAMEWORK_TELEMETRY_OPTOUT=1 or DO_NOT_TRACK=1.
        /// </summary>
        internal static bool IsOptedOut => IsSet("NANOFRAMEWORK_TELEMETRY_OPTOUT") || IsSet("DO_NOT_TRACK");

        /// <summary>
        /// Sends an event.
        /// </summary>
        /// <param name="name">The event name.</param>
        /// <param name="properties">The event properties.</param>
        internal static void TrackEvent(string name, TelemetryProperties properties = null)
        {
            // Checked first so that nothing is converted and nothing reaches the pipeline while
            // opted out or not set up.
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                // Null properties pass on as null rather than an empty list. Enum values are
                // turned into their names here.
                TelemetrySetup.EmitEvent(name, properties?.Select(p => new KeyValuePair<string, object>(p.Key, ToTelemetryValue(p.Value))));
            }
            catch
            {
                // Telemetry must never throw.
            }
        }

        /// <summary>
        /// Sends an Exception event with the type of the exception and the operation it happened in, never its message
        /// (it can hold paths or ports).
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="operation">The operation that failed.</param>
        internal static void TrackException(Exception ex, string operation)
        {
            // A null exception still sends the event, with a null exception_type.
            TrackEvent("Exception", new TelemetryProperties
            {
                { "exception_type", ex?.GetType().FullName },
                { "operation", operation }
            });
        }

        /// <summary>
        /// Starts an operation, sent as one request when it completes.
        /// </summary>
        /// <param name="name">The operation name.</param>
        /// <returns>The operation.</returns>
        internal static TelemetryOperation StartOperation(string name)
        {
            return new TelemetryOperation(name);
        }

        /// <summary>
        /// Gets what may be told about a device: target, platform, transport, CLR version and booters. Never its
        /// serial number, port or description.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>The device properties.</returns>
        internal static TelemetryProperties DeviceProperties(NanoDeviceBase device)
        {
            // Booters are listed in a fixed order and joined with commas, e.g. nanoBooter and
            // MCUboot give "nanoBooter,MCUboot". A device with none sends "none".
            List<string> booters = new List<string>();
            if (device.HasNanoBooter)
            {
                booters.Add("nanoBooter");
            }

            if (device.HasProprietaryBooter)
            {
                booters.Add("proprietary");
            }

            if (device.HasMCUboot)
            {
                booters.Add("MCUboot");
            }

            // A device without a CLR version sends null for clr_version.
            return new TelemetryProperties
            {
                { "target", device.TargetName },
                { "platform", device.Platform },
                { "transport", device.Transport.ToString() },
                { "clr_version", device.CLRVersion?.ToString() },
                { "booters", booters.Count > 0 ? string.Join(",", booters) : "none" }
            };
        }

        /// <summary>
        /// Sends a HyperlinkClicked event with the link name and where it was clicked.
        /// </summary>
        /// <param name="uri">The link.</param>
        /// <param name="source">Where the link was clicked.</param>
        internal static void TrackHyperlinkClicked(Uri uri, string source)
        {
            TrackEvent("HyperlinkClicked", new TelemetryProperties
            {
                { "link", GetLinkName(uri) },
                { "source", source }
            });
        }

        /// <summary>
        /// Gets a short name for a link: its host and path, without query or fragment.
        /// </summary>
        /// <param name="uri">The link.</param>
        /// <returns>The link name.</returns>
        internal static string GetLinkName(Uri uri)
        {
            // AbsolutePath excludes the query and fragment. The trailing slash is trimmed, so a
            // link to a site root gives only its host.
            return uri == null ? null : (uri.Host + uri.AbsolutePath).TrimEnd('/');
        }

        /// <summary>
        /// Gets the value sent for a property: enums by name, other values as they are.
        /// </summary>
        internal static object ToTelemetryValue(object value)
        {
            // Enums are sent by name rather than as numbers.
            return value is Enum ? value.ToString() : value;
        }

        private static bool IsSet(string variable)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            // Only "1" or "true" in any casing count. Unset, empty, "0" or any other value leave
            // telemetry on.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
