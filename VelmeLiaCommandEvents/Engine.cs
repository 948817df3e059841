using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VelmeLia.CommandEvents {
    // Runs the configured commands of an event and keeps one run record per run
    // under runs\ until the server has taken it.
    public sealed class Engine : IDisposable {
        private readonly string root;
        private readonly string clientRoot;
        private readonly string runs;
        private readonly Func<DateTime> clock;
        private readonly object gate = new object();
        private readonly Dictionary<string, Process> running = new Dictionary<string, Process>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private int writing;
        private bool stopped;

        public Engine(string root, string clientRoot, Func<DateTime> clock) {
            this.root = root;
            this.clientRoot = clientRoot;
            this.clock = clock;
            runs = Path.Combine(root, "runs");
            EnsureDirectory(root);
            EnsureDirectory(runs);
        }

        public static void EnsureDirectory(string path) {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        private string Now() {
            return clock().ToString("o");
        }

        public void Log(string message) {
            try { File.AppendAllText(Path.Combine(root, "command-events.log"), Now() + " " + message + Environment.NewLine); }
            catch { }
        }

        private static void Replace(string path, string text) {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        public bool ObserveBoot(string identity) {
            string path = Path.Combine(root, "boot");
            if (File.Exists(path) && File.ReadAllText(path) == identity) return false;
            Replace(path, identity);
            return true;
        }

        private Dictionary<string, object> Read(string path) {
            return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        private void Write(Dictionary<string, object> record) {
            Replace(Path.Combine(runs, record["id"] + ".json"), json.Serialize(record));
        }

        public void Recover() {
            foreach (string path in Directory.GetFiles(runs, "*.json")) {
                var record = Read(path);
                if ((string)record["state"] != "running") continue;
                record["state"] = "interrupted";
                record["finishedAt"] = Now();
                Write(record);
            }
        }

        public void Dispatch(string name, int session, string user) {
            string path = Path.Combine(root, "commands.json");
            if (!File.Exists(path)) return;
            foreach (var command in json.Deserialize<Dictionary<string, object>[]>(File.ReadAllText(path))) {
                if ((string)command["event"] != name) continue;
                string id = Guid.NewGuid().ToString("N");
                var record = new Dictionary<string, object> {
                    { "id", id }, { "command", command["id"] }, { "event", name }, { "session", session }, { "user", user },
                    { "startedAt", Now() }, { "finishedAt", null }, { "state", "running" }, { "exitCode", null }
                };
                var process = new Process {
                    StartInfo = new ProcessStartInfo((string)command["executable"], (string)command["arguments"]) {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    },
                    EnableRaisingEvents = true
                };
                process.Exited += delegate { Finish(id, record, process); };
                lock (gate) {
                    if (stopped) return;
                    writing++;
                    try {
                        Write(record);
                        process.Start();
                        running[id] = process;
                    } catch (Exception e) {
                        Log("command " + command["id"] + " failed to start: " + e.GetType().Name);
                        record["state"] = "failed";
                        record["finishedAt"] = Now();
                        try { Write(record); } catch { }
                        process.Dispose();
                    } finally {
                        writing--;
                    }
                }
            }
        }

        private void Finish(string id, Dictionary<string, object> record, Process process) {
            lock (gate) {
                if (!running.Remove(id)) return;
                writing++;
            }
            try {
                record["exitCode"] = process.ExitCode;
                record["finishedAt"] = Now();
                lock (gate) record["state"] = stopped ? "stopped" : "completed";
                Write(record);
            } catch (Exception e) {
                Log("run " + id + " not recorded: " + e.GetType().Name);
            } finally {
                process.Dispose();
                lock (gate) writing--;
            }
        }

        public bool Idle {
            get { lock (gate) return running.Count == 0 && writing == 0; }
        }

        public void Stop() {
            Process[] active;
            lock (gate) {
                stopped = true;
                active = new Process[running.Count];
                running.Values.CopyTo(active, 0);
            }
            foreach (var process in active) {
                try { process.Kill(); } catch (Exception e) { Log("kill failed: " + e.GetType().Name); }
            }
        }

        private HttpWebRequest Request(string url, string method, string token, string device, string identity) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.Headers["X-VelmeLia-Device-ID"] = device;
            if (!String.IsNullOrWhiteSpace(identity)) request.Headers["X-VelmeLia-Device-Identity"] = identity;
            return request;
        }

        public void Synchronize() {
            string config = Path.Combine(clientRoot, "config.json");
            if (new FileInfo(config).Length > 64 * 1024) throw new InvalidDataException();
            var settings = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(config));
            string server = ((string)settings["serverUrl"]).TrimEnd('/') + "/api/client/command-events";
            string token = (string)settings["clientToken"];
            string device = (string)settings["deviceId"];
            string identity = (string)((Dictionary<string, object>)settings["deviceIdentity"])["hash"];
            foreach (string path in Directory.GetFiles(runs, "*.json")) {
                string text = File.ReadAllText(path);
                if ((string)json.Deserialize<Dictionary<string, object>>(text)["state"] == "running") continue;
                var request = Request(server + "/runs", "POST", token, device, identity);
                byte[] body = Encoding.UTF8.GetBytes(text);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new WebException("HTTP " + (int)response.StatusCode);
                }
                File.Delete(path);
            }
            string commands;
            using (var response = (HttpWebResponse)Request(server, "GET", token, device, identity).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new WebException("HTTP " + (int)response.StatusCode);
                commands = reader.ReadToEnd();
            }
            json.Deserialize<Dictionary<string, object>[]>(commands);
            Replace(Path.Combine(root, "commands.json"), commands);
        }

        public void Dispose() {
            Stop();
        }
    }
}
