// Stand-in for the hardware (Ixbelio units), for running and testing GalveLix without units: the
// flash of a unit's two cores, modelled on the program's own flash code (M3FlashSector,
// C28FlashSector, HexFile, the flash pump packets).
using System;
using System.Linq;
using System.Text;
using Ixbelio.DevicesAsync;

namespace DeviceSimulator
{
    /// <summary>
    /// The M3 and C28 flash of one unit, erased to 0xFF. M3 addresses count bytes from 0x200000,
    /// C28 addresses 16-bit words from 0x100000 (2 bytes each, in the order the Updater sends).
    /// Erase and CheckSum sizes count 32-bit words on both cores: the Updater sends an M3 size as
    /// bytes / 4 and a C28 size as words / 2, which so covers the whole sector SectorData sums.
    /// </summary>
    public sealed class Flash
    {
        public const uint M3Base = 0x200000;
        public const uint C28Base = 0x100000;

        private readonly byte[] m3;
        private readonly byte[] c28;

        public Flash(Cpu cpu)
        {
            this.Cpu = cpu;
            this.m3 = new byte[M3FlashSector.FlashEnd(cpu) - M3Base];
            this.c28 = new byte[(C28FlashSector.FlashEnd - C28Base) * 2];
            this.m3.AsSpan().Fill(0xFF);
            this.c28.AsSpan().Fill(0xFF);
        }

        public Cpu Cpu { get; private set; }

        /// <summary>
        /// A copy of count bytes from address (M3: byte address, C28: word address).
        /// </summary>
        public byte[] Read(Core core, uint address, int count)
        {
            return this.Memory(core).AsSpan(this.Offset(core, address, count), count).ToArray();
        }

        /// <summary>
        /// Stores bytes without the erased check (the image a unit starts with).
        /// </summary>
        public void Program(Core core, uint address, byte[] data)
        {
            data.CopyTo(this.Memory(core), this.Offset(core, address, data.Length));
        }

        public uint Erase(Core core, uint address, uint size)
        {
            var offset = this.Offset(core, address, Bytes(size));
            if (offset < 0)
            {
                return Updater.ErrorBadWrite;
            }
            this.Memory(core).AsSpan(offset, Bytes(size)).Fill(0xFF);
            return Updater.ErrorOK;
        }

        /// <summary>
        /// Writes bytes; as in real flash, only erased bytes can be written.
        /// </summary>
        public uint Write(Core core, uint address, byte[] data)
        {
            var offset = this.Offset(core, address, data.Length);
            if (offset < 0 || this.Memory(core).Skip(offset).Take(data.Length).Any((b) => b != 0xFF))
            {
                return Updater.ErrorBadWrite;
            }
            data.CopyTo(this.Memory(core), offset);
            return Updater.ErrorOK;
        }

        /// <summary>
        /// The sum of the region taken as little-endian 32-bit words, as SectionData sums.
        /// </summary>
        public uint CheckSum(Core core, uint address, uint size)
        {
            var offset = this.Offset(core, address, Bytes(size));
            var sum = 0u;
            for (var i = 0; offset >= 0 && i < Bytes(size); i += 4)
            {
                sum += BitConverter.ToUInt32(this.Memory(core), offset + i);
            }
            return sum;
        }

        /// <summary>
        /// The application in M3 sector A, read as HexFile reads a file: type in sections 0-1 up to
        /// a NUL, three version words in section 2, subversion in section 3. Null when erased.
        /// </summary>
        public FirmwareVersion? ReadAppVersion()
        {
            var head = this.Read(Core.M3, this.SectorStart(M3FlashSector.AppCheckSector), 64);
            if (IsErased(head, 0))
            {
                return null;
            }
            var type = Encoding.ASCII.GetString(head, 0, 32).Split('\0')[0];
            // An erased subversion byte means none (FirmwareVersion would take 0xFF as a letter).
            var sub = head[48] == 0xFF ? '\0' : (char)head[48];
            return new FirmwareVersion(BitConverter.ToUInt16(head, 32), BitConverter.ToUInt16(head, 34),
                                       BitConverter.ToUInt16(head, 36), sub, type);
        }

        /// <summary>
        /// An application can run when its type section and its check section (section 4 of
        /// sector A, which the Updater writes last) are both written.
        /// </summary>
        public bool HasValidApp
        {
            get
            {
                var head = this.Read(Core.M3, this.SectorStart(M3FlashSector.AppCheckSector), 80);
                return !IsErased(head, 0) && !IsErased(head, 16 * M3FlashSector.AppCheckSection);
            }
        }

        /// <summary>
        /// The version of a boot loader copy (A in sector F, B in sector E), or null when erased.
        /// </summary>
        public BootVersion ReadBootVersion(BootLoaderLocation location)
        {
            var head = this.Read(Core.M3, this.BootStart(location), 48);
            var version = BitConverter.ToUInt32(head, 16 * M3FlashSector.BootVersionSection);
            if (version == 0xFFFFFFFF)
            {
                return null;
            }
            return new BootVersion(location, (int)version, (int)BitConverter.ToUInt32(head, 16 * M3FlashSector.BootSubversionSection));
        }

        /// <summary>
        /// Puts an application header in sector A (sections 0-4), as a firmware file would.
        /// </summary>
        public void ProgramApp(FirmwareVersion version)
        {
            var head = new byte[80];
            Encoding.ASCII.GetBytes(version.AppType).AsSpan(0, Math.Min(31, version.AppType.Length)).CopyTo(head);
            BitConverter.GetBytes(version.Major).CopyTo(head, 32);
            BitConverter.GetBytes(version.Minor).CopyTo(head, 34);
            BitConverter.GetBytes(version.Build).CopyTo(head, 36);
            head.AsSpan(38, 10).Fill(0xFF);
            head[48] = (byte)version.Subversion;
            head.AsSpan(49, 15).Fill(0xFF);
            Encoding.ASCII.GetBytes("APP CHECK").CopyTo(head, 64);
            this.Program(Core.M3, this.SectorStart(M3FlashSector.AppCheckSector), head);
        }

        public void ProgramBoot(BootVersion version, string type)
        {
            var head = new byte[48];
            BitConverter.GetBytes((uint)version.Version).CopyTo(head, 0);
            Encoding.ASCII.GetBytes(type).AsSpan(0, Math.Min(15, type.Length)).CopyTo(head.AsSpan(16));
            BitConverter.GetBytes((uint)version.Subversion).CopyTo(head, 32);
            this.Program(Core.M3, this.BootStart(version.Location), head);
        }

        private static int Bytes(uint size) => (int)Math.Min(size * 4L, int.MaxValue);

        private static bool IsErased(byte[] data, int offset) => data.Skip(offset).Take(16).All((b) => b == 0xFF);

        private uint SectorStart(char sector) => M3FlashSector.GetSectorStart(this.Cpu, sector);

        private uint BootStart(BootLoaderLocation location) =>
            this.SectorStart(location == BootLoaderLocation.BootA ? M3FlashSector.BootASector : M3FlashSector.BootBSector);

        private byte[] Memory(Core core) => core == Core.M3 ? this.m3 : this.c28;

        /// <summary>
        /// The byte offset of an address, or -1 when the region is outside the flash.
        /// </summary>
        private int Offset(Core core, uint address, int count)
        {
            var offset = core == Core.M3 ? (long)address - M3Base : ((long)address - C28Base) * 2;
            return offset < 0 || count < 0 || offset + count > this.Memory(core).Length ? -1 : (int)offset;
        }
    }
}
