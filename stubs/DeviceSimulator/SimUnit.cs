// Stand-in for the hardware (Ixbelio units), for running and testing GalveLix without units: one
// unit's state and its answers to the text protocol and the flash pump frames, written from the
// program's own comm code, not from any firmware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Ixbelio.DevicesAsync;

namespace DeviceSimulator
{
    /// <summary>
    /// Normal and Program run the application, Boot the boot loader, Update its flash pump.
    /// </summary>
    public enum UnitMode
    {
        Normal,
        Program,
        Boot,
        Update
    }

    /// <summary>
    /// One simulated unit: items kept as key -> value text, a flash model and a mode. GET answers
    /// what is stored, SET stores; TYPE, FW, BOOTVER and APPVER come from the mode and the flash.
    /// </summary>
    public sealed class SimUnit
    {
        public const int FrameSize = 36;
        private const string Ok = "OK";

        /// <summary>
        /// Readers that answer the entry of a list item that the index SET stored selects.
        /// </summary>
        private static readonly Dictionary<string, string> Selections = new Dictionary<string, string>
        {
            { "RATE", "RATES" }, { "DRATE", "DRATES" }, { "RANGE", "RANGES" }, { "CHPACTIVE", "CHPRANGE" }, { "CHINACTIVE", "CHINRANGE" }
        };

        /// <summary>
        /// Writers that send a ramOnly flag after the channel.
        /// </summary>
        private static readonly HashSet<string> Flagged = new HashSet<string>
        {
            "CHSN", "CHTYPE", "CHPRANGE", "CHVRANGE", "CHPUNIT", "CHSENS", "CHSOFFSET", "CHSFS", "CHSMINP"
        };

        private readonly object sync = new object();
        private readonly Dictionary<string, string> items;
        private readonly bool[] pumpStarted = new bool[2];
        private BootLoaderLocation runningBoot;

        public SimUnit(UnitSpec spec)
        {
            this.Spec = spec;
            this.items = new Dictionary<string, string>(spec.Items);
            this.Flash = new Flash(spec.Cpu);
            if (spec.Firmware.HasValue)
            {
                this.Flash.ProgramApp(spec.Firmware.Value);
            }
            var bootType = BootComm.GetBootType(spec.Kind).ToString();
            this.Flash.ProgramBoot(spec.BootA, bootType);
            if (spec.BootB != null)
            {
                this.Flash.ProgramBoot(spec.BootB, bootType);
            }
            this.Restart(spec.StartInBoot);
        }

        public UnitSpec Spec { get; private set; }

        /// <summary>
        /// The application type (Scanner, Transducer, KDaq, Kips).
        /// </summary>
        public DeviceType Kind => this.Spec.Kind;

        /// <summary>
        /// What GET TYPE and discovery answer now: the application or the boot type.
        /// </summary>
        public DeviceType Type => this.IsBoot ? BootComm.GetBootType(this.Kind) : this.Kind;

        public UnitMode Mode { get; private set; }

        public bool IsBoot => this.Mode >= UnitMode.Boot;

        public Flash Flash { get; private set; }

        /// <summary>
        /// Failure switch: the unit answers nothing at all (commands, frames, discovery).
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Failure switch: when not 0, every Erase frame answers this status (e.g.
        /// Updater.ErrorBadWrite or Updater.ErrorState) and erases nothing.
        /// </summary>
        public uint EraseError { get; set; }

        /// <summary>
        /// Failure switch: when not 0, every Write frame answers this status and writes nothing.
        /// </summary>
        public uint WriteError { get; set; }

        public string SerialNumber => this.GetItem("SN");

        public PhysicalAddress Mac => PhysicalAddress.Parse((this.GetItem("MAC") ?? "").ToUpperInvariant());

        /// <summary>
        /// The endpoint commands go to now (the command port, or 65001 in boot mode); null on a
        /// serial line.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                var e = this.Spec.EndPoint;
                return e == null ? null : new IPEndPoint(e.Address, this.IsBoot ? UdpLink.BootPort : e.Port);
            }
        }

        /// <summary>
        /// The value of an item key ("SN", "USTR 2"), or null when the unit has no such item.
        /// </summary>
        public string GetItem(string key)
        {
            lock (this.sync)
            {
                string value;
                return this.items.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>
        /// Stores a value, adding the item when the unit did not have it; null removes it.
        /// </summary>
        public void SetItem(string key, string value)
        {
            lock (this.sync)
            {
                if (value == null)
                {
                    this.items.Remove(key);
                }
                else
                {
                    this.items[key] = value;
                }
            }
        }

        public IDictionary<string, string> Items
        {
            get
            {
                lock (this.sync)
                {
                    return new Dictionary<string, string>(this.items);
                }
            }
        }

        public override string ToString() => string.Format("{0,-10} SN {1,-8} {2}", this.Kind, this.SerialNumber, this.Spec.Link);

        /// <summary>
        /// One received datagram, line (without CR LF) or frame; gives the reply bytes or null for
        /// none. The caller sends the reply before it acts on a mode change.
        /// </summary>
        internal byte[] Receive(byte[] data)
        {
            if (this.Silent)
            {
                return null;
            }
            lock (this.sync)
            {
                if (IsFrame(data))
                {
                    return BitConverter.GetBytes(Pump.Run(this, data));
                }
                var reply = this.Execute(Encoding.ASCII.GetString(data).TrimEnd('\r', '\n'));
                return reply == null ? null : Encoding.ASCII.GetBytes(reply + "\r\n");
            }
        }

        internal static bool IsFrame(byte[] data) => data.Length == FrameSize && data[0] == 0x25 && data[1] == 0x59;

        private string Execute(string line)
        {
            if (line.Trim().Length == 0)
            {
                return null;
            }
            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1);
            switch (verb)
            {
                case "GET":
                    return this.Get(rest.Trim());
                case "SET":
                    return this.Set(rest);
                case "RESET":
                    this.Restart(false);
                    return Ok;
                case "BOOT":
                    this.Restart(true);
                    return Ok;
                default:
                    return "ERR unknown command";
            }
        }

        private string Get(string key)
        {
            string value;
            var words = key.Split(' ');
            if (key == "TYPE")
            {
                return this.Type.ToString();
            }
            if (key == "FW" || (key == "APPVER" && this.IsBoot))
            {
                return (this.Flash.ReadAppVersion() ?? new FirmwareVersion(0, 0, 0)).ToString();
            }
            if (key == "BOOTVER" && this.IsBoot)
            {
                return (this.Flash.ReadBootVersion(this.runningBoot) ?? new BootVersion(this.runningBoot, 0, 0)).ToString();
            }
            if (words[0] == "CHDTYPE" || (words[0] == "CHSMINP" && words.Length == 3) || (words[0] == "CHCOEF" && words.Length == 3))
            {
                // The detailed type is the type; the minimum pressure reader's flag and the
                // coefficient count do not pick another value.
                var count = words[0] == "CHCOEF" ? int.Parse(words[2]) : 0;
                key = (words[0] == "CHDTYPE" ? "CHTYPE" : words[0]) + " " + words[1];
                if (words[0] == "CHCOEF" && this.items.TryGetValue(key, out value))
                {
                    var coefs = value.Split(',');
                    return count <= coefs.Length ? string.Join(",", coefs.Take(count)) : "ERR only " + coefs.Length + " coefficients";
                }
            }
            if (key == "RATES" && this.Kind == DeviceType.Scanner)
            {
                return string.Join(",", this.ScannerRates());
            }
            if (!this.items.TryGetValue(key, out value))
            {
                return "ERR unknown item " + key;
            }
            string list;
            if (key == "RATE" && this.Flash.ReadAppVersion() < ScannerComm.MinSamplingListVersion)
            {
                // Firmware without rate lists answers the index itself.
                return value;
            }
            if (Selections.TryGetValue(words[0], out list))
            {
                // The value is the index that SET selected; the answer is that entry of the list.
                var entries = Entries(this.Get(string.Join(" ", new[] { list }.Concat(words.Skip(1)))));
                var index = int.Parse(value);
                if (index < 0 || index >= entries.Count)
                {
                    return "ERR no entry " + index;
                }
                return (words[0] == "RANGE" ? index + "," : "") + entries[index];
            }
            return value;
        }

        /// <summary>
        /// The longest key the leading words form takes the rest of the line as its value. A few
        /// items change part of another: one coefficient, one span of a list (at its number, or the
        /// only one when it has none), the pressure type within the type.
        /// </summary>
        private string Set(string rest)
        {
            var words = rest.Split(' ').ToList();
            if (words[0] == "MODE")
            {
                return this.SetMode(rest.Substring(4).Trim());
            }
            if (Flagged.Contains(words[0]) && words.Count > 3)
            {
                // The ramOnly flag: the unit keeps one value either way.
                words.RemoveAt(2);
            }
            string value;
            if (words.Count == 4 && words[0] == "CHCOEF" && this.items.TryGetValue("CHCOEF " + words[1], out value))
            {
                var coefs = value.Split(',').ToList();
                var index = int.Parse(words[2]);
                while (coefs.Count <= index)
                {
                    coefs.Add("0");
                }
                coefs[index] = words[3];
                this.items["CHCOEF " + words[1]] = string.Join(",", coefs);
                return Ok;
            }
            if (words.Count == 3 && (words[0] == "CHPRANGE" || words[0] == "CHVRANGE") && this.items.TryGetValue(words[0] + " " + words[1], out value))
            {
                var spans = value.Split(';').ToList();
                var num = words[2].Split(',').Last();
                if (num.Length == 0)
                {
                    spans = new List<string> { spans[0], words[2] };
                }
                else
                {
                    var at = int.Parse(num) + 1;
                    while (spans.Count <= at)
                    {
                        spans.Add(words[2]);
                    }
                    spans[at] = words[2];
                }
                this.items[words[0] + " " + words[1]] = string.Join(";", spans);
                return Ok;
            }
            if (words.Count == 3 && words[0] == "CHPTYPE" && this.items.TryGetValue("CHTYPE " + words[1], out value))
            {
                var fields = value.Split(',');
                fields[1] = words[2];
                this.items["CHTYPE " + words[1]] = string.Join(",", fields);
                return Ok;
            }
            for (var n = words.Count; n > 0; --n)
            {
                var key = string.Join(" ", words.Take(n));
                if (this.items.ContainsKey(key))
                {
                    this.items[key] = string.Join(" ", words.Skip(n));
                    if (key == "RESPIP" || key == "STREAMIP")
                    {
                        // An address takes the place of broadcast.
                        this.items[key.Replace("IP", "BC")] = "0";
                    }
                    return Ok;
                }
            }
            return "ERR unknown item " + rest;
        }

        /// <summary>
        /// A scanner's rate list follows its speed (HILO, high when missing) and whether the
        /// temperature is sampled every sample (TSAMPLE), as ScannerSettings chooses its table.
        /// </summary>
        private int[] ScannerRates()
        {
            string value;
            ScannerTemperatureSamplingTime time;
            var every = this.items.TryGetValue("TSAMPLE", out value) && Enum.TryParse(value, true, out time) && time == ScannerTemperatureSamplingTime.EverySampleTime;
            if (!this.items.TryGetValue("HILO", out value) || value != "0")
            {
                return every ? ScannerComm.PressureSamplingRatesHiEvery : ScannerComm.PressureSamplingRatesHi;
            }
            return every ? ScannerComm.PressureSamplingRatesLoEvery : ScannerComm.PressureSamplingRatesLo;
        }

        /// <summary>
        /// The entries of a list item: comma-separated, or for a span list "active;span;span...".
        /// </summary>
        private static List<string> Entries(string list)
        {
            return list.Contains(';') ? list.Split(';').Skip(1).ToList() : list.Split(',').ToList();
        }

        /// <summary>
        /// The application takes NORMAL and PROGRAM, the boot loader UPDATE (its flash pump).
        /// </summary>
        private string SetMode(string mode)
        {
            var next = mode == "NORMAL" ? UnitMode.Normal : mode == "PROGRAM" ? UnitMode.Program : mode == "UPDATE" ? UnitMode.Update : UnitMode.Boot;
            if (next == UnitMode.Boot || (next == UnitMode.Update) != this.IsBoot)
            {
                return "ERR mode " + mode + " refused in " + this.Mode;
            }
            this.Mode = next;
            return Ok;
        }

        /// <summary>
        /// Restarts the unit: into the boot loader when asked or when the flash holds no valid
        /// application. The boot loader runs copy B only when it is newer than A.
        /// </summary>
        private void Restart(bool boot)
        {
            this.pumpStarted[0] = this.pumpStarted[1] = false;
            if (!boot && this.Flash.HasValidApp)
            {
                this.Mode = UnitMode.Normal;
                return;
            }
            var a = this.Flash.ReadBootVersion(BootLoaderLocation.BootA);
            var b = this.Flash.ReadBootVersion(BootLoaderLocation.BootB);
            this.runningBoot = b != null && (a == null || b > a) ? BootLoaderLocation.BootB : BootLoaderLocation.BootA;
            this.Mode = UnitMode.Boot;
        }

        /// <summary>
        /// The flash pump. It derives from CommandPacket only to use its (protected) command codes;
        /// every C28 code starts with hex digit 7.
        /// </summary>
        private sealed class Pump : CommandPacket
        {
            /// <summary>
            /// Runs one frame and gives its status (or, for CheckSum, the sum).
            /// </summary>
            public static uint Run(SimUnit unit, byte[] frame)
            {
                var copy = (byte[])frame.Clone();
                Array.Clear(copy, 8, 4);
                if (GenerateChecksum(copy) != BitConverter.ToUInt32(frame, 8))
                {
                    return Updater.ErrorChecksum;
                }
                if (unit.Mode != UnitMode.Update)
                {
                    return Updater.ErrorState;
                }
                var code = BitConverter.ToUInt16(frame, 4);
                var address = BitConverter.ToUInt32(frame, 12);
                var size = BitConverter.ToUInt32(frame, 16);
                var core = (code >> 12) == (CodeC28Start >> 12) ? Core.C28 : Core.M3;
                var started = unit.pumpStarted[(int)core];
                switch (code)
                {
                    case CodeM3Start:
                    case CodeC28Start:
                    case CodeM3Stop:
                    case CodeC28Stop:
                        unit.pumpStarted[(int)core] = code == CodeM3Start || code == CodeC28Start;
                        return Updater.ErrorOK;
                    case CodeM3Done:
                    case CodeC28Done:
                        return Updater.ErrorOK;
                    case CodeSysReset:
                        unit.Restart(false);
                        return Updater.ErrorOK;
                    case CodeM3Erase:
                    case CodeC28Erase:
                        return !started ? Updater.ErrorState : unit.EraseError != 0 ? unit.EraseError : unit.Flash.Erase(core, address, size);
                    case CodeM3Write:
                    case CodeC28Write:
                        return !started ? Updater.ErrorState : unit.WriteError != 0 ? unit.WriteError : unit.Flash.Write(core, address, frame.Skip(16).Take(16).ToArray());
                    case CodeM3CheckSum:
                    case CodeC28CheckSum:
                        return !started ? Updater.ErrorState : unit.Flash.CheckSum(core, address, size);
                    default:
                        return Updater.ErrorUnrecognized;
                }
            }
        }
    }
}
