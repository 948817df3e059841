using System;
using System.Text;
using System.Threading.Tasks;
using VelmeLia.NativeDrag;
using Xunit;

namespace VelmeLia.Tests {
    public class DragConnectionTests {
        private const string Ticket = "a1drag_abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ";

        [Fact]
        public async Task TicketThenReadyMakesItIdleAndOtherTextClosesIt() {
            using (var server = new TlsWebSocketServer()) {
                var drag = new DragConnection("https://127.0.0.1:" + server.Port, "wss://127.0.0.1:" + server.Port + "/drag-data.ashx", Ticket, false);
                Task run = drag.RunAsync();
                TlsWebSocketServer.Connection connection = await server.Accepted;
                Assert.Equal("/drag-data.ashx", connection.Path);
                Tuple<int, byte[]> ticket = connection.Receive();
                Assert.Equal(1, ticket.Item1);
                Assert.Equal(Ticket, Encoding.ASCII.GetString(ticket.Item2));

                connection.Send(1, Encoding.UTF8.GetBytes("ready"));
                EngineTests.Until(() => drag.Status == "idle");
                Assert.True(drag.Ready);

                connection.Send(1, Encoding.UTF8.GetBytes("hallo"));
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(15000)));
                Assert.Equal("Ungültige Drag-Verbindung.", drag.Error);
                Assert.Equal("closed", drag.Status);
            }
        }

        [Theory]
        [InlineData("http://example.test", "wss://example.test/drag-data.ashx", Ticket)]
        [InlineData("https://example.test", "ws://example.test/drag-data.ashx", Ticket)]
        [InlineData("https://example.test", "wss://example.test:8443/drag-data.ashx", Ticket)]
        [InlineData("https://example.test", "wss://other.test/drag-data.ashx", Ticket)]
        [InlineData("https://example.test", "wss://example.test/data.ashx", Ticket)]
        [InlineData("https://example.test", "wss://example.test/drag-data.ashx", "a1drag_short")]
        public void RefusesForeignOrMalformedEndpoints(string origin, string endpoint, string ticket) {
            Assert.Throws<ArgumentException>(() => new DragConnection(origin, endpoint, ticket, true));
        }
    }
}
