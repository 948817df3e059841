/*
 * Watches Plug and Play device notifications and, once a burst of USB changes settles, runs a
 * configured command. It also posts authenticated JSON heartbeats to a server and keeps a summary
 * of power-related System log records that each heartbeat embeds. In the USB watcher, the native
 * callback only arms a timer under a shared lock, and the timer callback starts the process. The
 * heartbeat timer moves between started, running, shutting-down and shutdown-cancelled states,
 * driven by System log records, a named resume event and a sleep-time poll. Each state change
 * bumps a generation counter, so a request sent in the old state is aborted and a fresh heartbeat
 * goes out at once. PowerHistoryCache is static shared state: the heartbeat's log watcher and its
 * background log scans feed parsed PowerHistoryEvent items into it, and the JSON snapshot is
 * rebuilt under its lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelmeLia {
    // Reacts to USB Plug and Play notifications by starting a command. Bursts of
    // changes are coalesced within a five second window.
    public sealed class UsbDeviceNotificationWatcher : IDisposable {
        /// <summary>
        /// Held in a field so the delegate passed to native code stays reachable for as long as the
        /// registration exists.
        /// </summary>
        private readonly NotifyCallback callback;
        private readonly Timer timer;
        private readonly string executable;
        private readonly string arguments;
        private readonly object sync = new object();
        /// <summary>
        /// Registration handle from CM_Register_Notification. It is zeroed under the lock in
        /// Dispose, which makes IsActive report false from then on.
        /// </summary>
        private IntPtr notification;
        private Process child;
        private bool disposed;
        /// <summary>
        /// True from the first qualifying notification until Reconcile starts the process or fails.
        /// Further notifications in that time only move the timer.
        /// </summary>
        private bool pending;
        /// <summary>
        /// UTC time of the first notification in the current burst, which caps how far later
        /// notifications can push the timer back.
        /// </summary>
        private DateTime firstPending;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint NotifyCallback(IntPtr handle, IntPtr context, uint action, IntPtr data, uint size);

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Register_Notification(IntPtr filter, IntPtr context, NotifyCallback callback, out IntPtr handle);

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Unregister_Notification(IntPtr handle);

        public string LastError { get; private set; }
        public bool IsActive {
            // LastError is never cleared, so a single failed launch or callback exception leaves
            // the watcher inactive in this report even though it keeps working.
            get { lock (sync) return !disposed && notification != IntPtr.Zero && string.IsNullOrEmpty(LastError); }
        }

        public UsbDeviceNotificationWatcher(string executable, string arguments) {
            this.executable = executable;
            this.arguments = arguments;
            callback = OnNotification;
            timer = new Timer(Reconcile, null, Timeout.Infinite, Timeout.Infinite);
            // The filter buffer is zero-filled and then its first three 32-bit fields are written.
            // The buffer is freed in finally because the registration call is only handed the
            // pointer for the length of the call.
            IntPtr filter = Marshal.AllocHGlobal(416);
            try {
                Marshal.Copy(new byte[416], 0, filter, 416);
                Marshal.WriteInt32(filter, 0, 416);
                Marshal.WriteInt32(filter, 4, 2);
                Marshal.WriteInt32(filter, 8, 2);
                uint status = CM_Register_Notification(filter, IntPtr.Zero, callback, out notification);
                if (status != 0) throw new InvalidOperationException("CM_Register_Notification: " + status);
            } catch {
                // On failure the timer is released before the exception propagates. No handle was
                // registered, so there is nothing to unregister.
                timer.Dispose();
                throw;
            } finally {
                Marshal.FreeHGlobal(filter);
            }
        }

        /// <summary>
        /// Runs on a native thread. It always returns 0, and exceptions are caught and recorded in
        /// LastError so that none crosses back into native code.
        /// </summary>
        private uint OnNotification(IntPtr handle, IntPtr context, uint action, IntPtr data, uint size) {
            try {
                // Only action codes 7 through 9 pass. The payload must be non-null, at least 10
                // bytes long, and start with the 32-bit value 2.
                if (action < 7 || action > 9 || data == IntPtr.Zero || size < 10 || Marshal.ReadInt32(data) != 2) return 0;
                // Reads UTF-16 text starting 8 bytes into the payload, capped at 200 characters.
                // For example, size 100 gives (100 - 8) / 2 = 46 characters, and trailing NULs are
                // trimmed.
                string identifier = Marshal.PtrToStringUni(IntPtr.Add(data, 8), (int)Math.Min(200, (size - 8) / 2)).TrimEnd('\0');
                if (!identifier.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && !identifier.StartsWith("USBSTOR\\", StringComparison.OrdinalIgnoreCase)) return 0;
                lock (sync) {
                    if (disposed) return 0;
                    if (!pending) { pending = true; firstPending = DateTime.UtcNow; }
                    // The delay is 1500 ms, shortened so the timer fires no later than 5 s after
                    // the first notification. A notification 4000 ms into a burst gives min(1500,
                    // 1000) = 1000 ms. One at 6000 ms gives a negative value, clamped to 1 ms.
                    int delay = (int)Math.Max(1, Math.Min(1500, 5000 - (DateTime.UtcNow - firstPending).TotalMilliseconds));
                    timer.Change(delay, Timeout.Infinite);
                }
            } catch (Exception exception) { LastError = exception.GetType().Name; }
            return 0;
        }

        /// <summary>
        /// Timer callback. It runs at most one child process at a time and does nothing unless a
        /// burst is pending.
        /// </summary>
        private void Reconcile(object state) {
            lock (sync) {
                if (disposed || !pending) return;
                try {
                    // While the previous child is still running, the burst stays pending and the
                    // check repeats every second, so changes are not lost and processes do not
                    // overlap.
                    if (child != null && !child.HasExited) { timer.Change(1000, Timeout.Infinite); return; }
                    if (child != null) { child.Dispose(); child = null; }
                    child = Process.Start(new ProcessStartInfo(executable, arguments) {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    // Cleared only after a successful start. A failed start also clears it, so a
                    // bad executable path does not retry in a loop.
                    pending = false;
                } catch (Exception exception) { pending = false; LastError = exception.GetType().Name; }
            }
        }

        public void Dispose() {
            IntPtr handle;
            lock (sync) {
                if (disposed) return;
                disposed = true;
                pending = false;
                handle = notification;
                notification = IntPtr.Zero;
                // Disposing the timer under the lock, after setting disposed, means a Reconcile
                // that is already queued sees disposed and returns.
                timer.Dispose();
                // Only the Process object is released. The child itself keeps running.
                if (child != null) { child.Dispose(); child = null; }
            }
            // Unregistering happens after the lock is released. Any notification still delivered
            // finds disposed set and returns without touching the timer.
            if (handle != IntPtr.Zero) CM_Unregister_Notification(handle);
            // Keeps the callback delegate reachable at least until unregistration has returned.
            GC.KeepAlive(callback);
        }
    }

    /// <summary>
    /// Posts a heartbeat at a jittered interval, and reports shutdown, cancelled shutdown and
    /// resume from sleep at once. The timer is one-shot and re-armed after each request, and at
    /// most one request is in flight.
    /// </summary>
    public sealed class WorkerHeartbeatTimer : IDisposable {
        private readonly string endpoint;
        private readonly string clientToken;
        private readonly string deviceId;
        private readonly string deviceIdentity;
        private readonly string computerName;
        private readonly string clientVersion;
        private readonly int intervalSeconds;
        private readonly Random random;
        private readonly Timer timer;
        private readonly object requestSync = new object();
        /// <summary>
        /// 1 while Tick is sending a request. It is set with CompareExchange so that overlapping
        /// timer callbacks skip instead of sending twice.
        /// </summary>
        private int inFlight;
        private int failureCount;
        /// <summary>
        /// Int flags so they can be used with Interlocked and Volatile. Zero means false.
        /// </summary>
        private int disposed;
        private int shuttingDown;
        private int startupAcknowledged;
        private int cancellationPending;
        /// <summary>
        /// Incremented on every resume, shutdown or cancellation. A Tick that sees a different
        /// value than it started with discards its outcome and sends again at once.
        /// </summary>
        private int lifecycleGeneration;
        /// <summary>
        /// RecordId of the last System log record that was handled. Records at or below it are
        /// ignored, which also drops records without an id, because they map to 0.
        /// </summary>
        private long lastPowerEventId;
        private System.Diagnostics.Eventing.Reader.EventLogWatcher shutdownWatcher;
        /// <summary>
        /// The request currently being sent, kept so state changes and Dispose can abort it. It is
        /// only read and written under requestSync.
        /// </summary>
        private System.Net.HttpWebRequest activeRequest;
        // Interrupt time spent in sleep or hibernation, as of the last reading.
        private ulong sleepBias;
        [DllImport("kernel32.dll")]
        private static extern void QueryInterruptTime(out ulong time);
        [DllImport("kernel32.dll")]
        private static extern bool QueryUnbiasedInterruptTime(out ulong time);
        private static ulong ReadSleepBias() {
            // The difference between total and unbiased interrupt time is the time spent asleep.
            // If that subtraction would underflow, or the call fails, the result is 0.
            try { ulong total; QueryInterruptTime(out total); ulong unbiased; return QueryUnbiasedInterruptTime(out unbiased) && total >= unbiased ? total - unbiased : 0; }
            // Do not interpret "API unavailable" as power-cycle evidence.
            catch (EntryPointNotFoundException) { return 0; }
        }
        /// <summary>
        /// Named auto-reset event that another process can set. Each signal runs
        /// ObserveResume(true) on the thread pool.
        /// </summary>
        private EventWaitHandle resumeSignal;
        private RegisteredWaitHandle resumeWait;

        public bool ShutdownNotificationsActive { get { return shutdownWatcher != null; } }
        public WorkerHeartbeatTimer(string serverUrl, string clientToken, string deviceId, string deviceIdentity, string computerName, string clientVersion, int intervalSeconds) {
            endpoint = serverUrl.TrimEnd('/') + "/api/client/worker-heartbeat";
            this.clientToken = clientToken;
            this.deviceId = deviceId;
            this.deviceIdentity = deviceIdentity;
            this.computerName = computerName;
            this.clientVersion = clientVersion;
            // Clamped to 1 to 150 seconds. For example, 0 becomes 1 and 300 becomes 150.
            this.intervalSeconds = Math.Max(1, Math.Min(150, intervalSeconds));
            // Seeded from the device id, so the jitter sequence depends on that id rather than on
            // the clock.
            random = new Random(deviceId.GetHashCode());
            timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
            sleepBias = ReadSleepBias();
            // A named event lets other processes signal a resume.
            try {
                System.Security.AccessControl.EventWaitHandleSecurity security = new System.Security.AccessControl.EventWaitHandleSecurity();
                // Drops inherited rules, so only LocalSystem, Administrators and the current user
                // get access.
                security.SetAccessRuleProtection(true, false);
                System.Security.Principal.SecurityIdentifier[] principals = new System.Security.Principal.SecurityIdentifier[] {
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    System.Security.Principal.WindowsIdentity.GetCurrent().User};
                foreach (System.Security.Principal.SecurityIdentifier principal in principals) security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(principal, System.Security.AccessControl.EventWaitHandleRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                bool created;
                // The name uses the trimmed, lowercased device id, so callers that differ only in
                // case or surrounding spaces open the same event.
                resumeSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\VelmeLia.PowerResume." + deviceId.Trim().ToLowerInvariant(), out created, security);
                resumeWait = ThreadPool.RegisterWaitForSingleObject(resumeSignal, delegate(object state, bool timedOut) { ObserveResume(true); }, null, Timeout.Infinite, false);
            } catch (Exception) { }
            // Subscribe to shutdown and shutdown-cancel records in the System log.
            try {
                shutdownWatcher = new System.Diagnostics.Eventing.Reader.EventLogWatcher(new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName, "*[System[(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13) or ((Provider[@Name='User32'] or Provider[@Name='USER32'] or Provider[@Name='Microsoft-Windows-User32']) and (EventID=1074 or EventID=1075 or EventID=1073))]]"));
                shutdownWatcher.EventRecordWritten += OnShutdownEvent;
                shutdownWatcher.Enabled = true;
            } catch (Exception) {
                if (shutdownWatcher != null) shutdownWatcher.Dispose();
                shutdownWatcher = null;
            }
            // The first heartbeat goes out immediately with lifecycle "started".
            timer.Change(0, Timeout.Infinite);
            PowerHistoryCache.RefreshAsync();
        }

        private void OnShutdownEvent(object sender, System.Diagnostics.Eventing.Reader.EventRecordWrittenEventArgs args) {
            if (args.EventException != null || args.EventRecord == null) return;
            using (System.Diagnostics.Eventing.Reader.EventRecord record = args.EventRecord) {
                lock (requestSync) {
                    // Records written before the last resume are ignored.
                    if (record.TimeCreated != null && record.TimeCreated.Value.ToUniversalTime() < lastResumeUtc) return;
                    // A record without a RecordId is passed as 0, which HandlePowerEvent always
                    // rejects.
                    HandlePowerEvent(record.ProviderName, record.Id, record.RecordId.HasValue ? record.RecordId.Value : 0);
                }
                // Runs outside requestSync so parsing the record XML does not hold up heartbeat
                // state.
                PowerHistoryCache.TryObserve(record);
            }
        }

        private System.DateTime lastResumeUtc = System.DateTime.MinValue;
        // A growth of the sleep time by more than 100 ms counts as a resume.
        private void ObserveResume(bool signalled) {
            lock (requestSync) {
                if (System.Threading.Volatile.Read(ref disposed) != 0) return;
                ulong total = ReadSleepBias();
                // Sleep time is in 100 ns units, so 1000000 is the 100 ms threshold. The baseline
                // is updated on every call, so each check measures only the growth since the
                // previous call.
                bool powerCycle = total > sleepBias && total - sleepBias > 1000000; sleepBias = total;
                // A signalled resume without measured sleep is accepted unless it comes within 5 s
                // of the last resume while the worker is not shutting down. An unsignalled poll
                // from Tick counts only when sleep time grew.
                if (!powerCycle && (!signalled || System.Threading.Volatile.Read(ref shuttingDown) == 0 && (System.DateTime.UtcNow - lastResumeUtc).TotalSeconds < 5)) return;
                lastResumeUtc = System.DateTime.UtcNow;
                // A resume starts a new lifecycle: the next heartbeat reports "started" again and
                // the failure backoff resets.
                shuttingDown = 0; cancellationPending = 0; startupAcknowledged = 0; failureCount = 0;
                System.Threading.Interlocked.Increment(ref lifecycleGeneration);
                if (activeRequest != null) { try { activeRequest.Abort(); } catch { } }
                try { timer.Change(0, Timeout.Infinite); } catch (ObjectDisposedException) { }
                PowerHistoryCache.RefreshAsync();
            }
        }

        private void HandlePowerEvent(string provider, int eventId, long recordId) {
            // The user provider match ignores case, while the kernel provider comparison below is
            // case-sensitive.
            bool userProvider = String.Equals(provider, "User32", StringComparison.OrdinalIgnoreCase) || String.Equals(provider, "Microsoft-Windows-User32", StringComparison.OrdinalIgnoreCase);
            bool kernelShutdown = provider == "Microsoft-Windows-Kernel-General" && eventId == 13;
            if (!kernelShutdown && (!userProvider || (eventId != 1074 && eventId != 1075 && eventId != 1073))) return;
            lock (requestSync) {
                // Records not newer than the last one observed are ignored.
                if (recordId <= lastPowerEventId || System.Threading.Volatile.Read(ref disposed) != 0) return;
                lastPowerEventId = recordId;
                // Kernel-General 13 and User32 1074 mean shutdown. The other two User32 ids, 1073
                // and 1075, mean the shutdown was cancelled.
                if (kernelShutdown || eventId == 1074) ReportShutdown(); else CancelShutdown();
            }
        }

        private void ReportShutdown() {
            lock (requestSync) {
                // A second shutdown record while already shutting down changes nothing.
                if (System.Threading.Volatile.Read(ref disposed) != 0 || shuttingDown != 0) return;
                // Resets the sleep baseline so the next check measures only sleep that starts
                // after the shutdown record.
                sleepBias = ReadSleepBias();
                System.Threading.Volatile.Write(ref shuttingDown, 1); System.Threading.Volatile.Write(ref cancellationPending, 0); System.Threading.Interlocked.Increment(ref lifecycleGeneration);
                if (activeRequest != null) { try { activeRequest.Abort(); } catch { } }
            }
            try { timer.Change(0, Timeout.Infinite); } catch (ObjectDisposedException) { }
        }

        private void CancelShutdown() {
            // The power history records the cancellation even if no shutdown was being reported.
            PowerHistoryCache.Cancel();
            lock (requestSync) {
                // Only a shutdown in progress can be cancelled. The next heartbeat then reports
                // "shutdown_cancelled" until a successful request clears it.
                if (System.Threading.Volatile.Read(ref disposed) != 0 || shuttingDown == 0) return;
                System.Threading.Volatile.Write(ref shuttingDown, 0); System.Threading.Volatile.Write(ref cancellationPending, 1); System.Threading.Interlocked.Increment(ref lifecycleGeneration);
                if (activeRequest != null) { try { activeRequest.Abort(); } catch { } }
            }
            try { timer.Change(0, Timeout.Infinite); } catch (ObjectDisposedException) { }
        }

        private static string JsonString(string value) {
            // Null becomes an empty string, so the JSON field is "" rather than null.
            if (value == null) return "";
            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length + 8);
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
                    if (character < 0x20) builder.Append("\\u").Append(((int)character).ToString("x4"));
                    else builder.Append(character);
                    break;
                }
            }
            return builder.ToString();
        }

        private int NextDelaySeconds(bool succeeded) {
            // While shutting down, heartbeats repeat every 2 seconds whatever the outcome.
            if (System.Threading.Volatile.Read(ref shuttingDown) != 0) return 2;
            if (succeeded) {
                failureCount = 0;
                // Keep a 50-55 second cadence within that range.
                int jitter = Math.Max(1, (int)Math.Round(intervalSeconds * 0.05));
                // Jitter is 5% of the interval, at least 1 second. An interval of 60 gives jitter
                // 3 and a delay of 57 to 63 seconds, since the upper bound of Next is exclusive.
                int delay = Math.Max(1, intervalSeconds + random.Next(-jitter, jitter + 1));
                // For an interval of 52, jitter round(2.6) = 3 gives 49 to 55, which is clamped to
                // 50 to 55.
                if (intervalSeconds >= 50 && intervalSeconds <= 55) return Math.Max(50, Math.Min(55, delay));
                return delay;
            }
            failureCount = Math.Min(8, failureCount + 1);
            // failureCount tops out at 8 and the shift at 7, so 1 << backoff cannot grow without
            // bound.
            int backoff = Math.Min(7, failureCount - 1);
            // Exponential backoff from 5 seconds, capped at 150, with 20 percent jitter.
            int baseDelay = Math.Min(150, 5 * (1 << backoff));
            // For example, the first failure gives a base of 5 and a delay of 4 to 6 seconds. The
            // sixth failure gives 5 * 32 = 160, capped at 150, and a delay of 120 to 150 seconds.
            int minimum = Math.Max(1, (int)Math.Round(baseDelay * 0.8));
            int maximum = Math.Max(minimum, Math.Min(150, (int)Math.Round(baseDelay * 1.2)));
            return random.Next(minimum, maximum + 1);
        }

        private void ScheduleNext(bool succeeded) {
            // After Dispose the timer is never re-armed, and an ObjectDisposedException from a
            // race with Dispose is ignored.
            if (System.Threading.Volatile.Read(ref disposed) != 0) return;
            try { timer.Change(NextDelaySeconds(succeeded) * 1000, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private void Tick(object state) {
            if (System.Threading.Volatile.Read(ref disposed) != 0) return;
            // Polls the sleep time on every tick. If a resume is detected, the lifecycle
            // generation advances before this tick reads it.
            ObserveResume(false);
            if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0) return;
            bool succeeded = false;
            // Generation and state are captured once, so the body, the timeouts and the later
            // success handling all describe the same lifecycle state.
            int requestGeneration = System.Threading.Volatile.Read(ref lifecycleGeneration);
            bool shutdownHeartbeat = System.Threading.Volatile.Read(ref shuttingDown) != 0;
            bool cancellationHeartbeat = !shutdownHeartbeat && System.Threading.Volatile.Read(ref cancellationPending) != 0;
            try {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(
                    "{\"computerName\":\"" + JsonString(computerName) + "\",\"clientVersion\":\"" + JsonString(clientVersion) +
                    "\",\"channel\":\"system_worker\",\"lifecycle\":\""
                    + (shutdownHeartbeat ? "shutting_down" : cancellationHeartbeat ? "shutdown_cancelled" : Interlocked.CompareExchange(ref startupAcknowledged, 0, 0) == 0 ? "started" : "running") + "\""
                    + ",\"powerHistory\":" + PowerHistoryCache.Snapshot + "}");
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(endpoint);
                lock (requestSync) {
                    if (System.Threading.Volatile.Read(ref disposed) != 0) {
                        try { request.Abort(); } catch { }
                        return;
                    }
                    // If the state changed while the body was being built, nothing is sent. The
                    // finally block sees the changed generation and re-arms the timer at once.
                    if (requestGeneration != System.Threading.Volatile.Read(ref lifecycleGeneration)) return;
                    activeRequest = request;
                }
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                // Shutdown heartbeats get 1.5 s timeouts and all others 30 s.
                request.Timeout = shutdownHeartbeat ? 1500 : 30000;
                request.ReadWriteTimeout = shutdownHeartbeat ? 1500 : 30000;
                request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + clientToken;
                request.Headers["X-VelmeLia-Device-ID"] = deviceId;
                if (!String.IsNullOrWhiteSpace(deviceIdentity)) request.Headers["X-VelmeLia-Device-Identity"] = deviceIdentity;
                request.ContentLength = body.Length;
                using (System.IO.Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
                    int statusCode = (int)response.StatusCode;
                    succeeded = statusCode >= 200 && statusCode < 300;
                    // Success only counts for the generation it was sent in. Startup is not
                    // acknowledged by a shutdown heartbeat, and the cancellation flag is cleared
                    // only by the heartbeat that reported it.
                    lock (requestSync) if (succeeded && !shutdownHeartbeat && requestGeneration == lifecycleGeneration) { Interlocked.Exchange(ref startupAcknowledged, 1); if (cancellationHeartbeat) System.Threading.Volatile.Write(ref cancellationPending, 0); }
                }
            } catch (System.Net.WebException error) { if (error.Response != null) error.Response.Dispose(); succeeded = false; }
            catch { succeeded = false; }
            finally {
                // inFlight is cleared under the same lock that bumps the generation. If the
                // generation moved during the request, the next heartbeat is sent immediately
                // instead of being scheduled with backoff.
                lock (requestSync) { activeRequest = null; Interlocked.Exchange(ref inFlight, 0); if (requestGeneration != System.Threading.Volatile.Read(ref lifecycleGeneration) && System.Threading.Volatile.Read(ref disposed) == 0) { try { timer.Change(0, Timeout.Infinite); } catch (ObjectDisposedException) { } } else ScheduleNext(succeeded); }
            }
        }

        public void Dispose() {
            // Only the first call proceeds. Setting the flag first makes concurrent callbacks
            // return early.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            if (resumeWait != null) resumeWait.Unregister(null);
            if (resumeSignal != null) resumeSignal.Dispose();
            if (shutdownWatcher != null) { shutdownWatcher.EventRecordWritten -= OnShutdownEvent; shutdownWatcher.Dispose(); }
            ManualResetEvent callbackFinished = new ManualResetEvent(false);
            // A pending timer callback is responsible for signalling
            // callbackFinished. Do not dispose the event early.
            bool reportCompletion = false;
            // Timer.Dispose(WaitHandle) returns true when it will signal callbackFinished after
            // any running callback completes. False means nothing will signal it.
            try { reportCompletion = timer.Dispose(callbackFinished); } catch { }
            System.Net.HttpWebRequest request;
            // Aborting the request makes a Tick blocked in network I/O return quickly, so it can
            // finish.
            lock (requestSync) { request = activeRequest; if (request != null) { try { request.Abort(); } catch { } } }
            bool callbackFinishedForDispose = !reportCompletion;
            if (reportCompletion) {
                // Waits up to 35 s, longer than the 30 s request timeout. If the wait times out,
                // the event is left undisposed because the timer may still signal it.
                try { callbackFinishedForDispose = callbackFinished.WaitOne(35000); }
                catch { }
            }
            if (callbackFinishedForDispose) callbackFinished.Dispose();
        }
    }

    /// <summary>
    /// Parses one event record XML into a timestamp, event id and, for some records, a user name.
    /// </summary>
    public sealed class PowerHistoryEvent {
        public DateTime At;
        public int Kind; public string User = "";

        public static PowerHistoryEvent Parse(string text) {
            // Returns null for empty input, input over 32768 characters, missing or unparseable
            // fields, and provider and id pairs outside the accepted set. Malformed XML throws
            // from Load instead.
            if (String.IsNullOrEmpty(text) || text.Length > 32768) return null;
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 32768
            };
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument { XmlResolver = null };
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(text), settings)) xml.Load(reader);
            System.Xml.XmlNamespaceManager namespaces = new System.Xml.XmlNamespaceManager(xml.NameTable);
            namespaces.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
            System.Xml.XmlNode provider = xml.SelectSingleNode("/e:Event/e:System/e:Provider/@Name", namespaces);
            System.Xml.XmlNode eventIdNode = xml.SelectSingleNode("/e:Event/e:System/e:EventID", namespaces);
            System.Xml.XmlNode created = xml.SelectSingleNode("/e:Event/e:System/e:TimeCreated/@SystemTime", namespaces);
            int eventId;
            DateTime time;
            // The timestamp is read as UTC, both when it has no zone and when it carries an
            // offset.
            if (provider == null || eventIdNode == null || created == null || !Int32.TryParse(eventIdNode.InnerText, out eventId) || !DateTime.TryParse(created.InnerText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out time)) return null;
            string name = provider.InnerText;
            bool userProvider = String.Equals(name, "User32", StringComparison.OrdinalIgnoreCase) || String.Equals(name, "Microsoft-Windows-User32", StringComparison.OrdinalIgnoreCase);
            if (!userProvider || (eventId != 1074 && eventId != 1073 && eventId != 1075)) {
                // Apart from the User32 ids above, only Kernel-Boot 27, Kernel-General 13 and
                // Kernel-Power 41 and 42 are kept. These provider names are compared
                // case-sensitively.
                if (!(name == "Microsoft-Windows-Kernel-Boot" && eventId == 27) &&
                    !(name == "Microsoft-Windows-Kernel-General" && eventId == 13) &&
                    !(name == "Microsoft-Windows-Kernel-Power" && (eventId == 41 || eventId == 42))) return null;
            }
            // Event 42 counts only with TargetState 6.
            System.Xml.XmlNode parameter;
            if (eventId == 42 && ((parameter = xml.SelectSingleNode("/e:Event/e:EventData/e:Data[@Name='TargetState']", namespaces)) == null || parameter.InnerText != "6")) return null;
            // Kind is the raw event id.
            PowerHistoryEvent item = new PowerHistoryEvent { Kind = eventId, At = time };
            System.Xml.XmlNode userNode;
            if (eventId == 1074 && (userNode = xml.SelectSingleNode("/e:Event/e:EventData/e:Data[@Name='param7']", namespaces)) != null) {
                // The user name is taken only from the param7 field of 1074 records. It is trimmed
                // and kept if it has 1 to 256 characters and no control characters; otherwise User
                // stays empty.
                string value = userNode.InnerText.Trim(); bool safe = value.Length > 0 && value.Length <= 256;
                foreach (char character in value) if (Char.IsControl(character)) safe = false;
                if (safe) item.User = value;
            }
            return item;
        }
    }

    // Keeps a JSON summary of power events from the System log.
    public static class PowerHistoryCache {
        private static readonly object Sync = new object();
        /// <summary>
        /// Shared by every caller in the process. It is read and changed only while holding Sync,
        /// and the snapshot is rebuilt in the same critical section.
        /// </summary>
        private static readonly PowerHistoryEvidence Evidence = new PowerHistoryEvidence();
        /// <summary>
        /// 1 while a background refresh runs, so overlapping calls do not start a second scan.
        /// </summary>
        private static int refreshing;
        private static string snapshot = "{}";
        public static string Snapshot { get { return System.Threading.Volatile.Read(ref snapshot); } }

        public static void Cancel() {
            lock (Sync) {
                // Records the cancellation at the current UTC time and publishes a new snapshot.
                Evidence.Cancel(DateTime.UtcNow);
                snapshot = Evidence.ToJson();
            }
        }

        public static void TryObserve(System.Diagnostics.Eventing.Reader.EventRecord record) {
            // Exceptions from reading or parsing the record are swallowed, so a bad record cannot
            // break the event watcher callback.
            try { ObserveXml(record.ToXml()); } catch { }
        }

        /// <summary>
        /// Records that parse to null are dropped without taking the lock.
        /// </summary>
        public static void ObserveXml(string xml) {
            PowerHistoryEvent observed = PowerHistoryEvent.Parse(xml);
            if (observed == null) return;
            lock (Sync) {
                Evidence.Observe(observed);
                snapshot = Evidence.ToJson();
            }
        }
        public static void RefreshAsync() {
            // If a scan is already running, the call returns at once without queuing another.
            if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            new System.Threading.Thread(delegate() {
                try {
                    List<PowerHistoryEvent> events = new List<PowerHistoryEvent>();
                    // Reads the System log newest first, with the same provider and id filter that
                    // Parse accepts.
                    System.Diagnostics.Eventing.Reader.EventLogQuery query = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName, "*[System[(Provider[@Name='Microsoft-Windows-Kernel-Boot'] and EventID=27) or (Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13) or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41 or EventID=42)) or ((Provider[@Name='User32'] or Provider[@Name='USER32'] or Provider[@Name='Microsoft-Windows-User32']) and (EventID=1074 or EventID=1075 or EventID=1073))]]"){ ReverseDirection = true };
                    System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Stop at whichever comes first: a bounded record count or wall time.
                    using (System.Diagnostics.Eventing.Reader.EventLogReader reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                        for (int index = 0; index < 128 && stopwatch.ElapsedMilliseconds < 2000; index++) {
                            using (System.Diagnostics.Eventing.Reader.EventRecord record = reader.ReadEvent(TimeSpan.FromMilliseconds(100))) {
                                if (record == null) break;
                                PowerHistoryEvent item = PowerHistoryEvent.Parse(record.ToXml()); if (item != null) events.Add(item);
                            }
                        }
                    // The scan reads newest first, so the list is re-sorted oldest first before it
                    // is fed to Evidence.
                    events.Sort(delegate(PowerHistoryEvent left, PowerHistoryEvent right) { return left.At.CompareTo(right.At); });
                    // All records found by one scan are applied under a single lock, so readers
                    // never see a partial batch.
                    lock (Sync) { foreach (PowerHistoryEvent item in events) Evidence.Observe(item); snapshot = Evidence.ToJson(); }
                } catch { } finally { Interlocked.Exchange(ref refreshing, 0); }
            }) { IsBackground = true, Name = "VelmeLia power history" }.Start();
        }
    }
}
