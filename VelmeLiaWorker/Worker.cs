using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;

namespace VelmeLia {
    // The worker process: heartbeat, session end relay, EDR tunnel and, when a
    // command is given as arguments, the USB watcher that runs it.
    public static class Worker {
        public static int Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRIRIO", "Client", "config.json");
            Dictionary<string, object> config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            string serverUrl = (string)config["serverUrl"], clientToken = (string)config["clientToken"], deviceId = (string)config["deviceId"];
            string identity = (string)((Dictionary<string, object>)config["deviceIdentity"])["hash"];
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            using (new WorkerHeartbeatTimer(serverUrl, clientToken, deviceId, identity, Environment.MachineName, version, 52))
            using (new SessionPowerRelay(deviceId))
            using (new EdrTunnel(serverUrl, clientToken, deviceId, identity))
            using (args.Length > 0 ? new UsbDeviceNotificationWatcher(args[0], String.Join(" ", args, 1, args.Length - 1)) : null)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
