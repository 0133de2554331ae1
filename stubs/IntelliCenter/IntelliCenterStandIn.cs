// Stand-in for a Pentair IntelliCenter pool controller, a device these machines lack: it answers
// the driver's own requests (RequestParamList, SetParamList) from an object table, nothing more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Makaretu.Dns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntelliCenter {
    public class IntelliCenterStandIn : IDisposable {
        public const string all = "ALL"; // object name that stands for every object

        // the object table: params by object name; lock it to change it while serving
        public readonly Dictionary<string, Dictionary<string, string>> objects = new Dictionary<string, Dictionary<string, string>>();
        // per connection: keys asked for each object
        private readonly Dictionary<TcpClient, Dictionary<string, HashSet<string>>> clients = new Dictionary<TcpClient, Dictionary<string, HashSet<string>>>();
        private TcpListener listener;
        private MulticastService mdns;

        public int Port { get; private set; }

        public IntelliCenterStandIn(string table) {
            foreach (JObject o in JArray.Parse(File.ReadAllText(table)).OfType<JObject>()) {
                objects[(string)o["objnam"]] = ((JObject)o["params"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
            }
        }

        public void Start(int port) {
            // Binds to the loopback address only, so only this machine can connect, unlike a real
            // controller, which is reached over the network; the mDNS announcement below likewise
            // gives 127.0.0.1.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("IntelliCenter stand-in listening on 127.0.0.1:" + Port);
            TcpListener l = listener;
            new Thread(() => accept(l)) { IsBackground = true }.Start();
        }

        // closes the listener and every connection, as a controller that goes away
        public void Stop() {
            listener?.Stop();
            lock (objects) {
                foreach (TcpClient c in clients.Keys) { c.Close(); }
                clients.Clear();
            }
        }

        // announces instance over mDNS as _screenlogicserver._tcp at 127.0.0.1
        public void Advertise(string instance) {
            mdns = new MulticastService();
            new ServiceDiscovery(mdns).Advertise(new ServiceProfile(instance, "_screenlogicserver._tcp", (ushort)Port, new[] { IPAddress.Loopback }));
            mdns.Start();
        }

        public void Dispose() {
            Stop();
            mdns?.Stop();
        }

        private void accept(TcpListener l) {
            try {
                while (true) {
                    TcpClient c = l.AcceptTcpClient();
                    lock (objects) { clients[c] = new Dictionary<string, HashSet<string>>(); }
                    new Thread(() => read(c)) { IsBackground = true }.Start();
                }
            } catch (Exception) {
                // listener stopped
            }
        }

        private void read(TcpClient c) {
            try {
                StreamReader r = new StreamReader(c.GetStream(), Encoding.UTF8);
                StringBuilder line = new StringBuilder();
                int ch;
                while ((ch = r.Read()) >= 0) {
                    if (ch != '\r' && ch != '\n') { line.Append((char)ch); continue; }
                    if (line.Length > 0) { request(c, line.ToString()); }
                    line.Clear();
                }
            } catch (Exception) {
                // connection closed
            }
            lock (objects) { clients.Remove(c); }
            c.Close();
        }

        private void request(TcpClient c, string line) {
            Console.WriteLine("request: " + line);
            JObject q = JObject.Parse(line);
            JArray list = new JArray();
            lock (objects) {
                if ((string)q["command"] == "RequestParamList") {
                    foreach (JObject o in q["objectList"]) {
                        string name = (string)o["objectName"];
                        string[] keys = o["keys"].Select(k => (string)k).ToArray();
                        foreach (string n in name == all ? objects.Keys.ToList() : objects.ContainsKey(name) ? new List<string> { name } : new List<string>()) {
                            if (!clients[c].TryGetValue(n, out HashSet<string> asked)) { clients[c][n] = asked = new HashSet<string>(); }
                            asked.UnionWith(keys);
                            list.Add(item(n, objects[n].Where(p => keys.Contains(p.Key))));
                        }
                    }
                    send(c, new JObject { ["command"] = "SendParamList", ["queryID"] = q["queryID"], ["objectList"] = list });
                    return;
                }
                if ((string)q["command"] != "SetParamList") {
                    send(c, new JObject { ["command"] = q["command"], ["queryID"] = q["queryID"], ["error"] = "unknown command" });
                    return;
                }
                string error = "none";
                foreach (JObject o in q["objectList"]) {
                    string name = (string)o["objectName"];
                    if (!objects.TryGetValue(name, out Dictionary<string, string> p)) { error = "unknown object " + name; continue; }
                    foreach (JProperty change in ((JObject)o["changes"]).Properties()) {
                        // the controller reports STATUS as ON or OFF
                        p[change.Name] = change.Name == "STATUS" ? ((string)change.Value).ToUpperInvariant() : (string)change.Value;
                        Console.WriteLine("change: " + name + " " + change.Name + "=" + p[change.Name]);
                    }
                    list.Add(item(name, ((JObject)o["changes"]).Properties().Select(k => new KeyValuePair<string, string>(k.Name, p[k.Name]))));
                }
                send(c, new JObject { ["command"] = "SetParamList", ["queryID"] = q["queryID"], ["error"] = error });
                foreach (KeyValuePair<TcpClient, Dictionary<string, HashSet<string>>> s in clients) {
                    JArray notify = new JArray();
                    foreach (JObject o in list) {
                        HashSet<string> asked = s.Value.GetValueOrDefault((string)o["objnam"]);
                        JObject p = new JObject(((JObject)o["params"]).Properties().Where(k => asked?.Contains(k.Name) ?? false));
                        if (p.Count > 0) { notify.Add(new JObject { ["objnam"] = o["objnam"], ["params"] = p }); }
                    }
                    if (notify.Count > 0) { send(s.Key, new JObject { ["command"] = "NotifyList", ["objectList"] = notify }); }
                }
            }
        }

        private static JObject item(string objnam, IEnumerable<KeyValuePair<string, string>> values) {
            return new JObject { ["objnam"] = objnam, ["params"] = new JObject(values.Select(v => new JProperty(v.Key, v.Value))) };
        }

        private static void send(TcpClient c, JObject answer) {
            try {
                byte[] b = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None) + "\r\n");
                c.GetStream().Write(b, 0, b.Length);
            } catch (Exception e) {
                Console.WriteLine("send: " + e.Message);
            }
        }

        public static void Main(string[] args) {
            if (args.Length < 1) {
                Console.WriteLine("usage: IntelliCenter <objects.json> [port] [mDNS instance name]");
                return;
            }
            IntelliCenterStandIn s = new IntelliCenterStandIn(args[0]);
            s.Start(args.Length > 1 ? int.Parse(args[1]) : 6681);
            if (args.Length > 2) { s.Advertise(args[2]); Console.WriteLine("announced: " + args[2]); }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
