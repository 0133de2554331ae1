/*
 * Drives SOLNOTECPentair against an IntelliCenterStandIn on loopback, or a raw TcpListener, and
 * checks the device tree built from an object table, the commands sent, how pushed and requested
 * changes come back, and the handling of lost links, host names and replies split across reads.
 * Link is the shared fixture: it starts the server on a free port, counts onAdd and onUpdate
 * calls, records each console line, connects and waits for the first add. Its helpers find parts
 * and values by ID and name and filter the console by command, and Table writes JSON to a
 * temporary file for tests needing their own objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IntelliCenter;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests {
    // SOLNOTECPentair connected over loopback to the IntelliCenter stand-in, counting what it reports.
    public class Link : IDisposable {
        public readonly IntelliCenterStandIn standIn;
        public readonly SOLNOTECPentair pentair = new SOLNOTECPentair();
        public readonly List<string> console = new List<string>();
        /// <summary>
        /// Incremented from the driver's callbacks with Interlocked and read by the tests' spin
        /// waits.
        /// </summary>
        public int adds, updates;

        public Link(string table = null) {
            // Without a table path the objects.json beside the test binaries is served.
            standIn = new IntelliCenterStandIn(table ?? Path.Combine(AppContext.BaseDirectory, "objects.json"));
            // Port 0 lets the system pick a free port, read back through standIn.Port.
            standIn.Start(0);
            pentair.onAdd = (d) => Interlocked.Increment(ref adds);
            pentair.onUpdate = (d) => Interlocked.Increment(ref updates);
            pentair.onConsole = (l) => { lock (console) { console.Add(l); } };
            pentair.Connect("127.0.0.1", standIn.Port);
            // The constructor returns only after the controller has been added once.
            Wait(() => adds == 1);
        }

        public SOLNOTECPoolController Controller => pentair.Controller.Capabilities.poolController;

        /// <summary>
        /// Looks in the controller's own parts first, then in each pool's parts, and throws if no
        /// part has the ID.
        /// </summary>
        public SOLNOTECBaseDevice Part(string id) => Controller.parts.Concat(Controller.pools.SelectMany(p => p.Capabilities.pool.parts)).First(p => p.ID == id);

        public SOLNOTECPoolPartValue Value(string id, string name) => Part(id).Capabilities.poolPart.values.First(v => v.valueName == name);

        public List<string> Sent(string command) {
            // Commands are matched on their JSON text with no space after the colon, so this
            // depends on that exact formatting.
            lock (console) { return console.Where(l => l.Contains("\"command\":\"" + command + "\"")).ToList(); }
        }

        /// <summary>
        /// Gives each condition fifteen seconds before the test fails.
        /// </summary>
        public static void Wait(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, TimeSpan.FromSeconds(15)));

        public static string Table(string json) {
            // Each call writes a new temporary file, whose path the Link constructor then takes as
            // its table.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            return path;
        }

        public void Dispose() {
            // The driver is disposed before the server it is connected to.
            pentair.Dispose();
            standIn.Dispose();
        }
    }

    public class PentairTests {
        [Fact]
        public void ConnectBuildsTheWholePoolOnceAndSubscribesItsStatuses() {
            using (Link l = new Link()) {
                // Waiting for the pump's RPM ensures the subscribed statuses have arrived before
                // anything is counted.
                Link.Wait(() => l.Value("PMP01", "RPM").number == 2400);
                // Despite the status updates, the controller was added only once.
                Assert.Equal(1, l.adds);
                Assert.Equal(new[] { SOLNOTECPoolType.Pool, SOLNOTECPoolType.Spa }, l.Controller.pools.Select(p => p.Capabilities.pool.type));
                Assert.Equal(new[] { SOLNOTECPoolPartPartType.FilterPump, SOLNOTECPoolPartPartType.Heater }, l.Controller.pools[0].Capabilities.pool.parts.Select(p => p.Capabilities.poolPart.type));
                Dictionary<string, SOLNOTECPoolPartPartType> types = l.Controller.parts.ToDictionary(p => p.ID, p => p.Capabilities.poolPart.type);
                Assert.Equal(new Dictionary<string, SOLNOTECPoolPartPartType> {
                    ["C0003"] = SOLNOTECPoolPartPartType.PoolLights, ["C0004"] = SOLNOTECPoolPartPartType.PoolLights, ["C0006"] = SOLNOTECPoolPartPartType.PoolLights,
                    ["C0007"] = SOLNOTECPoolPartPartType.Relay, ["PMP01"] = SOLNOTECPoolPartPartType.OtherPump, ["SSA11"] = SOLNOTECPoolPartPartType.AirTemperature,
                    ["SSS11"] = SOLNOTECPoolPartPartType.Sensor, ["H0001"] = SOLNOTECPoolPartPartType.Sensor, ["H0002"] = SOLNOTECPoolPartPartType.Setpoint,
                }, types);
                Assert.Contains("Romance", l.Value("C0003", "Type").available);
                // Only C0003 gets a Type value; C0004, also PoolLights, has none.
                Assert.DoesNotContain(l.Part("C0004").Capabilities.poolPart.values, v => v.valueName == "Type");
                Assert.Equal(new[] { "Power", "RPM", "Watts", "GPM" }, l.Part("PMP01").Capabilities.poolPart.values.Select(v => v.valueName));
                // Parts such as "B1101:htest" are derived from body B1101 and named by its object
                // name plus a suffix.
                Link.Wait(() => l.Value("B1101:htest", "Temp").number == 78 && l.Value("SSA11", "Temp").number == 70 && l.Value("H0002", "Active").number == 86);
                // The setpoint prints with its unit letter, as "82F".
                Assert.Equal("82F", l.Value("B1101:htest", "Setpoint").ToString());
            }
        }

        [Fact]
        public void StatusesGoOutInGroupsOfAtMostFifty() {
            string circuits = string.Join(",", Enumerable.Range(1, 119).Select(i => "{\"objnam\": \"C" + i + "\", \"params\": {\"OBJTYP\": \"CIRCUIT\", \"SUBTYP\": \"LIGHT\", \"STATUS\": \"OFF\"}}"));
            using (Link l = new Link(Link.Table("[{\"objnam\": \"_5451\", \"params\": {\"OBJTYP\": \"SYSTEM\", \"VER\": \"1\"}}," + circuits + "]"))) {
                // Five RequestParamList commands are expected; the first two are skipped and the
                // rest carry the status subscriptions.
                Link.Wait(() => l.Sent("RequestParamList").Count == 5);
                IEnumerable<int> sizes = l.Sent("RequestParamList").Skip(2).Select(s => JObject.Parse(s.Substring(s.IndexOf('{')))["objectList"].Count());
                // The 120 objects, 119 circuits plus the system object, go out in groups of at
                // most fifty: 50, 50 and 20.
                Assert.Equal(new[] { 50, 50, 20 }, sizes);
            }
        }

        [Fact]
        public void PushedChangesUpdateOnlyWhenSomethingShownChanges() {
            using (Link l = new Link())
            using (SOLNOTECPentair other = new SOLNOTECPentair()) {
                // The two updates from connecting must be in before anything changes.
                Link.Wait(() => l.updates == 2);
                int added = 0;
                other.onAdd = (d) => added++;
                other.Connect("127.0.0.1", l.standIn.Port);
                Link.Wait(() => added == 1);
                // A second client changes C0003's light mode and C0007's status on the shared
                // server, and l learns of both by push.
                other.setParam("C0003", PoolControllerIntellibrite.lightMode, "BLUER");
                other.setParam("C0007", "STATUS", "on");
                Link.Wait(() => l.Value("C0007", "Power").isOn);
                Assert.Equal("BLUER", l.pentair.Objects.text("C0003", "ACT"));
                // Only the status change raises an update, from 2 to 3; the new light mode reaches
                // the object store, as ACT shows, without one.
                Assert.Equal(3, l.updates);
            }
        }

        [Fact]
        public void ControlsSendSetParamListAndTheChangeComesBack() {
            using (Link l = new Link()) {
                // Waiting for the heater's value makes sure the statuses are in before the
                // controls are used.
                Link.Wait(() => l.Value("H0002", "Active").number == 86);
                l.Value("B1101:RUN", "Power").onSetOn(false);
                l.Value("C0004", "Power").onSetOn(true);
                l.Value("C0006", "Power").onSetOn(false);
                l.Value("C0007", "Power").onSetOn(true);
                // An unknown show name sends nothing, so with "Romance" and the other seven
                // controls eight SetParamList commands go out.
                l.Value("C0003", "Type").onSetText("No Such Show");
                l.Value("C0003", "Type").onSetText("Romance");
                // 80.6 is expected back as 81.
                l.Value("B1101:htest", "Setpoint").onSetNumber(80.6);
                l.Value("B1101:htest", PoolControllerBody.Heat).onSetText("Solar Only");
                l.Value("H0002", "Active").onSetNumber(90);
                Link.Wait(() => !l.Value("B1101:RUN", "Power").isOn && l.Value("C0004", "Power").isOn && !l.Value("C0006", "Power").isOn && l.Value("C0007", "Power").isOn
                    && l.Value("B1101:htest", "Setpoint").number == 81 && l.Value("H0002", "Active").number == 90);
                Assert.Equal(8, l.Sent("SetParamList").Count(s => s.Contains("\"objectName\"")));
                // The show "Romance" is stored as "ROMAN" and heat source "Solar Only" as body
                // MODE "3".
                Assert.Equal("ROMAN", l.pentair.Objects.text("C0003", "ACT"));
                Assert.Equal("3", l.pentair.Objects.text("B1101", "MODE"));
            }
        }

        [Fact]
        public void AnAddressThatIsNoIPAddressOpensNothing() {
            using (SOLNOTECPentair p = new SOLNOTECPentair()) {
                bool invalid = false;
                p.onInvalidIP = () => invalid = true;
                // A host name is not an IP address: onInvalidIP fires, no connection is opened and
                // isOnline stays false.
                p.Connect("pool.local");
                Assert.True(invalid);
                Assert.False(p.isOnline);
            }
        }

        [Fact]
        public void QueryPicksUpNewObjectsSetParamSendsOneChangeAndDisposeCloses() {
            using (Link l = new Link()) {
                // The server's object table is shared with its own threads, so it is changed under
                // its lock.
                lock (l.standIn.objects) {
                    l.standIn.objects["C0008"] = new Dictionary<string, string> { ["OBJTYP"] = "CIRCUIT", ["SUBTYP"] = "LIGHT", ["SNAME"] = "Deck Light", ["STATUS"] = "OFF" };
                }
                // Query fetches the objects again, which is how the new C0008 light becomes a
                // part.
                l.pentair.Query();
                Link.Wait(() => l.Controller.parts.Any(p => p.Name == "Deck Light"));
                l.pentair.setParam("C0008", "STATUS", "on");
                Link.Wait(() => l.Value("C0008", "Power").isOn);
                // After Dispose the driver is offline and setParam reports "not connected" through
                // onError; the using block disposes it a second time.
                l.pentair.Dispose();
                Assert.False(l.pentair.isOnline);
                string error = null;
                l.pentair.onError = (e) => error = e;
                l.pentair.setParam("C0008", "STATUS", "off");
                Assert.Contains("not connected", error);
            }
        }

        [Fact]
        public void HeatSourcesFollowTheHeaterSubtypes() {
            string body = "{\"objnam\": \"B1\", \"params\": {\"OBJTYP\": \"BODY\", \"SUBTYP\": \"POOL\", \"SNAME\": \"Pool\"}}";
            string heaters = ",{\"objnam\": \"H1\", \"params\": {\"OBJTYP\": \"HEATER\", \"SUBTYP\": \"SOLAR\"}},{\"objnam\": \"H2\", \"params\": {\"OBJTYP\": \"HEATER\", \"SUBTYP\": \"GAS\"}},{\"objnam\": \"H3\", \"params\": {\"OBJTYP\": \"HEATER\", \"SUBTYP\": \"HEATPUMP\"}}";
            using (Link l = new Link(Link.Table("[" + body + heaters + "]"))) {
                // A body with solar, gas and heat-pump heaters offers HeatSources keys 1 and 3 to
                // 10, without key 2.
                Assert.Equal(new[] { 1, 3, 4, 5, 6, 7, 8, 9, 10 }.Select(k => PoolControllerHeater.HeatSources[k]), l.Value("B1:htest", PoolControllerBody.Heat).available);
            }
            // Without heaters the body's htest part is only a temperature sensor named after the
            // body.
            using (Link l = new Link(Link.Table("[" + body + "]"))) {
                Assert.Equal(SOLNOTECPoolPartPartType.Sensor, l.Part("B1:htest").Capabilities.poolPart.type);
                Assert.Equal("Pool Temperature", l.Part("B1:htest").Name);
            }
        }

        [Fact]
        public void DiscoverFindsEachPentairControllerOnce() {
            // mDNS must stay on this machine: only inside the README's loopback-only network namespace
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback), "run inside a private network namespace");
            using (Link l = new Link())
            using (IntelliCenterStandIn other = new IntelliCenterStandIn(Path.Combine(AppContext.BaseDirectory, "objects.json"))) {
                l.standIn.Advertise("Pentair: 11-22-33");
                other.Start(0);
                other.Advertise("Other: 44-55-66");
                List<SOLNOTECPentairFound> found = SOLNOTECPentair.Discover(3);
                // Of the two advertised servers only "Pentair: 11-22-33" is expected, once, with
                // its address and port 6681.
                Assert.Equal("Pentair: 11-22-33 (127.0.0.1:6681)", Assert.Single(found).ToString());
            }
        }
    }

    public class LinkLossTests {
        [Fact]
        public void LostLinkMarksDevicesUnavailableOnceAndTheyComeBack() {
            using (Link l = new Link()) {
                // The two updates from connecting must be in before the link is dropped.
                Link.Wait(() => l.updates == 2);
                l.standIn.Stop();
                // the drop and a failed reconnect are two errors, reported once
                Link.Wait(() => { lock (l.console) { return l.console.Count(c => c.StartsWith("SOLNOTECPentair error")) == 2; } });
                // Controller, part and pool all become unavailable, and the loss raises only one
                // more update, from 2 to 3.
                Assert.False(l.pentair.Controller.isAvailable || l.Part("C0007").isAvailable || l.Controller.pools[0].isAvailable);
                Assert.Equal(3, l.updates);
                // Restarting on the same port lets the driver reconnect to the address it already
                // has; availability returns with a fourth update.
                l.standIn.Start(l.standIn.Port);
                Link.Wait(() => l.pentair.Controller.isAvailable && l.Part("C0007").isAvailable && l.updates == 4);
                // Each connection asks once for all objects, so two such requests are seen.
                Assert.Equal(2, l.Sent("RequestParamList").Count(s => s.Contains("\"objectName\":\"ALL\"")));
            }
        }
    }

    // A controller that the test speaks for itself, byte by byte.
    public class RawControllerTests {
        [Fact]
        public void RepliesSplitAcrossReadsAndFailedQueriesAreHandled() {
            // Port 0 gives a free port, read from LocalEndpoint for Connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (SOLNOTECPentair p = new SOLNOTECPentair()) {
                List<string> errors = new List<string>();
                int adds = 0;
                p.onAdd = (d) => adds++;
                p.onError = (e) => { lock (errors) { errors.Add(e); } };
                p.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient c = listener.AcceptTcpClient()) {
                    NetworkStream s = c.GetStream();
                    void send(string text) { byte[] b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); }
                    string answer(string id, string name) => "{\"command\":\"SendParamList\",\"queryID\":\"" + id + "\",\"objectList\":[{\"objnam\":\"B1\",\"params\":{\"OBJTYP\":\"BODY\",\"SUBTYP\":\"SPA\",\"SNAME\":\"" + name + "\"}}]}\r\n";
                    // the Query and the controller keys, then the Query fails; a later reply with its ID builds nothing
                    for (int n = 0; n < 2; ) { n += s.ReadByte() == '\r' ? 1 : 0; }
                    // The error for query 1 drops that query, so the answer with ID 1 that follows
                    // builds nothing.
                    send("{\"command\":\"SendParamList\",\"queryID\":\"1\",\"error\":\"busy\"}\r\n");
                    send(answer("1", "Old"));
                    send("{\"command\":\"SendParamList\",\"queryID\":\"2\",\"error\":\"done\"}\r\n");
                    // Waiting for the "done" error proves every reply sent before it was
                    // processed.
                    Link.Wait(() => { lock (errors) { return errors.Any(e => e.Contains("done")); } });
                    Assert.Equal(0, adds);
                    Assert.Contains(errors, e => e.Contains("busy"));
                    p.Query();
                    byte[] reply = Encoding.UTF8.GetBytes(answer("3", "Café"));
                    // cut lies just after the first of the two UTF-8 bytes of 'é', so the reply is
                    // split inside a character.
                    int cut = Array.IndexOf(reply, (byte)0xC3) + 1;
                    s.Write(reply, 0, cut);
                    s.Flush();
                    // The pause lets the first part arrive as a separate read.
                    Thread.Sleep(100);
                    s.Write(reply, cut, reply.Length - cut);
                    Link.Wait(() => adds == 1);
                    // The name comes out whole, so the partial bytes were held until the rest
                    // arrived.
                    Assert.Equal("Café", p.Controller.Capabilities.poolController.pools.Single().Name);
                }
            }
            listener.Stop();
        }
    }
}
