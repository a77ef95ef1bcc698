// Stand-in for Visual Studio's Microsoft.VisualStudio.Shell.ThreadHelper and TelemetryExtensions.FileAndForget: the
// UI (main) thread of Visual Studio, run here as a dedicated thread started on first use, with a
// SynchronizationContext that runs the posted work in order on it, under a real JoinableTaskContext.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// The UI thread of Visual Studio and its JoinableTaskFactory.
    /// </summary>
    public static class ThreadHelper
    {
        private static readonly Lazy<JoinableTaskContext> s_context = new Lazy<JoinableTaskContext>(UIThread.Start);

        /// <summary>Gets the JoinableTaskContext whose main thread is the UI thread.</summary>
        public static JoinableTaskContext JoinableTaskContext => s_context.Value;

        /// <summary>Gets the JoinableTaskFactory of the UI thread.</summary>
        public static JoinableTaskFactory JoinableTaskFactory => JoinableTaskContext.Factory;

        /// <summary>Throws when called off the UI thread.</summary>
        public static void ThrowIfNotOnUIThread(string callerMemberName = "")
        {
            if (!JoinableTaskContext.IsOnMainThread)
            {
                throw new InvalidOperationException($"{callerMemberName} must be called on the UI thread.");
            }
        }

        /// <summary>Throws when called on the UI thread.</summary>
        public static void ThrowIfOnUIThread(string callerMemberName = "")
        {
            if (JoinableTaskContext.IsOnMainThread)
            {
                throw new InvalidOperationException($"{callerMemberName} must not be called on the UI thread.");
            }
        }

        /// <summary>
        /// The UI thread: runs the work posted to its SynchronizationContext, in order.
        /// </summary>
        private sealed class UIThread : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
            private Thread _thread;

            public static JoinableTaskContext Start()
            {
                UIThread context = new UIThread();
                context._thread = new Thread(context.Run) { IsBackground = true, Name = "Visual Studio UI thread" };
                context._thread.Start();
                return new JoinableTaskContext(context._thread, context);
            }

            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _thread)
                {
                    d(state);
                    return;
                }

                ExceptionDispatchInfo error = null;
                using ManualResetEventSlim done = new ManualResetEventSlim();
                Post(
                    _ =>
                    {
                        try
                        {
                            d(state);
                        }
                        catch (Exception ex)
                        {
                            error = ExceptionDispatchInfo.Capture(ex);
                        }

                        done.Set();
                    },
                    null);
                done.Wait();
                error?.Throw();
            }

            public override SynchronizationContext CreateCopy() => this;

            private void Run()
            {
                SetSynchronizationContext(this);
                foreach ((SendOrPostCallback callback, object state) in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Unhandled exception on the UI thread: {ex}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fire-and-forget of joinable tasks, reporting their faults.
    /// </summary>
    public static class TelemetryExtensions
    {
        /// <summary>Lets the task run on its own; a fault is reported under <paramref name="faultEventName"/>.</summary>
        public static void FileAndForget(this JoinableTask joinableTask, string faultEventName)
        {
            _ = joinableTask.Task.ContinueWith(
                t => Console.Error.WriteLine($"Fault {faultEventName}: {t.Exception.InnerException}"),
                CancellationToken.None,
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted,
                System.Threading.Tasks.TaskScheduler.Default);
        }
    }
}
