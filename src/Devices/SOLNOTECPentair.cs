/*
 * Drives a pool controller over a TCP text link and turns its object list into a tree of devices:
 * a controller, its pools and their parts. Outgoing commands are compact JSON lines ended by "\r",
 * each tagged with a fresh queryID. Incoming bytes are decoded in _data, cut into lines at "\n"
 * and queued to _queue, which merges each objectList into Objects. The reply whose queryID matches
 * the one Query stored builds the devices once (create) and subscribes to per-object keys
 * (statuses). Later replies rerun the per-part updaters and raise onUpdate only when the rendered
 * snapshot text differs. Frame, device and queryID state are each guarded by their own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
    public class SOLNOTECPentair: SOLNOTECBaseActions {

    /***************** SDK Constants - DO NOT MODIFY *****************/
    public const int defaultPort = 6681;
    public const int refreshSeconds = 30;
    public const int answerSeconds = 5;
    public const int reconnectSeconds = 5;

    /// <summary>
    /// Keys requested from the "_5451" object; Name, FirmwareVersion and isMetric read these.
    /// </summary>
    private static readonly string[] controllerKeys = new string[] { "VER", "UOM", "OBJTYP" };
    /// <summary>
    /// Light subtypes that get an extra "Type" slider in light(); any other light subtype gets
    /// on/off only.
    /// </summary>
    private static readonly string[] colorLights = new string[] { PoolControllerCircuit.Lights[1], PoolControllerCircuit.Lights[5], PoolControllerCircuit.Lights[2] };

    public int Port { get; private set; } = SOLNOTECPentair.defaultPort;

    /// <summary>
    /// Holds the characters of the line still being received; it is touched by _data, close and
    /// _connected, so every access locks it.
    /// </summary>
    private readonly StringBuilder frame = new StringBuilder();
    /// <summary>
    /// A stateful decoder, so a multi-byte UTF-8 character split across two socket chunks is
    /// completed on the next chunk instead of being garbled.
    /// </summary>
    private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
    private readonly object idLock = new object();
    /// <summary>
    /// Last queryID handed out; incremented under idLock so concurrent sends never share an ID.
    /// </summary>
    private int id;

    private SOLNOTECTcp tcp;
    private PCQueue<string> rx;

    public PentairObjects Objects { get; private set; } = new PentairObjects();
    /// <summary>
    /// QueryID of the latest full Query; only the reply carrying this ID completes the first load
    /// or triggers a full rebuild afterwards.
    /// </summary>
    private string queried;

    public SOLNOTECPoolControllerDevice Controller { get; private set; }
    /// <summary>
    /// One refresh closure per part ID; rebuilt from scratch by update() and run by _refresh to
    /// copy current Objects values into the parts.
    /// </summary>
    private readonly Dictionary<string, Action> updaters = new Dictionary<string, Action>();
    private readonly object devicesLock = new object();
    public bool isLoaded { get; private set; }

    /// <summary>
    /// Falls back to "IntelliCenter" while the controller has not yet reported OBJTYP.
    /// </summary>
    public string Name => Objects.text("_5451", "OBJTYP") ?? "IntelliCenter";

    public override string FirmwareVersion => Objects.text("_5451", "VER") ?? string.Empty;

    public bool isMetric => Objects.text("_5451", "UOM") == "METRIC";

    public SOLNOTECPentair(SOLNOTECPoolControllerDevice controller = null) : base() {
        Controller = controller;
    }

    /// <summary>
    /// opens the link to the controller at address:port, closing any old one
    /// </summary>
    public void Connect(string address, int port = defaultPort) {
        // Closing first disposes any earlier socket and queue, so a second Connect never leaves
        // two links feeding the same Objects.
        close();
        Address = address;
        Port = port;
        // The queue is created before the socket starts, because _data drops complete lines when
        // rx is null.
        rx = new PCQueue<string>(_queue) { onConsole = onConsole };
        tcp = new SOLNOTECTcp(address, port, reconnectSeconds, _connected, _error, _data, _invalidIP) { onConsole = onConsole, onException = onException };
        tcp.Start();
    }

    public override void Dispose() {
        onConsole?.Invoke("SOLNOTECPentair disposed: " + Address);
        close();
    }

    /// <summary>
    /// assign output device to receive console messages
    /// </summary>
    /// <param name="console"></param>
    public void setConsole(Action<string> console) {
        // Socket and queue created later get this console in Connect; the ones that already exist
        // are updated here.
        onConsole  = console;
        onConsole?.Invoke("SOLNOTECPentair console set: " + Address);
        if (tcp != null) { tcp.onConsole = console; }
        if ( rx != null) {  rx.onConsole = console; }
    }

    /// <summary>
    /// Browses mDNS for the given number of seconds and keeps services that have an address and a
    /// name starting with "Pentair" (any case), one entry per name. Any exception goes to the
    /// callback, and the entries found before it are still returned, so the result may be empty but
    /// is never null.
    /// </summary>
    public static List<SOLNOTECPentairFound> Discover(int seconds = 3, Action<string> console = null, Action<string, Exception> exception = null) {
        console?.Invoke(string.Format("SOLNOTECPentair trying discover for {0} seconds.", seconds));
        List<SOLNOTECPentairFound> d = new List<SOLNOTECPentairFound>();
        try {
            using (SOLNOTECMdns mdns = new SOLNOTECMdns()) {
                mdns.onConsole = console;
                mdns.onException = exception;
                foreach (SOLNOTECMdnsService m in mdns.Browse("_screenlogicserver._tcp.local", seconds)) {
                    if (string.IsNullOrEmpty(m.Address)) { continue; }
                    if (!m.Name.StartsWith("Pentair", StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (d.Exists((found) => found.Instance == m.Name)) { continue; }
                    SOLNOTECPentairFound f = new SOLNOTECPentairFound() {
                        Instance = m.Name,
                        Address = m.Address,
                    };
                    console?.Invoke(string.Format("SOLNOTECPentair found: {0}", f));
                    d.Add(f);
                }
            }
        } catch (Exception e) {
            exception?.Invoke("SOLNOTECPentair discover exception!", e);
        }
        console?.Invoke(string.Format("SOLNOTECPentair found: {0}", d.Count));
        return d;
    }
    /***************** SDK Interface Members *****************/

    /// <summary>
    /// closes the socket connection to device
    /// </summary>
    private void close() {
        // Order matters: the socket is disposed before the queue, and the partial line is
        // discarded so bytes from the old link are not prefixed to the new link's first line.
        onConsole?.Invoke("SOLNOTECPentair connect: " + Address);
        ////
        tcp?.Dispose();
        tcp = null;
        ////
        rx?.Dispose();
        rx = null;
        ////
        lock (frame) { frame.Clear(); }
        isOnline = false;
    }

    private void _connected() {
        onConsole?.Invoke("SOLNOTECPentair connected: " + Address);
        // Resets any half-received line, then runs Query on every (re)connect; a new queried ID
        // makes the next matching reply rebuild the devices and resubscribe even after the first
        // load.
        lock (frame) { frame.Clear(); }
        isOnline = true;
        Query();
    }

    /// <summary>
    /// handle socket error
    /// </summary>
    private void _error() {
        onConsole?.Invoke("SOLNOTECPentair error: " + Address);
        isOnline = false;
        // Once loaded, every device is marked unavailable and onUpdate fires; later errors while
        // it stays unavailable return here without firing again.
        if (Controller == null || !Controller.isAvailable) return;
        setAvailable(false);
        onUpdate?.Invoke(Controller);
    }

    private void listen() {
        onConsole?.Invoke("SOLNOTECPentair listen: " + Address);
        // Asks only for the controller keys of the "_5451" object; the reply merges into Objects
        // like any other.
        send("RequestParamList", new JObject() {
            ["objectList"] = new JArray() { List("_5451", controllerKeys) },
        });
    }

    public void Query() {
        onConsole?.Invoke("SOLNOTECPentair Query: " + Address);
        // The first request's ID is stored in queried, so its reply is the one that completes
        // loading. The second request's reply only merges controller info; if it arrives first,
        // _queue keeps the data but does not load.
        queried = send("RequestParamList", new JObject() {
            ["cmd"] = string.Empty,
            ["objectList"] = new JArray() { List(PoolController.obj, PoolController.statusAndNameKeys) },
        });
        send("RequestParamList", new JObject() {
            ["objectList"] = new JArray() { List("_5451", controllerKeys) },
        });
    }

    public void setParam(string objnam, string key, string value) {
        onConsole?.Invoke("SOLNOTECPentair " + Address + " " + objnam + " " + key + "=" + value);
        // Builds {"objectName":objnam,"changes":{key:value}}; the value is always sent as a
        // string.
        JObject o = new JObject() {
            ["objectName"] = objnam,
            ["changes"] = new JObject() { [key] = value },
        };
        send("SetParamList", new JObject() {
            ["objectList"] = new JArray() { o },
        });
    }

    private void statuses() {
        onConsole?.Invoke("SOLNOTECPentair statuses: " + Address);
        JArray arr = new JArray();
        // Requests each subscribable object's keys in batches of at most 50 per message; for
        // example, 120 objects give messages of 50, 50 and 20. With exactly 50, one message goes
        // out in the loop and the final check sees an empty array.
        foreach (PentairObject o in Objects.All.Where(_isSubscribable)) {
            arr.Add(List(o.Objnam, _keys(o)));
            if (arr.Count >= 50) {
                send("RequestParamList", new JObject {
                    ["objectList"] = arr,
                });
                arr = new JArray();
            }
        }
        if (arr.Count > 0) {
            send("RequestParamList", new JObject {
                ["objectList"] = arr,
            });
        }
    }

    private static JObject List(string objnam, IEnumerable<string> attrs) {
        return new JObject() {
            ["objectName"] = objnam,
            ["keys"] = new JArray(attrs),
        };
    }

    private string send(string cmd, JObject message) {
        string queryID;
        // The ID is taken even when the message is not sent, so IDs keep increasing across skipped
        // sends.
        lock (idLock) { queryID = (++id).ToString(); }
        // Adds the fields to the caller's JObject itself, so a message object passed in carries
        // command and queryID afterwards.
        message["command"] = cmd;
        message["queryID"] = queryID;
        string line = message.ToString(Formatting.None);
        onConsole?.Invoke("SOLNOTECPentair " + Address + " " + line);
        try {
            // When not connected, the message is only reported through onError and the ID is still
            // returned to the caller.
            if (tcp == null || !tcp.isConnected) {
                onError?.Invoke("SOLNOTECPentair " + Address + " skip overapi: ws is not connected.");
                return queryID;
            }
            tcp.TxSend(line + "\r");
        } catch (Exception e) {
            onException?.Invoke("SOLNOTECPentair send", e);
        }
        return queryID;
    }

    /// <summary>
    /// handle socket data
    /// </summary>
    private void _data(byte[] data) {
        // Chunks may end mid-line. For example, "{\"a\":1}\r\n{\"b\"" then ":2}\r\n" yield the
        // lines {"a":1} and {"b":2}; the second line's start waits in frame between chunks.
        char[] chars = new char[decoder.GetCharCount(data, 0, data.Length)];
        decoder.GetChars(data, 0, data.Length, chars, 0);
        lock (frame) {
            foreach (char c in chars) {
                switch (c) {
                case '\r': continue;
                case '\n':
                    string l = frame.ToString().Trim();
                    frame.Clear();
                    // Whitespace-only lines are dropped, and lines are lost while no queue exists.
                    if (l.Length > 0) { rx?.TryEnqueue(l); }
                    continue;
                default:
                    frame.Append(c);
                    continue;
                }
            }
        }
    }

    private void _queue(string payload) {
        onConsole?.Invoke(string.Format("SOLNOTECPentair {0} dequeue {1}", Address, payload.Length));
        try {
            JObject o = JObject.Parse(payload);
            string cmd = (string)o["command"] ?? string.Empty;
            string queryID = (string)o["queryID"] ?? string.Empty;
            // A missing error field counts as "none".
            string error = (string)o["error"] ?? "none";
            if (error != "none") {
                onError?.Invoke("SOLNOTECPentair " + Address + " " + cmd + " " + queryID + ": " + error);
                // If the failed reply is the one for Query, queried is cleared. No later reply can
                // then count as Query's completion until Query runs again, because a reply's
                // queryID is never null.
                if (queryID == queried) queried = null;
                return;
            }
            JArray t = o["objectList"] as JArray;
            if (t == null) return;
            // append JSON payload into all new and changed objects
            bool changed = Objects.update(t);
            if (!isLoaded) {
                // Before the first load, replies to other IDs have already been merged above but
                // build nothing.
                if ( queryID != queried) return;
                // first query completion
                create();
                isLoaded = true;
                statuses();
                onAdd?.Invoke(Controller);
                return;
            }
            // After loading, the devices are rebuilt when the Query reply arrives or when the
            // merge changed objects. Only the Query reply resubscribes, which covers objects that
            // appeared after a reconnect.
            if (queryID == queried || changed) {
                update();
                if (queryID == queried) { statuses(); }
            }
            // Any good reply after an error restores availability, and onUpdate fires even if no
            // value moved.
            bool wasUnavailable = !Controller.isAvailable;
            if (wasUnavailable) { setAvailable(true); }
            // onUpdate fires only when a shown value, name, firmware or availability differs,
            // judged by comparing the text from _snapshot before and after the updaters
            // run.
            if (_refresh() || wasUnavailable) { onUpdate?.Invoke(Controller); }
        } catch (JsonReaderException e) {
            onConsole?.Invoke("SOLNOTECPentair " + Address + " RX JSON: " + e.Message);
        } catch (Exception e) {
            onException?.Invoke("SOLNOTECPentair Queue JSON", e);
        }
    }

    private void create() {
        onConsole?.Invoke("SOLNOTECPentair create: " + Address);
        lock (devicesLock) {
            // A controller passed to the constructor is reused and keeps its ID; otherwise one is
            // made with the ID from PoolController.Name.
            if (Controller == null) {
                Controller = new SOLNOTECPoolControllerDevice() {
                    ID = PoolController.Name,
                };
            }
            Controller.Manufacturer = "Pentair";
            Controller.Model = "IntelliCenter";
            Controller.Address = Address;
            Controller.isAvailable = true;
            Controller.Capabilities.poolController.isPoolController = true;
        }
        // Builds pools, parts and updaters for the first time; _queue sets isLoaded only after
        // this returns.
        update();
    }

    private void update() {
        onConsole?.Invoke(string.Format("SOLNOTEC {0} update {1}", Address, Objects.All.Count));
        lock (devicesLock) {
            SOLNOTECPoolController c = Controller.Capabilities.poolController;
            // Maps every current part ID to its device, controller-level and per pool, so rebuilt
            // parts keep the same objects. Duplicate IDs make ToDictionary throw, and _queue
            // reports that through onException.
            Dictionary<string, SOLNOTECBaseDevice> existingParts = c.parts.Concat(c.pools.SelectMany(p => p.Capabilities.pool.parts)).ToDictionary(d => d.ID);
            Dictionary<string, SOLNOTECBaseDevice> existingPools = c.pools.ToDictionary(d => d.ID);
            // Cleared here because each builder below registers its own updater; parts not rebuilt
            // lose theirs.
            updaters.Clear();
            // update pools
            List<SOLNOTECBaseDevice> pools = new List<SOLNOTECBaseDevice>();
            foreach (PentairObject o in Objects.OfType(PoolControllerBody.obj)) { pools.Add(pool(o, existingPools, existingParts)); }
            // update pool parts
            List<SOLNOTECBaseDevice> parts = new List<SOLNOTECBaseDevice>();
            // Each circuit is classified by the first rule that matches: light subtypes, then the
            // Pool subtype as pool lights, then circuits whose usage key is "on" as relays. Any
            // other circuit produces no part.
            foreach (PentairObject o in Objects.OfType(PoolControllerCircuit.obj)) {
                if (PoolControllerCircuit.Lights.Contains(o.Subtype)) { parts.Add(light(o, existingParts)); continue; }
                if (o.Subtype == PoolControllerCircuit.Pool) { parts.Add(switchPart(o, SOLNOTECPoolPartPartType.PoolLights, existingParts)); continue; }
                if (o[PoolControllerCircuit.UsageKey] == "on") { parts.Add(switchPart(o, SOLNOTECPoolPartPartType.Relay, existingParts)); continue; }
            }
            foreach (PentairObject o in Objects.OfType(PoolControllerPump.obj)) { parts.Add(otherPump(o, existingParts)); }
            foreach (PentairObject o in Objects.OfType(PoolControllerSensor.obj)) {
                if (o.Subtype == PoolControllerSensor.AIR) { parts.Add(tempPart(o, SOLNOTECPoolPartPartType.AirTemperature, "Air Temperature", existingParts)); continue; }
                if (o.Subtype == "SOLAR") { parts.Add(tempPart(o, SOLNOTECPoolPartPartType.Sensor, "Water Sensor", existingParts)); continue; }
            }
            foreach (PentairObject o in Objects.OfType(PoolControllerHeater.obj)) {
                if (o.Subtype == PoolControllerHeater.SOLAR) { parts.Add(setpoint(o, existingParts)); continue; }
                if (o.Subtype == PoolControllerHeater.GENERIC) { parts.Add(heater(o, existingParts)); continue; }
            }
            // Replacing the lists drops any earlier part or pool whose object no longer yields
            // one.
            c.pools = pools;
            c.parts = parts;
            Controller.Name = Name;
            Controller.FirmwareVersion = FirmwareVersion;
        }
    }

    private bool _refresh() {
        onConsole?.Invoke("SOLNOTECPentair _buttons: " + Address);
        bool changed;
        lock (devicesLock) {
            string before = _snapshot();
            // Runs every updater under devicesLock so the snapshot before and after sees a
            // consistent tree.
            foreach (Action a in updaters.Values) { a(); }
            Controller.Name = Name;
            Controller.FirmwareVersion = FirmwareVersion;
            changed = _snapshot() != before;
        }
        return changed;
    }

    private string _snapshot() {
        SOLNOTECPoolController c = Controller.Capabilities.poolController;
        // Walks controller parts, then pools, then each pool's parts, the same order both times,
        // so equal values give equal text.
        IEnumerable<SOLNOTECBaseDevice> joined = c.parts.Concat(c.pools).Concat(c.pools.SelectMany(p => p.Capabilities.pool.parts));
        string values = string.Join(";", joined.Select(p => p.ID + "=" + _describe(p)));
        // The text has the form "availability,name,firmware,ID=values;ID=values"; any difference
        // in it counts as a change.
        return string.Format("{0},{1},{2},{3}", Controller.isAvailable, Controller.Name, Controller.FirmwareVersion, values);
    }

    private static string _describe(SOLNOTECBaseDevice d) {
        SOLNOTECPoolPart part = d.Capabilities.poolPart;
        // Pools have no poolPart capability and contribute an empty value list; only the ID shows
        // in the snapshot.
        if (part != null) {
            return string.Join(",", part.values.Select(v => v.valueName + "=" + v.ToString()));
        }
        return string.Empty;
    }

    private void setAvailable(bool b) {
        onConsole?.Invoke(string.Format("SOLNOTECPentair {0} setAvailable {1}", Address, b));
        lock (devicesLock) {
            // Before the first load there is no device tree to mark, so the call does nothing.
            if (!isLoaded) return;
            SOLNOTECPoolController c = Controller.Capabilities.poolController;
            foreach (SOLNOTECBaseDevice d in new SOLNOTECBaseDevice[] { Controller, }.Concat(c.parts).Concat(c.pools).Concat(c.pools.SelectMany(p => p.Capabilities.pool.parts))) {
                d.isAvailable = b;
            }
        }
    }

    private static bool _isSubscribable(PentairObject o) {
        // Bodies, circuits, pumps, sensors, heaters, Intellibrite objects and the "_5451"
        // controller object are subscribed; everything else is only known from the Query reply.
        if (o.Type == PoolControllerBody.obj || o.Type == PoolControllerCircuit.obj || o.Type == PoolControllerPump.obj || o.Type == PoolControllerSensor.obj || o.Type == PoolControllerHeater.obj || o.Type == PoolControllerIntellibrite.obj) return true;
        return o.Objnam == "_5451";
    }

    private static string[] _keys(PentairObject o) {
        switch (o.Type) {
        case PoolControllerBody.obj: return new string[] { PoolControllerCircuit.statesKey, PoolControllerBody.HeatMode, PoolControllerBody.HeatStatus, PoolControllerBody.LowTemp, PoolControllerBody.HighTemp, PoolControllerBody.LastTemp, PoolControllerBody.HeatSource, "UOM", PoolControllerCircuit.sname, };
        case PoolControllerCircuit.obj: return new string[] { PoolControllerCircuit.statesKey, PoolControllerIntellibrite.lightMode, PoolControllerCircuit.sname, PoolControllerCircuit.UsageKey, };
        case PoolControllerPump.obj: return new string[] { PoolControllerCircuit.statesKey, PoolControllerPump.rpmKey, PoolControllerPump.wattsKey, PoolControllerPump.gpmKey, PoolControllerCircuit.sname, };
        case PoolControllerSensor.obj: return new string[] { PoolControllerSensor.WATER, PoolControllerSensor.probeKey, PoolControllerCircuit.sname, };
        case PoolControllerHeater.obj: return new string[] { PoolControllerBody.Active, PoolControllerBody.Temp, PoolControllerHeater.start, PoolControllerHeater.stop, PoolControllerCircuit.sname, };
        case PoolControllerIntellibrite.obj: return new string[] { PoolControllerCircuit.statesKey, PoolControllerIntellibrite.colorKey, PoolControllerCircuit.sname, };
        }
        // Any other subscribable object, in practice "_5451", gets the controller keys.
        return controllerKeys;
    }

    private SOLNOTECBaseDevice pool(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingPools, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        onConsole?.Invoke(string.Format("SOLNOTECPentair pool {0}", o));
        // Reuses the pool device with the same object name so its identity survives rebuilds.
        if (!existingPools.TryGetValue(o.Objnam, out SOLNOTECBaseDevice pool)) {
            pool = new SOLNOTECPoolDevice() {
                ID = o.Objnam,
                Manufacturer = "Pentair",
                Model = "IntelliCenter",
            };
        }
        SOLNOTECPool cap = pool.Capabilities.pool;
        // update device
        pool.Name = o.Name;
        // update pool metadata
        cap.type = o.Subtype == PoolControllerBody.Pool ? SOLNOTECPoolType.Pool : o.Subtype == PoolControllerBody.Spa ? SOLNOTECPoolType.Spa : SOLNOTECPoolType.Other;
        cap.isEnabled = true;
        cap.hasSections = false;
        // Both parts are rebuilt on every update, which also re-registers their updaters.
        cap.parts = new List<SOLNOTECBaseDevice>() { pump(o, existingParts), heat(o, existingParts), };
        return pool;
    }

    private SOLNOTECBaseDevice pump(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        // The ":RUN" suffix keeps this part's ID distinct from the body's own object name.
        SOLNOTECBaseDevice part = create(o.Objnam + ":RUN", o.Name + ", RPM", SOLNOTECPoolPartPartType.FilterPump, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue power = cap.addValue("Power", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
        power.onSetOn = (bool b) => { setParam(o.Objnam, PoolControllerCircuit.statesKey, b ? "on" : "off"); };
        // Reads Objects fresh on each run instead of the captured o, so later merges show; a
        // vanished object reads as off.
        void update() => power.isOn = Objects[o.Objnam]?.isOn ?? false;
        updaters[part.ID] = update;
        update();
        return part;
    }

    private SOLNOTECBaseDevice heat(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        Dictionary<int, string> sources = heatSources();
        // Source 1 is always present, so more than one source means a heater exists. With no
        // heaters the part is a plain temperature sensor; subtypes {GAS, HEATPUMP} give sources 1,
        // 5, 7, 8, 9 and 10, so it is a Heater.
        bool hasHeater = sources.Count > 1;
        SOLNOTECPoolPartPartType type = hasHeater ? SOLNOTECPoolPartPartType.Heater : SOLNOTECPoolPartPartType.Sensor;
        SOLNOTECBaseDevice part = create(o.Objnam + ":htest", o.Name + " " + (hasHeater ? PoolControllerHeater.HeatSources[2] : "Temperature"), type, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        string units = isMetric ? "C" : "F";
        SOLNOTECPoolPartValue setpoint = null;
        SOLNOTECPoolPartValue status = null;
        SOLNOTECPoolPartValue mode = null;
        // Values and properties are cleared because a rebuild can switch this part between the
        // heater and sensor layouts.
        cap.values.Clear();
        cap.properties.Clear();
        if (hasHeater) {
            setpoint = cap.addValue("Setpoint", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointTarget, null, true);
            setpoint.units = units;
            setpoint.range = isMetric ? new SOLNOTECRange() { min = 4, max = 40, step = 1 } : new SOLNOTECRange() { min = 40, max = 104, step = 1 };
            // The value is rounded with Math.Round's to-even rule and sent in invariant culture:
            // 82.6 sends "83" and 82.5 sends "82".
            setpoint.onSetNumber = (d) => { setParam(o.Objnam, PoolControllerBody.LowTemp, Math.Round(d).ToString(CultureInfo.InvariantCulture)); };
        }
        SOLNOTECPoolPartValue temp = cap.addValue("Temp", SOLNOTECPoolValueKind.Number, setpoint != null ? SOLNOTECPoolPartRenderHint.SetpointCurrent : SOLNOTECPoolPartRenderHint.Status, setpoint != null ? "Setpoint" : null, false);
        temp.units = units;
        if (hasHeater) {
            status = cap.addValue("Status", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Status, "Setpoint", false);
            mode = cap.addValue(PoolControllerBody.Heat, SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, null, true);
            mode.available = sources.Values.ToList();
            // Maps the chosen display name back to its numeric source key; a name not in sources
            // sends nothing.
            mode.onSetText = (s) => {
                foreach (KeyValuePair<int, string> source in sources) {
                    if (source.Value != s) continue;
                    setParam(o.Objnam, PoolControllerBody.HeatMode, source.Key.ToString(CultureInfo.InvariantCulture));
                    return;
                }
            };
        }
        void update() {
            PentairObject t = Objects[o.Objnam];
            if (t == null) { return; }
            // A missing LastTemp or LowTemp shows as 0.
            temp.number = t.real(PoolControllerBody.LastTemp) ?? 0;
            if (setpoint != null) { setpoint.number = t.real(PoolControllerBody.LowTemp) ?? 0; }
        }
        updaters[part.ID] = update;
        update();
        return part;
    }

    private Dictionary<int, string> heatSources() {
        HashSet<string> subtypes = new HashSet<string>(Objects.OfType(PoolControllerHeater.obj).Select(h => h.Subtype));
        bool hasSolar = subtypes.Contains(PoolControllerHeater.SOLAR);
        bool hasHeater = subtypes.Any(s => !PoolControllerSensor.notHeater.Contains(s));
        // Keys are chosen from the heater subtypes present, and 1 is always included. Key 4 needs
        // solar plus a subtype not listed in notHeater; key 6 needs solar plus gas or generic.
        // Each key is then looked up in HeatSources for its display name.
        List<int> keys = new List<int>() { 1 };
        if (subtypes.Contains("SUPERCHLOR")) keys.Add(2);
        if (hasSolar) keys.Add(3);
        if (hasSolar && hasHeater) keys.Add(4);
        bool hasGas = subtypes.Contains(PoolControllerHeater.GENERIC) || subtypes.Contains("GAS");
        if (hasGas) keys.Add(5);
        if (hasGas && hasSolar) keys.Add(6);
        if (subtypes.Contains("HEATPUMP") || subtypes.Contains("HXHEAT")) keys.AddRange(new int[] { 7, 8, 9, 10 });
        if (subtypes.Contains("DMDHEAT")) keys.Add(11);
        if (subtypes.Contains("MASTER")) keys.Add(12);
        if (subtypes.Contains("IHEATER")) keys.Add(13);
        return keys.Distinct().ToDictionary(k => k, k => PoolControllerHeater.HeatSources[k]);
    }

    private SOLNOTECPoolPartDevice create(string partID, string name, SOLNOTECPoolPartPartType type, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        // An existing entry of another device type is replaced by a new part under the same ID.
        SOLNOTECPoolPartDevice part = existingParts.TryGetValue(partID, out SOLNOTECBaseDevice found) ? found as SOLNOTECPoolPartDevice : null;
        if (part == null) {
            part = new SOLNOTECPoolPartDevice() {
                ID = partID,
                Manufacturer = "Pentair",
                Model = "IntelliCenter",
            };
        }
        part.Name = name;
        // New and reused parts follow the controller's availability, or count as available while
        // there is no controller.
        part.isAvailable = Controller?.isAvailable ?? true;
        part.Capabilities.poolPart.type = type;
        return part;
    }

    private SOLNOTECBaseDevice light(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        SOLNOTECBaseDevice part = create(o.Objnam, o.Name, SOLNOTECPoolPartPartType.PoolLights, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue onoff = cap.addValue("Power", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
        onoff.onSetOn = (bool b) => { setParam(o.Objnam, PoolControllerCircuit.statesKey, b ? "on" : "off"); };
        SOLNOTECPoolPartValue type = null;
        // Color lights get a Type slider whose choices come from the Intellibrite Types names. For
        // other lights, any Type value left from an earlier build is removed and all properties
        // are cleared.
        if (colorLights.Contains(o.Subtype)) {
            type = cap.addValue("Type", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, "Power", true);
            type.available = PoolControllerIntellibrite.Types.Values.ToList();
            type.onSetText = (s) => {
                // Reverse lookup from display name to mode key; an unknown name gives a null key
                // and sends nothing.
                string mode = PoolControllerIntellibrite.Types.FirstOrDefault(kv => kv.Value == s).Key;
                if (mode == null) return;
                setParam(o.Objnam, PoolControllerIntellibrite.lightMode, mode);
            };
        } else {
            cap.values.RemoveAll(v => v.valueName == "Type");
            cap.properties.RemoveAll(p => true);
        }
        void update() {
            PentairObject t = Objects[o.Objnam];
            if (t == null) return;
            // Only the exact uppercase "ON" counts as on, although commands send lowercase "on".
            onoff.isOn = t[PoolControllerCircuit.statesKey] == "ON";
        }
        updaters[part.ID] = update;
        update();
        return part;
    }

    private SOLNOTECBaseDevice tempPart(PentairObject o, SOLNOTECPoolPartPartType type, string name, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        SOLNOTECBaseDevice part = create(o.Objnam, name, type, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue temp = cap.addValue("Temp", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
        temp.units = isMetric ? "C" : "F";
        void update() {
            PentairObject t = Objects[o.Objnam];
            // Prefers the WATER key, falls back to the probe key, then 0.
            if (t != null) { temp.number = t.real(PoolControllerSensor.WATER) ?? t.real(PoolControllerSensor.probeKey) ?? 0; }
        }
        updaters[part.ID] = update;
        update();
        return part;
    }

    private SOLNOTECBaseDevice switchPart(PentairObject o, SOLNOTECPoolPartPartType type, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        SOLNOTECBaseDevice part = create(o.Objnam, o.Name, type, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue power = cap.addValue("Power", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
        power.onSetOn = (bool b) => { setParam(o.Objnam, PoolControllerCircuit.statesKey, b ? "on" : "off"); };
        void update() => power.isOn = Objects[o.Objnam]?.isOn ?? false;
        updaters[part.ID] = update;
        update();
        return part;
    }

    private SOLNOTECBaseDevice otherPump(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        SOLNOTECBaseDevice part = create(o.Objnam, o.Name, SOLNOTECPoolPartPartType.OtherPump, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue power = cap.addValue("Power", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, false);
        SOLNOTECPoolPartValue RPM = cap.addValue("RPM", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.OnOffValues, "Power", false);
        // The Watts value exists only if the object reported more than zero watts when this part
        // was built; it appears after a later rebuild if watts become positive.
        SOLNOTECPoolPartValue watts = (o.number(PoolControllerPump.wattsKey) ?? 0) > 0 ? cap.addValue("Watts", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.OnOffValues, "Power", false) : null;
        SOLNOTECPoolPartValue GPM = cap.addValue("GPM", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.OnOffValues, "Power", false);
        GPM.units = "GPM";
        void update() {
            PentairObject t = Objects[o.Objnam];
            if (t == null) return;
            // On requires the exact state "ON"; missing rpm or gpm shows as 0.
            power.isOn = t[PoolControllerCircuit.statesKey] == "ON";
            RPM.number = t.real(PoolControllerPump.rpmKey) ?? 0;
            GPM.number = t.real(PoolControllerPump.gpmKey) ?? 0;
            if (watts != null) { watts.number = t.real(PoolControllerPump.wattsKey) ?? 0; }
        }
        updaters[part.ID] = update;
        update();
        return part;
    }

    private SOLNOTECBaseDevice setpoint(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        SOLNOTECBaseDevice part = create(o.Objnam, o.Name, SOLNOTECPoolPartPartType.Setpoint, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue setpoint = cap.addValue("Active", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Slider, null, true);
        setpoint.units = "F";
        // Fixed 0 to 100 °F range whatever isMetric says. Input is rounded like the body setpoint,
        // so 70.5 sends "70".
        setpoint.range = new SOLNOTECRange() { min = 0, max = 100, step = 1 };
        setpoint.onSetNumber = (d) => { setParam(o.Objnam, PoolControllerBody.Temp, Math.Round(d).ToString(CultureInfo.InvariantCulture)); };
        SOLNOTECPoolPartValue activeSetpoint = cap.addValue("Setpoint", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
        activeSetpoint.units = "F";
        void update() {
            PentairObject t = Objects[o.Objnam];
            if (t == null) { return; }
            // The slider shows the Temp key, while the status value shows the Active key.
            setpoint.number = t.real(PoolControllerBody.Temp) ?? 0;
            activeSetpoint.number = t.real(PoolControllerBody.Active) ?? 0;
        }
        updaters[part.ID] = update;
        update();
        return part;
    }

    private SOLNOTECBaseDevice heater(PentairObject o, Dictionary<string, SOLNOTECBaseDevice> existingParts) {
        SOLNOTECBaseDevice part = create(o.Objnam, o.Name, SOLNOTECPoolPartPartType.Sensor, existingParts);
        SOLNOTECPoolPart cap = part.Capabilities.poolPart;
        SOLNOTECPoolPartValue temp = cap.addValue("Water Temperature", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
        SOLNOTECPoolPartValue active = cap.addValue("Active Setpoint", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
        void update() {
            PentairObject t = Objects[o.Objnam];
            if (t == null) return;
            // The start and stop keys are shown under the "Water Temperature" and "Active
            // Setpoint" labels.
            temp.number = t.real(PoolControllerHeater.start) ?? 0;
            active.number = t.real(PoolControllerHeater.stop) ?? 0;
        }
        updaters[part.ID] = update;
        update();
        return part;
    }

    private void _invalidIP(Exception e) {
        // The exception is not forwarded; only the event is raised.
        onInvalidIP?.Invoke();
    }
    }
}
