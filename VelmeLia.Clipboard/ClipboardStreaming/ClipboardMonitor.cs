/*
 * Watches the Windows clipboard on its own STA thread and links it to a ClipboardProtocol. File
 * lists and text copied locally go to the remote side, and remote file offers, clears and text are
 * placed on the local clipboard. Start creates the thread, takes a per-session named mutex,
 * registers a hidden listener window, wires the protocol callbacks and runs a message loop, and
 * Changed runs on that loop. A shared generation counter is raised by each new event and by
 * Dispose; queued work keeps the value it saw and becomes a no-op once a newer change has raised
 * it. The publications semaphore runs publishing one step at a time, and a one-second timer calls
 * Collect to release idle remote offers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelmeLia.ClipboardStreaming
{
    public sealed class ClipboardMonitor : IDisposable
    {
        // The clipboard owner must have a live message loop for delayed rendering.
        [DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr p);
        [DllImport("ole32.dll")] private static extern void OleUninitialize();
        [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(IntPtr window);
        [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(IntPtr window);
        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr window);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
        [DllImport("user32.dll")] private static extern bool EmptyClipboard();
        [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr data);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr size);
        [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr memory);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr memory);
        [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder path, uint size);

        private readonly ClipboardProtocol protocol;
        private readonly Action<string> diagnostic;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly ManualResetEvent started = new ManualResetEvent(false);
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        /// <summary>
        /// Offers this class placed on the local clipboard; guarded by lock(owners), pruned by
        /// Collect and emptied by Dispose.
        /// </summary>
        private readonly List<OfferOwner> owners = new List<OfferOwner>();
        /// <summary>
        /// Single-slot semaphore that serializes PublishRemote, ClearRemote, PublishText and
        /// PublishLocal, so their generation checks and clipboard writes cannot interleave.
        /// </summary>
        private readonly SemaphoreSlim publications = new SemaphoreSlim(1);
        private Control dispatcher;
        private Listener listener;
        private Exception startupError;
        /// <summary>
        /// Each task keeps the value produced by its own increment and proceeds only while the
        /// counter still equals it. Example: an offer queued with 7 is skipped if a text arrival
        /// has raised the counter to 8 first.
        /// </summary>
        private long generation;
        /// <summary>
        /// Last clipboard sequence number handled; Changed ignores notifications for it, including
        /// the one caused by this class's own WriteText.
        /// </summary>
        private uint observed;
        /// <summary>
        /// True while the last local content sent was a file list, so a later change with neither
        /// files nor text clears the remote side once.
        /// </summary>
        private bool hadLocalFiles;
        /// <summary>
        /// Counts retries of Changed for one sequence number; a different sequence resets the
        /// count.
        /// </summary>
        private uint retrySequence;
        private int retryCount;

        /// <summary>
        /// Holds one remote offer's files and the id to release. Retired is DateTime.MinValue while
        /// the offer is busy or not yet seen idle; otherwise it is the time Collect first saw it
        /// idle.
        /// </summary>
        private sealed class OfferOwner
        {
            public Guid Id;
            public ClipboardFiles Files;
            public DateTime Retired;
        }

        /// <summary>
        /// Hidden native window registered as a clipboard listener; it calls Changed for the update
        /// message on the monitor thread and passes every message on to default handling.
        /// </summary>
        private sealed class Listener : NativeWindow
        {
            private readonly ClipboardMonitor owner;
            internal Listener(ClipboardMonitor owner) { this.owner = owner; }
            protected override void WndProc(ref Message message)
            {
                if (message.Msg == 0x031D) owner.Changed();
                base.WndProc(ref message);
            }
        }

        public ClipboardMonitor(ClipboardProtocol protocol, Action<string> diagnostic)
        {
            this.protocol = protocol;
            this.diagnostic = diagnostic;
        }

        /// <summary>
        /// Blocks the caller for up to five seconds, until the thread reaches its message loop or
        /// fails. A startup error is rethrown here wrapped in an IOException, and a timeout also
        /// throws.
        /// </summary>
        public void Start()
        {
            Thread thread = new Thread(delegate()
            {
                bool ole = false, owner = false;
                Mutex mutex = null;
                try
                {
                    // Including the session id lets only one monitor per session own the file
                    // clipboard; if another holder exists, WaitOne(0) returns false and startup
                    // fails.
                    string name = "Local\\Velmelia-NativeClipboard-" +
                        Process.GetCurrentProcess().SessionId;
                    mutex = new Mutex(false, name);
                    // An abandoned mutex still counts as acquired, so a crashed earlier holder
                    // does not block startup.
                    try { owner = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owner = true; }
                    if (!owner)
                        throw new IOException(
                            "Eine andere Fernwartung verwendet bereits die Dateizwischenablage.");

                    // A failing HRESULT becomes an exception, and ole is set only afterwards, so
                    // cleanup calls OleUninitialize only after a successful init.
                    Marshal.ThrowExceptionForHR(OleInitialize(IntPtr.Zero));
                    ole = true;
                    // Created on this thread so that BeginInvoke from other threads runs delegates
                    // on the clipboard owner's message loop.
                    dispatcher = new Control();
                    dispatcher.CreateControl();
                    listener = new Listener(this);
                    listener.CreateHandle(new CreateParams {
                        Caption = "Velmelia Dateizwischenablage",
                        Parent = new IntPtr(-3)
                    });
                    if (!AddClipboardFormatListener(listener.Handle))
                        throw new IOException("Zwischenablage kann nicht beobachtet werden.");
                    // Seeding with the current sequence means content already on the clipboard at
                    // start is not published.
                    observed = GetClipboardSequenceNumber();
                    // Callbacks are wired only after the window and dispatcher exist, because the
                    // text write path needs both. PreparingFiles writes empty text, which replaces
                    // the local clipboard while remote files are prepared.
                    protocol.Offered = OnOffer;
                    protocol.Cleared = OnClear;
                    protocol.TextReceived = OnText;
                    protocol.PreparingFiles = delegate { OnText(""); };
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
                    timer.Tick += delegate { Collect(); };
                    timer.Start();
                    // started is signalled before the loop so Start can return. If Dispose already
                    // cancelled, the loop is skipped and cleanup begins.
                    started.Set();
                    if (!lifetime.IsCancellationRequested) Application.Run();
                    timer.Dispose();
                }
                catch (Exception error) { startupError = error; started.Set(); }
                finally
                {
                    // Cleanup undoes only the setup steps that happened. stopped is set last, so
                    // Dispose's wait ends after the mutex is released.
                    if (listener != null)
                    {
                        RemoveClipboardFormatListener(listener.Handle);
                        listener.DestroyHandle();
                    }
                    if (dispatcher != null) dispatcher.Dispose();
                    if (ole) OleUninitialize();
                    if (owner) mutex.ReleaseMutex();
                    if (mutex != null) mutex.Dispose();
                    stopped.Set();
                }
            });
            // A background thread does not keep the process alive. STA is required for OLE and the
            // window.
            thread.IsBackground = true; thread.Name = "Velmelia native clipboard";
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            if (!started.WaitOne(5000)) throw new IOException("Zwischenablage antwortet nicht.");
            if (startupError != null) throw new IOException("Zwischenablage konnte nicht starten.", startupError);
        }

        /// <summary>
        /// Raising the generation before queuing makes any older pending publish see a mismatch and
        /// skip.
        /// </summary>
        private void OnOffer(Guid id, string manifest)
        {
            Ignore(PublishRemote(id, manifest,
                Interlocked.Increment(ref generation)));
        }

        /// <summary>
        /// Under the semaphore it checks that the offer is still the newest, parses the manifest
        /// and retains the id remotely. It then builds ClipboardFiles whose streams open remote
        /// entries by index, registers the owner, and publishes with a predicate that stays true
        /// only while nothing newer has happened.
        /// </summary>
        private async Task PublishRemote(Guid id, string manifest, long change)
        {
            await publications.WaitAsync().ConfigureAwait(false);
            try
            {
                // Let the AddClipboardFormatListener notification return before
                // asynchronous OLE operations are started.
                await Task.Yield();
                ClipboardFiles files = null;
                try
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    // Notifications and owner releases may serialize while this
                    // async completion waits. Rebuild only from a current offer.
                    if (Interlocked.Read(ref generation) != change) return;
                    // Parsing comes before RetainAsync, so a malformed manifest throws without
                    // retaining the id.
                    ClipboardFiles.Entry[] entries = ClipboardFiles.Parse(manifest);
                    await protocol.RetainAsync(id).ConfigureAwait(false);
                    files = new ClipboardFiles(manifest,
                        delegate(int index) { return protocol.OpenRemote(id, index,
                            entries[index].Size); });
                    lock (owners)
                    {
                        // Dispose may have cleared the owners while the retain was pending.
                        if (lifetime.IsCancellationRequested) { files.Dispose(); Ignore(protocol.ReleaseAsync(id)); return; }
                        owners.Add(new OfferOwner { Id = id, Files = files });
                    }
                    files.Publish(delegate { return !lifetime.IsCancellationRequested &&
                        Interlocked.Read(ref generation) == change; });
                }
                catch (Exception error)
                {
                    // On failure only the local files object is disposed. Cancellation, including
                    // ThrowIfCancellationRequested above, is reported only before Dispose.
                    if (files != null) files.Dispose();
                    if (!lifetime.IsCancellationRequested) diagnostic(error.Message);
                }
            }
            finally { publications.Release(); }
        }

        /// <summary>
        /// Raising the generation first turns any queued offer or text publish for older events
        /// into a no-op.
        /// </summary>
        private void OnClear()
        {
            Interlocked.Increment(ref generation);
            Ignore(ClearRemote());
        }

        private async Task ClearRemote()
        {
            await publications.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only offers still current on the clipboard are withdrawn; idle ones are left for
                // Collect.
                lock (owners)
                {
                    foreach (OfferOwner owner in owners)
                        if (owner.Files.IsCurrent) owner.Files.Withdraw();
                }
            }
            finally { publications.Release(); }
        }

        private void OnText(string value)
        {
            Ignore(PublishText(value, Interlocked.Increment(ref generation)));
        }

        /// <summary>
        /// The write must run on the monitor thread that owns the listener, so it is posted to
        /// dispatcher and awaited through a TaskCompletionSource. Asynchronous continuations keep
        /// the awaiting code off the message-loop callback.
        /// </summary>
        private async Task PublishText(string value, long change)
        {
            await publications.WaitAsync().ConfigureAwait(false);
            try
            {
                var completed = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                lifetime.Token.ThrowIfCancellationRequested();
                if (Interlocked.Read(ref generation) != change) return;
                // A delayed notification may return from replacing a file offer.
                // Writing here with the previous generation must become a no-op.
                dispatcher.BeginInvoke(new Action(delegate
                {
                    try
                    {
                        // Checked again on the monitor thread, because Changed or another event
                        // can raise the counter between posting and running.
                        if (Interlocked.Read(ref generation) == change)
                        {
                            WriteText(listener.Handle, value);
                            // Recording the new sequence stops Changed from sending this text
                            // back. The clipboard no longer holds local files, so the flag is
                            // reset.
                            observed = GetClipboardSequenceNumber();
                            hadLocalFiles = false;
                        }
                        completed.TrySetResult(true);
                    }
                    catch (Exception error) { completed.TrySetException(error); }
                }));
                // The semaphore stays held until the write finishes or fails, so the next publish
                // cannot overtake it; failures reach Ignore.
                await completed.Task.ConfigureAwait(false);
            }
            finally { publications.Release(); }
        }

        /// <summary>
        /// Runs on the monitor thread for each update. An already handled sequence is skipped. A
        /// sequence that belongs to one of this class's offers, or any still-current offer, counts
        /// as its own content. Otherwise it reads file paths, then text, then clears the remote
        /// side if local files were sent before.
        /// </summary>
        private void Changed()
        {
            uint sequence = GetClipboardSequenceNumber();
            if (sequence == observed) return;
            observed = sequence;
            lock (owners)
                foreach (OfferOwner owner in owners)
                    if (owner.Files.Sequence == sequence || owner.Files.IsCurrent)
                    {
                        hadLocalFiles = false; return;
                    }
            // Raised only for foreign content, which cancels older local or remote publishes still
            // waiting.
            long change = Interlocked.Increment(ref generation);
            string[] paths;
            // Read failures, such as another process holding the clipboard or content changing
            // mid-read, go to RetryChanged instead of being reported.
            try { paths = ReadPaths(listener.Handle, sequence); }
            catch (Exception error) { RetryChanged(sequence, error); return; }
            if (paths.Length == 0)
            {
                try
                {
                    string text = ReadText(listener.Handle, sequence);
                    if (text != null)
                    {
                        hadLocalFiles = false;
                        Ignore(protocol.SendTextAsync(text));
                        return;
                    }
                }
                catch (Exception error) { RetryChanged(sequence, error); return; }
                // Content with neither files nor text clears the remote side only after local
                // files were sent, so repeated such changes send a single clear.
                if (hadLocalFiles)
                {
                    hadLocalFiles = false;
                    Ignore(protocol.ClearAsync());
                }
                return;
            }
            hadLocalFiles = true;
            // Publishing runs off the message loop. PublishLocal rechecks generation and sequence
            // before and during sending.
            Task.Run(delegate { return PublishLocal(sequence, change, paths); });
        }

        /// <summary>
        /// Allows up to ten retries per sequence, each 50 ms later through a one-shot timer on the
        /// monitor thread. Example: for sequence 42, failures 1 to 10 schedule retries and failure
        /// 11 calls diagnostic.
        /// </summary>
        private void RetryChanged(uint sequence, Exception error)
        {
            if (retrySequence != sequence) { retrySequence = sequence; retryCount = 0; }
            if (++retryCount > 10) { diagnostic(error.Message); return; }
            var retry = new System.Windows.Forms.Timer { Interval = 50 };
            retry.Tick += delegate {
                retry.Stop(); retry.Dispose();
                if (lifetime.IsCancellationRequested || GetClipboardSequenceNumber() != sequence) return;
                // Setting observed one below the sequence defeats the duplicate check in Changed,
                // so the same sequence is read again. The retry is dropped if the clipboard has
                // moved on.
                observed = sequence - 1; Changed();
            };
            retry.Start();
        }

        /// <summary>
        /// Operation cancellations are swallowed silently; other errors are reported only before
        /// Dispose.
        /// </summary>
        private async Task PublishLocal(uint sequence, long change, string[] paths)
        {
            await publications.WaitAsync().ConfigureAwait(false);
            try
            {
                if (lifetime.IsCancellationRequested ||
                    Interlocked.Read(ref generation) != change ||
                    GetClipboardSequenceNumber() != sequence) return;
                await protocol.PreparingAsync().ConfigureAwait(false);
                await protocol.PublishAsync(paths, delegate {
                    return !lifetime.IsCancellationRequested &&
                        Interlocked.Read(ref generation) == change &&
                        GetClipboardSequenceNumber() == sequence;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (!lifetime.IsCancellationRequested) diagnostic(error.Message);
            }
            finally { publications.Release(); }
        }

        private static string[] ReadPaths(IntPtr window, uint sequence)
        {
            // Format 15 is the one read through DragQueryFile. If it is absent, the empty result
            // lets Changed fall through to text.
            if (!IsClipboardFormatAvailable(15)) return new string[0];
            if (!OpenClipboard(window)) throw new IOException("Zwischenablage wird gerade verwendet. Bitte erneut kopieren.");
            try {
                IntPtr drop = GetClipboardData(15);
                if (drop == IntPtr.Zero) return new string[0];
                // The all-ones index returns the file count rather than a path; more than 5000
                // files is rejected.
                uint count = DragQueryFile(drop, 0xFFFFFFFF, null, 0);
                if (count > 5000) throw new IOException("Zu viele Dateien.");
                var paths = new List<string>();
                for (uint i = 0; i < count; i++)
                {
                    // The returned length excludes the terminator, so a capacity of length plus
                    // one holds the whole path.
                    uint length = DragQueryFile(drop, i, null, 0);
                    if (length == 0 || length > 32767) throw new IOException("Ungültiger Dateipfad.");
                    StringBuilder path = new StringBuilder((int)length + 1);
                    DragQueryFile(drop, i, path, (uint)path.Capacity);
                    paths.Add(path.ToString());
                }
                // The check after reading ties the paths to the notification being handled. A
                // change throws, which leads to a retry.
                if (GetClipboardSequenceNumber() != sequence) throw new IOException("Zwischenablage wurde inzwischen geändert.");
                return paths.ToArray();
            } finally { CloseClipboard(); }
        }

        /// <summary>
        /// Returns null when no text is present, letting Changed treat the content as neither files
        /// nor text.
        /// </summary>
        private static string ReadText(IntPtr window, uint sequence)
        {
            if (!IsClipboardFormatAvailable(13)) return null;
            if (!OpenClipboard(window)) throw new IOException("Zwischenablage ist belegt. Bitte erneut kopieren.");
            try {
                IntPtr memory = GetClipboardData(13);
                if (memory == IntPtr.Zero) return null;
                ulong size = GlobalSize(memory).ToUInt64();
                // GlobalSize counts bytes: over 2 MiB or an odd count is rejected, and otherwise
                // each UTF-16 char is two bytes. Example: 10 bytes give 5 chars. The text is then
                // cut at the first NUL, because the block can be larger than the string.
                if (size > 2u * 1024 * 1024 || (size % 2) != 0) throw new IOException("Zwischenablagetext ist zu groß.");
                IntPtr data = GlobalLock(memory);
                if (data == IntPtr.Zero) throw new IOException("Zwischenablage kann nicht gelesen werden.");
                try {
                    string value = Marshal.PtrToStringUni(data, (int)(size / 2));
                    int end = value.IndexOf('\0');
                    if (end >= 0) value = value.Substring(0, end);
                    if (GetClipboardSequenceNumber() != sequence)
                        throw new IOException("Zwischenablage wurde inzwischen geändert.");
                    return value;
                } finally { GlobalUnlock(memory); }
            } finally { CloseClipboard(); }
        }

        /// <summary>
        /// The block is filled before the clipboard is opened, so the clipboard stays open only
        /// briefly. Once SetClipboardData succeeds, the clipboard owns the block and memory is
        /// zeroed so the finally does not free it.
        /// </summary>
        private static void WriteText(IntPtr window, string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value + "\0");
            IntPtr memory = GlobalAlloc(0x0002 | 0x0040, (UIntPtr)bytes.Length);
            if (memory == IntPtr.Zero) throw new OutOfMemoryException();
            try {
                IntPtr target = GlobalLock(memory);
                if (target == IntPtr.Zero) throw new IOException("Zwischenablagespeicher nicht verfügbar.");
                Marshal.Copy(bytes, 0, target, bytes.Length); GlobalUnlock(memory);
                if (!OpenClipboard(window)) throw new IOException("Zwischenablage ist belegt. Bitte erneut kopieren.");
                try {
                    if (!EmptyClipboard() || SetClipboardData(13, memory) == IntPtr.Zero)
                        throw new IOException("Zwischenablage konnte nicht gesetzt werden.");
                    memory = IntPtr.Zero;
                }
                finally { CloseClipboard(); }
            } finally { if (memory != IntPtr.Zero) GlobalFree(memory); }
        }

        /// <summary>
        /// Ages each offer in three steps: a busy offer is reset, an idle one gets a timestamp, and
        /// after five idle seconds it is removed, disposed and released. The loop runs backwards so
        /// RemoveAt skips nothing. With a one-second timer, release comes roughly five to six
        /// seconds after the offer goes idle.
        /// </summary>
        private void Collect()
        {
            lock (owners)
            {
                for (int i = owners.Count - 1; i >= 0; i--)
                {
                    OfferOwner owner = owners[i];
                    if (owner.Files.IsCurrent || owner.Files.InOperation ||
                        owner.Files.ActiveStreams > 0) owner.Retired = DateTime.MinValue;
                    else if (owner.Retired == DateTime.MinValue)
                        owner.Retired = DateTime.UtcNow;
                    else if (DateTime.UtcNow - owner.Retired >= TimeSpan.FromSeconds(5))
                    {
                        owners.RemoveAt(i);
                        owner.Files.Dispose();
                        Ignore(protocol.ReleaseAsync(owner.Id));
                    }
                }
            }
        }

        private void Ignore(Task task)
        {
            // Reading t.Exception marks the fault as observed. Only faults trigger this, and a
            // generic message is reported unless Dispose has begun.
            task.ContinueWith(delegate(Task t) { GC.KeepAlive(t.Exception);
                if (!lifetime.IsCancellationRequested)
                    diagnostic("Dateizwischenablage ist nicht erreichbar."); },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Repeated calls return early. Cancelling and raising the generation turns pending work
        /// into no-ops. Owners are disposed under the same lock that PublishRemote uses for its
        /// cancellation check. The loop is then told to exit on its own thread, and the wait for
        /// cleanup lasts up to two seconds.
        /// </summary>
        public void Dispose()
        {
            if (lifetime.IsCancellationRequested) return;
            lifetime.Cancel(); Interlocked.Increment(ref generation);
            lock (owners)
            {
                foreach (OfferOwner owner in owners) owner.Files.Dispose();
                owners.Clear();
            }
            try { if (dispatcher != null && dispatcher.IsHandleCreated)
                dispatcher.BeginInvoke(new Action(Application.ExitThread)); }
            catch (InvalidOperationException) { }
            stopped.WaitOne(2000);
        }
    }
}
