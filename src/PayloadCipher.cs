/*
 * Decrypts data in place and returns the same array; key needs at least three bytes. The keystream
 * comes from a linear congruential generator seeded from key bytes 0 and 2 plus a byte derived
 * from the length, and each step yields 16 bits that serve two data bytes. Each output byte also
 * depends on key byte 1 and the previous input byte.
 */
using System;

internal static class PayloadCipher
{
    public static Byte[] Decrypt(Byte[] key, Byte[] data)
    {
        Byte l1 = key[1];
        var l3 = data.Length;
        var l2 = (Byte)((l3 + 11) ^ (l1 + 7));
        var num = key[0] | (((UInt32)key[2]) << 8);

        num += ((UInt32)l2) << 3;

        UInt16 num2 = 0;

        for (var j = 0; j < l3; ++j)
        {
            if ((j & 1) == 0)
            {
                num = 214013u * num + 2531011u;
                num2 = (UInt16)(num >> 16);
            }

            Byte num3 = (Byte)num2;
            num2 = (UInt16)(num2 >> 8);
            var num4 = data[j];
            data[j] = (Byte)((num4 ^ l1 ^ (Byte)(l2 + 3)) ^ num3);
            // Feedback uses the byte as it was read, before being overwritten, so the chain runs
            // over the encrypted input.
            l2 = num4;
        }

        return data;
    }
}
