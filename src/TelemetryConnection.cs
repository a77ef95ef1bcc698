using System;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Where telemetry is sent.
    /// </summary>
    internal static class TelemetryConnection
    {
        /// <summary>
        /// The setting (environment variable) holding the Application Insights connection string.
        /// </summary>
        internal const string ConnectionStringVariable = "NANOFRAMEWORK_TELEMETRY_CONNECTION_STRING";

        /// <summary>
        /// Gets the Application Insights connection string.
        /// </summary>
        /// <returns>The connection string, null when none is set: telemetry stays off.</returns>
        internal static string Get()
        {
            // The environment is read on every call, so a change to the process environment is
            // seen by the next call.
            string connectionString = Environment.GetEnvironmentVariable(ConnectionStringVariable);
            // A blank or whitespace-only value counts as unset, so telemetry stays off instead of
            // being handed an unusable connection string.
            return string.IsNullOrWhiteSpace(connectionString) ? null : connectionString;
        }
    }
}
