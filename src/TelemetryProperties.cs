using System.Collections.Generic;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// The name/value pairs sent with a telemetry event or operation.
    /// </summary>
    internal sealed class TelemetryProperties : List<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Adds a property.
        /// </summary>
        /// <param name="name">The property name.</param>
        /// <param name="value">The property value, null values are not sent.</param>
        public void Add(string name, object value)
        {
            // Stores the pair as given, null values included; the two-value collection
            // initializers used for settings snapshots call this overload.
            Add(new KeyValuePair<string, object>(name, value));
        }
    }
}
