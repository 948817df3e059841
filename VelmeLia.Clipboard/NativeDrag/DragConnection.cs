/*
 * Connects to a wss endpoint on the same host and port as an https origin, sends the ticket, then
 * coordinates a native file drag between a source side and a receiving side. On the receiving
 * side, Arm opens a gesture and sends an arm packet. The source side answers by resetting its
 * state and running Capture, which asks DragInterop for paths, reports captured or unavailable,
 * and publishes the files through ClipboardProtocol. The protocol's Offered callback builds
 * DragFiles on the receiving side, and Begin then runs the native drag while the offer is
 * retained. Gesture, protocol, files, offer and Status are shared under the gate lock, and
 * RunAsync owns the receive loop and disposes everything when it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VelmeLia.ClipboardStreaming;

namespace VelmeLia.NativeDrag
{
    // One drag gesture plus its matching offer. The WebSocket first sends the
    // opaque ticket; every binary packet then carries a type byte followed by
    // the gesture Guid. File content travels through the clipboard protocol.
    // One gesture exists at a time; the page may adjust the content budget.
    public sealed class DragConnection : IDisposable
    {
        /// <summary>
        /// Values placed in byte 0 of every binary packet; Receive dispatches on them, and only
        /// FileMessage packets may be longer than the 17-byte header.
        /// </summary>
        private const byte ArmMessage = 240;
        private const byte CapturedMessage = 241;
        private const byte UnavailableMessage = 242;
        private const byte CancelMessage = 243;
        private const byte FileMessage = 244;
        private const byte FailedMessage = 245;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Serialises SendAsync calls, because ClientWebSocket allows only one outstanding send at
        /// a time.
        /// </summary>
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        /// <summary>
        /// Cancelled once by Dispose; it stops pending receives, sends and pacing delays, and it
        /// makes Current return false.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly object gate = new object();
        /// <summary>
        /// Guards only the pacing arithmetic on nextContentAt, separately from gate.
        /// </summary>
        private readonly object pacing = new object();
        private readonly bool source;
        private readonly string endpoint;
        private readonly string ticket;
        /// <summary>
        /// Content rate in bytes per second; the page may change it with a "budget:" text message
        /// between 64 KiB and 8 MiB, and it is accessed through Volatile.
        /// </summary>
        private int bytesPerSecond = 512 * 1024;
        /// <summary>
        /// Set to 1 with Interlocked.Exchange so that only the first Dispose call does any work.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Earliest Stopwatch time, in milliseconds, at which the next paced content frame may go
        /// out.
        /// </summary>
        private double nextContentAt;

        public bool Ready { get; private set; }
        public string Status { get; private set; } // connecting, idle, capturing, captured, offered, dragging, done, cancelled, closed
        /// <summary>
        /// Reports "transferring" instead of "dragging" once the drop target has taken the files.
        /// </summary>
        public string EffectiveStatus { get { lock (gate) { return Status == "dragging" && files != null && files.Dropped ? "transferring" : Status; } } }
        public string Error { get; private set; }
        public string Gesture { get { lock (gate) { return gesture.ToString("N"); } } }
        private ClipboardProtocol protocol;
        private DragFiles files;
        private Guid gesture;
        private Guid offer;

        /// <summary>
        /// Requires an absolute https origin without user info, and a wss endpoint on the same host
        /// and port with path /drag-data.ashx and no query or fragment. The ticket must be the
        /// fixed prefix followed by 43 URL-safe base64 characters; anything else throws
        /// ArgumentException. The socket is not connected until RunAsync runs.
        /// </summary>
        public DragConnection(string origin, string endpoint, string ticket, bool source)
        {
            Uri browser, drag;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out browser) || browser.Scheme != "https" ||
                !String.IsNullOrEmpty(browser.UserInfo) ||
                !Uri.TryCreate(endpoint, UriKind.Absolute, out drag) || drag.Scheme != "wss" ||
                !String.IsNullOrEmpty(drag.UserInfo) || drag.Host != browser.Host || drag.Port != browser.Port ||
                drag.AbsolutePath != "/drag-data.ashx" || drag.Query != "" || drag.Fragment != "" ||
                ticket == null || !Regex.IsMatch(ticket, "^a1drag_[A-Za-z0-9_-]{43}$"))
                throw new ArgumentException("Ungültige Drag-Verbindung.");
            this.endpoint = endpoint;
            this.ticket = ticket;
            this.source = source;
            Status = "connecting";
            Error = "";
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        }

        /// <summary>
        /// Lets late callbacks drop out: after a cancel, failure or new gesture, either the id
        /// differs or protocol is null.
        /// </summary>
        private bool Current(Guid id) { lock (gate) { return !lifetime.IsCancellationRequested && gesture == id && protocol != null; } }

        /// <summary>
        /// Caller must hold gate. Disposes the previous gesture's files and protocol and installs a
        /// new protocol whose outgoing frames are wrapped as FileMessage packets tagged with this
        /// id. The Offered closure also captures the id, so an offer that arrives for an older
        /// gesture fails Current.
        /// </summary>
        private void Reset(Guid id)
        {
            if (files != null) files.Dispose();
            if (protocol != null) protocol.Dispose();
            files = null;
            offer = Guid.Empty;
            gesture = id;
            Error = "";
            protocol = new ClipboardProtocol(frame => SendPacket(FileMessage, id, frame));
            protocol.Offered = (Guid value, string manifest) => Offered(id, value, manifest);
        }

        /// <summary>
        /// Receiving side only. It requires a ready connection, a held left button and no gesture
        /// already in progress, and returns the new id in "N" format. The arm packet is sent
        /// without awaiting, and any send failure is swallowed by Ignore.
        /// </summary>
        public string Arm()
        {
            lock (gate)
            {
                if (source || !Ready || !DragInterop.LeftButtonHeld)
                    throw new IOException("Keine aktive linke Ziehbewegung.");
                if (Status == "capturing" || Status == "captured" || Status == "offered" || Status == "dragging")
                    throw new IOException("Eine Datei wird bereits gezogen.");
                Guid id = Guid.NewGuid();
                Reset(id);
                Status = "capturing";
                Ignore(SendPacket(ArmMessage, id, null));
                return id.ToString("N");
            }
        }

        /// <summary>
        /// Snapshots files, protocol and offer under gate so the background drag keeps using them
        /// even if a new gesture replaces the fields. The offer is retained for the whole native
        /// drag, the files are always disposed and the offer released afterwards, and a Cancel
        /// packet then tells the peer the gesture is over. Any exception goes to FailGesture.
        /// </summary>
        public void Begin(string value)
        {
            Guid id;
            if (!Guid.TryParseExact(value, "N", out id)) throw new IOException("Ungültiger Drag-Vorgang.");
            DragFiles data;
            ClipboardProtocol transfer;
            Guid offerId;
            lock (gate)
            {
                if (source || gesture != id || Status != "offered" || files == null || !DragInterop.LeftButtonHeld)
                    throw new IOException("Ziehbewegung wurde bereits beendet.");
                data = files;
                transfer = protocol;
                offerId = offer;
                Status = "dragging";
            }
            Task.Run(async () =>
            {
                bool completed = false;
                try
                {
                    await transfer.RetainAsync(offerId).ConfigureAwait(false);
                    try
                    {
                        completed = await DragInterop.StartAsync(data).ConfigureAwait(false);
                        // The result is recorded only if the gesture was not cancelled or replaced
                        // during the drag.
                        lock (gate) { if (Current(id)) Status = completed ? "done" : "cancelled"; }
                    }
                    finally
                    {
                        data.Dispose();
                        await transfer.ReleaseAsync(offerId).ConfigureAwait(false);
                    }
                    await SendPacket(CancelMessage, id, null).ConfigureAwait(false);
                }
                catch (Exception e) { FailGesture(id, e); }
            });
        }

        /// <summary>
        /// Ids that are unparseable or stale are ignored silently. A matching gesture is torn down
        /// even if it has already finished, and the null protocol makes Current false for any
        /// callbacks still pending.
        /// </summary>
        public void Cancel(string value)
        {
            Guid id;
            if (!Guid.TryParseExact(value, "N", out id)) return;
            lock (gate)
            {
                if (gesture != id) return;
                if (files != null) files.Dispose();
                if (protocol != null) protocol.Dispose();
                protocol = null;
                Status = "cancelled";
                Ignore(SendPacket(CancelMessage, id, null));
            }
        }

        /// <summary>
        /// Called by the protocol when the peer publishes a manifest. It is valid only on the
        /// receiving side while the status is "captured"; any other case throws back into the
        /// protocol.
        /// </summary>
        private void Offered(Guid id, Guid value, string manifest)
        {
            lock (gate)
            {
                if (source || !Current(id) || Status != "captured") throw new IOException("Unerwartete Drag-Dateiauswahl.");
                ClipboardFiles.Entry[] entries = ClipboardFiles.Parse(manifest);
                ClipboardProtocol transfer = protocol;
                // The local transfer variable keeps each lazy OpenRemote call on this gesture's
                // protocol, with the entry size taken from the parsed manifest.
                files = new DragFiles(manifest, index => transfer.OpenRemote(value, index, entries[index].Size));
                offer = value; Status = "offered";
            }
        }

        /// <summary>
        /// Source side. The capture polls Current so that it can stop once the gesture is replaced
        /// or cancelled. An empty result sends Unavailable and ends as cancelled; otherwise
        /// Captured is sent before the files are published.
        /// </summary>
        private async Task Capture(Guid id)
        {
            try
            {
                string[] paths = await DragInterop.CaptureAsync(() => Current(id)).ConfigureAwait(false);
                // The gesture may have changed while the capture was awaited.
                if (!Current(id)) return;
                if (paths.Length == 0)
                {
                    await SendPacket(UnavailableMessage, id, null).ConfigureAwait(false);
                    lock (gate) { if (Current(id)) Status = "cancelled"; }
                    return;
                }
                await SendPacket(CapturedMessage, id, null).ConfigureAwait(false);
                ClipboardProtocol transfer;
                lock (gate) transfer = protocol;
                await transfer.PublishAsync(paths, () => Current(id)).ConfigureAwait(false);
            }
            catch (Exception e) { FailGesture(id, e); }
        }

        /// <summary>
        /// Tears down local state only if the failing gesture is still the current one, but sends
        /// the Failed packet in every case, outside the lock.
        /// </summary>
        private void FailGesture(Guid id, Exception e)
        {
            lock (gate)
            {
                if (gesture == id)
                {
                    Error = e.Message; Status = "cancelled";
                    if (files != null) files.Dispose();
                    if (protocol != null) protocol.Dispose();
                    protocol = null;
                }
            }
            Ignore(SendPacket(FailedMessage, id, null));
        }

        /// <summary>
        /// Connecting and sending the ticket share a 20-second timeout linked to lifetime. Each
        /// message is then reassembled from 64 KiB reads. Text messages must be a single "ready"
        /// first and after that only budget updates; binary messages go to Receive.
        /// </summary>
        public async Task RunAsync()
        {
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(20));
                    await socket.ConnectAsync(new Uri(endpoint), timeout.Token).ConfigureAwait(false);
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(ticket)), WebSocketMessageType.Text,
                        true, timeout.Token).ConfigureAwait(false);
                }
                byte[] chunk = new byte[64 * 1024];
                while (!lifetime.IsCancellationRequested)
                {
                    using (MemoryStream message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), lifetime.Token).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close) return;
                            // Caps a message at the 17-byte header plus one protocol frame.
                            if (message.Length + result.Count > ClipboardProtocol.MaxFrame + 17) throw new IOException("Drag-Nachricht zu groß.");
                            message.Write(chunk, 0, result.Count);
                        } while (!result.EndOfMessage);
                        byte[] data = message.ToArray();
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            string text = Encoding.UTF8.GetString(data);
                            int requested;
                            // For example, "budget:1048576" sets 1 MiB/s, while "budget:1000" is
                            // below the range and, once the connection is ready, falls through to
                            // the throw, which closes the connection.
                            if (text.StartsWith("budget:", StringComparison.Ordinal) &&
                                Int32.TryParse(text.Substring(7), out requested) && requested >= 64 * 1024 && requested <= 8 * 1024 * 1024)
                                Volatile.Write(ref bytesPerSecond, requested);
                            else if (Ready || text != "ready") throw new IOException("Ungültige Drag-Verbindung.");
                            else { Ready = true; Status = "idle"; }
                        }
                        else Receive(data);
                    }
                }
            }
            catch (OperationCanceledException) { if (!lifetime.IsCancellationRequested) Error = "Zeitüberschreitung der Drag-Verbindung."; }
            catch (Exception e) { Error = e.Message; }
            finally { Dispose(); }
        }

        /// <summary>
        /// Layout: byte 0 is the type, bytes 1 to 16 are the gesture Guid, and the rest is a
        /// protocol frame only for FileMessage. On the source, an arm packet resets state and
        /// starts Capture whatever the current status is. Any other packet for a gesture that is
        /// not current is dropped.
        /// </summary>
        private void Receive(byte[] data)
        {
            if (!Ready || data.Length < 17) throw new IOException("Ungültige Drag-Nachricht.");
            byte[] id = new byte[16]; Buffer.BlockCopy(data, 1, id, 0, 16);
            Guid request = new Guid(id);
            if (request == Guid.Empty || (data[0] != FileMessage && data.Length != 17)) throw new IOException("Ungültiger Drag-Vorgang.");
            if (data[0] == ArmMessage)
            {
                if (!source) throw new IOException("Ungültige Drag-Richtung.");
                lock (gate) { Reset(request); Status = "capturing"; }
                Task.Run(() => Capture(request));
                return;
            }
            lock (gate)
            {
                if (!Current(request)) return;
                if (data[0] == CancelMessage || data[0] == UnavailableMessage || data[0] == FailedMessage)
                {
                    if (data[0] == FailedMessage) Error = "Die gezogenen Dateien konnten nicht bereitgestellt werden.";
                    if (files != null) files.Dispose();
                    protocol.Dispose(); protocol = null;
                    // A completed drag keeps "done" when the peer's closing packet arrives.
                    if (Status != "done") Status = "cancelled";
                    return;
                }
                if (data[0] == CapturedMessage)
                {
                    if (source || Status != "capturing") throw new IOException("Unerwartete Drag-Antwort.");
                    Status = "captured"; return;
                }
                if (data[0] != FileMessage || data.Length < 18) throw new IOException("Unbekannte Drag-Nachricht.");
                // First byte of the protocol frame; each side accepts only its own set of frame
                // kinds from the peer.
                byte control = data[17];
                if (source ? control != 3 && control != 6 && control != 7 && control != 8 :
                    control != 1 && control != 4 && control != 5) throw new IOException("Ungültige Datei-Richtung.");
                // The payload starts at index 17, so the control byte stays part of the frame
                // handed to the protocol.
                byte[] payload = new byte[data.Length - 17];
                Buffer.BlockCopy(data, 17, payload, 0, payload.Length);
                protocol.Receive(payload);
            }
        }

        /// <summary>
        /// Frames whose first byte is 4 are paced at bytesPerSecond. For example, at 512 KiB/s a 64
        /// KiB frame moves nextContentAt forward by 65536 × 1000 / 524288 = 125 ms, and the next
        /// such frame waits out the rest of that time, capped at 30 s.
        /// </summary>
        private async Task SendPacket(byte type, Guid id, byte[] payload)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            if (payload != null && payload.Length > 0 && payload[0] == 4)
            {
                double now, delay;
                lock (pacing)
                {
                    now = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
                    delay = Math.Max(0, nextContentAt - now);
                    nextContentAt = Math.Max(nextContentAt, now) + payload.Length * 1000.0 / Volatile.Read(ref bytesPerSecond);
                }
                if (delay > 0) await Task.Delay((int)Math.Min(delay, 30000), lifetime.Token).ConfigureAwait(false);
            }
            byte[] packet = new byte[17 + (payload == null ? 0 : payload.Length)];
            packet[0] = type; Buffer.BlockCopy(id.ToByteArray(), 0, packet, 1, 16);
            if (payload != null) Buffer.BlockCopy(payload, 0, packet, 17, payload.Length);
            await sending.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, lifetime.Token).ConfigureAwait(false); }
            finally { sending.Release(); }
        }

        /// <summary>
        /// Observes the exception of a task that is not awaited, so its fault is swallowed.
        /// </summary>
        private void Ignore(Task task) { task.ContinueWith(t => { AggregateException ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }

        /// <summary>
        /// Idempotent. Cancelling lifetime first stops pending sends and receives and makes Current
        /// false before the gesture resources are disposed under gate and the socket is aborted.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            Ready = false; Status = "closed";
            lifetime.Cancel();
            lock (gate) { if (files != null) files.Dispose(); if (protocol != null) protocol.Dispose(); protocol = null; }
            socket.Abort();
            socket.Dispose();
        }
    }
}
