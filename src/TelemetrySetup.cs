using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Monitor.OpenTelemetry.Exporter;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Builds the telemetry pipeline with the Azure Monitor exporters. Kept apart from ExtensionTelemetry so that the exporter
    /// assemblies are only loaded when telemetry is enabled.
    /// </summary>
    internal static class TelemetrySetup
    {
        internal const string ServiceName = "nanoframework-vs";
        /// <summary>
        /// Must stay equal to the name passed to AddSource, otherwise the tracer provider never
        /// listens to this source and StartActivity always returns null.
        /// </summary>
        internal const string ActivitySourceName = ServiceName;

        internal const string CategoryName = "nanoFramework.Tools.VisualStudio.Extension";

        internal const string NoticeUrl = "https://docs.example/vs-extension#telemetry";

        private const string CustomEventNameAttribute = "microsoft.custom_event.name";
        private const string RequestNameTag = "microsoft.request.name";
        private const string RequestResultCodeTag = "microsoft.request.resultCode";

        /// <summary>
        /// Identifies the Visual Studio flavour of the extension in the events.
        /// </summary>
        internal const string ExtensionFlavor = "vs2022";

        /// <summary>
        /// Per-user folder holding both the install id file and the exporter's pending telemetry
        /// storage.
        /// </summary>
        internal static readonly string NanoFrameworkDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".nanoFramework");

        /// <summary>
        /// Guards the build in Initialize and the field swap in Shutdown, so neither sees a half
        /// built pipeline.
        /// </summary>
        private static readonly object s_lock = new object();

        // Typed as object so that the exporter types are only loaded together with this class which is only touched past the opt out guard.
        private static object s_activitySource;
        private static IDisposable s_tracerProvider;
        private static IDisposable s_loggerFactory;
        private static object s_logger;

        internal static bool IsEnabled { get; private set; }

        /// <summary>
        /// Builds the pipeline once. Telemetry loss is preferred over a broken host, any failure leaves telemetry disabled.
        /// </summary>
        /// <param name="connectionString">The application insights connection string.</param>
        /// <param name="version">The extension version.</param>
        /// <param name="vsVersion">The Visual Studio version string.</param>
        /// <returns>True if telemetry was enabled, false otherwise.</returns>
        internal static bool Initialize(string connectionString, string version, string vsVersion)
        {
            lock (s_lock)
            {
                // Later calls keep the first pipeline; their connection string and versions are
                // ignored.
                if (IsEnabled)
                {
                    return true;
                }

                // The key check is a case-insensitive substring test, so any connection string
                // containing InstrumentationKey= passes. Returning here keeps the exporter
                // assemblies unloaded.
                if (ExtensionTelemetry.IsOptedOut ||
                    string.IsNullOrWhiteSpace(connectionString) ||
                    connectionString.IndexOf("InstrumentationKey=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }

                try
                {
                    string installId = GetOrCreateInstallId();
                    KeyValuePair<string, object>[] commonAttributes = GetCommonAttributes(installId, vsVersion);

                    BuildPipeline(connectionString, version, commonAttributes);

                    IsEnabled = true;
                }
                catch
                {
                    // The fields may already be set when only CreateLogger failed; a zero timeout
                    // releases them without waiting for a flush.
                    Shutdown(TimeSpan.Zero);
                }

                return IsEnabled;
            }
        }

        /// <summary>
        /// Flushes and shuts the pipeline down.
        /// </summary>
        /// <param name="timeout">The maximum time to wait for the pending telemetry to be sent.</param>
        internal static void Shutdown(TimeSpan timeout)
        {
            IDisposable tracerProvider;
            IDisposable loggerFactory;
            IDisposable activitySource;

            // The fields are swapped out under the lock so EmitEvent and StartActivity see null
            // and do nothing, while the slow disposal runs outside it. A second Shutdown finds
            // everything null and returns early.
            lock (s_lock)
            {
                IsEnabled = false;
                tracerProvider = s_tracerProvider;
                loggerFactory = s_loggerFactory;
                activitySource = s_activitySource as IDisposable;
                s_tracerProvider = null;
                s_loggerFactory = null;
                s_logger = null;
                s_activitySource = null;
            }

            activitySource?.Dispose();

            if (tracerProvider == null && loggerFactory == null)
            {
                return;
            }

            // Disposing the providers flushes their exporters. Running it on the thread pool
            // bounds the caller's wait to the timeout, and the task keeps going past it.
            Task flush = Task.Run(() =>
            {
                try
                {
                    tracerProvider?.Dispose();
                    loggerFactory?.Dispose();
                }
                catch
                {
                    // ignore all exceptions
                }
            });

            try
            {
                // Returns false on timeout, which is ignored; with TimeSpan.Zero nothing is waited
                // for.
                flush.Wait(timeout);
            }
            catch
            {
                // ignore all exceptions
            }
        }

        /// <summary>
        /// Emits a named event, kept out of line so that no OpenTelemetry type is loaded when telemetry is disabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EmitEvent(string name, IEnumerable<KeyValuePair<string, object>> attributes)
        {
            // s_logger is null before a successful Initialize and after Shutdown. The level check
            // skips building the state when Information is filtered out.
            if (!(s_logger is ILogger logger) || !logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            // The state is a list of name/value pairs, so the OpenTelemetry logger takes them as
            // record attributes; the formatter makes the event name the message.
            logger.Log(
                LogLevel.Information,
                default(EventId),
                new TelemetryEventState(name, attributes),
                null,
                static (state, _) => state.Name);
        }

        /// <summary>
        /// Starts an activity, kept out of line so that no OpenTelemetry type is loaded when telemetry is disabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object StartActivity(string name, bool makeCurrent, out object previousActivity)
        {
            // Read before starting, because StartActivity makes the new activity current.
            previousActivity = Activity.Current;
            if (!(s_activitySource is ActivitySource activitySource))
            {
                return null;
            }

            // Null when no listener samples the source, for instance once the tracer provider is
            // gone; callers must handle a null activity.
            Activity activity = activitySource.StartActivity(name, ActivityKind.Server);
            if (activity == null)
            {
                return null;
            }

            activity.SetTag(RequestNameTag, name);
            if (!makeCurrent)
            {
                // Puts back the ambient activity so later activities on this flow are not parented
                // to this one.
                Activity.Current = (Activity)previousActivity;
            }

            return activity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetActivityTag(object activity, string key, object value)
        {
            ((Activity)activity).SetTag(key, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StopActivity(object activityObject, string resultCode, bool success, bool wasCurrent, object previousActivity)
        {
            Activity activity = (Activity)activityObject;
            // Tags and status are set before Stop, since the exporter reads the activity when it
            // stops.
            activity.SetTag(RequestResultCodeTag, resultCode);
            activity.SetStatus(success ? ActivityStatusCode.Ok : ActivityStatusCode.Error);

            // restore the activity that was current before starting
            Activity current = Activity.Current;
            activity.Stop();
            if (wasCurrent && !ReferenceEquals(current, activity) && ReferenceEquals(Activity.Current, activity))
            {
                Activity.Current = (Activity)previousActivity;
            }
        }

        /// <summary>
        /// Attached to every activity and log record; a null vsVersion is sent as "unknown".
        /// </summary>
        internal static KeyValuePair<string, object>[] GetCommonAttributes(string installId, string vsVersion)
        {
            return new[]
            {
                new KeyValuePair<string, object>("enduser.pseudo.id", installId),
                new KeyValuePair<string, object>("os.family", "Windows"),
                new KeyValuePair<string, object>("os.arch", RuntimeInformation.OSArchitecture.ToString()),
                new KeyValuePair<string, object>("dotnet.runtime", RuntimeInformation.FrameworkDescription),
                new KeyValuePair<string, object>("vs.version", vsVersion ?? "unknown"),
                new KeyValuePair<string, object>("nf.ext_flavor", ExtensionFlavor),
            };
        }

        internal static string GetOrCreateInstallId()
        {
            return GetOrCreateInstallId(Path.Combine(NanoFrameworkDirectory, "telemetry.id"));
        }

        /// <summary>
        /// Reads the anonymous installation id from disk creating it when not available.
        /// </summary>
        /// <param name="filePath">The file path where the id is persisted.</param>
        /// <returns>The anonymous installation id as a standard GUID string.</returns>
        internal static string GetOrCreateInstallId(string filePath)
        {
            try
            {
                // Content is trimmed so a trailing newline still parses. Content that is not a
                // GUID falls through and the file is overwritten with a new id. Returning the D
                // form drops any braces kept in the file.
                if (File.Exists(filePath) && Guid.TryParse(File.ReadAllText(filePath).Trim(), out Guid existingId))
                {
                    return existingId.ToString("D");
                }

                string newId = Guid.NewGuid().ToString("D");
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // If this write fails, the catch returns yet another GUID, so every session then
                // gets a different id.
                File.WriteAllText(filePath, newId);

                return newId;
            }
            catch
            {
                // can happen on read only file systems, returns an id for the current session only
                return Guid.NewGuid().ToString("D");
            }
        }

        /// <summary>
        /// Every exporter type is referenced here, kept out of line so that compiling Initialize
        /// loads none of them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BuildPipeline(string connectionString, string version, KeyValuePair<string, object>[] commonAttributes)
        {
            // statsbeat and internal SDK statistics are disabled before any exporter instance is created so neither
            // the traces exporter, nor the logs exporter start those infrastructure features
            SetEnvironmentVariableIfUnset("APPLICATIONINSIGHTS_STATSBEAT_DISABLED", "true");
            // These are process-wide variables, so they also reach any other Application Insights
            // code in the host; a value already set is left untouched.
            SetEnvironmentVariableIfUnset("APPLICATIONINSIGHTS_SDKSTATS_DISABLED_ALL", "true");

            // An empty resource plus a fixed instance id, so no generated per-process instance id
            // travels with the install id.
            ResourceBuilder resource = ResourceBuilder.CreateEmpty()
                .AddService(serviceName: ServiceName, serviceVersion: version, autoGenerateServiceInstanceId: false, serviceInstanceId: "-");

            ActivitySource activitySource = new ActivitySource(ActivitySourceName, version);

            // everything built so far is disposed in case any bit of the pipeline fails to build
            TracerProvider tracerProvider = null;
            ILoggerFactory loggerFactory = null;
            try
            {
                // AlwaysOnSampler records every activity, so StartActivity returns an activity
                // whenever this provider is alive.
                tracerProvider = Sdk.CreateTracerProviderBuilder()
                    .SetResourceBuilder(resource)
                    .AddSource(ActivitySourceName)
                    .SetSampler(new AlwaysOnSampler())
                    .AddProcessor(new CommonAttributesActivityProcessor(commonAttributes))
                    .AddAzureMonitorTraceExporter(options => ConfigureExporter(options, connectionString))
                    .Build();

                loggerFactory = LoggerFactory.Create(builder =>
                {
                    builder.SetMinimumLevel(LogLevel.Information);
                    builder.AddOpenTelemetry(options =>
                    {
                        options.SetResourceBuilder(resource);
                        // Added before the exporter so the common attributes are on each record
                        // when it is exported.
                        options.AddProcessor(new CommonAttributesLogProcessor(commonAttributes));
                        options.AddAzureMonitorLogExporter(exporterOptions => ConfigureExporter(exporterOptions, connectionString));
                    });
                });
            }
            catch
            {
                tracerProvider?.Dispose();
                loggerFactory?.Dispose();
                activitySource.Dispose();
                // Rethrown so the catch in Initialize leaves telemetry disabled.
                throw;
            }

            // Assigned only once every part is built, under the lock held by Initialize.
            s_activitySource = activitySource;
            s_tracerProvider = tracerProvider;
            s_loggerFactory = loggerFactory;
            s_logger = loggerFactory.CreateLogger(CategoryName);
        }

        private static void ConfigureExporter(AzureMonitorExporterOptions options, string connectionString)
        {
            options.ConnectionString = connectionString;

            // no client side sampling, everything is sent
            options.SamplingRatio = 1.0F;
            options.TracesPerSecond = null;
            options.EnableTraceBasedLogsSampler = false;

            // no live metrics, performance counters or standard metrics
            options.EnableLiveMetrics = false;
            options.EnablePerformanceCounters = false;
            options.EnableStandardMetrics = false;

            // pending telemetry is kept on disk
            options.StorageDirectory = Path.Combine(NanoFrameworkDirectory, "telemetry-vs");

            // short retry options so that sending never holds up the host
            options.Retry.MaxRetries = 1;
            options.Retry.NetworkTimeout = TimeSpan.FromSeconds(10);
        }

        private static void SetEnvironmentVariableIfUnset(string name, string value)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
            {
                Environment.SetEnvironmentVariable(name, value);
            }
        }

        /// <summary>
        /// Custom event record. The microsoft.custom_event.name attribute is what the server side uses to name customEvents
        /// records coming from this producer.
        /// </summary>
        internal sealed class TelemetryEventState : IReadOnlyList<KeyValuePair<string, object>>
        {
            private readonly List<KeyValuePair<string, object>> _attributes;

            public TelemetryEventState(string name, IEnumerable<KeyValuePair<string, object>> attributes)
            {
                Name = name;
                // The name pair always comes first, so it is present even with no attributes.
                _attributes = new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>(CustomEventNameAttribute, name),
                };

                if (attributes != null)
                {
                    foreach (KeyValuePair<string, object> attribute in attributes)
                    {
                        // Pairs with an empty key or a null value are dropped. Duplicates,
                        // including a second custom event name pair, are kept in order.
                        if (!string.IsNullOrEmpty(attribute.Key) && attribute.Value != null)
                        {
                            _attributes.Add(attribute);
                        }
                    }
                }
            }

            public string Name { get; }

            public int Count => _attributes.Count;

            public KeyValuePair<string, object> this[int index] => _attributes[index];

            public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _attributes.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            public override string ToString() => Name;
        }

        private sealed class CommonAttributesActivityProcessor : BaseProcessor<Activity>
        {
            private readonly KeyValuePair<string, object>[] _attributes;

            public CommonAttributesActivityProcessor(KeyValuePair<string, object>[] attributes)
            {
                _attributes = attributes;
            }

            public override void OnStart(Activity data)
            {
                foreach (KeyValuePair<string, object> attribute in _attributes)
                {
                    data.SetTag(attribute.Key, attribute.Value);
                }
            }
        }

        private sealed class CommonAttributesLogProcessor : BaseProcessor<LogRecord>
        {
            private readonly KeyValuePair<string, object>[] _attributes;

            public CommonAttributesLogProcessor(KeyValuePair<string, object>[] attributes)
            {
                _attributes = attributes;
            }

            public override void OnEnd(LogRecord data)
            {
                // Attributes is replaced, not changed in place: the existing pairs are copied,
                // then the common ones appended. A key present in both stays twice in the list.
                List<KeyValuePair<string, object>> attributes = new List<KeyValuePair<string, object>>(
                    data.Attributes ?? Array.Empty<KeyValuePair<string, object>>());
                attributes.AddRange(_attributes);
                data.Attributes = attributes;
            }
        }
    }
}
