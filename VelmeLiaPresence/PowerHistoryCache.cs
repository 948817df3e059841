/*
 * Keeps one shared power-history evidence object and publishes a JSON string of it that readers
 * can take without locking. Three paths feed it: single event records from live watchers
 * (TryObserve, ObserveXml), a cancellation mark (Cancel), and a background backfill from the
 * System event log (RefreshAsync). Each change happens under Sync and is followed by
 * re-serializing the whole object, so Snapshot never shows a half-applied update. Only one
 * backfill thread runs at a time, and a RefreshAsync call made while one is running is dropped,
 * not queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Threading;

namespace VelmeLia {
    public static class PowerHistoryCache {
        private static readonly object Sync = new object();
        private static readonly PowerHistoryEvidence Evidence = new PowerHistoryEvidence();
        /// <summary>
        /// Starts as "{}" so the snapshot can be embedded as a JSON value before anything has been
        /// observed. It is always replaced as a whole and never edited in place.
        /// </summary>
        private static string snapshot = "{}";
        /// <summary>
        /// 1 while a backfill thread runs and 0 otherwise; it is changed only through Interlocked,
        /// so exactly one caller can win the swap.
        /// </summary>
        private static int refreshing;
        /// <summary>
        /// Readers skip Sync. Writers publish a new reference under the lock, so a reader gets
        /// either the previous snapshot or the new one.
        /// </summary>
        public static string Snapshot { get { return Volatile.Read(ref snapshot); } }

        public static void Cancel() {
            lock (Sync) {
                Evidence.Cancel(DateTime.UtcNow);
                snapshot = Evidence.ToJson();
            }
        }

        public static void TryObserve(EventRecord record) {
            // Failures in ToXml, in parsing or in Observe are swallowed, so an event-log callback
            // never throws from here.
            try { ObserveXml(record.ToXml()); } catch { }
        }
        public static void ObserveXml(string xml) {
            PowerHistoryEvent item = PowerHistoryEvent.Parse(xml);
            // Records that Parse rejects leave the evidence and the snapshot untouched.
            if (item == null) return;
            lock (Sync) { Evidence.Observe(item); snapshot = Evidence.ToJson(); }
        }

        public static void RefreshAsync() {
            if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            new Thread(delegate() {
                try {
                    // Retain at most the newest 128 events read within 2 seconds,
                    // then sort them into chronological order.
                    List<PowerHistoryEvent> events = new List<PowerHistoryEvent>();
                    // ReverseDirection reads the newest records first, so the 128-record cap keeps
                    // the most recent history.
                    EventLogQuery query = new EventLogQuery("System", PathType.LogName,
                        "*[System[(Provider[@Name='Microsoft-Windows-Kernel-Boot'] and EventID=27) or " +
                        "(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13) or " +
                        "(Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41 or EventID=42)) or " +
                        "((Provider[@Name='User32'] or Provider[@Name='USER32'] or Provider[@Name='Microsoft-Windows-User32']) and " +
                        "(EventID=1074 or EventID=1075 or EventID=1073))]]") { ReverseDirection = true };
                    Stopwatch wallClock = Stopwatch.StartNew();
                    using (EventLogReader reader = new EventLogReader(query)) {
                        // The 2000 ms check happens before each read, and each read may wait up to
                        // 100 ms more. A read that starts at 1999 ms can therefore end near 2100
                        // ms.
                        for (int count = 0; count < 128 && wallClock.ElapsedMilliseconds < 2000L; count++) {
                            using (EventRecord record = reader.ReadEvent(TimeSpan.FromMilliseconds(100))) {
                                if (record == null) break;
                                PowerHistoryEvent item = PowerHistoryEvent.Parse(record.ToXml());
                                if (item != null) events.Add(item);
                            }
                        }
                    }
                    // Sorting by At, oldest first, feeds Evidence in chronological order even
                    // though the log was read newest first.
                    events.Sort(delegate(PowerHistoryEvent a, PowerHistoryEvent b) { return a.At.CompareTo(b.At); });
                    lock (Sync) {
                        // The whole batch is applied and serialized under one lock, so the
                        // snapshot changes only once per backfill.
                        foreach (PowerHistoryEvent item in events) Evidence.Observe(item);
                        snapshot = Evidence.ToJson();
                    }
                } catch { } finally { Interlocked.Exchange(ref refreshing, 0); }
            }) { IsBackground = true, Name = "VelmeLia power history" }.Start();
        }

    }
}
