using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using VelmeLia.CommandEvents;
using Xunit;

namespace VelmeLia.Tests {
    public class EngineTests : IDisposable {
        private static readonly DateTime Now = new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);
        private readonly string root = Path.Combine(Path.GetTempPath(), "velmelia-" + Guid.NewGuid().ToString("N"));
        private string Events { get { return Path.Combine(root, "events"); } }
        private string Runs { get { return Path.Combine(Events, "runs"); } }

        private Engine Create() {
            return new Engine(Events, Path.Combine(root, "client"), () => Now);
        }

        private void Commands(string json) {
            File.WriteAllText(Path.Combine(Events, "commands.json"), json);
        }

        private Dictionary<string, object>[] Records() {
            return Directory.GetFiles(Runs, "*.json").Select(path => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path))).ToArray();
        }

        internal static void Until(Func<bool> condition, int milliseconds = 15000) {
            var watch = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(20);
            }
        }

        public void Dispose() {
            Directory.Delete(root, true);
        }

        [Fact]
        public void DispatchRunsTheCommandsOfItsEventAndRecordsTheExit() {
            using (var engine = Create()) {
                Commands("[{\"id\":\"a\",\"event\":\"logon\",\"executable\":\"/bin/sh\",\"arguments\":\"-c \\\"sleep 0.5; exit 3\\\"\"}," +
                    "{\"id\":\"b\",\"event\":\"logoff\",\"executable\":\"/bin/sh\",\"arguments\":\"-c \\\"exit 0\\\"\"}]");
                engine.Dispatch("logon", 2, "DOMAIN\\user");
                Assert.False(engine.Idle);
                Until(() => engine.Idle);
                var record = Assert.Single(Records());
                Assert.Equal("a", record["command"]);
                Assert.Equal("logon", record["event"]);
                Assert.Equal(2, record["session"]);
                Assert.Equal("DOMAIN\\user", record["user"]);
                Assert.Equal(3, record["exitCode"]);
                Assert.Equal("completed", record["state"]);
                Assert.Equal(Now.ToString("o"), record["finishedAt"]);
            }
        }

        [Fact]
        public void StartupRunsOncePerBootAndRecoveryClosesInterruptedRuns() {
            using (var engine = Create()) {
                Assert.True(engine.ObserveBoot("100:1"));
                Assert.False(engine.ObserveBoot("100:1"));
                File.WriteAllText(Path.Combine(Runs, "r.json"), "{\"id\":\"r\",\"command\":\"a\",\"event\":\"startup\",\"state\":\"running\",\"finishedAt\":null}");
            }
            using (var engine = Create()) {
                Assert.False(engine.ObserveBoot("100:1"));
                Assert.True(engine.ObserveBoot("200:7"));
                engine.Recover();
                var record = Assert.Single(Records());
                Assert.Equal("interrupted", record["state"]);
                Assert.Equal(Now.ToString("o"), record["finishedAt"]);
            }
        }

        [Fact]
        public void StopKillsRunningCommandsAndRefusesNewOnes() {
            using (var engine = Create()) {
                Commands("[{\"id\":\"long\",\"event\":\"shutdown\",\"executable\":\"sleep\",\"arguments\":\"30\"}]");
                engine.Dispatch("shutdown", 0, "");
                Assert.False(engine.Idle);
                engine.Stop();
                Until(() => engine.Idle);
                Assert.Equal("stopped", Assert.Single(Records())["state"]);
                engine.Dispatch("shutdown", 0, "");
                Assert.True(engine.Idle);
                Assert.Single(Records());
            }
        }

        [Fact]
        public void SynchronizeUploadsFinishedRunsAndStoresTheCommands() {
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Directory.CreateDirectory(Path.Combine(root, "client"));
            File.WriteAllText(Path.Combine(root, "client", "config.json"), "{\"serverUrl\":\"http://127.0.0.1:" + port + "/\",\"clientToken\":\"token\",\"deviceId\":\"device\",\"deviceIdentity\":{\"hash\":\"identity\"}}");
            const string commands = "[{\"id\":\"a\",\"event\":\"logon\",\"executable\":\"cmd.exe\",\"arguments\":\"/c exit\"}]";
            var uploads = new List<string>();
            int status = 200;
            using (var listener = new HttpListener())
            using (var engine = Create()) {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() => {
                    try {
                        while (true) {
                            HttpListenerContext context = listener.GetContext();
                            HttpListenerRequest request = context.Request;
                            string body = new StreamReader(request.InputStream).ReadToEnd();
                            byte[] answer = Encoding.UTF8.GetBytes(commands);
                            if (request.HttpMethod == "POST") {
                                lock (uploads) uploads.Add(request.Url.AbsolutePath + " " + request.Headers["Authorization"] + " " + request.Headers["X-VelmeLia-Device-ID"] + " " + request.Headers["X-VelmeLia-Device-Identity"] + " " + body);
                                answer = new byte[0];
                            }
                            context.Response.StatusCode = status;
                            context.Response.OutputStream.Write(answer, 0, answer.Length);
                            context.Response.Close();
                        }
                    } catch (HttpListenerException) { } catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
                const string finished = "{\"id\":\"done\",\"command\":\"a\",\"state\":\"completed\",\"exitCode\":0}";
                File.WriteAllText(Path.Combine(Runs, "done.json"), finished);
                File.WriteAllText(Path.Combine(Runs, "busy.json"), "{\"id\":\"busy\",\"command\":\"a\",\"state\":\"running\"}");

                engine.Synchronize();
                Assert.Equal(new[] { "/api/client/command-events/runs Bearer token device identity " + finished }, uploads);
                Assert.Equal(new[] { "busy" }, Records().Select(record => record["id"]));
                Assert.Equal(commands, File.ReadAllText(Path.Combine(Events, "commands.json")));

                status = 500;
                File.WriteAllText(Path.Combine(Runs, "done.json"), finished);
                Assert.Throws<WebException>(() => engine.Synchronize());
                Assert.Equal(2, Records().Length);
            }
        }
    }
}
