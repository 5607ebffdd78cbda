// Stand-in for the members of the Google.Authenticator package that the portal calls (the package
// is not served here): RFC 6238 time-based one-time PINs (HMAC-SHA1, 30-second steps, 6 digits,
// five minutes of drift either way) and the setup code with its QR image, drawn by QRCoder. It is
// compiled into the portal as source and writes the secret with the portal's own Base32.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QRCoder;

namespace Google.Authenticator
{
    /// <summary>
    /// Computes and checks six-digit time-based PINs from the secret's UTF-8 bytes, and builds the
    /// otpauth setup code with a PNG QR image as a data URL; GenerateSetupCode here accepts a null
    /// or blank account title without complaint, where the package throws.
    /// </summary>
    public class SetupCode
    {
        public string Account { get; internal set; }
        public string ManualEntryKey { get; internal set; }
        public string QrCodeSetupImageUrl { get; internal set; }
    }

    public class TwoFactorAuthenticator
    {
        private static readonly TimeSpan Drift = TimeSpan.FromMinutes(5);
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey, bool secretIsBase32, int qrPixelsPerModule = 3)
        {
            byte[] key = secretIsBase32 ? FromBase32(accountSecretKey) : Encoding.UTF8.GetBytes(accountSecretKey);
            string secret = ADSelfServicePortal.Utility.Base32.ToBase32String(key, false);
            string uri = "otpauth://totp/" + Uri.EscapeDataString(issuer) + ":" + accountTitleNoSpaces + "?secret=" + secret + "&issuer=" + Uri.EscapeDataString(issuer);
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M))
            {
                byte[] png = new PngByteQRCode(data).GetGraphic(qrPixelsPerModule);
                return new SetupCode { Account = accountTitleNoSpaces, ManualEntryKey = secret, QrCodeSetupImageUrl = "data:image/png;base64," + Convert.ToBase64String(png) };
            }
        }

        /// <summary>The key is the secret's UTF-8 bytes.</summary>
        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
        {
            byte[] key = Encoding.UTF8.GetBytes(accountSecretKey);
            long now = Counter(DateTime.UtcNow);
            long steps = Drift.Ticks / TimeSpan.FromSeconds(30).Ticks;
            return !string.IsNullOrWhiteSpace(twoFactorCodeFromClient)
                && Enumerable.Range((int)-steps, (int)(2 * steps + 1)).Any(offset => Pin(key, now + offset) == twoFactorCodeFromClient.Trim());
        }

        public string GetCurrentPIN(string accountSecretKey) => Pin(Encoding.UTF8.GetBytes(accountSecretKey), Counter(DateTime.UtcNow));

        private static long Counter(DateTime utc) => (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30;

        private static string Pin(byte[] key, long counter)
        {
            byte[] message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian) Array.Reverse(message);
            using (var hmac = new HMACSHA1(key))
            {
                byte[] hash = hmac.ComputeHash(message);
                int offset = hash[hash.Length - 1] & 0x0f;
                int binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
                return (binary % 1000000).ToString("D6");
            }
        }

        private static byte[] FromBase32(string text)
        {
            string clean = text.TrimEnd('=').ToUpperInvariant();
            var bytes = new byte[clean.Length * 5 / 8];
            for (int bit = 0; bit < bytes.Length * 8; bit++)
            {
                // A character outside the alphabet gives -1 here, which sets every bit of its
                // five-bit group, where the package's Base32 decoding throws an ArgumentException.
                int value = Alphabet.IndexOf(clean[bit / 5]);
                if (((value >> (4 - bit % 5)) & 1) == 1) bytes[bit / 8] |= (byte)(0x80 >> (bit % 8));
            }
            return bytes;
        }
    }
}
