using System.Security.Cryptography;

namespace Zenvitor.Infrastructure.Api
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320); the hash is the checksum in big-endian byte order.
    /// </summary>
    public sealed class Crc32 : HashAlgorithm
    {
        /// <summary>
        /// The table is built once and shared by all instances.
        /// </summary>
        private static readonly uint[] Table = CreateTable();
        private uint _crc;

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize()
        {
            // HashAlgorithm calls this again after each finished hash, so one instance can hash
            // repeatedly.
            _crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                // The low byte of the running value, mixed with the input byte, selects the table
                // entry. The rest shifts right one byte.
                _crc = Table[(_crc ^ array[i]) & 0xFF] ^ (_crc >> 8);
            }
        }

        protected override byte[] HashFinal()
        {
            // The final inversion undoes the all-ones start value.
            uint value = ~_crc;
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint entry = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Each of the 8 steps shifts one bit out of the low end and folds in the
                    // polynomial when that bit was 1.
                    entry = (entry & 1) != 0 ? 0xEDB88320 ^ (entry >> 1) : entry >> 1;
                }
                table[i] = entry;
            }
            return table;
        }
    }
}
