/*
 * Encodes a byte array as RFC 4648 Base32. It reads the input bits five at a time, most
 * significant bit first, maps each 5-bit group to one character of the alphabet, and can pad the
 * text with '=' to a multiple of eight characters.
 */
using System.Text;

namespace ADSelfServicePortal.Utility
{
    /// <summary>
    /// RFC 4648 Base32, the encoding authenticator apps take a secret key in.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string ToBase32String(byte[] data, bool addPadding)
        {
            var text = new StringBuilder();
            // Yields ceil(8n/5) characters, with missing trailing bits read as zero. For the
            // single byte 0xFF, bit 0 gives group 11111 (31, '7') and bit 5 gives 11100 (28, '4'),
            // so the text is "74", padded to "74======". An empty array gives an empty string.
            for (int bit = 0; bit < data.Length * 8; bit += 5)
            {
                int value = 0;
                for (int i = 0; i < 5; i++)
                {
                    int b = bit + i;
                    value = (value << 1) | (b < data.Length * 8 ? (data[b / 8] >> (7 - b % 8)) & 1 : 0);
                }
                text.Append(Alphabet[value]);
            }
            while (addPadding && text.Length % 8 != 0)
            {
                text.Append('=');
            }
            return text.ToString();
        }
    }
}
