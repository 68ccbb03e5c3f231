/*
 * Maps the C28 core's 14 flash sectors, named 'N' for number 0 down to 'A' for number 13, to start
 * addresses, end addresses and sizes. Each end is the next sector's start, and the last sector
 * ends at FlashEnd, so sizes come from the gaps between entries of SectorAddresses.
 */
using System;

namespace Ixbelio.DevicesAsync
{
    public static class C28FlashSector
    {
        public const uint FlashEnd = 0x140000;

        public static uint[] SectorAddresses =
            {
                0x100000, 0x102000, 0x104000, 0x106000, 0x108000, 0x110000, 0x118000, 0x120000, 0x128000, 0x130000, 0x138000, 0x13A000,
                0x13C000, 0x13E000
            };

        public static readonly char[] AppSectors = {
                                                       'N', 'M', 'L', 'K', 'J', 'I', 'H', 'G', 'F', 'E', 'D', 'C', 'B', 'A'
                                                   };

        public static int NumSectors
        {
            get
            {
                return SectorAddresses.Length;
            }
        }

        /// <summary>
        /// Counts back from 'N': 'N' gives 0 and 'A' gives 13. A name before 'A', such as '@',
        /// gives 14, which GetSectorEnd rejects.
        /// </summary>
        public static int GetSectorNum(char sectorName)
        {
            return 'N' - sectorName;
        }

        public static char GetSectorName(int sectorNum)
        {
            return (char)('N' - sectorNum);
        }

        public static uint GetSectorStart(int sectorNum)
        {
            return SectorAddresses[sectorNum];
        }

        public static uint GetSectorStart(char sectorName)
        {
            return GetSectorStart(GetSectorNum(sectorName));
        }

        /// <summary>
        /// Only the upper bound is checked. For example, sector 4 ('J') ends at 0x110000, the start
        /// of sector 5, while sector 13 ('A') ends at FlashEnd.
        /// </summary>
        public static uint GetSectorEnd(int sectorNum)
        {
            if (sectorNum >= SectorAddresses.Length)
                throw new System.ArgumentException("Sector number too large", "sectorNum");

            if (sectorNum < SectorAddresses.Length - 1)
                return GetSectorStart(sectorNum + 1);

            return FlashEnd;
        }

        public static uint GetSectorEnd(char sectorName)
        {
            return GetSectorEnd(GetSectorNum(sectorName));
        }

        /// <summary>
        /// For example, sector 0 spans 0x100000 to 0x102000, a size of 0x2000.
        /// </summary>
        public static uint GetSectorSize(int sectorNum)
        {
            return GetSectorEnd(sectorNum) - GetSectorStart(sectorNum);
        }

        public static uint GetSectorSize(char sectorName)
        {
            return GetSectorEnd(sectorName) - GetSectorStart(sectorName);
        }
    }
}
