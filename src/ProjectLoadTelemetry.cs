using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Tracks which project types (console / class library, test projects) are loaded. Each project is tracked once per session.
    /// Events raised before telemetry is enabled are queued up to a limit.
    /// </summary>
    [Export(ExportContractNames.Scopes.UnconfiguredProject, typeof(IProjectDynamicLoadComponent))]
    [AppliesTo("NanoCSharpProject")]
    internal sealed class ProjectLoadTelemetry : IProjectDynamicLoadComponent
    {
        private const int MaxPendingEvents = 50;

        private static readonly object s_lock = new object();
        /// <summary>
        /// Static, so it is shared by every project instance and keyed by full path.
        /// </summary>
        private static readonly HashSet<string> s_projectsSeen = new HashSet<string>();
        private static readonly List<TelemetryProperties> s_pendingEvents = new List<TelemetryProperties>();

        private readonly UnconfiguredProject _unconfiguredProject;

        [ImportingConstructor]
        public ProjectLoadTelemetry(UnconfiguredProject unconfiguredProject)
        {
            _unconfiguredProject = unconfiguredProject;
        }

        /// <summary>
        /// Called when the unconfigured project is loaded.
        /// </summary>
        public Task LoadAsync()
        {
            if (!ExtensionTelemetry.IsOptedOut)
            {
                // Fire and forget so project load is never delayed; every exception is swallowed
                // inside TrackProjectLoadedAsync.
                _ = Task.Run(TrackProjectLoadedAsync);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when the unconfigured project is unloaded.
        /// </summary>
        public Task UnloadAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the events queued while telemetry was not enabled. The queue is emptied while holding the lock; nothing is sent
        /// if telemetry is still disabled.
        /// </summary>
        internal static void SendPendingEvents()
        {
            List<TelemetryProperties> pending;
            lock (s_lock)
            {
                // Snapshot and clear under the lock, then send outside it. The queue is emptied
                // even when telemetry is still disabled, so those events are discarded rather than
                // kept.
                pending = new List<TelemetryProperties>(s_pendingEvents);
                s_pendingEvents.Clear();
            }

            if (!ExtensionTelemetry.IsEnabled)
            {
                return;
            }

            foreach (TelemetryProperties properties in pending)
            {
                ExtensionTelemetry.TrackEvent("ProjectLoaded", properties);
            }
        }

        private async Task TrackProjectLoadedAsync()
        {
            try
            {
                // The project is marked seen before its properties are read, so a failure or null
                // properties below means it is not tracked again this session. A null FullPath
                // maps to the empty string, so all pathless projects share one entry.
                lock (s_lock)
                {
                    // load events can be fired repeatedly, track each project only once per session
                    if (!s_projectsSeen.Add(_unconfiguredProject.FullPath ?? string.Empty))
                    {
                        return;
                    }
                }

                // properties are read from the configured project
                ConfiguredProject configuredProject = await _unconfiguredProject.GetSuggestedConfiguredProjectAsync();
                IProjectProperties properties = configuredProject?.Services.ProjectPropertiesProvider?.GetCommonProperties();
                if (properties == null)
                {
                    return;
                }

                string outputType = await properties.GetEvaluatedPropertyValueAsync("OutputType");
                string isTestProject = await properties.GetEvaluatedPropertyValueAsync("IsTestProject");

                // is_test_project is true only for a case-insensitive "true"; null or any other
                // value gives false.
                TelemetryProperties telemetryProperties = new TelemetryProperties
                {
                    { "output_type", outputType },
                    { "is_test_project", string.Equals(isTestProject, "true", StringComparison.OrdinalIgnoreCase) }
                };

                lock (s_lock)
                {
                    // telemetry can be initialised or disabled while the properties are being evaluated so check again
                    if (!ExtensionTelemetry.IsEnabled)
                    {
                        // Past 50 queued events, further ones are dropped, and those projects stay
                        // marked seen.
                        if (s_pendingEvents.Count < MaxPendingEvents)
                        {
                            s_pendingEvents.Add(telemetryProperties);
                        }

                        return;
                    }
                }

                ExtensionTelemetry.TrackEvent("ProjectLoaded", telemetryProperties);
            }
            catch
            {
                // ignore all exceptions
            }
        }
    }
}
