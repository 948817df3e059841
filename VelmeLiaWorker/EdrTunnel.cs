/*
 * Bridges two fixed loopback TCP ports to an HTTPS host over WebSocket, one port per channel path.
 * The constructor checks the URL, binds both listeners and starts one accept loop for each. Each
 * accepted client gets its own WebSocket, and two pumps copy bytes in each direction until either
 * side ends. The shared stopping source links every loop to Dispose, which also stops the
 * listeners so that pending accepts end.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeLia
{
    public sealed class EdrTunnel : IDisposable
    {
        private readonly Uri endpoint;
        private readonly string token;
        private readonly string deviceId;
        private readonly string identity;
        private int disposed;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly TcpListener[] listeners = new TcpListener[2];
        private readonly Task[] loops = new Task[2];
        public EdrTunnel(string serverUrl, string token, string deviceId, string identity)
        {
            var parsed = new Uri(serverUrl);
            if (
                parsed.Scheme != Uri.UriSchemeHttps ||
                !String.IsNullOrEmpty(parsed.UserInfo) ||
                !String.IsNullOrEmpty(parsed.Query) ||
                !String.IsNullOrEmpty(parsed.Fragment))
            {
                throw new ArgumentException("EDR tunnel requires HTTPS.");
            }
            endpoint = new UriBuilder("wss", parsed.Host, parsed.Port).Uri;
            this.token = token;
            this.deviceId = deviceId;
            this.identity = identity;
            // If any bind or start fails, Dispose stops any listener that was already started
            // before the exception is rethrown.
            try
            {
                for (var index = 0; index < 2; index++)
                {
                    listeners[index] = new TcpListener(IPAddress.Loopback, index == 0 ? 31514 : 31515);
                    listeners[index].ExclusiveAddressUse = true;
                    listeners[index].Start(2);
                }
                loops[0] = Run(listeners[0], "data");
                loops[1] = Run(listeners[1], "enrollment");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Forward is awaited before the next accept, so each channel serves one client at a time.
        /// A failure drops only that client, and the loop keeps accepting unless stopping was
        /// requested.
        /// </summary>
        private async Task Run(TcpListener listener, string channel)
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    client.NoDelay = true;
                    await Forward(client, channel).ConfigureAwait(false);
                }
                catch
                {
                    // Once Dispose stops the listener, the pending accept throws, and this check
                    // ends the loop instead of retrying it.
                    if (stopping.IsCancellationRequested) { break; }
                }
                finally
                {
                    if (client != null) { client.Close(); }
                }
            }
        }
        private async Task Forward(TcpClient client, string channel)
        {
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
            {
                var socket = new ClientWebSocket();
                try
                {
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                    socket.Options.SetRequestHeader("X-VelmeLia-Device-Id", deviceId);
                    socket.Options.SetRequestHeader("X-VelmeLia-Device-Identity", identity);
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                    socket.Options.Proxy = WebRequest.DefaultWebProxy;
                    // Closing the client and aborting the socket on cancellation breaks any
                    // pending connect, read or write on both ends, including timeouts set by
                    // CancelAfter.
                    using (cancel.Token.Register(() =>
                    {
                        try { client.Close(); socket.Abort(); }
                        catch { }
                    }))
                    {
                        // Connecting has a 15 second budget.
                        cancel.CancelAfter(TimeSpan.FromSeconds(15));
                        await socket.ConnectAsync(new Uri(endpoint, "/api/client/edr-tunnel/" + channel), cancel.Token).ConfigureAwait(false);
                        // This replaces the connect deadline. An enrollment session is cut off 115
                        // seconds after it connects, while a data session has no limit.
                        cancel.CancelAfter(channel == "enrollment" ? TimeSpan.FromSeconds(115) : Timeout.InfiniteTimeSpan);
                        var upload = Upload(client, socket, cancel.Token);
                        var download = Download(client, socket, cancel.Token);
                        await Task.WhenAny(upload, download).ConfigureAwait(false);
                        // Whichever direction ends first, cancelling tears down the other. WhenAll
                        // then waits for both, and their faults are discarded.
                        cancel.Cancel();
                        try { await Task.WhenAll(upload, download).ConfigureAwait(false); } catch { }
                    }
                }
                finally { socket.Dispose(); }
            }
        }
        /// <summary>
        /// Each read of up to 16 KiB is sent as one complete binary message. A read of 0 means the
        /// local client closed its side, and that ends the upload.
        /// </summary>
        private static async Task Upload(TcpClient client, ClientWebSocket ws, CancellationToken cancel)
        {
            var stream = client.GetStream();
            var buffer = new byte[16 * 1024];
            while (!cancel.IsCancellationRequested)
            {
                var count = await stream.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false);
                if (count == 0) { return; }
                await ws.SendAsync(new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary, true, cancel).ConfigureAwait(false);
            }
        }
        private static async Task Download(TcpClient client, ClientWebSocket ws, CancellationToken cancel)
        {
            var stream = client.GetStream();
            var buffer = new byte[16 * 1024];
            while (!cancel.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).ConfigureAwait(false);
                // A Close or text message ends the download. Larger messages arrive in pieces, and
                // each piece is written in order, so message boundaries are not kept in the TCP
                // stream.
                if (result.MessageType != WebSocketMessageType.Binary) { return; }
                if (result.Count > 0) { await stream.WriteAsync(buffer, 0, result.Count, cancel).ConfigureAwait(false); }
            }
        }
        public void Dispose()
        {
            // The atomic exchange means only the first call cancels and stops the listeners, and
            // any later call returns at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
            stopping.Cancel();
            foreach (var listener in listeners) { if (listener != null) { listener.Stop(); } }
        }
    }
}
