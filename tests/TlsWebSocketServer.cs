/*
 * Runs a loopback TLS WebSocket endpoint for one client. The constructor starts listening on a
 * free port and begins Accept, whose task tests await to get a Connection. Accept completes the
 * TLS handshake with a certificate from an embedded resource, reads the upgrade request into Path
 * and Headers, and answers with 101 Switching Protocols. Connection then reads masked client
 * frames and writes unmasked server frames over the same SslStream, and the static constructor
 * sets a process-wide callback so clients in the test process accept this certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace VelmeLia.Tests {
    // A minimal WebSocket server over TLS on 127.0.0.1 that plays the VelmeLia server in tests.
    public sealed class TlsWebSocketServer : IDisposable {
        /// <summary>
        /// Loaded once; both the server handshake and the hash check in the static callback use
        /// this instance.
        /// </summary>
        private static readonly X509Certificate2 Certificate = Load();
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Task<Connection> Accepted;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private static X509Certificate2 Load() {
            var data = new MemoryStream();
            typeof(TlsWebSocketServer).Assembly.GetManifestResourceStream("localhost.pfx").CopyTo(data);
            return new X509Certificate2(data.ToArray(), "");
        }

        static TlsWebSocketServer() {
            // The callback accepts a certificate only when its hash equals the embedded one, and
            // it replaces any callback already set for the process.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == Certificate.GetCertHashString();
            // Mono's SslStream asks ServicePointManager only when its default TLS settings say so.
            Type mono = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            // Reflection is used because Mono.Security may not be present; elsewhere the type
            // lookup returns null and nothing changes.
            if (mono != null) mono.GetProperty("UseServicePointManagerCallback").SetValue(mono.GetProperty("DefaultSettings").GetValue(null), true);
        }

        public TlsWebSocketServer() {
            listener.Start();
            // Accept starts only after Start, and one server accepts a single client.
            Accepted = Accept();
        }

        private async Task<Connection> Accept() {
            TcpClient client = await listener.AcceptTcpClientAsync();
            var stream = new SslStream(client.GetStream());
            await stream.AuthenticateAsServerAsync(Certificate);
            var connection = new Connection(stream);
            // The request line is split on spaces and its second part taken as the path; header
            // lines follow until the blank line.
            string[] request = connection.ReadLine().Split(' ');
            connection.Path = request[1];
            for (string line; (line = connection.ReadLine()).Length > 0;) {
                int colon = line.IndexOf(':');
                connection.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            // The accept value is the base64 SHA-1 of the client's key joined with the fixed GUID
            // from the WebSocket standard, which the client checks before switching protocols.
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(connection.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(answer, 0, answer.Length);
            return connection;
        }

        /// <summary>
        /// Only the listener stops here; an accepted Connection's stream is not closed.
        /// </summary>
        public void Dispose() { listener.Stop(); }

        public sealed class Connection {
            private readonly Stream stream;
            public string Path;
            /// <summary>
            /// Case-insensitive so the Sec-WebSocket-Key lookup works however the client spells the
            /// header.
            /// </summary>
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal Connection(Stream stream) { this.stream = stream; }

            internal string ReadLine() {
                var line = new StringBuilder();
                // Reads byte by byte up to LF, dropping CR, with each byte taken as one char.
                for (int next; (next = stream.ReadByte()) != '\n';) if (next != '\r') line.Append((char)next);
                return line.ToString();
            }

            private byte[] Exactly(int count) {
                var data = new byte[count];
                // Stream.Read may return fewer bytes than asked, so it loops, and a zero read
                // means the peer closed.
                for (int done = 0, read; done < count; done += read) if ((read = stream.Read(data, done, count - done)) == 0) throw new EndOfStreamException();
                return data;
            }

            // Reads one client frame: its opcode (1 text, 2 binary, 8 close) and unmasked payload.
            public Tuple<int, byte[]> Receive() {
                byte[] head = Exactly(2);
                long length = head[1] & 0x7F;
                // A length of 126 means two more big-endian bytes and 127 means eight; for example
                // 0x01 0x2C gives 300.
                if (length >= 126) { byte[] extended = Exactly(length == 126 ? 2 : 8); length = 0; foreach (byte b in extended) length = length << 8 | b; }
                // A mask key is always read, as this expects masked client frames, and each
                // payload byte is XORed with key byte i % 4.
                byte[] mask = Exactly(4), data = Exactly((int)length);
                for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                return Tuple.Create(head[0] & 0x0F, data);
            }

            public void Send(int opcode, byte[] data) {
                var frame = new MemoryStream();
                // 0x80 sets FIN so each frame is a single unfragmented message, and no mask is
                // written since server frames are unmasked.
                frame.WriteByte((byte)(0x80 | opcode));
                // Short payloads use one length byte; otherwise 126 and a 16-bit big-endian length
                // follow, such as 300 becoming 126, 0x01, 0x2C.
                if (data.Length < 126) frame.WriteByte((byte)data.Length);
                else { frame.WriteByte(126); frame.WriteByte((byte)(data.Length >> 8)); frame.WriteByte((byte)data.Length); }
                frame.Write(data, 0, data.Length);
                // The frame is built in memory and written with a single call.
                stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
        }
    }
}
