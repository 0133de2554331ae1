// The host's part, which a Crestron control system plays in a real install: starts the driver,
// prints what it reports and passes "<part id> <value name> <value>" lines from standard input on.
using System;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;

namespace PentairHost {
    public static class Program {
        public static void Main(string[] args) {
            // With no arguments, only the usage line is printed.
            if (args.Length == 0) {
                Console.WriteLine("usage: PentairHost discover [seconds] | <address> [port]");
                return;
            }
            if (args[0] == "discover") {
                // The optional second argument is the browse time in seconds, 3 by default. A
                // non-number makes int.Parse throw.
                foreach (SOLNOTECPentairFound f in SOLNOTECPentair.Discover(args.Length > 1 ? int.Parse(args[1]) : 3)) { Console.WriteLine("found: " + f); }
                return;
            }
            // The using block disposes the driver once standard input ends.
            using (SOLNOTECPentair pentair = new SOLNOTECPentair()) {
                // The callbacks are assigned before Connect, so any report it triggers already
                // finds them.
                pentair.onAdd = (d) => show("add", d);
                pentair.onUpdate = (d) => show("update", d);
                pentair.onInvalidIP = () => Console.WriteLine("invalid IP: " + args[0]);
                pentair.onError = (e) => Console.WriteLine("error: " + e);
                pentair.Connect(args[0], args.Length > 1 ? int.Parse(args[1]) : SOLNOTECPentair.defaultPort);
                string line;
                while ((line = Console.ReadLine()) != null) {
                    // The line is split only once, because value names may contain spaces. "P1
                    // Heat Source Solar Only" gives w[0]="P1" and w[1]="Heat Source Solar Only".
                    string[] w = line.Trim().Split(' ', 2);
                    // Before the controller exists, c is null, so part and v stay null and the
                    // line is rejected below.
                    SOLNOTECPoolController c = pentair.Controller?.Capabilities.poolController;
                    // Parts outside the pools are searched first, then each pool's parts, and the
                    // first ID match wins.
                    SOLNOTECBaseDevice part = c?.parts.Concat(c.pools.SelectMany(p => p.Capabilities.pool.parts)).FirstOrDefault(p => p.ID == w[0]);
                    // The w.Length check rejects a line that holds only an ID. A value matches
                    // when w[1] starts with its name plus a space.
                    SOLNOTECPoolPartValue v = part?.Capabilities.poolPart.values.FirstOrDefault(x => w.Length > 1 && w[1].StartsWith(x.valueName + " "));
                    if (v == null) {
                        Console.WriteLine("no such part value: " + line);
                        continue;
                    }
                    // In the example above this leaves "Solar Only".
                    string value = w[1].Substring(v.valueName.Length + 1);
                    switch (v.kind) {
                    // Any word other than "on" sends false. A value without a setter ignores the
                    // line.
                    case SOLNOTECPoolValueKind.OnOff: v.onSetOn?.Invoke(value == "on"); break;
                    // The invariant culture makes "7.5" parse in any locale. A non-number throws,
                    // and nothing here catches it.
                    case SOLNOTECPoolValueKind.Number: v.onSetNumber?.Invoke(double.Parse(value, CultureInfo.InvariantCulture)); break;
                    default: v.onSetText?.Invoke(value); break;
                    }
                }
            }
        }

        private static void show(string what, SOLNOTECBaseDevice d) {
            // The lock keeps reports from different threads from interleaving their lines.
            lock (typeof(Program)) {
                // show expects the controller device, whose poolController is set.
                SOLNOTECPoolController c = d.Capabilities.poolController;
                Console.WriteLine(string.Format("{0}: {1} {2} {3} firmware {4} available={5}", what, d.ID, d.Name, d.Model, d.FirmwareVersion, d.isAvailable));
                foreach (SOLNOTECBaseDevice p in c.pools) {
                    Console.WriteLine(string.Format("  pool {0} {1} ({2}) available={3}", p.ID, p.Name, p.Capabilities.pool.type, p.isAvailable));
                    foreach (SOLNOTECBaseDevice part in p.Capabilities.pool.parts) { showPart("    ", part); }
                }
                foreach (SOLNOTECBaseDevice part in c.parts) { showPart("  ", part); }
            }
        }

        private static void showPart(string indent, SOLNOTECBaseDevice d) {
            SOLNOTECPoolPart p = d.Capabilities.poolPart;
            // Text values print empty from ToString and are followed by their choices, as in "Heat
            // Source= [Off|Heater]".
            string values = string.Join(", ", p.values.Select(v => v.valueName + "=" + v + (v.available == null ? "" : " [" + string.Join("|", v.available) + "]")));
            Console.WriteLine(string.Format("{0}part {1} {2} ({3}) available={4}: {5}", indent, d.ID, d.Name, p.type, d.isAvailable, values));
        }
    }
}
