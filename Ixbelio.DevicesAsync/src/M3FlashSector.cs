/*
 * Sector tables for the M3 core on two CPUs, F28M35H52C1 and F28M36P63C2, each with 14 sectors
 * named 'N' (number 0) down to 'A' (number 13). Lookups pick the table by Cpu and end each sector
 * at the next one's start, with the last ending at that CPU's flash end; sizes are in bytes, end
 * minus start. The constants name particular sectors and section indexes within a sector.
 */
namespace Ixbelio.DevicesAsync
{
    public static class M3FlashSector
    {
        public const uint F28M35FlashEnd = 0x280000;
        public const uint F28M36FlashEnd = 0x300000;

        public const char PreBootSector = 'N';
        public const char BootASector = 'F';
        public const char BootBSector = 'E';
        public const char AppCheckSector = 'A';

        public const int AppTypeSection1 = 0;
        public const int AppTypeSection2 = 1;
        public const int AppVersionSection = 2;
        public const int AppVersionTypeSection = 3;
        public const int AppCheckSection = 4;

        public const int BootVersionSection = 0;
        public const int BootTypeSection = 1;
        public const int BootSubversionSection = 2;
        public const int BootCheckSection = 0xF7F; // location of check sum

        public static readonly uint[] F28M35SectorAddresses = {
                            0x200000, 0x204000, 0x208000, 0x20C000, 0x210000, 0x220000, 0x230000, 0x240000,
                            0x250000, 0x260000, 0x270000, 0x274000, 0x278000, 0x27C000
        };

        public static readonly uint[] F28M36SectorAddresses = {
                            0x200000, 0x208000, 0x210000, 0x218000, 0x220000, 0x240000, 0x260000, 0x280000,
                            0x2A0000, 0x2C0000, 0x2E0000, 0x2E8000, 0x2F0000, 0x2F8000
        };

        /// <summary>
        /// The ten names that remain once the four named sector constants above, 'N', 'F', 'E' and
        /// 'A', are taken out.
        /// </summary>
        public static readonly char[] AppSectors = {
                                                       'M', 'L', 'K', 'J', 'I', 'H', 'G', 'D', 'C', 'B'
                                                   };

        /// <summary>
        /// A Cpu other than the two listed gets 0 here and from FlashEnd, so its sectors start and
        /// end at 0 and have size 0. For a listed Cpu, an index outside 0 to 13 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static uint GetSectorAddress(Cpu cpu, int index)
        {
            switch (cpu)
            {
                case Cpu.F28M35H52C1:
                    return F28M35SectorAddresses[index];
                case Cpu.F28M36P63C2:
                    return F28M36SectorAddresses[index];
            }
            return 0;
        }

        public static uint FlashEnd(Cpu cpu)
        {
            switch (cpu)
            {
                case Cpu.F28M35H52C1:
                    return F28M35FlashEnd;
                case Cpu.F28M36P63C2:
                    return F28M36FlashEnd;
            }
            return 0;
        }

        /// <summary>
        /// Taken from the F28M35 table; the F28M36 table also has 14 entries, so the count holds
        /// for both.
        /// </summary>
        public static int NumSectors
        {
            get
            {
                return F28M35SectorAddresses.Length;
            }
        }

        public static int GetSectorNum(char sectorName)
        {
            return 'N' - sectorName;
        }

        public static char GetSectorName(int sectorNum)
        {
            return (char)('N' - sectorNum);
        }

        public static uint GetSectorStart(Cpu cpu, int sectorNum)
        {
            return GetSectorAddress(cpu, sectorNum);
        }

        public static uint GetSectorStart(Cpu cpu, char sectorName)
        {
            return GetSectorStart(cpu, GetSectorNum(sectorName));
        }

        /// <summary>
        /// For example, F28M35 sector 13 ('A') runs from 0x27C000 to the flash end 0x280000, 0x4000
        /// bytes, while on F28M36 it runs from 0x2F8000 to 0x300000, 0x8000 bytes.
        /// </summary>
        public static uint GetSectorEnd(Cpu cpu, int sectorNum)
        {
            if (sectorNum >= NumSectors)
                throw new System.ArgumentException("Sector number too large", "sectorNum");

            if (sectorNum < NumSectors - 1)
                return GetSectorStart(cpu, sectorNum + 1);

            return FlashEnd(cpu);
        }

        public static uint GetSectorEnd(Cpu cpu, char sectorName)
        {
            return GetSectorEnd(cpu, GetSectorNum(sectorName));
        }

        public static uint GetSectorSize(Cpu cpu, int sectorNum)
        {
            return GetSectorEnd(cpu, sectorNum) - GetSectorStart(cpu, sectorNum);
        }

        public static uint GetSectorSize(Cpu cpu, char sectorName)
        {
            return GetSectorEnd(cpu, sectorName) - GetSectorStart(cpu, sectorName);
        }
    }
}
