/*
 * Parses an image file and decodes version and type data from it. GetData reads, in order, a CPU
 * name ended by ':' and then four blocks, each opened by an ASCII marker and followed by raw
 * 16-byte sections across all 14 sectors: the M3 application, the C28 application, and two boot
 * blocks laid out like the M3 one. The constructor then decodes fixed sections of sector 'A' of
 * the M3 block and of sector 'F' or 'E' of the boot blocks. When GetData stops early, the unread
 * lists stay null and that indexing throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixbelio.DevicesAsync
{
    public sealed class HexFile
    {
        public List<SectorData> M3AppSectors { get; private set; }

        public List<SectorData> C28AppSectors { get; private set; }

        public List<SectorData> BootASectors { get; private set; }

        public List<SectorData> BootBSectors { get; private set; }

        public string FileName { get; private set; }

        public Cpu? TargetCpu { get; private set; }
        public FirmwareVersion? AppVersion { get; private set; }
        public string AppFirmwareType { get; private set; }

        public BootVersion BootAVersion { get; private set; }
        public BootVersion BootBVersion { get; private set; }

        public string BootAType { get; private set; }
        public string BootBType { get; private set; }

        public int NumFullAppC28Sections { get; private set; }
        public int NumFullAppM3Sections { get; private set; }

        public int NumFullBootASections { get; private set; }
        public int NumFullBootBSections { get; private set; }

        public int NumFullAppSections
        {
            get
            {
                return NumFullAppC28Sections + NumFullAppM3Sections;
            }
        }

        public HexFile(string fileName)
        {
            FileName = fileName;
            GetData(fileName);

            // Sector 'A' is list index 13. Within it, sections 0 and 1 hold the type text, section
            // 2 the version and section 3 the subversion character.
            var appTypeSection = M3AppSectors[M3FlashSector.GetSectorNum(M3FlashSector.AppCheckSector)];

            var versionSection = appTypeSection.Sections[M3FlashSector.AppVersionSection];
            var subversionSection = appTypeSection.Sections[M3FlashSector.AppVersionTypeSection];

            var typeSection1 = appTypeSection.Sections[M3FlashSector.AppTypeSection1];
            var typeSection2 = appTypeSection.Sections[M3FlashSector.AppTypeSection2];
            // The two 16-byte sections give a 32-character string; Split keeps the text before the
            // first NUL, or all of it if there is none.
            var typeString = Encoding.ASCII.GetString(typeSection1.Data) + Encoding.ASCII.GetString(typeSection2.Data);

            AppFirmwareType = typeString.Split('\0')[0];

            // Three 16-bit values at bytes 0, 2 and 4, plus the first byte of the subversion
            // section as a character.
            AppVersion = new FirmwareVersion(
                BitConverter.ToUInt16(versionSection.Data, 0), 
                BitConverter.ToUInt16(versionSection.Data, 2),
                BitConverter.ToUInt16(versionSection.Data, 4),
                (char)subversionSection.Data[0],
                AppFirmwareType
            );

            // now get the boot versions
            var bootASector = BootASectors[M3FlashSector.GetSectorNum(M3FlashSector.BootASector)];
            // Boot block A is read from sector 'F' (index 8) and B from sector 'E' (index 9); in
            // this class the rest of each boot block is only counted.
            var bootBSector = BootBSectors[M3FlashSector.GetSectorNum(M3FlashSector.BootBSector)];

            var bootAVersion = bootASector.Sections[M3FlashSector.BootVersionSection];
            var bootBVersion = bootBSector.Sections[M3FlashSector.BootVersionSection];

            var bootASubversion = bootASector.Sections[M3FlashSector.BootSubversionSection];
            var bootBSubversion = bootBSector.Sections[M3FlashSector.BootSubversionSection];

            var bootATypeSection = bootASector.Sections[M3FlashSector.BootTypeSection];
            var bootBTypeSection = bootBSector.Sections[M3FlashSector.BootTypeSection];

            // Both numbers are 32-bit values read from byte 0 of their sections and cast to int.
            BootAVersion = new BootVersion(BootLoaderLocation.BootA,
                                           (int)BitConverter.ToUInt32(bootAVersion.Data, 0),
                                           (int)BitConverter.ToUInt32(bootASubversion.Data, 0));

            BootBVersion = new BootVersion(BootLoaderLocation.BootB,
                                           (int)BitConverter.ToUInt32(bootBVersion.Data, 0),
                                           (int)BitConverter.ToUInt32(bootBSubversion.Data, 0));

            typeString = Encoding.ASCII.GetString(bootATypeSection.Data);
            BootAType = typeString.Split('\0')[0];

            typeString = Encoding.ASCII.GetString(bootBTypeSection.Data);
            BootBType = typeString.Split('\0')[0];
        }

        private int _readCnt;

        /// <summary>
        /// Each step needs the reader positioned just after the previous block, so the order is
        /// fixed. A failed step returns at once without reading further, and a short file makes
        /// ReadByte throw EndOfStreamException.
        /// </summary>
        private void GetData(string filename)
        {
            using (var reader = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read)))
            {
                // Read out target CPU
                TargetCpu = ParseCpu(reader);
                if (!TargetCpu.HasValue)
                    return;

                M3AppSectors = ParseM3Data(reader, "__M3__");
                if (M3AppSectors == null)
                    return;

                C28AppSectors = ParseC28Data(reader, "__C28__");
                if (C28AppSectors == null)
                    return;

                BootASectors = ParseM3Data(reader, "__BOOTA__");
                if (BootASectors == null)
                    return;

                BootBSectors = ParseM3Data(reader, "__BOOTB__");
                if (BootBSectors == null)
                    return;

                // The counts are set only after all four blocks parse; each one sums the sections
                // that are not all 0xFF.
                NumFullAppC28Sections = 0;
                foreach (var sector in C28AppSectors)
                    NumFullAppC28Sections += sector.NumFullSections;

                NumFullAppM3Sections = 0;
                foreach (var sector in M3AppSectors)
                    NumFullAppM3Sections += sector.NumFullSections;

                NumFullBootASections = 0;
                foreach (var sector in BootASectors)
                    NumFullBootASections += sector.NumFullSections;

                NumFullBootBSections = 0;
                foreach (var sector in BootBSectors)
                    NumFullBootBSections += sector.NumFullSections;
            }
        }

        /// <summary>
        /// Collects bytes as characters up to the ':', which is consumed, and parses the text as a
        /// Cpu member name. An unknown or empty name makes Enum.Parse throw ArgumentException,
        /// which is turned into null.
        /// </summary>
        private Cpu? ParseCpu(BinaryReader reader)
        {
            var builder = new StringBuilder();
            for (var c = (char)reader.ReadByte();
                 c != ':';
                 c = (char)reader.ReadByte())
            {
                builder.Append(c);
            }

            try
            {
                return (Cpu) Enum.Parse(typeof (Cpu), builder.ToString());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null at the first header byte that differs, leaving the reader partway through
        /// the marker.
        /// </summary>
        private List<SectorData> ParseM3Data(BinaryReader reader, string header)
        {
            var sectors = new List<SectorData>();

            byte b;
            foreach (var c in header.ToCharArray())
            {
                b = reader.ReadByte();
                ++_readCnt;
                if (b != (byte)c)
                    return null;
            }

            var sectorNum = 0;

            // The first section is recorded at 0x200030, not at the sector start 0x200000, so
            // sector 0 of an F28M35 image holds (0x204000 - 0x200030) / 16 = 1021 sections instead
            // of 1024.
            var addr = 0x200030u;
            var end = M3FlashSector.GetSectorEnd(TargetCpu.Value, sectorNum);

            var sector = new SectorData(sectorNum, Core.M3);

            while (true)
            {
                var sectionBytes = new byte[SectionData.SectionSize];
                for (var j = 0; j < SectionData.SectionSize; ++j)
                {
                    b = reader.ReadByte();
                    ++_readCnt;
                    sectionBytes[j] = b;
                }

                sector.AddSection(sectionBytes, addr);

                addr += SectionData.SectionSize;

                // Section addresses stay multiples of 16, as the sector boundaries are, so addr
                // meets end exactly. The sector is then stored and the next one begins, until all
                // 14 are filled; an F28M35 block ends at 0x280000 after 0x7FFD0 bytes.
                if (addr >= end)
                {
                    sectors.Add(sector);
                    if (++sectorNum == M3FlashSector.NumSectors)
                        break;

                    sector = new SectorData(sectorNum, Core.M3);
                    end = M3FlashSector.GetSectorEnd(TargetCpu.Value, sectorNum);
                }
            }

            return sectors;
        }

        /// <summary>
        /// Swaps each byte pair in place, so 12 34 becomes 34 12. The data needs an even length,
        /// which 16-byte sections have.
        /// </summary>
        private void FlipEndian16(byte[] data)
        {
            for (var i = 0; i < data.Length; i += 2)
            {
                var tmp = data[i];
                data[i] = data[i + 1];
                data[i + 1] = tmp;
            }
        }

        private List<SectorData> ParseC28Data(BinaryReader reader, string header)
        {
            var sectors = new List<SectorData>();

            byte b;
            foreach (var c in header.ToCharArray())
            {
                b = reader.ReadByte();
                ++_readCnt;
                if (b != (byte)c)
                    return null;
            }

            var sectorNum = 0;

            // C28 addresses advance by 8 per 16-byte section, so sector 0 (0x100000 to 0x102000)
            // takes 1024 sections and the whole block takes 0x80000 bytes.
            var addr = 0x100000u;
            var end = C28FlashSector.GetSectorEnd(sectorNum);

            var sector = new SectorData(sectorNum, Core.C28);

            while (true)
            {
                // need to step by two for C28
                var sectionBytes = new byte[SectionData.SectionSize];
                for (var j = 0; j < SectionData.SectionSize; ++j)
                {
                    b = reader.ReadByte();
                    ++_readCnt;
                    sectionBytes[j] = b;
                }

                // Flipped before AddSection, so the stored data and the emptiness check see the
                // swapped order; an all-0xFF section is empty either way.
                FlipEndian16(sectionBytes);
                sector.AddSection(sectionBytes, addr);

                addr += (SectionData.SectionSize / 2);

                if (addr >= end)
                {
                    sectors.Add(sector);
                    if (++sectorNum == C28FlashSector.NumSectors)
                        break;

                    sector = new SectorData(sectorNum, Core.C28);
                    end = C28FlashSector.GetSectorEnd(sectorNum);
                }
            }

            return sectors;
        }
    }
}
