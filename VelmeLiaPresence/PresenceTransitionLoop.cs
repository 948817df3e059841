/*
 * Delivers lifecycle states through a send function supplied by the caller and retries until send
 * returns true, using a one-shot timer. Set records a new state, bumps generation and fires the
 * timer at once. Tick sends the current state, then rearms: immediately if a newer state arrived,
 * every 2 s while "shutting_down", every 5 s after a failure, or otherwise it clears the state.
 * Before and after each send, DetectResume compares a sleep-time counter with its last reading; a
 * jump counts as a resume, which sets "started" and invokes the resumed callback. All state is
 * guarded by sync, and inFlight keeps ticks from overlapping.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelmeLia {
    public sealed class PresenceTransitionLoop : IDisposable {
        public PresenceTransitionLoop(Func<string, bool> send, Action resumed = null, Func<ulong> sleepClock = null) {
            this.send = send;
            this.resumed = resumed;
            this.sleepClock = sleepClock ?? ReadSleepBias;
            // Taking the baseline here means a sleep before the loop existed is never reported as
            // a resume.
            sleepBias = this.sleepClock();
            // The timer is created stopped; it first fires when Set arms it.
            timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
        }
        private void DetectResume() {
            bool resume;
            ulong bias;
            lock (sync) {
                bias = sleepClock();
                // A resume needs the sleep counter to rise by more than 1,000,000. The
                // interrupt-time counters count 100-nanosecond units, so that is more than 0.1 s
                // of sleep. The baseline always moves to the newest reading, even when the counter
                // did not rise.
                resume = !disposed && bias > sleepBias && bias - sleepBias > 1_000_000UL;
                sleepBias = bias;
                if (resume) { lifecycle = "started"; generation++; }
            }
            // The callback runs after the lock is released, and any exception it throws is
            // ignored.
            if (resume && resumed != null) try { resumed(); } catch { }
        }
        [DllImport("kernel32.dll")] private static extern void QueryInterruptTime(out ulong time);
        [DllImport("kernel32.dll")] private static extern bool QueryUnbiasedInterruptTime(out ulong time);
        private static ulong ReadSleepBias() {
            try {
                ulong elapsed; QueryInterruptTime(out elapsed);
                // Time spent asleep equals total interrupt time minus unbiased interrupt time. The
                // method returns 0 if the unbiased query fails, if the values are out of order, or
                // if the entry point is absent.
                ulong active; return QueryUnbiasedInterruptTime(out active) && elapsed >= active ? elapsed - active : 0UL;
            } catch (EntryPointNotFoundException) { return 0UL; }
        }
        public void Set(string value) {
            // Only these three values are accepted. Null, which marks that nothing is pending,
            // cannot be set from outside.
            if (value != "shutting_down" && value != "shutdown_cancelled" && value != "started") throw new ArgumentException("lifecycle");
            lock (sync) {
                // Setting the current value again does nothing, so it causes no extra send.
                if (disposed || lifecycle == value) return;
                // This state is newer than any sleep before it; only a later resume may replace it.
                sleepBias = sleepClock();
                lifecycle = value;
                generation++;
                // Fires Tick at once on a thread-pool thread. If a Tick is already sending, its
                // finally block sees the generation change and rearms the timer at 0.
                timer.Change(0, Timeout.Infinite);
            }
        }
        private void Tick(object state) {
            // An overlapping Tick returns at once, without DetectResume or rearming the timer.
            if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0) return;
            DetectResume();
            string currentLifecycle;
            int currentGeneration;
            lock (sync) { currentLifecycle = lifecycle; currentGeneration = generation; }
            bool acknowledged = false;
            try {
                // Returning here still runs the finally block. With nothing acknowledged, the
                // timer is rearmed for 5 s, so an idle loop keeps polling for resumes.
                lock (sync) { if (disposed || currentLifecycle == null) return; }
                // The boolean result is the acknowledgement; an exception counts as not
                // acknowledged.
                acknowledged = send(currentLifecycle);
            } catch { }
            finally {
                // A second check catches a sleep that happened during a slow send.
                DetectResume();
                lock (sync) {
                    // A publisher can change the lifecycle after the successful send but before
                    // this finally block; never clear that newer obligation from stale state.
                    Interlocked.Exchange(ref inFlight, 0);
                    if (!disposed) {
                        // For example, an acknowledged "started" clears lifecycle and stops
                        // retries. An acknowledged "shutting_down" is still resent every 2 s until
                        // a newer state replaces it.
                        if (currentGeneration != generation) timer.Change(0, Timeout.Infinite);
                        else if (currentLifecycle == "shutting_down") timer.Change(2000, Timeout.Infinite);
                        else if (!acknowledged) timer.Change(5000, Timeout.Infinite);
                        else lifecycle = null;
                    }
                }
            }
        }
        public void Dispose() {
            // Tick's finally checks disposed under the same lock, so it never rearms the timer
            // after this.
            lock (sync) { disposed = true; timer.Dispose(); }
        }
        private readonly Func<string, bool> send;
        private readonly Timer timer;
        private readonly Action resumed;
        private readonly Func<ulong> sleepClock;
        private ulong sleepBias;
        private readonly object sync = new object();
        private string lifecycle;
        /// <summary>
        /// Bumped on each new state so that Tick can tell whether the state it sent is still
        /// current.
        /// </summary>
        private int generation;
        private int inFlight;
        private bool disposed;
    }
}
