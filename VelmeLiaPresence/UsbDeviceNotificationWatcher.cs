/*
 * Registers with Configuration Manager for notifications about all device instances, and in
 * response to USB or USBSTOR instance events, debounced, runs a configured executable. The native
 * callback filters each notification, marks work as pending and pushes back a one-shot timer;
 * Reconcile later starts the process on the timer thread, or waits another second while the
 * previous process is still running. Any failure is recorded as an exception type name in
 * LastError, which also makes IsActive false. Dispose stops the timer, releases the child handle
 * and unregisters the notification outside the lock.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelmeLia {
    public sealed class UsbDeviceNotificationWatcher : IDisposable {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint NotifyCallback(IntPtr handle, IntPtr context, uint action, IntPtr data, uint size);
        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Register_Notification(IntPtr filter, IntPtr context, NotifyCallback callback, out IntPtr handle);
        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Unregister_Notification(IntPtr handle);
        public string LastError {
            get { return errorName; }
            private set { errorName = value; }
        }
        public bool IsActive {
            get { lock (sync) return !disposed && notification != IntPtr.Zero && string.IsNullOrEmpty(LastError); }
        }

        public UsbDeviceNotificationWatcher(string executable, string arguments) {
            this.executable = executable;
            this.arguments = arguments;
            // The delegate is held in a field so the GC cannot collect it while native code holds
            // a pointer to it; GC.KeepAlive in Dispose keeps it alive until unregistering.
            callback = OnNotification;
            timer = new Timer(Reconcile, null, Timeout.Infinite, Timeout.Infinite);
            IntPtr filter = Marshal.AllocHGlobal(416);
            try {
                // AllocHGlobal memory is not initialized, so the buffer is zeroed before the three
                // header fields are written; all other fields stay zero.
                Marshal.Copy(new byte[416], 0, filter, 416);
                Marshal.WriteInt32(filter, 0, 416);              // cbSize
                Marshal.WriteInt32(filter, 4, 2);                // CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE
                Marshal.WriteInt32(filter, 8, 2);                // CM_NOTIFY_FILTER_FLAG_ALL_DEVICE_INSTANCES
                // A nonzero result makes the constructor throw. The catch disposes the timer, and
                // the finally frees the filter buffer on both paths.
                uint result = CM_Register_Notification(filter, IntPtr.Zero, callback, out notification);
                if (result != 0) throw new InvalidOperationException("CM_Register_Notification: " + result);
            } catch {
                timer.Dispose();
                throw;
            } finally { Marshal.FreeHGlobal(filter); }
        }

        private uint OnNotification(IntPtr handle, IntPtr context, uint action, IntPtr data, uint size) {
            try {
                // Only actions 7 through 9 pass, and only when the payload holds an 8-byte header
                // plus at least one UTF-16 character.
                if (action < 7 || action > 9 || data == IntPtr.Zero || size < 10) return 0;
                // The payload's first field must equal the filter type written at offset 4, the
                // device-instance type.
                if (Marshal.ReadInt32(data) != 2) return 0;
                // The instance path is read as UTF-16 from offset 8. Its length is (size - 8) / 2
                // characters, capped at 200, with trailing NULs trimmed. For example, size 108
                // gives 50 characters.
                string path = Marshal.PtrToStringUni(IntPtr.Add(data, 8), (int)Math.Min(200, (size - 8) / 2)).TrimEnd('\0');
                if (!path.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase)) return 0;
                lock (sync) {
                    if (disposed) return 0;
                    if (!pending) { pending = true; firstPending = DateTime.UtcNow; }
                    // Each notification in a burst pushes the run to 1500 ms after itself, but
                    // never past 5000 ms after the first, and never below 1 ms. Notifications at 0
                    // and 4000 ms give 1500 ms, then min(1500, 1000) = 1000, so the run happens at
                    // 5000 ms; one at 6000 ms gives 1 ms.
                    int delay = (int)Math.Max(1, Math.Min(1500, 5000 - (DateTime.UtcNow - firstPending).TotalMilliseconds));
                    timer.Change(delay, Timeout.Infinite);
                }
            } catch (Exception ex) { LastError = ex.GetType().Name; }
            return 0;
        }

        private void Reconcile(object state) {
            lock (sync) {
                // A false pending means the burst was already handled or Dispose ran.
                if (disposed || !pending) return;
                try {
                    // pending stays true, so a burst that arrives while the child runs still
                    // triggers one more launch after it exits.
                    if (child != null && !child.HasExited) { timer.Change(1000, Timeout.Infinite); return; }
                    if (child != null) { child.Dispose(); child = null; }
                    child = Process.Start(new ProcessStartInfo(executable, arguments) {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                    });
                    pending = false;
                } catch (Exception ex) { pending = false; LastError = ex.GetType().Name; }
            }
        }

        public void Dispose() {
            IntPtr handle;
            lock (sync) {
                if (disposed) return;
                disposed = true; pending = false;
                // The handle is taken and zeroed under the lock, but unregistered after release,
                // so sync is not held while a callback that needs it may be running.
                handle = notification; notification = IntPtr.Zero;
                timer.Dispose();
                // Disposing the Process object releases its handle and does not end the child
                // process.
                if (child != null) { child.Dispose(); child = null; }
            }
            if (handle != IntPtr.Zero) CM_Unregister_Notification(handle);
            GC.KeepAlive(callback);
        }

        private readonly NotifyCallback callback;
        private readonly Timer timer;
        private readonly object sync = new object();
        private readonly string executable;
        private readonly string arguments;
        private IntPtr notification;
        private Process child;
        private bool disposed;
        private bool pending;
        /// <summary>
        /// Start of the current burst; it caps the debounce delay at 5000 ms from this time.
        /// </summary>
        private DateTime firstPending;
        private string errorName;
    }
}
