/*
 * Checks the 36-byte frames the packet classes build: each test makes a packet, takes its
 * BinaryFormat and passes it to AssertFrame with the command word, size and payload words it
 * expects. AssertFrame works out the checksum on its own and compares it with the stored field. It
 * then runs CommandPacket.GenerateChecksum on the same frame, so the packet code and the test's
 * arithmetic must agree.
 */
using System;
using System.Linq;
using Ixbelio.DevicesAsync;
using Xunit;

namespace GalveLix.Tests
{
    public class PacketTests
    {
        [Theory]
        [InlineData("start", Core.M3, 0xC234)]
        [InlineData("start", Core.C28, 0x7432)]
        [InlineData("stop", Core.M3, 0xC789)]
        [InlineData("stop", Core.C28, 0x7987)]
        [InlineData("done", Core.M3, 0xC468)]
        [InlineData("done", Core.C28, 0x7864)]
        [InlineData("reset", Core.M3, 0xA00A)]
        public void ControlPacketCarriesTheCoreCommandAndNoPayload(string kind, Core core, int command)
        {
            // Any kind other than start, stop or done builds a ResetPacket, which takes no core,
            // so the reset row's Core.M3 has no effect on the frame.
            CommandPacket packet = kind switch
            {
                "start" => new StartPacket(core),
                "stop" => new StopPacket(core),
                "done" => new DonePacket(core),
                _ => new ResetPacket(),
            };

            AssertFrame(packet.BinaryFormat, (ushort)command, 12);
            // With no payload, the checksum is just the command plus size 12 in the high half: for
            // start on M3, 0xC234 + 0xC0000 = 0xCC234.
            Assert.Equal((uint)command + 0xC0000u, packet.Checksum);
        }

        [Theory]
        [InlineData(Cpu.F28M35H52C1, Core.M3, 'N', 0x200000u, 0x1000u)]
        [InlineData(Cpu.F28M35H52C1, Core.M3, 'I', 0x220000u, 0x4000u)]
        [InlineData(Cpu.F28M35H52C1, Core.M3, 'A', 0x27C000u, 0x1000u)]
        [InlineData(Cpu.F28M36P63C2, Core.M3, 'N', 0x200000u, 0x2000u)]
        [InlineData(Cpu.F28M36P63C2, Core.M3, 'I', 0x240000u, 0x8000u)]
        [InlineData(Cpu.F28M36P63C2, Core.M3, 'A', 0x2F8000u, 0x2000u)]
        [InlineData(Cpu.F28M35H52C1, Core.C28, 'N', 0x100000u, 0x1000u)]
        [InlineData(Cpu.F28M35H52C1, Core.C28, 'I', 0x110000u, 0x4000u)]
        [InlineData(Cpu.F28M36P63C2, Core.C28, 'A', 0x13E000u, 0x1000u)]
        [InlineData(Cpu.F28M36P63C2, Core.C28, 'N', 0x100000u, 0x1000u)]
        public void EraseAndChecksumPacketsCarrySectorStartAndSizeInWords(Cpu cpu, Core core, char sector, uint start, uint words)
        {
            // Erase and checksum frames share size 20 and the same payload pair of start address
            // and word count; only the command word differs between them.
            AssertFrame(new ErasePacket(sector, core, cpu).BinaryFormat, core == Core.M3 ? (ushort)0xC3AA : (ushort)0x7AA3, 20, start, words);
            AssertFrame(new GetCheckSumPacket(sector, core, cpu).BinaryFormat, core == Core.M3 ? (ushort)0xC688 : (ushort)0x7886, 20, start, words);
        }

        [Theory]
        [InlineData(Core.M3, 0x0027C040u, 0x10)]
        [InlineData(Core.C28, 0xFFFFFFF8u, 0xEF)] // the sum wraps past uint.MaxValue
        public void WritePacketCarriesTheAddressThenTheSixteenBytes(Core core, uint address, int first)
        {
            // The bytes step by 0x11 and are truncated, so first 0x10 gives 0x10, 0x21 … 0x0F, and
            // first 0xEF wraps to 0x00 on the second byte.
            var data = Enumerable.Range(0, 16).Select(i => (byte)(first + i * 0x11)).ToArray();

            var frame = new WritePacket(address, data, core).BinaryFormat;

            var words = Enumerable.Range(0, 4).Select(i => Word(data, i * 4));
            // The size follows the payload: 12 bytes with none, 20 with two words, and 32 with the
            // address plus four data words.
            AssertFrame(frame, core == Core.M3 ? (ushort)0xCD21 : (ushort)0x712D, 32, new[] { address }.Concat(words).ToArray());
            // The raw data bytes sit right after the address word, at offsets 16 to 31.
            Assert.Equal(data, frame.Skip(16).Take(16));
        }

        /// <summary>
        /// 36 bytes: 0x25 0x59 0 0, command, size, checksum, then six payload words (the ones
        /// given, then zeros); the checksum is the sum of the little-endian words from byte 4 on,
        /// leaving out the checksum field.
        /// </summary>
        private static void AssertFrame(byte[] frame, ushort command, ushort size, params uint[] payload)
        {
            Assert.Equal(36, frame.Length);
            Assert.Equal(new byte[] { 0x25, 0x59, 0, 0, (byte)command, (byte)(command >> 8), (byte)size, (byte)(size >> 8) }, frame.Take(8));
            // Pads the given words with zeros up to six; more than six words would give a negative
            // array length and throw.
            var expected = payload.Concat(new uint[6 - payload.Length]).ToArray();
            Assert.Equal(expected, Enumerable.Range(0, 6).Select(i => Word(frame, 12 + 4 * i)));

            // Unchecked so the sum wraps modulo 2^32, as in the C28 write row, where address
            // 0xFFFFFFF8 alone nearly fills a uint.
            var sum = unchecked((uint)(command | size << 16) + expected.Aggregate(0u, (a, w) => a + w));
            Assert.Equal(sum, Word(frame, 8));
            // The copy has bytes 8 to 11 zeroed so the stored checksum takes no part in the sum,
            // while frame itself stays unchanged.
            var zeroed = (byte[])frame.Clone();
            Array.Clear(zeroed, 8, 4);
            Assert.Equal(sum, CommandPacket.GenerateChecksum(zeroed));
        }

        /// <summary>
        /// Reads a little-endian uint from the four bytes starting at at.
        /// </summary>
        private static uint Word(byte[] b, int at) => (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
    }
}
