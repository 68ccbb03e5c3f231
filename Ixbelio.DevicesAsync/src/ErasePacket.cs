namespace Ixbelio.DevicesAsync
{
    public class ErasePacket : CommandPacket
    {
        public char Sector { get; private set; }

        public ErasePacket(char sector, Core core, Cpu cpu)
        {
            Sector = sector;

            uint addr;
            uint size;
            if (core == Core.M3)
            {
                addr = M3FlashSector.GetSectorStart(cpu, sector);
                // M3 sizes are given in 32-bit words, for example 0x4000 bytes becomes 0x1000.
                size = M3FlashSector.GetSectorSize(cpu, sector) >> 2;
                Command = CodeM3Erase;
            }
            else
            {
                addr = C28FlashSector.GetSectorStart(sector);
                // C28 sizes, in 16-bit words, are halved to count 32-bit words as M3 sizes do, for
                // example 0x2000 becomes 0x1000.
                size = C28FlashSector.GetSectorSize(sector) >> 1;
                Command = CodeC28Erase;
            }

            GeneratePayload(2);
            Payload[0] = addr;
            Payload[1] = size;

            SetCheckSum();
        }
    }
}
