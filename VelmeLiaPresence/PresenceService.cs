using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VelmeLia
{
    public sealed class ShutdownIntent
    {
        private readonly object sync = new object();
        private DateTime boundary = DateTime.UtcNow;
        private long lastRecord;
        private bool requested;

        public void Observe(int id, long record, DateTime at)
        {
            if (id != 1074 && id != 1075 && id != 1073) return;
            lock (sync)
            {
                // Repeated SCM starts and scheduled checks can deliver same-batch events after
                // a request has closed. They must not override a later immediate-start decision.
                if (at < boundary || record <= lastRecord) return;
                lastRecord = record;
                requested = id == 1074;
            }
        }

        public bool Requested
        {
            get { lock (sync) return requested; }
        }

        public void SessionRequest(bool value)
        {
            lock (sync)
            {
                requested = value;
                boundary = DateTime.UtcNow;
            }
        }

        public void Resumed()
        {
            lock (sync)
            {
                requested = false;
                boundary = DateTime.UtcNow;
            }
        }
    }

    public sealed class PresenceService
    {
        public const string Name = "VelmeLiaPresence";
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRIRIO", "Client");
        private static readonly ServiceMainCallback MainCallback = ServiceMain;
        private static readonly HandlerCallback ControlCallback = Control;
        private static readonly ManualResetEvent Stopped = new ManualResetEvent(false);
        private static readonly object StatusLock = new object();
        private const string RequestQuery = "*[System[(Provider[@Name='User32'] or Provider[@Name='USER32'] or Provider[@Name='Microsoft-Windows-User32']) and (EventID=1074 or EventID=1075 or EventID=1073)]]";
        private static IntPtr statusHandle;
        private static ServiceStatus status;
        private static int stopping;
        private static int resumeNotified = 1;
        private static readonly ShutdownIntent Intent = new ShutdownIntent();
        private static EventLogWatcher requestWatcher;
        private static SessionPowerSignals sessionSignals;
        private static PresenceTransitionLoop transitions;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartServiceCtrlDispatcher(ServiceEntry[] entries);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr RegisterServiceCtrlHandlerEx(string name, HandlerCallback handler, IntPtr context);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus value);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref uint value);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--configure") return ConfigureTimeout();
            if (args.Length != 0) return 87;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var table = new ServiceEntry[2];
            table[0] = new ServiceEntry { Name = Name, Main = MainCallback };
            table[1] = new ServiceEntry();
            return StartServiceCtrlDispatcher(table) ? 0 : Marshal.GetLastWin32Error();
        }

        private static int ConfigureTimeout()
        {
            var manager = OpenSCManager(null, null, 0x0001u);
            if (manager == IntPtr.Zero) return Marshal.GetLastWin32Error();
            try
            {
                var service = OpenService(manager, Name, 0x0002u);
                if (service == IntPtr.Zero) return Marshal.GetLastWin32Error();
                try
                {
                    uint waitMs = 4000;
                    return ChangeServiceConfig2(service, 7, ref waitMs)
                        ? 0 : Marshal.GetLastWin32Error();
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
        }

        private static void Publish(uint state)
        {
            lock (StatusLock)
            {
                status = new ServiceStatus
                {
                    Type = 0x10,
                    State = state,
                    Accepted = state == 4 ? 0x145u : 0u,
                    Checkpoint = state == 3 ? 1u : 0u,
                    WaitHint = state == 3 ? 3500u : 0u
                };
                if (!SetServiceStatus(statusHandle, ref status))
                    Log("SCM status failed: " + Marshal.GetLastWin32Error());
            }
        }

        private static void ServiceMain(uint count, IntPtr arguments)
        {
            statusHandle = RegisterServiceCtrlHandlerEx(Name, ControlCallback, IntPtr.Zero);
            if (statusHandle == IntPtr.Zero) return;
            transitions = new PresenceTransitionLoop(
                lifecycle => ReportConfiguredLifecycle(lifecycle, 1500),
                ResetForResume,
                null);
            try { sessionSignals = new SessionPowerSignals((string)ReadConfig()["deviceId"]); }
            catch (Exception error) { Log("session signal unavailable: " + error.GetType().Name); }
            try
            {
                var query = new EventLogQuery("System", PathType.LogName, RequestQuery);
                requestWatcher = new EventLogWatcher(query);
                requestWatcher.EventRecordWritten += (sender, args) =>
                {
                    if (args.EventException != null)
                    {
                        Log("request watcher delivery failed: " + args.EventException.GetType().Name);
                        return;
                    }
                    if (args.EventRecord == null) return;
                    try { using (var item = args.EventRecord) ObserveRequest(item); }
                    catch (Exception error) { Log("request processing failed: " + error.GetType().Name); }
                };
                requestWatcher.Enabled = true;
            }
            catch (Exception error) { Log("request watcher unavailable: " + error.GetType().Name); }
            Publish(4);
            PowerHistoryCache.RefreshAsync();
            Log("ready; version=" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3)
                + "; SCM, early Windows events and session signals=" + (sessionSignals != null)
                + "; no periodic traffic");
            if (sessionSignals == null) Stopped.WaitOne();
            else while (WaitHandle.WaitAny(new WaitHandle[] { Stopped, sessionSignals.Changed }) == 1)
            {
                bool value = sessionSignals.Requested.WaitOne(0);
                if (value == Intent.Requested) continue;
                Intent.SessionRequest(value);
                if (!value) PowerHistoryCache.Cancel();
                Log(value ? "session shutdown requested" : "session shutdown cancelled");
                transitions.Set(value ? "shutting_down" : "shutdown_cancelled");
                if (!value) SignalWorkerResume();
            }
            if (requestWatcher != null) requestWatcher.Dispose();
            transitions.Dispose();
            if (sessionSignals != null) sessionSignals.Dispose();
            Publish(1);
        }

        private static void ObserveRequest(EventRecord record)
        {
            if (!record.TimeCreated.HasValue) return;
            bool wasRequested = Intent.Requested;
            Intent.Observe(record.Id, record.RecordId.GetValueOrDefault(), record.TimeCreated.Value.ToUniversalTime());
            bool requested = Intent.Requested;
            Log("Windows request event=" + record.Id + "; record=" + record.RecordId + "; requested=" + requested);
            if (requested != wasRequested && Volatile.Read(ref stopping) == 0)
            {
                transitions.Set(requested ? "shutting_down" : "shutdown_cancelled");
                if (!requested) { if (sessionSignals != null) sessionSignals.Requested.Reset(); SignalWorkerResume(); }
            }
            PowerHistoryCache.TryObserve(record);
        }

        private static void RefreshRequest()
        {
            try {
                var query = new EventLogQuery("System", PathType.LogName, RequestQuery) { ReverseDirection = true };
                // A bounded read is sufficient for the newest request and leaves no handle open.
                using (var reader = new EventLogReader(query))
                using (var record = reader.ReadEvent(TimeSpan.FromMilliseconds(100))) {
                    if (record != null) ObserveRequest(record);
                }
            } catch (Exception error) { Log("request lookup unavailable: " + error.GetType().Name); }
        }

        private static void SignalWorkerResume()
        {
            try
            {
                var config = ReadConfig();
                string name = @"Global\VelmeLia.PowerResume." + ((string)config["deviceId"]).Trim().ToLowerInvariant();
                // Open instead of create: startup reports the resume when the worker was not live.
                using (var signal = EventWaitHandle.OpenExisting(name, System.Security.AccessControl.EventWaitHandleRights.Modify))
                    signal.Set();
                Log("resume signalled to worker");
            }
            catch (WaitHandleCannotBeOpenedException) { Log("resume: worker will report on startup"); }
            catch (Exception error) { Log("resume signal failed: " + error.GetType().Name); }
        }

        private static void PowerEvent(uint eventType)
        {
            Log("power notification=" + eventType);
            if (eventType == 4)
            {
                // Re-arm first. A graceful-shutdown follow-up suspend can fail, but its
                // classification must not poison the next resume or immediate-start report.
                Interlocked.Exchange(ref resumeNotified, 0);
                RefreshRequest();
                if (Intent.Requested) {
                    Log("hybrid shutdown suspend received");
                    ReportConfiguredLifecycle("shutting_down", 1500);
                }
                else Log("ordinary suspend; no shutdown status");
            }
            else if ((eventType == 18 || eventType == 7) && Interlocked.Exchange(ref resumeNotified, 1) == 0)
            {
                ResetForResume();
                transitions.Set("started");
            }
        }

        private static void ResetForResume()
        {
            Intent.Resumed();
            if (sessionSignals != null) sessionSignals.Requested.Reset();
            Log("resume clears pending shutdown");
            SignalWorkerResume();
            PowerHistoryCache.RefreshAsync();
        }

        private static uint Control(uint control, uint eventType, IntPtr eventData, IntPtr context)
        {
            if (control == 4)
            {
                lock (StatusLock) SetServiceStatus(statusHandle, ref status);
                return 0;
            }
            Log("SCM control=" + control + "; event=" + eventType);
            if (control == 0x0D && Volatile.Read(ref stopping) == 0)
            {
                try { PowerEvent(eventType); }
                catch (Exception error) { Log("power notification failed: " + error.GetType().Name); }
                return 0;
            }
            if (control != 1 && control != 5 && control != 15) return 120;
            if (Interlocked.Exchange(ref stopping, 1) != 0) return 0;
            if (transitions != null) transitions.Dispose();
            Publish(3u);
            if (control == 1) { Stopped.Set(); return 0; }
            new Thread(() => {
                try { try { Log("SCM shutdown received"); ReportConfiguredLifecycle("shutting_down", 3000); }
                    catch (Exception error) { Log("shutdown report failed: " + error.GetType().Name); } }
                finally { Stopped.Set(); } }) { IsBackground = true }.Start();
            return 0;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void ServiceMainCallback(uint count, IntPtr arguments);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint HandlerCallback(uint control, uint eventType, IntPtr eventData, IntPtr context);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceEntry
        {
            public string Name;
            public ServiceMainCallback Main;
        }

        private struct ServiceStatus
        {
            public uint Type;
            public uint State;
            public uint Accepted;
            public uint Win32Exit;
            public uint SpecificExit;
            public uint Checkpoint;
            public uint WaitHint;
        }

        private static Dictionary<string, object> ReadConfig()
        {
            string path = Path.Combine(Root, "config.json");
            if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException();
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        private static bool ReportConfiguredLifecycle(string lifecycle, int budget)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var config = ReadConfig();
                Uri server;
                if (!Uri.TryCreate((string)config["serverUrl"], UriKind.Absolute, out server)
                    || server.Scheme != "https" || server.UserInfo.Length > 0
                    || server.Query.Length > 0 || server.Fragment.Length > 0)
                    throw new InvalidDataException();
                var deviceIdentity = (Dictionary<string, object>)config["deviceIdentity"];
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                bool ok = SendLifecycleWithHistory(
                    server.AbsoluteUri,
                    (string)config["clientToken"],
                    (string)config["deviceId"],
                    (string)deviceIdentity["hash"],
                    Environment.MachineName,
                    version,
                    budget,
                    lifecycle,
                    Log,
                    PowerHistoryCache.Snapshot);
                Log(lifecycle + (ok ? " acknowledged; ms=" : " not acknowledged; ms=") + stopwatch.ElapsedMilliseconds);
                return ok;
            }
            catch (Exception error) { Log(lifecycle + " preparation failed: " + error.GetType().Name); return false; }
        }

        private static bool SendBounded(
            string server,
            string token,
            string device,
            string identity,
            string computer,
            string version,
            int budget)
        {
            return SendLifecycleBounded(server, token, device, identity, computer, version,
                budget, "shutting_down", null);
        }

        private static bool SendLifecycleBounded(
            string server,
            string token,
            string device,
            string identity,
            string computer,
            string version,
            int budget,
            string lifecycle,
            Action<string> diagnostic)
        {
            return SendLifecycleWithHistory(server, token, device, identity, computer, version,
                budget, lifecycle, diagnostic, null);
        }

        private static bool SendLifecycleWithHistory(
            string server,
            string token,
            string device,
            string identity,
            string computer,
            string version,
            int budget,
            string lifecycle,
            Action<string> diagnostic,
            string history)
        {
            if (lifecycle != "shutting_down" && lifecycle != "shutdown_cancelled" && lifecycle != "started")
                throw new ArgumentException("lifecycle");
            HttpWebRequest active = null;
            object sync = new object();
            bool finished = false;
            bool success = false;
            bool expired = false;
            var thread = new Thread(delegate()
            {
                try
                {
                    string json = new JavaScriptSerializer().Serialize(new
                    {
                        hostname = computer,
                        version,
                        source = "system_worker",
                        lifecycle
                    });
                    if (history != null) json = json.Substring(0, json.Length - 1)
                        + ",\"powerHistory\":" + history + "}";
                    byte[] payload = Encoding.UTF8.GetBytes(json);

                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        try
                        {
                            var request = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/api/client/worker-heartbeat");
                            request.Method = "POST";
                            request.ContentType = "application/json; charset=utf-8";
                            request.Timeout = 1200;
                            request.ReadWriteTimeout = 1200;
                            request.AllowAutoRedirect = false;
                            request.Proxy = null;
                            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                            request.Headers["X-VelmeLia-Device-ID"] = device;
                            request.Headers["X-VelmeLia-Device-Identity"] = identity;
                            request.ContentLength = payload.Length;
                            lock (sync) { if (expired) return; active = request; }
                            using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                            using (var response = (HttpWebResponse)request.GetResponse())
                            {
                                if (diagnostic != null) diagnostic(lifecycle + " HTTP=" + (int)response.StatusCode);
                                if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300)
                                {
                                    lock (sync) { success = true; }
                                    return;
                                }
                            }
                        }
                        catch (WebException error)
                        {
                            var response = error.Response as HttpWebResponse;
                            if (diagnostic != null) diagnostic(lifecycle + " transport=" + error.Status + (response == null ? "" : "; HTTP=" + (int)response.StatusCode));
                            if (response != null) response.Dispose();
                        }
                    }
                }
                catch (Exception error) { if (diagnostic != null) diagnostic(lifecycle + " send failed: " + error.GetType().Name); }
                finally { lock (sync) { finished = true; Monitor.PulseAll(sync); } }
            }) { IsBackground = true };
            lock (sync)
            {
                thread.Start();
                var stopwatch = Stopwatch.StartNew();
                while (!finished && stopwatch.ElapsedMilliseconds < budget)
                    Monitor.Wait(sync, Math.Max(1, budget - (int)stopwatch.ElapsedMilliseconds));
                expired = true;
                if (!finished && active != null) { try { active.Abort(); } catch { } }
                return finished && success;
            }
        }

        private static void Log(string message)
        {
            try { File.AppendAllText(Path.Combine(Root, "presence-service.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine); }
            catch { }
        }
    }

    // SYSTEM, administrators and the service account hold full control; interactive users keep modify.
    public sealed class SessionPowerSignals : IDisposable
    {
        public static string Prefix(string device)
        {
            return @"Global\VelmeLia.SessionPower." + Guid.Parse(device).ToString("D");
        }

        public readonly EventWaitHandle Requested;
        // AutoReset coalesces nested SCM notifications. ManualReset broadcast would wake
        // every pump on a repeated request and could burst unthrottled lifecycle traffic.
        public readonly EventWaitHandle Changed;

        public SessionPowerSignals(string device)
        {
            var security = new System.Security.AccessControl.EventWaitHandleSecurity();
            security.SetAccessRuleProtection(true, false);
            var administered = new[] {
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                WindowsIdentity.GetCurrent().User
            };
            foreach (var sid in administered)
                security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                    sid, System.Security.AccessControl.EventWaitHandleRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                System.Security.AccessControl.EventWaitHandleRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            bool created;
            Requested = new EventWaitHandle(false, EventResetMode.ManualReset, Prefix(device) + ".Requested", out created, security);
            try { Changed = new EventWaitHandle(false, EventResetMode.AutoReset, Prefix(device) + ".Changed", out created, security); }
            catch { Requested.Dispose(); throw; }
            // Harden pre-existing signals from a stale service even when one was recreated.
            try { Requested.SetAccessControl(security); Changed.SetAccessControl(security); }
            catch { Requested.Dispose(); Changed.Dispose(); throw; }
            // A reused device pair may have an interrupted predecessor: unsignal before the
            // new service enters its message loop.
            Requested.Reset();
            Changed.Reset();
        }

        public void Dispose() { Requested.Dispose(); Changed.Dispose(); }
    }

    // The worker owns the window because end-session notifications require a message pump.
    public sealed class SessionPowerRelay : IDisposable
    {
        private readonly string prefix;
        private readonly Thread thread;
        private readonly Timer reconnect;
        private EventWaitHandle requested;
        private EventWaitHandle changed;
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        private PowerWindow window;
        private int disposed;
        public string LastError { get; private set; }
        public IntPtr WindowHandle { get { return window == null ? IntPtr.Zero : window.Handle; } }
        public bool IsActive { get { return WindowHandle != IntPtr.Zero && requested != null && changed != null; } }

        public SessionPowerRelay(string device)
        {
            prefix = SessionPowerSignals.Prefix(device);
            // Startup/install ordering can place the worker before the SYSTEM service's
            // named kernel objects. Retry periodically instead of requiring a
            // fortunate boot order for otherwise durable policy delivery.
            reconnect = new Timer(Connect, null, 0, 30000);
            thread = new Thread(() => {
                try { window = new PowerWindow(this); ready.Set();
                    System.Windows.Forms.Application.Run();
                    window.Close(); }
                catch (Exception error) { LastError = error.GetType().Name; ready.Set(); }
            }) { IsBackground = true, Name = "Velmelia shutdown messages" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne(1000);
        }

        private void Connect(object state)
        {
            if (Volatile.Read(ref disposed) != 0 || requested != null && changed != null) return;
            EventWaitHandle openedRequested = null, openedChanged = null;
            try {
                openedRequested = EventWaitHandle.OpenExisting(prefix + ".Requested", System.Security.AccessControl.EventWaitHandleRights.Modify);
                openedChanged = EventWaitHandle.OpenExisting(prefix + ".Changed", System.Security.AccessControl.EventWaitHandleRights.Modify);
                lock (ready) {
                    if (disposed != 0) return;
                    requested = openedRequested;
                    changed = openedChanged;
                    openedChanged = null;
                    openedRequested = null;
                    LastError = null;
                }
            }
            catch (Exception error) { LastError = error.GetType().Name; }
            finally {
                if (openedRequested != null) openedRequested.Dispose();
                if (openedChanged != null) openedChanged.Dispose();
            }
        }

        // Level is authoritative and pulses are edges. A malformed or delayed pulse cannot
        // leave the service's observable pending state contradictory.
        private void Signal(bool value)
        {
            try { var sessionRequested = requested; var sessionChanged = changed;
                if (sessionRequested == null || sessionChanged == null) return;
                if (value) sessionRequested.Set(); else sessionRequested.Reset();
                sessionChanged.Set(); }
            catch (Exception error) { LastError = error.GetType().Name; }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            reconnect.Dispose();
            const uint Close = 0x8317;
            if (WindowHandle != IntPtr.Zero) PostMessage(WindowHandle, Close, IntPtr.Zero, IntPtr.Zero);
            thread.Join(250);
            lock (ready) {
                if (requested != null) requested.Dispose();
                if (changed != null) changed.Dispose();
            }
            if (!thread.IsAlive) ready.Dispose();
        }

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        private sealed class PowerWindow : System.Windows.Forms.NativeWindow
        {
            private readonly SessionPowerRelay owner;
            public PowerWindow(SessionPowerRelay owner)
            {
                this.owner = owner;
                CreateHandle(new System.Windows.Forms.CreateParams { Caption = "Velmelia shutdown notification", Parent = IntPtr.Zero });
            }
            protected override void WndProc(ref System.Windows.Forms.Message message)
            {
                const int QueryEndSession = 0x0011, EndSession = 0x0016, Close = 0x8317;
                if (message.Msg == QueryEndSession || message.Msg == EndSession)
                {
                    // Logoff and close-app requests are ignored. A query signals the request;
                    // an end-session with a false wParam clears it.
                    uint notification = (uint)message.LParam.ToInt64();
                    if ((notification & 0x80000001u) == 0)
                        owner.Signal(message.Msg == QueryEndSession || message.WParam != IntPtr.Zero);
                    message.Result = message.Msg == QueryEndSession ? new IntPtr(1) : IntPtr.Zero;
                }
                else if (message.Msg == Close) { System.Windows.Forms.Application.ExitThread(); message.Result = IntPtr.Zero; }
                else base.WndProc(ref message);
            }
            public void Close() { if (Handle != IntPtr.Zero) DestroyHandle(); }
        }
    }
}
