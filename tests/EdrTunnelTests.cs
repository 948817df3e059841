using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VelmeLia.Tests {
    public class EdrTunnelTests {
        [Fact]
        public async Task DataPortIsRelayedThroughTheServerWebSocket() {
            using (var server = new TlsWebSocketServer())
            using (new EdrTunnel("https://127.0.0.1:" + server.Port, "token", "device", "identity"))
            using (var client = new TcpClient("127.0.0.1", 31514)) {
                NetworkStream stream = client.GetStream();
                stream.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                Assert.Same(server.Accepted, await Task.WhenAny(server.Accepted, Task.Delay(15000)));
                TlsWebSocketServer.Connection connection = await server.Accepted;
                Assert.Equal("/api/client/edr-tunnel/data", connection.Path);
                Assert.Equal("Bearer token", connection.Headers["Authorization"]);
                Assert.Equal("device", connection.Headers["X-VelmeLia-Device-Id"]);
                Assert.Equal("identity", connection.Headers["X-VelmeLia-Device-Identity"]);
                Tuple<int, byte[]> frame = connection.Receive();
                Assert.Equal(2, frame.Item1);
                Assert.Equal("hello", Encoding.ASCII.GetString(frame.Item2));
                connection.Send(2, Encoding.ASCII.GetBytes("world"));
                var answer = new byte[5];
                stream.ReadTimeout = 15000;
                for (int done = 0; done < 5;) done += stream.Read(answer, done, 5 - done);
                Assert.Equal("world", Encoding.ASCII.GetString(answer));
            }
        }

        [Fact]
        public void ServerMustBeHttps() {
            Assert.Throws<ArgumentException>(() => new EdrTunnel("http://127.0.0.1:8443", "token", "device", "identity"));
        }
    }
}
