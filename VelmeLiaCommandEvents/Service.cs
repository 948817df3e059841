/*
 * Runs the program as a Windows service that feeds boot, session and shutdown events to an Engine.
 * Main either configures the installed service or hands the thread to the service dispatcher,
 * which calls MainService. MainService recovers the engine, may dispatch a startup event, seeds
 * the session map and then calls Synchronize every 30 seconds. Control runs on the dispatcher's
 * thread and shares the sessions map, under gate, and the ending flag with the worker. A stop-type
 * control starts a thread that drains the engine and sets stopped, which ends the MainService
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelmeLia.CommandEvents {
    public static class Service {
        public const string Name = "VelmeLiaCommandEvents";
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelmeLia-CommandEvents");
        private static readonly string ClientRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRIRIO", "Client");
        private static Engine engine;
        /// <summary>
        /// Keeps the callback delegates in static fields so the garbage collector cannot reclaim
        /// them while unmanaged code still holds pointers to them.
        /// </summary>
        private static readonly MainCallback main = MainService;
        private static readonly HandlerCallback handler = Control;
        private static readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private static readonly object gate = new object();
        /// <summary>
        /// Maps session id to the user text known for it; a logoff is dispatched only for ids
        /// present here, and a repeated logon for a known id is ignored.
        /// </summary>
        private static readonly Dictionary<int, string> sessions = new Dictionary<int, string>();
        private static IntPtr handle;
        /// <summary>
        /// Becomes 1 once, through Interlocked.Exchange, on the first stop-type control; after
        /// that, session changes are no longer dispatched.
        /// </summary>
        private static int ending;
        /// <summary>
        /// Raised only while publishing state 3, so each pending report shows the control manager
        /// progress.
        /// </summary>
        private static uint checkpoint;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Entry {
            public string Name;
            public MainCallback Main;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint HandlerCallback(uint control, uint type, IntPtr data, IntPtr context);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void MainCallback(uint count, IntPtr args);

        private struct Status {
            public uint Type;
            public uint State;
            public uint Accepted;
            public uint Win32Exit;
            public uint SpecificExit;
            public uint Checkpoint;
            public uint WaitHint;
        }

        private struct WtsSession {
            public int Id;
            public IntPtr Station;
            public int State;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartServiceCtrlDispatcher(Entry[] table);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr RegisterServiceCtrlHandlerEx(string name, HandlerCallback callback, IntPtr context);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr service, ref Status status);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref uint value);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr value);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int field, out IntPtr buffer, out int size);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr buffer, out int count);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr buffer);

        public static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--configure") return Configure();
            // Any other arguments end the process with an error code, without starting the
            // service.
            if (args.Length != 0) return 87;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The dispatcher table must end with an all-empty entry.
            Entry[] table = { new Entry { Name = Name, Main = main }, new Entry() };
            return StartServiceCtrlDispatcher(table) ? 0 : Marshal.GetLastWin32Error();
        }

        private static int Configure() {
            Engine.EnsureDirectory(Root);
            Engine.EnsureDirectory(Path.Combine(Root, "runs"));
            const uint connect = 0x0001;
            const uint changeConfig = 0x0002;
            // Milliseconds the system is asked to wait during pre-shutdown; it matches the 65000
            // wait hint in Publish and stays above the 60000 drain limit in Control.
            const uint preShutdownTimeout = 65000;
            IntPtr scm = OpenSCManager(null, null, connect);
            if (scm == IntPtr.Zero) return Marshal.GetLastWin32Error();
            try {
                IntPtr svc = OpenService(scm, Name, changeConfig);
                if (svc == IntPtr.Zero) return Marshal.GetLastWin32Error();
                try {
                    uint value = preShutdownTimeout;
                    // Level 7 is the pre-shutdown setting that the named constant refers to;
                    // failure returns the Win32 error instead of throwing.
                    return ChangeServiceConfig2(svc, 7, ref value) ? 0 : Marshal.GetLastWin32Error();
                } finally {
                    CloseServiceHandle(svc);
                }
            } finally {
                CloseServiceHandle(scm);
            }
        }

        private static void Publish(uint state) {
            var status = new Status {
                Type = 0x10, State = state,
                Accepted = state == 4 ? 0x185u : 0,
                Checkpoint = state == 3 ? ++checkpoint : 0,
                WaitHint = state == 3 ? 65000u : 0
            };
            SetServiceStatus(handle, ref status);
        }

        public static string BootIdentity() {
            var q = new EventLogQuery("System", PathType.LogName, "*[System[(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12) or (Provider[@Name='Microsoft-Windows-Kernel-Boot'] and EventID=27)]]");
            // Reads newest first, so the single ReadEvent returns the most recent matching boot
            // event.
            q.ReverseDirection = true;
            using (var reader = new EventLogReader(q))
            using (var e = reader.ReadEvent(TimeSpan.FromSeconds(2))) {
                if (e == null || !e.TimeCreated.HasValue) throw new InvalidDataException("No Windows boot identity");
                // The identity is UTC ticks and record id joined by a colon, for example ticks T
                // with record 4821 gives "T:4821", so ObserveBoot can tell a new boot from a
                // restart of the service.
                return e.TimeCreated.Value.ToUniversalTime().Ticks + ":" + e.RecordId;
            }
        }

        private static string SessionText(int id, int field) {
            IntPtr buffer;
            int size;
            // A failed query yields an empty string, which User treats as no user.
            if (!WTSQuerySessionInformation(IntPtr.Zero, id, field, out buffer, out size)) return "";
            try {
                return Marshal.PtrToStringUni(buffer) ?? "";
            } finally {
                WTSFreeMemory(buffer);
            }
        }

        private static string User(int session) {
            const int user = 5;
            const int domain = 7;
            string name = SessionText(session, user);
            string dom = SessionText(session, domain);
            // Example: name "ann" with domain "LAB" gives "LAB\ann"; an empty domain gives "ann";
            // an empty name gives "" whatever the domain.
            return name.Length == 0 ? "" : dom.Length == 0 ? name : dom + "\\" + name;
        }

        private static void ExistingSessions() {
            IntPtr buffer;
            int count;
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out buffer, out count)) return;
            try {
                int size = Marshal.SizeOf(typeof(WtsSession));
                for (int i = 0; i < count; i++) {
                    // Entries are read at fixed strides of the marshaled struct size from the
                    // start of the buffer.
                    var session = (WtsSession)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(WtsSession));
                    string user = User(session.Id);
                    // Sessions without a user are not recorded, so a later logon for them is still
                    // dispatched.
                    if (user.Length > 0) sessions[session.Id] = user;
                }
            } finally {
                WTSFreeMemory(buffer);
            }
        }

        private static void MainService(uint count, IntPtr args) {
            handle = RegisterServiceCtrlHandlerEx(Name, handler, IntPtr.Zero);
            if (handle == IntPtr.Zero) return;
            try {
                engine = new Engine(Root, ClientRoot, () => DateTime.UtcNow);
                engine.Recover();
                bool boot = false;
                // A failed boot lookup is logged and counts as no new boot, so startup goes on
                // without the startup event.
                try { boot = engine.ObserveBoot(BootIdentity()); } catch (Exception e) { engine.Log("startup identity unavailable: " + e.GetType().Name); }
                // Seeding under gate lets Control deduplicate logons and recognise logoffs for
                // sessions that existed before the service started.
                lock (gate) ExistingSessions();
                // Running is reported only after recovery and seeding, so session controls are
                // accepted only once the map is filled.
                Publish(4);
                if (boot) engine.Dispatch("startup", 0, "");
                while (!stopped.WaitOne(0)) {
                    try { engine.Synchronize(); } catch (Exception e) { engine.Log("synchronization pending: " + e.GetType().Name); }
                    // Sleeps up to 30 seconds between synchronizations but wakes at once when the
                    // stop thread sets stopped.
                    if (stopped.WaitOne(30000)) break;
                }
            } catch (Exception e) {
                if (engine != null) engine.Log("service stopped: " + e.GetType().Name);
            } finally {
                if (engine != null) engine.Dispose();
                // Stopped is reported on every exit path, including a failed start after
                // registration.
                Publish(1);
            }
        }

        private static uint Control(uint control, uint type, IntPtr data, IntPtr context) {
            const uint stop = 1, shutdown = 5, sessionChange = 14, preShutdown = 15;
            const uint logon = 5, logoff = 6;
            try {
                if (control == sessionChange && (type == logon || type == logoff) && ending == 0 && data != IntPtr.Zero) {
                    // The session id is read at offset 4 of the notification data, after its
                    // leading size field.
                    int id = Marshal.ReadInt32(data, 4);
                    string user;
                    lock (gate) {
                        if (type == logon) {
                            // A duplicate logon for a session already in the map is dropped before
                            // any dispatch.
                            if (sessions.ContainsKey(id)) return 0;
                            user = User(id);
                            sessions[id] = user;
                        } else {
                            if (!sessions.TryGetValue(id, out user)) return 0;
                            sessions.Remove(id);
                        }
                    }
                    // Dispatch runs on the thread pool so the control handler returns to the
                    // dispatcher without waiting on the engine.
                    ThreadPool.QueueUserWorkItem(delegate {
                        try { engine.Dispatch(type == logon ? "logon" : "logoff", id, user ?? ""); }
                        catch (Exception e) { engine.Log("session dispatch failed: " + e.GetType().Name); }
                    });
                } else if ((control == stop || control == shutdown || control == preShutdown) && Interlocked.Exchange(ref ending, 1) == 0) {
                    // Reports pending at once; the ending flag guarantees only the first stop,
                    // shutdown or pre-shutdown control starts this sequence.
                    Publish(3);
                    new Thread(delegate() {
                        try {
                            if (control == preShutdown || control == shutdown) engine.Dispatch("shutdown", 0, "");
                            var wait = System.Diagnostics.Stopwatch.StartNew();
                            // A plain stop gets 3 seconds to drain, while shutdown paths get 60
                            // seconds, within the configured 65000 ms pre-shutdown timeout.
                            int limit = control == stop ? 3000 : 60000;
                            while (!engine.Idle && wait.ElapsedMilliseconds < limit) {
                                // Each pass republishes pending, which raises the checkpoint every
                                // 250 ms while work remains.
                                Publish(3); Thread.Sleep(250);
                            }
                            // After the wait, whether idle or timed out, the engine is stopped and
                            // given up to 2 more seconds to become idle.
                            engine.Stop();
                            var flush = System.Diagnostics.Stopwatch.StartNew();
                            while (!engine.Idle && flush.ElapsedMilliseconds < 2000) Thread.Sleep(50);
                        } catch (Exception e) { if (engine != null) engine.Log("stop failed: " + e.GetType().Name); }
                        finally { stopped.Set(); }
                    }) { IsBackground = true }.Start();
                } else if (control == 4) Publish(ending == 0 ? 4u : 3u);
            } catch (Exception e) {
                if (engine != null) engine.Log("control failed: " + e.GetType().Name);
            }
            // Every path returns 0, so failures show up only in the engine log.
            return 0;
        }
    }
}
