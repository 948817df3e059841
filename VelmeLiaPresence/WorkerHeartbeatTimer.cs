/*
 * Posts a JSON heartbeat to the server's worker-heartbeat endpoint on a self-rearming one-shot
 * timer, carrying a lifecycle state and the PowerHistoryCache snapshot. Lifecycle changes come
 * from a System-log watcher for shutdown and cancellation events, from a named global event
 * signalled on resume, and from a sleep-counter check on each tick. Each change bumps
 * lifecycleGeneration, aborts any in-flight request and fires the timer at once. requestSync
 * guards these transitions and the publication of activeRequest, while inFlight keeps ticks from
 * overlapping. Normal cadence is the interval with ±5% jitter, failures back off exponentially,
 * and shutdown state is resent every 2 s.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace VelmeLia {
    // A small, non-reentrant heartbeat loop.
    public sealed class WorkerHeartbeatTimer : IDisposable {
        [DllImport("kernel32.dll")] private static extern void QueryInterruptTime(out ulong time);
        [DllImport("kernel32.dll")] private static extern bool QueryUnbiasedInterruptTime(out ulong time);
        private static ulong ReadSleepBias() {
            try {
                ulong elapsed; QueryInterruptTime(out elapsed);
                ulong active; return QueryUnbiasedInterruptTime(out active) && elapsed >= active ? elapsed - active : 0UL;
            } catch (EntryPointNotFoundException) { return 0UL; }
        }

        public WorkerHeartbeatTimer(string serverUrl, string clientToken, string deviceId, string deviceIdentity, string computerName, string clientVersion, int intervalSeconds) {
            // Trailing slashes are trimmed so the path never doubles a slash.
            endpoint = serverUrl.TrimEnd('/') + "/api/client/worker-heartbeat";
            this.clientToken = clientToken;
            this.deviceId = deviceId;
            this.deviceIdentity = deviceIdentity;
            this.computerName = computerName;
            this.clientVersion = clientVersion;
            // The interval is clamped to 1 through 150 seconds.
            this.intervalSeconds = Math.Max(1, Math.Min(150, intervalSeconds));
            // Seeding from the device id's hash gives devices with different ids differing jitter
            // sequences.
            random = new Random(deviceId.GetHashCode());
            requestSync = new object();
            timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
            sleepBias = ReadSleepBias();
            try {
                EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                // Inherited rules are dropped, so only the three identities added below get
                // access: LocalSystem, Administrators and the current user.
                security.SetAccessRuleProtection(true, false);
                SecurityIdentifier[] identities = {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    WindowsIdentity.GetCurrent().User
                };
                foreach (SecurityIdentifier identity in identities)
                    security.AddAccessRule(new EventWaitHandleAccessRule(identity, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                bool createdNew;
                // The name uses the trimmed, lower-cased device id, so ids differing only in case
                // or surrounding spaces share one event in the global namespace. AutoReset
                // releases one wait per signal.
                resumeSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\VelmeLia.PowerResume." + deviceId.Trim().ToLowerInvariant(), out createdNew, security);
                // Each signal runs ObserveResume(true) on a thread-pool thread, and the wait stays
                // registered. If setup fails, the error is swallowed and resumes are then detected
                // only by the sleep-counter check in Tick.
                resumeWait = ThreadPool.RegisterWaitForSingleObject(resumeSignal, (state, timedOut) => ObserveResume(true), null, Timeout.Infinite, false);
            } catch { }
            try {
                // The query admits only the events that HandlePowerEvent acts on: Kernel-General
                // 13 and User32 1074, 1075 and 1073.
                shutdownWatcher = new EventLogWatcher(new EventLogQuery("System", PathType.LogName,
                    "*[System[(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13) or " +
                    "((Provider[@Name='User32'] or Provider[@Name='USER32'] or Provider[@Name='Microsoft-Windows-User32']) and " +
                    "(EventID=1074 or EventID=1075 or EventID=1073))]]"));
                shutdownWatcher.EventRecordWritten += OnShutdownEvent;
                shutdownWatcher.Enabled = true;
            } catch {
                // On failure the watcher is left null, which makes ShutdownNotificationsActive
                // false.
                if (shutdownWatcher != null) shutdownWatcher.Dispose();
                shutdownWatcher = null;
            }
            // The first heartbeat is sent immediately, and the history backfill starts alongside
            // it.
            timer.Change(0, Timeout.Infinite);
            PowerHistoryCache.RefreshAsync();
        }
        public bool ShutdownNotificationsActive { get { return shutdownWatcher != null; } }

        private void OnShutdownEvent(object sender, EventRecordWrittenEventArgs args) {
            if (args.EventException != null || args.EventRecord == null) return;
            using (EventRecord record = args.EventRecord) {
                lock (requestSync) {
                    // Events created before the last resume are treated as stale. Returning here
                    // also skips TryObserve, so they never reach the history cache.
                    if (record.TimeCreated.HasValue && record.TimeCreated.Value.ToUniversalTime() < lastResumeUtc) return;
                    // Persistent EventRecordIds prevent a slow callback from replaying older facts
                    // after a faster newer event.
                    HandlePowerEvent(record.ProviderName, record.Id, record.RecordId ?? 0L);
                }
                // This runs after requestSync is released and records the event whether or not
                // HandlePowerEvent changed the lifecycle.
                PowerHistoryCache.TryObserve(record);
            }
        }

        private void ObserveResume(bool signalled) {
            lock (requestSync) {
                if (Thread.VolatileRead(ref disposed) != 0) return;
                ulong currentBias = ReadSleepBias();
                bool observed = currentBias > sleepBias && currentBias - sleepBias > 1_000_000UL;
                sleepBias = currentBias;
                // The sleep counter alone is enough. A signal without a counter jump counts only
                // while shutting down, or at least 5 s after the last resume, so duplicate signals
                // are absorbed.
                if (!observed && (!signalled || (shuttingDown == 0 && (DateTime.UtcNow - lastResumeUtc).TotalSeconds < 5.0))) return;
                lastResumeUtc = DateTime.UtcNow;
                // Resetting startupAcknowledged makes the next heartbeat report "started";
                // resetting failureCount restarts the backoff.
                shuttingDown = 0; cancellationPending = 0; startupAcknowledged = 0; failureCount = 0;
                Interlocked.Increment(ref lifecycleGeneration);
                // Aborting prevents a request built from the old state from finishing; its finally
                // sees the generation change and reposts at once.
                if (activeRequest != null) { try { activeRequest.Abort(); } catch { } }
                try { timer.Change(0, Timeout.Infinite); }
                catch (ObjectDisposedException) { }
                PowerHistoryCache.RefreshAsync();
            }
        }

        private void HandlePowerEvent(string provider, int eventId, long recordId) {
            // The User32 match ignores case. The Kernel-General comparison is ordinal and
            // case-sensitive.
            bool userProvider = string.Equals(provider, "User32", StringComparison.OrdinalIgnoreCase) || string.Equals(provider, "Microsoft-Windows-User32", StringComparison.OrdinalIgnoreCase);
            bool intent = provider == "Microsoft-Windows-Kernel-General" && eventId == 13;
            bool shutdown = intent || (userProvider && eventId == 1074);
            bool cancellation = userProvider && (eventId == 1075 || eventId == 1073);
            if (!shutdown && !cancellation) return;
            lock (requestSync) {
                // Events whose record id is not above the last handled one are dropped. A missing
                // RecordId becomes 0, which never exceeds the initial 0, so such events are never
                // acted on.
                if (recordId <= lastPowerEventId || Thread.VolatileRead(ref disposed) != 0) return;
                lastPowerEventId = recordId;
                if (shutdown) ReportShutdown(); else CancelShutdown();
            }
        }

        private void ReportShutdown() {
            lock (requestSync) {
                // Repeated shutdown events while already shutting down do nothing, so they do not
                // bump the generation.
                if (Thread.VolatileRead(ref disposed) != 0 || shuttingDown != 0) return;
                // Rebasing the counter here means only sleep after the shutdown intent can count
                // as a resume.
                sleepBias = ReadSleepBias();
                Thread.VolatileWrite(ref shuttingDown, 1);
                Thread.VolatileWrite(ref cancellationPending, 0);
                Interlocked.Increment(ref lifecycleGeneration);
                if (activeRequest != null) { try { activeRequest.Abort(); } catch { } }
            }
            try {
                timer.Change(0, Timeout.Infinite);
            } catch (ObjectDisposedException) { }
        }

        private void CancelShutdown() {
            // The cancellation is recorded in history before the state check, even when no
            // shutdown is pending.
            PowerHistoryCache.Cancel();
            lock (requestSync) {
                // A cancellation changes the lifecycle only while shutting down.
                if (Thread.VolatileRead(ref disposed) != 0 || shuttingDown == 0) return;
                Thread.VolatileWrite(ref shuttingDown, 0);
                Thread.VolatileWrite(ref cancellationPending, 1);
                Interlocked.Increment(ref lifecycleGeneration);
                if (activeRequest != null) { try { activeRequest.Abort(); } catch { } }
            }
            try {
                timer.Change(0, Timeout.Infinite);
            } catch (ObjectDisposedException) { }
        }

        private static string JsonString(string value) {
            // Null becomes empty content, so the JSON field is "".
            if (value == null) return "";
            StringBuilder builder = new StringBuilder(value.Length + 8);
            foreach (char character in value) {
                switch (character) {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < 32) builder.Append("\\u").Append(((int)character).ToString("x4"));
                        else builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        private int NextDelaySeconds(bool succeeded) {
            // While shutting down, the heartbeat resends every 2 s whatever the result.
            if (Thread.VolatileRead(ref shuttingDown) != 0) return 2;
            if (succeeded) {
                failureCount = 0;
                // With a 60 s interval, jitter is 3, so the next delay is 57 to 63 s. Math.Next's
                // upper bound is exclusive, hence the +1.
                int jitter = Math.Max(1, (int)Math.Round(intervalSeconds * 0.05));
                int interval = Math.Max(1, intervalSeconds + random.Next(-jitter, jitter + 1));
                // A configured 52 s gives jitter 3, so a 49 to 55 s range, clamped to 50 to 55.
                if (intervalSeconds >= 50 && intervalSeconds <= 55) {
                    return Math.Max(50, Math.Min(55, interval));
                }
                return interval;
            }
            failureCount = Math.Min(8, failureCount + 1);
            int exponent = Math.Min(7, failureCount - 1);
            // The baseline doubles from 5 s: 5, 10, 20, 40, 80, then 150 once 160 exceeds the cap.
            // Each baseline is spread by ±20%, so the first failure waits 4 to 6 s and the sixth
            // waits 120 to 150 s.
            int baseline = Math.Min(150, 5 * (1 << exponent));
            // Retry soon enough to avoid a long state gap without synchronizing a fleet.
            int minimum = Math.Max(1, (int)Math.Round(baseline * 0.8));
            int maximum = Math.Max(minimum, Math.Min(150, (int)Math.Round(baseline * 1.2)));
            return random.Next(minimum, maximum + 1);
        }

        private void ScheduleNext(bool succeeded) {
            // After Dispose nothing is rearmed; a racing Change on a disposed timer is caught.
            if (Thread.VolatileRead(ref disposed) != 0) return;
            try { timer.Change(NextDelaySeconds(succeeded) * 1000, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private void Tick(object state) {
            if (Thread.VolatileRead(ref disposed) != 0) return;
            // The resume check runs before the inFlight gate, so a tick that finds a request
            // running still detects a sleep.
            ObserveResume(false);
            if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0) return;
            bool succeeded = false;
            // The generation is captured before building the payload and compared again before
            // sending and after the response.
            int generation = Thread.VolatileRead(ref lifecycleGeneration);
            bool active = Thread.VolatileRead(ref shuttingDown) == 0;
            bool cancelling = active && Thread.VolatileRead(ref cancellationPending) != 0;
            try {
                // "started" is reported until a 2xx reply is received in the active state, and
                // "running" after that.
                string lifecycle = active ? (cancelling ? "shutdown_cancelled" : (Thread.VolatileRead(ref startupAcknowledged) == 0 ? "started" : "running"))
                    : "shutting_down";
                // The snapshot is already JSON, so it is inserted unescaped; the two free-text
                // fields go through JsonString.
                byte[] payload = Encoding.UTF8.GetBytes("{\"computerName\":\"" + JsonString(computerName) + "\",\"clientVersion\":\"" + JsonString(clientVersion) + "\",\"channel\":\"system_worker\",\"lifecycle\":\"" + lifecycle + "\",\"powerHistory\":" + PowerHistoryCache.Snapshot + "}");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                lock (requestSync) {
                    // Dispose() can win after Tick checked disposed but before GetRequestStream.
                    // Publish the request under the same lock and re-check immediately so that
                    // Dispose() can abort it.
                    if (Thread.VolatileRead(ref disposed) != 0) { try { request.Abort(); } catch { } return; }
                    // If the state changed since the capture, this send is dropped, and the
                    // finally block sees the mismatch and fires the timer at once.
                    if (generation != Thread.VolatileRead(ref lifecycleGeneration)) return;
                    activeRequest = request;
                }
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                // Shutdown-state requests use 1500 ms timeouts, and all other requests use 30 s.
                request.Timeout = active ? 30000 : 1500;
                request.ReadWriteTimeout = active ? 30000 : 1500;
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + clientToken;
                request.Headers["X-VelmeLia-Device-ID"] = deviceId;
                if (!string.IsNullOrWhiteSpace(deviceIdentity)) {
                    request.Headers["X-VelmeLia-Device-Identity"] = deviceIdentity;
                }
                request.ContentLength = payload.Length;
                using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    int code = (int)response.StatusCode;
                    succeeded = code >= 200 && code < 300;
                    lock (requestSync) {
                        // The acknowledgement counts only for an active state whose generation is
                        // unchanged, so a successful "shutting_down" post acknowledges nothing.
                        if (succeeded && active && generation == lifecycleGeneration) {
                            Interlocked.Exchange(ref startupAcknowledged, 1);
                            if (cancelling) {
                                // Clear only this acknowledged cancellation.
                                Thread.VolatileWrite(ref cancellationPending, 0);
                            }
                        }
                    }
                }
            } catch (WebException error) { if (error.Response != null) error.Response.Dispose(); succeeded = false; }
            catch { succeeded = false; }
            finally {
                lock (requestSync) {
                    activeRequest = null;
                    Interlocked.Exchange(ref inFlight, 0);
                    // A newer ReportShutdown may have advanced the generation while this request
                    // was in flight even if it did not abort us. Force an urgent resend rather than
                    // waiting for the ordinary running cadence to rediscover the retained facts.
                    if (generation != Thread.VolatileRead(ref lifecycleGeneration) && Thread.VolatileRead(ref disposed) == 0) {
                        try { timer.Change(0, Timeout.Infinite); }
                        catch (ObjectDisposedException) { }
                    }
                    else ScheduleNext(succeeded);
                }
            }
        }

        public void Dispose() {
            // Interlocked.Exchange lets exactly one call run the teardown.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            if (resumeWait != null) resumeWait.Unregister(null);
            if (resumeSignal != null) resumeSignal.Dispose();
            if (shutdownWatcher != null) { shutdownWatcher.EventRecordWritten -= OnShutdownEvent; shutdownWatcher.Dispose(); }
            ManualResetEvent completed = new ManualResetEvent(false);
            bool timerStopped = false;
            // Dispose(WaitHandle) returns true and later signals completed once running callbacks
            // finish; it returns false if the timer was already disposed.
            try { timerStopped = timer.Dispose(completed); } catch { }
            HttpWebRequest request;
            lock (requestSync) {
                request = activeRequest;
                if (request != null) {
                    // Aborting unblocks a tick waiting on the network so that it finishes sooner.
                    try { request.Abort(); } catch { }
                }
            }
            bool completedToZero = !timerStopped;
            if (timerStopped) {
                // The 35 s wait covers the 30 s request timeout of an active tick.
                try { completedToZero = completed.WaitOne(35000); } catch { }
            }
            // If timer completion is not proven, leak this event rather than dispose it
            // while the timer may still signal it.
            if (completedToZero) completed.Dispose();
        }

        private readonly string endpoint;
        private readonly string clientToken;
        private readonly string deviceId;
        private readonly string deviceIdentity;
        private readonly string computerName;
        private readonly string clientVersion;
        private readonly int intervalSeconds;
        private readonly Random random;
        private readonly Timer timer;
        private readonly object requestSync;
        /// <summary>
        /// Set to 1 after an acknowledged active heartbeat, and cleared again on each resume.
        /// </summary>
        private int startupAcknowledged;
        private int cancellationPending;
        private int inFlight;
        private int failureCount;
        private int disposed;
        private int shuttingDown;
        private int lifecycleGeneration;
        /// <summary>
        /// Highest event-log record id acted on; older or equal ids are ignored.
        /// </summary>
        private long lastPowerEventId;
        private EventLogWatcher shutdownWatcher;
        private HttpWebRequest activeRequest;
        private EventWaitHandle resumeSignal;
        private RegisteredWaitHandle resumeWait;
        private ulong sleepBias;
        /// <summary>
        /// MinValue lets every event pass the staleness check until the first resume, and lets the
        /// first signal pass the 5 s check.
        /// </summary>
        private DateTime lastResumeUtc = DateTime.MinValue;
    }
}
