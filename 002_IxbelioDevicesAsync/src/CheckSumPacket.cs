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
                // The sector letter is turned into an index counted from 'A', and the size is
                // taken as the distance from the next lower index down to this one's start.
                addr = M3FlashSector.GetSectorAddress(cpu, sector - 'A');
                size = M3FlashSector.GetSectorAddress(cpu, (sector - 'A') - 1) -
                       addr;
                Command = CodeM3CheckSum;
            }
            else
            {
                addr = C28FlashSector.SectorAddresses[sector - 'A'];
                size = C28FlashSector.SectorAddresses[(sector - 'A') - 1] -
                       addr;
                Command = CodeC28CheckSum;
            }

            GeneratePayload(2);
            Payload[0] = addr;
            Payload[1] = size;

            SetCheckSum();
        }
    }
}
