/*
 * Builds a checksum command for one named sector, carrying its start address and its size in
 * 32-bit words as the first two payload words, then seals the checksum.
 */
namespace Ixbelio.DevicesAsync
{
    public class GetCheckSumPacket : CommandPacket
    {
        public char Sector { get; private set; }

        public GetCheckSumPacket(char sector, Core core, Cpu cpu)
        {
            Sector = sector;

            uint addr;
            uint size;
            if (core == Core.M3)
            {
                addr = M3FlashSector.GetSectorStart(cpu, sector);
                // M3 sizes are in bytes, so shifting right by 2 counts 32-bit words: F28M35 sector
                // 'N', 0x4000 bytes, becomes 0x1000.
                size = M3FlashSector.GetSectorSize(cpu, sector) >> 2;
                Command = CodeM3CheckSum;
            }
            else
            {
                addr = C28FlashSector.GetSectorStart(sector);
                // C28 addresses count 16-bit words; the size is halved to count 32-bit words.
                size = C28FlashSector.GetSectorSize(sector) >> 1;
                Command = CodeC28CheckSum;
            }

            GeneratePayload(2);
            Payload[0] = addr;
            Payload[1] = size;

            SetCheckSum();
        }
    }
}
