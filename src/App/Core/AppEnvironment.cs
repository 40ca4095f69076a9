using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Pipeline;
using TelneRex.Code.ServiceHostInterface;

namespace App.Core
{
    /// <summary>
    /// The core's shared state: the host's language, the tracked background tasks, the delays that
    /// a shutdown may end early, the debug log and the licensed limits.
    /// </summary>
    internal static class AppEnvironment
    {
        private static readonly List<Task> tasks = new List<Task>();

        private static readonly List<SemaphoreSlim> delays = new List<SemaphoreSlim>();

        internal static int LanguageId { get; set; } = 2;

        internal static CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;

        /// <summary>
        /// The debug log, written only while the data directory holds
        /// BackgroundLogWriter.DebugFlagFileName; null otherwise.
        /// </summary>
        internal static BackgroundLogWriter DebugLog { get; private set; }

        /// <summary>
        /// The limits of the loaded licence; without a loaded licence every feature is absent.
        /// </summary>
        internal static LicenseLimits CurrentLimits
        {
            get
            {
                LicenseFeatures features = Bootstrap.License?.Features;
                return new LicenseLimits(features != null && features.AllowRemote, features != null && features.AllowArchive);
            }
        }

        internal static void Initialize(string dataDirectory)
        {
            DebugLog?.Dispose();
            DebugLog = File.Exists(Path.Combine(dataDirectory, BackgroundLogWriter.DebugFlagFileName))
                ? new BackgroundLogWriter(Path.Combine(dataDirectory, "debug.log"))
                : null;
        }

        /// <summary>
        /// Ends the delays still waiting, waits for the tracked tasks and closes the debug log.
        /// </summary>
        internal static void Shutdown()
        {
            lock (delays)
                foreach (SemaphoreSlim delay in delays)
                    delay.Release();
            Task[] pending;
            lock (tasks)
                pending = tasks.ToArray();
            Task.WaitAll(pending);
            DebugLog?.Dispose();
            DebugLog = null;
        }

        /// <summary>
        /// Throws LicenseException unless a licence is loaded and valid.
        /// </summary>
        internal static void Observe(object context)
        {
            if (Bootstrap.License == null || Bootstrap.License.License.IsExpired)
                throw new LicenseException("The licence is not valid.");
        }

        internal static long Timestamp()
        {
            return Stopwatch.GetTimestamp();
        }

        internal static void Track(Task task)
        {
            lock (tasks)
            {
                tasks.RemoveAll(t => t.IsCompleted);
                tasks.Add(task);
            }
        }

        /// <summary>
        /// Tracks a task whose faults are handled by TaskRunner rather than left unobserved.
        /// </summary>
        internal static void TrackHandled(Task task)
        {
            Track(TaskRunner.RunAsync(() => task));
        }

        internal static void AddDelay(SemaphoreSlim delay)
        {
            lock (delays)
                delays.Add(delay);
        }

        internal static void RemoveDelay(SemaphoreSlim delay)
        {
            lock (delays)
                delays.Remove(delay);
        }

        /// <summary>
        /// Removes the sessions that were invalidated from the session table.
        /// </summary>
        internal static Task RemoveInvalidatedSessions(IHttpRequest request, bool flag)
        {
            lock (SessionHandler.Sessions)
                foreach (string id in SessionHandler.Sessions.Where(s => s.Value.IsAborted).Select(s => s.Key).ToList())
                    SessionHandler.Sessions.Remove(id);
            return Task.CompletedTask;
        }
    }

    internal class LicenseLimits
    {
        public LicenseLimits(bool liveAnyDatapointUpdate, bool eventCounts)
        {
            xj = liveAnyDatapointUpdate;
            xl = eventCounts;
        }

        /// <summary>LIVE_ANY_DP_UPDATE: datapoint views may be subscribed.</summary>
        public bool xj { get; }

        /// <summary>The partitions' event counts are reported with a subscription.</summary>
        public bool xl { get; }
    }
}
