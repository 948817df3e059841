/*
 * Tests the power-history pipeline from raw event XML through parsing, evidence tracking, the
 * cache snapshot, shutdown intent and the presence transition loop. Record builds a small Windows
 * event document, and Parse hands that document to PowerHistoryEvent.Parse. The cache test goes
 * through members reached by type name on PowerHistoryCache, so its observations live in shared
 * static state, while the evidence and intent tests use fresh instances. The loop tests wait with
 * EngineTests.Until polling and supply their own send, resume and clock delegates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace VelmeLia.Tests {
    public class PowerTests {
        /// <summary>
        /// A null time leaves out the TimeCreated element entirely, which is how the parser's
        /// rejection of records without a time is exercised; data is inserted as-is, so callers
        /// pass ready-made Data elements.
        /// </summary>
        private static string Record(string provider, int id, string time, string data = "") {
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider + "'/><EventID>" + id + "</EventID>" +
                (time == null ? "" : "<TimeCreated SystemTime='" + time + "'/>") + "</System><EventData>" + data + "</EventData></Event>";
        }

        private static PowerHistoryEvent Parse(string provider, int id, string time, string data = "") {
            return PowerHistoryEvent.Parse(Record(provider, id, time, data));
        }

        [Fact]
        public void RequestThenShutdownThenBootIsConfirmed() {
            // After the 1074 record with a param7 user, a Kernel-General 13 and a Kernel-Boot 27,
            // the snapshot takes lastStartAt from the boot and shutdownAt and shutdownUser from
            // the 1074, marked confirmed; times come back with seven fractional digits and a Z.
            PowerHistoryCache.ObserveXml(Record("User32", 1074, "2026-03-01T10:00:00Z", "<Data Name='param7'>DOMAIN\\anna</Data>"));
            PowerHistoryCache.ObserveXml(Record("Microsoft-Windows-Kernel-General", 13, "2026-03-01T10:01:00Z"));
            PowerHistoryCache.ObserveXml(Record("Microsoft-Windows-Kernel-Boot", 27, "2026-03-01T10:03:00Z"));
            const string confirmed = "{\"lastStartAt\":\"2026-03-01T10:03:00.0000000Z\",\"shutdownAt\":\"2026-03-01T10:00:00.0000000Z\",\"shutdownUser\":\"DOMAIN\\\\anna\",\"shutdownConfirmed\":true,\"unexpectedShutdownBootAt\":\"\"}";
            Assert.Equal(confirmed, PowerHistoryCache.Snapshot);

            // A newer 1074 with no user data replaces the shown shutdown as unconfirmed with an
            // empty user, and Cancel must then bring back the earlier confirmed snapshot exactly
            // rather than clearing it.
            PowerHistoryCache.ObserveXml(Record("User32", 1074, "2026-03-02T08:00:00Z"));
            Assert.Contains("\"shutdownAt\":\"2026-03-02T08:00:00.0000000Z\",\"shutdownUser\":\"\",\"shutdownConfirmed\":false", PowerHistoryCache.Snapshot);
            PowerHistoryCache.Cancel();
            Assert.Equal(confirmed, PowerHistoryCache.Snapshot);
        }

        [Fact]
        public void EvidenceFollowsCancelsHibernationAndUnexpectedBoots() {
            var evidence = new PowerHistoryEvidence();
            // The USER32 spelling is matched like User32, and its 1075 undoes the earlier request,
            // so the following 13 leaves shutdownAt empty.
            evidence.Observe(Parse("User32", 1074, "2026-03-01T10:00:00Z"));
            evidence.Observe(Parse("USER32", 1075, "2026-03-01T10:00:30Z"));
            evidence.Observe(Parse("Microsoft-Windows-Kernel-General", 13, "2026-03-01T10:01:00Z"));
            Assert.Contains("\"shutdownAt\":\"\"", evidence.ToJson());

            // The Microsoft-Windows-User32 provider counts as User32 too. Kernel-Power 42 parses
            // only with TargetState 6, while 4 gives null. After this sequence the 11:00 request
            // is confirmed, and the Kernel-Power 41 at 11:05:01 shows up as
            // unexpectedShutdownBootAt.
            evidence.Observe(Parse("Microsoft-Windows-User32", 1074, "2026-03-01T11:00:00Z"));
            Assert.Null(Parse("Microsoft-Windows-Kernel-Power", 42, "2026-03-01T11:01:00Z", "<Data Name='TargetState'>4</Data>"));
            evidence.Observe(Parse("Microsoft-Windows-Kernel-Power", 42, "2026-03-01T11:01:00Z", "<Data Name='TargetState'>6</Data>"));
            evidence.Observe(Parse("Microsoft-Windows-Kernel-Boot", 27, "2026-03-01T11:05:00Z"));
            evidence.Observe(Parse("Microsoft-Windows-Kernel-Power", 41, "2026-03-01T11:05:01Z"));
            Assert.Contains("\"shutdownAt\":\"2026-03-01T11:00:00.0000000Z\",\"shutdownUser\":\"\",\"shutdownConfirmed\":true,\"unexpectedShutdownBootAt\":\"2026-03-01T11:05:01.0000000Z\"", evidence.ToJson());

            // Here the 13 comes eleven minutes after the 1074 and the request stays unconfirmed,
            // unlike the one-minute gap in the cache test.
            evidence.Observe(Parse("User32", 1074, "2026-03-01T12:00:00Z"));
            evidence.Observe(Parse("Microsoft-Windows-Kernel-General", 13, "2026-03-01T12:11:00Z"));
            Assert.Contains("\"shutdownAt\":\"2026-03-01T12:00:00.0000000Z\",\"shutdownUser\":\"\",\"shutdownConfirmed\":false", evidence.ToJson());
        }

        [Fact]
        public void ParseIgnoresUnknownEventsAndRecordsWithoutTime() {
            // Each record fails for one reason: an unknown provider, an unknown User32 ID, an ID
            // that does not belong to its provider, and no TimeCreated.
            Assert.Null(Parse("Service Control Manager", 1074, "2026-03-01T10:00:00Z"));
            Assert.Null(Parse("User32", 1076, "2026-03-01T10:00:00Z"));
            Assert.Null(Parse("Microsoft-Windows-Kernel-Boot", 13, "2026-03-01T10:00:00Z"));
            Assert.Null(Parse("Microsoft-Windows-Kernel-Boot", 27, null));
        }

        [Fact]
        public void ShutdownIntentFollowsNewerRecordsAfterTheLastBoundary() {
            var intent = new ShutdownIntent();
            // The first records are timed a minute ahead, while the later ones are timed a minute
            // behind to show how older records are treated after a boundary.
            DateTime later = DateTime.UtcNow.AddMinutes(1);
            intent.Observe(1074, 10, later);
            Assert.True(intent.Requested);
            // A 1075 carrying the same second argument, 10, leaves the request in place, whereas
            // 11 clears it.
            intent.Observe(1075, 10, later);
            Assert.True(intent.Requested);
            intent.Observe(1075, 11, later);
            Assert.False(intent.Requested);

            // SessionRequest and Resumed act as boundaries: a 1075 timed before the session
            // request does not clear it, and a 1074 timed before Resumed does not set it again.
            intent.SessionRequest(true);
            intent.Observe(1075, 12, DateTime.UtcNow.AddMinutes(-1));
            Assert.True(intent.Requested);
            intent.Resumed();
            intent.Observe(1074, 13, DateTime.UtcNow.AddMinutes(-1));
            Assert.False(intent.Requested);
        }

        [Fact]
        public void TransitionsRepeatShutdownAndRetryUnacknowledgedStarts() {
            var sent = new List<string>();
            // send reports failure for its first call only, so the first started goes
            // unacknowledged and must be resent; the 300 ms pause checks that exactly two started
            // sends happen and then stop.
            Func<string, bool> send = lifecycle => { lock (sent) { sent.Add(lifecycle); return sent.Count > 1; } };
            using (var loop = new PresenceTransitionLoop(send, null, () => 0UL)) {
                loop.Set("started");
                EngineTests.Until(() => { lock (sent) return sent.Count == 2; }, 9000);
                Thread.Sleep(300);
                lock (sent) Assert.Equal(new[] { "started", "started" }, sent);
                // Even though sends now succeed, two more sends follow and the fourth is
                // shutting_down, while a value such as running is refused by Set.
                loop.Set("shutting_down");
                EngineTests.Until(() => { lock (sent) return sent.Count == 4; }, 5000);
                lock (sent) Assert.Equal("shutting_down", sent[3]);
                Assert.Throws<ArgumentException>(() => loop.Set("running"));
            }
        }

        [Fact]
        public void SleepClockJumpReportsAResumeAfterTheLastSet() {
            ulong clock = 0;
            var sent = new List<string>();
            int resumed = 0;
            // The clock delegate reads a value the test moves with Volatile.Write; moving it from
            // 2000000 to 4000000 after Set is expected to run the resume callback once and make
            // the loop send started.
            using (var loop = new PresenceTransitionLoop(lifecycle => { lock (sent) sent.Add(lifecycle); return true; }, () => Interlocked.Increment(ref resumed), () => Volatile.Read(ref clock))) {
                Volatile.Write(ref clock, 2000000UL);
                loop.Set("shutting_down");
                EngineTests.Until(() => { lock (sent) return sent.Count > 0; }, 5000);
                // No resume is counted yet, because the clock was moved before Set was called.
                Assert.Equal(0, resumed);
                lock (sent) Assert.Equal("shutting_down", sent[0]);
                Volatile.Write(ref clock, 4000000UL);
                EngineTests.Until(() => { lock (sent) return sent.Contains("started"); }, 5000);
                Assert.Equal(1, resumed);
            }
        }
    }
}
