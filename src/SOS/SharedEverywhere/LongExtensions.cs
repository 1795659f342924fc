using System.Globalization;

namespace SOS.SharedEverywhere
{
    public static class LongExtensions
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// The number of bytes in that many megabytes.
        /// </summary>
        public static long MB(this long megabytes)
        {
            return megabytes * 1024 * 1024;
        }

        public static string ToSizeString(this long bytes)
        {
            return bytes.ToSizeString(2);
        }

        /// <summary>
        /// The size in the largest unit that keeps the number at or above one, e.g. "1.5 MB".
        /// </summary>
        public static string ToSizeString(this long bytes, int decimals)
        {
            double value = bytes;
            var unit = 0;
            while (System.Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return System.Math.Round(value, decimals).ToString(CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}

namespace SOS.SharedEverywhere
{
    public static class IntExtensions
    {
        public static long KB(this int kilobytes)
        {
            return kilobytes * 1024L;
        }

        public static long MB(this int megabytes)
        {
            return megabytes * 1024L * 1024;
        }

        public static long GB(this int gigabytes)
        {
            return gigabytes * 1024L * 1024 * 1024;
        }
    }
}
