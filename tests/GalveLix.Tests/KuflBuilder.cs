using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixbelio.DevicesAsync;

namespace GalveLix.Tests
{
    /// <summary>
    /// Generates a .kufl firmware image in the layout HexFile.GetData reads: "CPU:" then the
    /// "__M3__", "__C28__", "__BOOTA__" and "__BOOTB__" blocks, each 14 sectors of 16-byte
    /// sections. Erased flash is 0xFF. The section layout follows HexFile's loops (M3 counts from
    /// 0x200030, C28 in words from 0x100000, a sector ends when addr >= end), using this class's
    /// own address tables. Filled sections hold <see cref="Pattern"/>; <see cref="Image"/> holds
    /// every section's address and bytes as HexFile should return them (C28 already un-swapped).
    /// Dispose deletes the written file.
    /// </summary>
    public sealed class KuflBuilder : IDisposable
    {
        public enum Block { M3App, C28App, BootA, BootB }

        private static readonly uint[] M35 = { 0x200000, 0x204000, 0x208000, 0x20C000, 0x210000, 0x220000, 0x230000,
                                               0x240000, 0x250000, 0x260000, 0x270000, 0x274000, 0x278000, 0x27C000, 0x280000 };
        private static readonly uint[] M36 = { 0x200000, 0x208000, 0x210000, 0x218000, 0x220000, 0x240000, 0x260000,
                                               0x280000, 0x2A0000, 0x2C0000, 0x2E0000, 0x2E8000, 0x2F0000, 0x2F8000, 0x300000 };
        private static readonly uint[] C28 = { 0x100000, 0x102000, 0x104000, 0x106000, 0x108000, 0x110000, 0x118000,
                                               0x120000, 0x128000, 0x130000, 0x138000, 0x13A000, 0x13C000, 0x13E000, 0x140000 };

        public Cpu Cpu = Cpu.F28M35H52C1;
        /// <summary>Written instead of Cpu's name when set (e.g. an unknown CPU).</summary>
        public string CpuName;
        public string AppType = "Scanner";
        public ushort Major = 1, Minor = 2, Build = 3;
        public char Subversion = 'b';
        public uint BootAVersion = 7, BootASubversion = 1, BootBVersion = 8, BootBSubversion = 2;
        public string BootAType = "BootA", BootBType = "BootB";
        public readonly Dictionary<Block, string> Markers = new Dictionary<Block, string>
        {
            [Block.M3App] = "__M3__", [Block.C28App] = "__C28__", [Block.BootA] = "__BOOTA__", [Block.BootB] = "__BOOTB__",
        };

        /// <summary>[block][sector number, 0 = N][section]: address and bytes, filled in by Write.</summary>
        public readonly Dictionary<Block, List<(uint Address, byte[] Data)[]>> Image = new Dictionary<Block, List<(uint Address, byte[] Data)[]>>();

        public string Path { get; private set; }

        private readonly List<(Block Block, char Sector, int Count, int First)> _fills = new List<(Block, char, int, int)>();

        /// <summary>
        /// Puts Pattern data into sections First..First+Count-1 of a sector ('N'..'A'). Version and
        /// type fields (M3 app A 0-3, BootA F 0-2, BootB E 0-2) are written over them afterwards.
        /// </summary>
        public KuflBuilder Fill(Block block, char sector, int count, int first = 0)
        {
            _fills.Add((block, sector, count, first));
            return this;
        }

        /// <summary>Fills every sector the Updater writes for an app update with `count` sections
        /// (M3 app M..B, C28 N..A) and M3 sector A section 4.</summary>
        public KuflBuilder FillApp(int count)
        {
            foreach (var s in M3FlashSector.AppSectors) Fill(Block.M3App, s, count);
            for (var s = 'A'; s <= 'N'; s++) Fill(Block.C28App, s, count);
            return Fill(Block.M3App, 'A', 1, 4);
        }

        /// <summary>Non-erased, unique per (block, sector, section).</summary>
        public static byte[] Pattern(Block block, int sectorNum, int section)
        {
            var data = new byte[16];
            data[0] = (byte)section;
            data[1] = (byte)(section >> 8);
            data[2] = (byte)sectorNum;
            data[3] = (byte)(0xA0 + (int)block);
            for (var j = 4; j < 16; j++) data[j] = (byte)(j * 0x11 ^ section);
            return data;
        }

        public string Write()
        {
            foreach (Block b in Enum.GetValues(typeof(Block)))
                Image[b] = Layout(b == Block.C28App ? C28 : Cpu == Cpu.F28M36P63C2 ? M36 : M35, b == Block.C28App);
            foreach (var f in _fills)
                for (var i = f.First; i < f.First + f.Count; i++)
                    Image[f.Block]['N' - f.Sector][i].Data = Pattern(f.Block, 'N' - f.Sector, i);

            var appA = Image[Block.M3App]['N' - 'A'];
            Put(appA, 0, Text(AppType, 32));
            Put(appA, 2, BitConverter.GetBytes(Major), BitConverter.GetBytes(Minor), BitConverter.GetBytes(Build));
            Put(appA, 3, new[] { (byte)Subversion });
            foreach (var (block, sector, version, type, sub) in new[] { (Block.BootA, 'F', BootAVersion, BootAType, BootASubversion),
                                                                         (Block.BootB, 'E', BootBVersion, BootBType, BootBSubversion) })
            {
                var s = Image[block]['N' - sector];
                Put(s, 0, BitConverter.GetBytes(version));
                Put(s, 1, Text(type, 16));
                Put(s, 2, BitConverter.GetBytes(sub));
            }

            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galvelix-" + Guid.NewGuid().ToString("N") + ".kufl");
            using (var file = new BufferedStream(File.Create(Path)))
            {
                var head = Encoding.ASCII.GetBytes((CpuName ?? Cpu.ToString()) + ":");
                file.Write(head, 0, head.Length);
                foreach (Block b in Enum.GetValues(typeof(Block)))
                {
                    var marker = Encoding.ASCII.GetBytes(Markers[b]);
                    file.Write(marker, 0, marker.Length);
                    foreach (var sector in Image[b])
                        foreach (var (_, data) in sector)
                            for (var j = 0; j < 16; j++)
                                file.WriteByte(b == Block.C28App ? data[j ^ 1] : data[j]); // C28 byte pairs are stored swapped
                }
            }
            return Path;
        }

        public void Dispose() { if (Path != null) File.Delete(Path); }

        // One sector per table entry; a section is read before the end test, as in HexFile.
        private static List<(uint Address, byte[] Data)[]> Layout(uint[] table, bool c28)
        {
            var sectors = new List<(uint Address, byte[] Data)[]>();
            var addr = c28 ? 0x100000u : 0x200030u;
            for (var s = 0; s < table.Length - 1; s++)
            {
                var sections = new List<(uint Address, byte[] Data)>();
                do
                {
                    sections.Add((addr, Enumerable.Repeat((byte)0xFF, 16).ToArray()));
                    addr += c28 ? 8u : 16u;
                } while (addr < table[s + 1]);
                sectors.Add(sections.ToArray());
            }
            return sectors;
        }

        private static byte[] Text(string text, int room)
        {
            var bytes = Encoding.ASCII.GetBytes(text + "\0");
            return bytes.Length > room ? bytes[..room] : bytes;
        }

        /// <summary>Copies the parts one after another from byte 0 of a section, spilling into the next.</summary>
        private static void Put((uint Address, byte[] Data)[] sector, int section, params byte[][] parts)
        {
            var at = section * 16;
            foreach (var b in parts.SelectMany(p => p))
                sector[at / 16].Data[at++ % 16] = b;
        }
    }
}
