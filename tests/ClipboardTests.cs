using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelmeLia.ClipboardStreaming;
using Xunit;

namespace VelmeLia.Tests {
    public class ClipboardTests {
        private static string Line(string kind, long size, string path, long modified = 0) {
            return kind + "\t" + size + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(path)) + "\t" + modified + "\n";
        }

        private static byte[] Frame(byte type, Action<BinaryWriter> write) {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8)) { writer.Write(type); write(writer); }
            return stream.ToArray();
        }

        [Fact]
        public void ParseReadsAFolderManifest() {
            long modified = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc).Ticks;
            ClipboardFiles.Entry[] entries = ClipboardFiles.Parse(Line("D", 0, "Ordner") + Line("F", 12, "Ordner/Bericht.txt", modified));
            Assert.Equal(new[] { "Ordner", "Ordner\\Bericht.txt" }, entries.Select(entry => entry.Path));
            Assert.True(entries[0].Directory);
            Assert.Equal(12, entries[1].Size);
            Assert.Equal(modified, entries[1].Modified);
        }

        [Theory]
        [InlineData("")]
        [InlineData("F\t1\tYQ==\t0\nF\t2\tYQ==\t0\n")]
        [InlineData("F\t1\tYS8uLi9i\t0\n")]
        [InlineData("F\t1\tQ09O\t0\n")]
        [InlineData("F\t1\tQ09NMS50eHQ=\t0\n")]
        [InlineData("D\t5\tYQ==\t0\n")]
        [InlineData("F\t60000000000\tYQ==\t0\nF\t60000000000\tYg==\t0\n")]
        public void ParseRefusesInvalidManifests(string manifest) {
            Assert.Throws<IOException>(() => ClipboardFiles.Parse(manifest));
        }

        [Fact]
        public async Task TwoProtocolsExchangeTextOffersAndClears() {
            ClipboardProtocol left = null, right = null;
            left = new ClipboardProtocol(frame => { right.Receive(frame); return Task.CompletedTask; });
            right = new ClipboardProtocol(frame => { left.Receive(frame); return Task.CompletedTask; });
            string text = null, manifest = null; bool cleared = false;
            right.TextReceived = value => text = value;
            right.Offered = (id, value) => manifest = value;
            right.Cleared = () => cleared = true;

            await left.SendTextAsync("Grüße");
            Assert.Equal("Grüße", text);

            string folder = Path.Combine(Path.GetTempPath(), "velmelia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
                await left.PublishAsync(new[] { folder }, () => true);
            } finally { Directory.Delete(folder, true); }
            string name = Path.GetFileName(folder);
            Assert.Equal(new[] { name, name + "\\a.txt" }, ClipboardFiles.Parse(manifest).Select(entry => entry.Path));

            await left.ClearAsync();
            Assert.True(cleared);
        }

        [Fact]
        public async Task ProtocolRefusesUnknownOffersFramesAndLargeText() {
            var protocol = new ClipboardProtocol(frame => Task.CompletedTask);
            string large = new string('x', 1048577);
            Assert.Throws<IOException>(() => protocol.Receive(Frame(7, w => w.Write(Guid.NewGuid().ToByteArray()))));
            Assert.Throws<IOException>(() => protocol.Receive(new byte[] { 99 }));
            Assert.Throws<IOException>(() => protocol.Receive(Frame(9, w => w.Write(large))));
            await Assert.ThrowsAsync<IOException>(() => protocol.SendTextAsync(large));
        }

        // A source that answers Read frames from content, as the remote ClipboardProtocol would.
        private static ClipboardProtocol Remote(byte[] content, string error, Action<byte> sent) {
            ClipboardProtocol protocol = null;
            protocol = new ClipboardProtocol(frame => {
                sent(frame[0]);
                if (frame[0] != 3) return Task.CompletedTask;
                var reader = new BinaryReader(new MemoryStream(frame, 33, frame.Length - 33));
                long request = reader.ReadInt64(); reader.ReadInt32(); long offset = reader.ReadInt64(); int count = reader.ReadInt32();
                if (error != null) protocol.Receive(Frame(5, w => { w.Write(request); w.Write(error); }));
                else for (int start = 0; start < count; start += 32768) {
                    int take = Math.Min(32768, count - start), at = start;
                    protocol.Receive(Frame(4, w => { w.Write(request); w.Write(count); w.Write(at); w.Write(take); w.Write(content, (int)offset + at, take); }));
                }
                return Task.CompletedTask;
            });
            return protocol;
        }

        [Fact]
        public void RemoteStreamReadsSeeksAndClosesOnce() {
            var content = new byte[600000];
            new Random(7).NextBytes(content);
            int reads = 0, closes = 0;
            ClipboardProtocol protocol = Remote(content, null, type => { if (type == 3) reads++; if (type == 6) closes++; });
            Stream stream = protocol.OpenRemote(Guid.NewGuid(), 0, content.Length);
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            Assert.Equal(content, copy.ToArray());
            Assert.Equal(3, reads);

            stream.Seek(300000, SeekOrigin.Begin);
            var part = new byte[10];
            Assert.Equal(10, stream.Read(part, 0, 10));
            Assert.Equal(content.Skip(300000).Take(10), part);

            stream.Position = content.Length;
            Assert.Equal(0, stream.Read(part, 0, 10));
            Assert.Equal(4, reads);
            Assert.Throws<NotSupportedException>(() => stream.Write(part, 0, 1));

            stream.Dispose();
            stream.Dispose();
            Assert.Equal(1, closes);
        }

        [Fact]
        public void RemoteStreamSurfacesTheSourceError() {
            ClipboardProtocol protocol = Remote(new byte[10], "Quelldatei fehlt.", type => { });
            using (Stream stream = protocol.OpenRemote(Guid.NewGuid(), 0, 10)) {
                var error = Assert.Throws<IOException>(() => stream.Read(new byte[10], 0, 10));
                Assert.Equal("Quelldatei fehlt.", error.Message);
            }
        }
    }
}
