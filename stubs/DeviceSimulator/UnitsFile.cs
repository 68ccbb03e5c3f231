// Stand-in for the hardware (Ixbelio units), for running and testing GalveLix without units: the
// units file that says which units to stand in for (format: see units.txt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Ixbelio.DevicesAsync;

namespace DeviceSimulator
{
    /// <summary>
    /// One unit as the units file describes it (see units.txt).
    /// </summary>
    public sealed class UnitSpec
    {
        // The application type: Scanner, Transducer, KDaq or Kips.
        public DeviceType Kind { get; set; }

        // The command endpoint on UDP, or the serial device the unit opens; the other is null.
        public IPEndPoint EndPoint { get; set; }
        public string SerialPath { get; set; }

        public Cpu Cpu { get; set; } = Cpu.F28M35H52C1;

        // The application in flash at start; null for none (the unit then stays in boot mode).
        public FirmwareVersion? Firmware { get; set; }

        // Boot loader copy B is null when its sector is erased.
        public BootVersion BootA { get; set; } = new BootVersion(BootLoaderLocation.BootA, 2, 0);
        public BootVersion BootB { get; set; }

        public bool StartInBoot { get; set; }

        // Item key (name and indexes, single spaces) -> value text.
        public Dictionary<string, string> Items { get; } = new Dictionary<string, string>();

        public string Link => this.EndPoint != null ? "udp " + this.EndPoint : "serial " + this.SerialPath;
    }

    public static class UnitsFile
    {
        /// <summary>
        /// Reads a units file's text; a FormatException names the line at fault.
        /// </summary>
        public static List<UnitSpec> Parse(string text)
        {
            var units = new List<UnitSpec>();
            var defaults = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> items = null;
            UnitSpec unit = null;
            var lines = text.Replace("\r", "").Split('\n');
            for (var n = 0; n < lines.Length; ++n)
            {
                var line = lines[n].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    var equals = line.IndexOf('=');
                    if (equals >= 0)
                    {
                        if (items == null)
                        {
                            throw new FormatException("an item before the first 'unit' or 'defaults' line");
                        }
                        var value = line.Substring(equals + 1).Trim();
                        foreach (var key in ExpandKey(line.Substring(0, equals)))
                        {
                            items[key] = value;
                        }
                        continue;
                    }
                    var space = line.IndexOfAny(new[] { ' ', '\t' });
                    var word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                    var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                    if (word == "defaults")
                    {
                        unit = null;
                        items = new Dictionary<string, string>();
                        foreach (var name in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        {
                            defaults[name] = items;
                        }
                    }
                    else if (word == "unit")
                    {
                        unit = new UnitSpec() { Kind = ParseKind(rest) };
                        unit.Firmware = new FirmwareVersion(1, 0, 0, '\0', unit.Kind.ToString());
                        items = unit.Items;
                        units.Add(unit);
                    }
                    else if (unit == null)
                    {
                        throw new FormatException("'" + word + "' outside a unit");
                    }
                    else
                    {
                        SetProperty(unit, word, rest);
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    throw new FormatException(string.Format("Units file line {0}: {1}", n + 1, e.Message), e);
                }
            }
            foreach (var u in units)
            {
                Finish(u, defaults);
            }
            return units;
        }

        private static void SetProperty(UnitSpec unit, string word, string rest)
        {
            switch (word)
            {
                case "link":
                    var parts = rest.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && parts[0] == "udp")
                    {
                        unit.EndPoint = IPEndPoint.Parse(parts[1]);
                        if (!IPAddress.IsLoopback(unit.EndPoint.Address) || unit.EndPoint.Port == 0)
                        {
                            throw new FormatException("a UDP unit needs a loopback address and a port");
                        }
                    }
                    else if (parts.Length == 2 && parts[0] == "serial")
                    {
                        unit.SerialPath = parts[1];
                    }
                    else
                    {
                        throw new FormatException("link is 'udp 127.0.0.x:port' or 'serial /path'");
                    }
                    break;
                case "cpu":
                    unit.Cpu = (Cpu)Enum.Parse(typeof(Cpu), rest, true);
                    break;
                case "firmware":
                    unit.Firmware = rest == "none" ? (FirmwareVersion?)null : FirmwareVersion.Parse(rest);
                    break;
                case "boot":
                    var versions = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    unit.BootA = BootVersion.Parse("BootA " + versions[0]);
                    unit.BootB = versions.Length > 1 ? BootVersion.Parse("BootB " + versions[1]) : null;
                    break;
                case "mode":
                    if (rest != "app" && rest != "boot")
                    {
                        throw new FormatException("mode is 'app' or 'boot'");
                    }
                    unit.StartInBoot = rest == "boot";
                    break;
                default:
                    throw new FormatException("unknown setting '" + word + "'");
            }
        }

        /// <summary>
        /// Adds the defaults for the unit's kind, its link (udp, serial) and "all", in that order,
        /// under its own items.
        /// </summary>
        private static void Finish(UnitSpec unit, Dictionary<string, Dictionary<string, string>> defaults)
        {
            foreach (var name in new[] { unit.Kind.ToString(), unit.EndPoint != null ? "udp" : "serial", "all" })
            {
                Dictionary<string, string> shared;
                if (defaults.TryGetValue(name, out shared))
                {
                    foreach (var pair in shared.Where((p) => !unit.Items.ContainsKey(p.Key)))
                    {
                        unit.Items[pair.Key] = pair.Value;
                    }
                }
            }
            PhysicalAddress mac;
            if (unit.EndPoint == null ? unit.SerialPath == null
                                      : !PhysicalAddress.TryParse(unit.Items.GetValueOrDefault("MAC", "").ToUpperInvariant(), out mac)
                                        || mac.GetAddressBytes().Length != 6)
            {
                throw new FormatException(string.Format("The {0} unit {1} needs a link, and on UDP a MAC item",
                                                        unit.Kind, unit.Items.GetValueOrDefault("SN")));
            }
        }

        private static DeviceType ParseKind(string text)
        {
            DeviceType kind;
            if (!Enum.TryParse(text, true, out kind) || kind == DeviceType.Unknown || BootComm.IsBoot(kind))
            {
                throw new FormatException("unit is scanner, transducer, kdaq or kips");
            }
            return kind;
        }

        /// <summary>
        /// "NAME i j" -> keys; an index "a..b" stands for each of a to b.
        /// </summary>
        private static IEnumerable<string> ExpandKey(string text)
        {
            var tokens = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0 || tokens[0].Any((c) => char.IsLower(c)))
            {
                throw new FormatException("an item name is upper case");
            }
            IEnumerable<string> keys = new[] { tokens[0] };
            foreach (var token in tokens.Skip(1))
            {
                var range = token.Split("..");
                var values = new[] { token };
                if (range.Length == 2)
                {
                    var first = int.Parse(range[0], CultureInfo.InvariantCulture);
                    var last = int.Parse(range[1], CultureInfo.InvariantCulture);
                    values = Enumerable.Range(first, last - first + 1).Select((i) => i.ToString(CultureInfo.InvariantCulture)).ToArray();
                }
                keys = keys.SelectMany((k) => values.Select((v) => k + " " + v)).ToList();
            }
            return keys;
        }
    }
}
