/*
 * Builds a checksum command for one named sector of either core, carrying the sector's start
 * address and size as the first two payload words before the checksum is sealed.
 */
namespace Ixbelio.DevicesAsync
{
    internal class CheckSumPacket : CommandPacket
    {
        public char Sector { get; private set; }

        public CheckSumPacket(char sector, Core core, Cpu cpu)
        {
            Sector = sector;

            uint addr;
            uint size;
            if (core == Core.M3)
            {
                // The same sector start and size, in 32-bit words, as GetCheckSumPacket sends.
                addr = M3FlashSector.GetSectorStart(cpu, sector);
                size = M3FlashSector.GetSectorSize(cpu, sector) >> 2;
                Command = CodeM3CheckSum;
            }
            else
            {
                addr = C28FlashSector.GetSectorStart(sector);
                // For example, C28 sector 'J', 0x8000 long, is sent with a size of 0x4000.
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
