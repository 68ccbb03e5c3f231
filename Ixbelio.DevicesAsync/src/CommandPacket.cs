/*
 * Base for the command packets: a subclass sets Command, calls GeneratePayload, fills Payload and
 * only then calls SetCheckSum, because the checksum is computed over the serialized packet,
 * payload included.
 */
using System;
using System.IO;

namespace Ixbelio.DevicesAsync
{
    public class CommandPacket
    {
        protected const int PayloadSize = 5;

        protected const ushort CodeM3Start = 0xC234;
        protected const ushort CodeM3Done = 0xC468;
        protected const ushort CodeM3Stop = 0xC789;
        protected const ushort CodeM3Erase = 0xC3AA;
        protected const ushort CodeM3Write = 0xCD21;
        protected const ushort CodeM3CheckSum = 0xC688;

        protected const ushort CodeC28Start = 0x7432;
        protected const ushort CodeC28Done = 0x7864;
        protected const ushort CodeC28Stop = 0x7987;
        protected const ushort CodeC28Erase = 0x7AA3;
        protected const ushort CodeC28Write = 0x712D;
        protected const ushort CodeC28CheckSum = 0x7886;

        protected const ushort CodeSysReset = 0xA00A;

        private const ushort ErrorOK = 0x2468;
        private const ushort ErrorState = 0x5810;
        private const ushort ErrorUnrec = 0x8302;
        private const ushort ErrorChecksum = 0x7643;
        private const ushort ErrorWrite = 0x9212;

        private const int HeaderSize = 4;

        private static readonly byte[] Header = {0x25, 0x59, 0, 0};

        public ushort Command { get; protected set; }
        public ushort Size { get; private set; }
        public uint Checksum { get; protected set; }
        public uint[] Payload { get; protected set; }

        /// <summary>
        /// BinaryWriter writes little-endian: 4 header bytes, a 2-byte Command, a 2-byte Size, a
        /// 4-byte Checksum, then every payload word. A packet with the six-word payload is 36
        /// bytes, and one with no payload is 12.
        /// </summary>
        public byte[] BinaryFormat
        {
            get
            {
                // write out the values into a memory stream
                // and then pull out the contents of the memory stream
                // into a byte array
                using (var stream = new MemoryStream())
                {
                    var writer = new BinaryWriter(stream);

                    writer.Write(Header);
                    writer.Write(Command);
                    writer.Write(Size);
                    writer.Write(Checksum);
                    if (Payload != null)
                    {
                        for (int i = 0; i < Payload.Length; ++i)
                            writer.Write(Payload[i]);
                    }

                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// The array always holds PayloadSize + 1 = 6 words, all zero, whatever size is passed;
        /// size only sets Size, so 2 gives 8 + 8 + 4 = 20.
        /// </summary>
        protected void GeneratePayload(int size)
        {
            Payload = new uint[PayloadSize + 1];

            // fill it in with default values
            for (var i = 0; i < PayloadSize; ++i)
                Payload[i] = 0;

            Size = (ushort)(8 + 4 * size + 4);
        }

        protected void SetCheckSum()
        {
            // Zeroing first keeps any earlier checksum out of the bytes being summed.
            Checksum = 0;
            Checksum = GenerateChecksum(BinaryFormat);
        }

        /// <summary>
        /// Adds the data as 32-bit words starting at byte 4, past the header. If the length minus 4
        /// is not a multiple of 4, the last read throws ArgumentException.
        /// </summary>
        public static uint GenerateChecksum(byte[] data)
        {
            // generate a checksum for the data by checksumming all
            // of the bytes, skipping the header

            var sum = 0u;
            
            for (var j = HeaderSize; j < data.Length; j += 4)
                sum += BitConverter.ToUInt32(data, j);

            return sum;
        }
    }
}
