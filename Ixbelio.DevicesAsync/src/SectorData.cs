/*
 * Collects the sections of one sector for one core, counting the non-empty ones as they are added,
 * so IsEmpty and NumFullSections need no rescan. The sector's checksum is the sum of every
 * section's checksum.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixbelio.DevicesAsync
{
    public class SectorData
    {
        public Core Core { get; private set; }
        public List<SectionData> Sections { get; private set; }

        public int SectorNum { get; private set; }

        public char SectorName
        {
            get
            {
                // The M3 naming is used for both cores; C28FlashSector maps numbers to names the
                // same way, so the result matches.
                return M3FlashSector.GetSectorName(SectorNum);
            }
        }

        private int _numFullSections;

        public SectorData(int sectorNum, Core core)
        {
            Sections = new List<SectionData>();
            SectorNum = sectorNum;
            Core = core;
        }

        public void AddSection(byte[] data, uint startAddress)
        {
            var section = new SectionData(data, startAddress);
            Sections.Add(section);

            if (!section.Empty)
                ++_numFullSections;
        }

        public bool IsEmpty
        {
            get
            {
                return _numFullSections == 0;
            }
        }

        public int NumFullSections
        {
            get
            {
                return _numFullSections;
            }
        }

        public uint GetCheckSum()
        {
            var sum = 0u;

            for (int i = 0; i < Sections.Count(); ++i)
            {
                sum += Sections[i].GetCheckSum();
            }

            return sum;
        }

        public override string ToString()
        {
            // For example, Core.M3 with sector number 13 gives "M3:A".
            return string.Format("{0}:{1}", Core.ToString(), SectorName.ToString());
        }
    }
}
