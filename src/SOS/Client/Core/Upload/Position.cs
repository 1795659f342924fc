using System.Globalization;

namespace SOS.Client.Core.Upload
{
    /// <summary>
    /// How much of an upload the server holds, and the CRC-32 of those bytes.
    /// </summary>
    public struct Position
    {
        public long length;

        public string crc32;

        public Position(long length, string crc32)
        {
            this.length = length;
            this.crc32 = crc32;
        }
    }

    /// <summary>
    /// The CRC-32 of zip (polynomial 0xEDB88320), continued over successive buffers.
    /// </summary>
    public class CRC32
    {
        private static readonly uint[] Table = BuildTable();
        private uint crc;

        public CRC32()
        {
        }

        /// <summary>
        /// Continues from the CRC of earlier bytes.
        /// </summary>
        public CRC32(uint crc)
        {
            this.crc = crc;
        }

        public uint Crc
        {
            get { return crc; }
        }

        /// <summary>
        /// The CRC as eight upper-case hex digits, the form the upload server answers with.
        /// </summary>
        public string CrcStr
        {
            get { return crc.ToString("X8", CultureInfo.InvariantCulture); }
        }

        public void ContinueCrc(byte[] buffer, int count)
        {
            var value = ~crc;
            for (var i = 0; i < count; i++)
                value = Table[(value ^ buffer[i]) & 0xFF] ^ (value >> 8);
            crc = ~value;
        }

        public static string Calc(byte[] data)
        {
            var crc = new CRC32();
            crc.ContinueCrc(data, data.Length);
            return crc.CrcStr;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var value = i;
                for (var bit = 0; bit < 8; bit++)
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                table[i] = value;
            }
            return table;
        }
    }
}
