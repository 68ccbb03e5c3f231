/*
 * Builds a write command carrying an address and raw bytes.
 */
using System;

namespace Ixbelio.DevicesAsync
{
    public class WritePacket : CommandPacket
    {
        public WritePacket(uint address, byte[] values, Core core)
        {
            if (core == Core.M3)
                Command = CodeM3Write;
            else
                Command = CodeC28Write;

            GeneratePayload(PayloadSize);
            // first put the address into the payload
            Payload[0] = address;
            // BlockCopy counts bytes, so offset 4 starts at Payload[1]. The 24-byte payload leaves
            // room for 20 bytes, and more throws ArgumentException.
            Buffer.BlockCopy(values, 0, Payload, 4, values.Length);

            SetCheckSum();
        }
    }
}
