/*
 * Holds one 16-byte section and its start address. At construction it is marked empty when all 16
 * bytes are 0xFF, and its checksum is the sum of its four 32-bit words.
 */
using System;

namespace Ixbelio.DevicesAsync
{
    public class SectionData
    {
        public const int SectionSize = 16;

        private bool _empty;
        private byte[] _data;
        public uint Address { get; private set; }

        public SectionData(byte[] data, uint startAddress)
        {
            Address = startAddress;
            // The caller's array is kept, not copied, and must hold at least 16 bytes or the
            // emptiness scan throws IndexOutOfRangeException.
            _data = data;
            IsEmpty();
        }

        public byte[] Data
        {
            get
            {
                return _data;
            }
        }

        public bool Empty
        {
            get
            {
                return _empty;
            }
        }

        private void IsEmpty()
        {
            _empty = true;
            for (int i = 0; i < SectionData.SectionSize; ++i)
            {
                if (_data[i] != 0xFF)
                {
                    _empty = false;
                    return;
                }
            }
        }

        public uint GetCheckSum()
        {
            var sum = 0u;

            for (int i = 0; i < SectionSize; i += 4)
            {
                sum += BitConverter.ToUInt32(this.Data, i);
            }

            return sum;
        }
    }
}
