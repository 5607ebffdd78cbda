/*
 * Converts a string to Base64 ciphertext and back, using Rijndael in CBC mode with a 24-byte key
 * that PasswordDeriveBytes derives from a passphrase, salt and hash algorithm name fetched through
 * LookupString, plus an IV fetched the same way. Encrypt and Decrypt repeat the same parameter
 * setup, so Decrypt can read Encrypt's output only while both use the same ids, iteration count
 * and key size. Every encoding, crypto and stream step goes through a small internal helper that
 * takes object arguments, casts them to the library type and forwards a single call.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System;

namespace LDAPAuth.Helper
{
    public static class SecurePassword
    {
        /// <summary>
        /// Returns the Base64 ciphertext. With the default PKCS7 padding and a 16-byte block, a
        /// 5-byte input gives 16 cipher bytes, which is 24 Base64 characters, and a 16-byte input
        /// gives 32 bytes. An empty string still gives one padding block. A null input throws when
        /// GetBytes encodes it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string Encrypt(string plainText)
        {
            // These four lookups must match the ones in Decrypt id for id; changing any one makes
            // existing ciphertext unreadable.
            string passPhrase = (string)LookupString(21448);
            string saltValue = (string)LookupString(21464);
            string hashAlgorithm = (string)LookupString(21480);
            int passwordIterations = 3;
            string initVector = (string)LookupString(21492);
            // 192 bits / 8 = 24 key bytes, a valid Rijndael key length.
            int keySize = 192;

            byte[] plainTextBytes = (byte[])GetBytes(GetUtf8Encoding(), plainText);
            // The salt and IV are encoded as ASCII while the plaintext is UTF-8, and Decrypt
            // mirrors this. The IV's byte count must equal the 16-byte block size, or
            // CreateEncryptor throws.
            byte[] saltValueBytes = (byte[])GetBytes(GetAsciiEncoding(), saltValue);
            byte[] initVectorBytes = (byte[])GetBytes(GetAsciiEncoding(), initVector);

            // A new PasswordDeriveBytes is made on each call because successive GetBytes calls on
            // one instance return further bytes; reusing one would give a key different from the
            // one Decrypt derives.
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            byte[] keyBytes = (byte[])DeriveKey(password, keySize / 8);

            RijndaelManaged symmetricKey = new RijndaelManaged();
            SetMode(symmetricKey, CipherMode.CBC);

            ICryptoTransform encryptor = (ICryptoTransform)CreateEncryptor(symmetricKey, keyBytes, initVectorBytes);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            WriteToStream(cryptoStream, plainTextBytes, 0, plainTextBytes.Length);
            // Writes the padded last block; reading the memory stream before this would lose it.
            FlushFinalBlock(cryptoStream);
            // The bytes are copied out before either stream is closed.
            var cipherTextBytes = (byte[])ToArray(memoryStream);
            CloseStream(memoryStream);
            CloseStream(cryptoStream);
            var cipherText = (string)ToBase64(cipherTextBytes);
            return cipherText;
        }

        /// <summary>
        /// Reverses Encrypt. Malformed Base64 throws FormatException in FromBase64, and a wrong key
        /// or altered ciphertext can throw CryptographicException during the read.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string Decrypt(string cipherText)
        {
            string passPhrase = (string)LookupString(21448);
            string saltValue = (string)LookupString(21464);
            string hashAlgorithm = (string)LookupString(21480);
            int passwordIterations = 3;
            string initVector = (string)LookupString(21492);

            int decryptedByteCount;
            int keySize = 192;

            byte[] cipherTextBytes = (byte[])FromBase64(cipherText);
            byte[] initVectorBytes = (byte[])GetBytes(GetAsciiEncoding(), initVector);
            byte[] saltValueBytes = (byte[])GetBytes(GetAsciiEncoding(), saltValue);

            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            byte[] keyBytes = (byte[])DeriveKey(password, keySize / 8);

            RijndaelManaged symmetricKey = new RijndaelManaged();
            SetMode(symmetricKey, CipherMode.CBC);
            ICryptoTransform decryptor = (ICryptoTransform)CreateDecryptor(symmetricKey, keyBytes, initVectorBytes);
            var plainText = "";

            MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Ciphertext is never shorter than the plaintext it holds, because padding only adds
            // bytes, so this buffer is large enough; for example, 32 cipher bytes hold at most 31
            // plaintext bytes.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            // The returned count excludes the padding and the unused tail of the buffer, and it
            // limits the string decoded below.
            decryptedByteCount = ReadFromStream(cryptoStream, plainTextBytes, 0, plainTextBytes.Length);
            CloseStream(memoryStream);
            CloseStream(cryptoStream);
            plainText = (string)GetString(GetUtf8Encoding(), plainTextBytes, 0, decryptedByteCount);
            return plainText;
        }

        /// <summary>
        /// Passes the id through unchanged. Callers here cast the result to string, so a non-string
        /// result throws InvalidCastException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object LookupString(int id)
        {
            return MZ81hTjVtkrSv8gpH1.TK0vAXbIJPkcP1MGpZ.K4QLMFOiCo(id);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetAsciiEncoding()
        {
            return System.Text.Encoding.ASCII;
        }

        /// <summary>
        /// Casts both arguments and encodes. A wrong argument type throws InvalidCastException, and
        /// Encoding.GetBytes rejects a null string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetBytes(object encoding, object text)
        {
            return ((System.Text.Encoding)encoding).GetBytes((string)text);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetUtf8Encoding()
        {
            return System.Text.Encoding.UTF8;
        }

        /// <summary>
        /// Each call advances the DeriveBytes instance, so the callers here call it once per fresh
        /// instance.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object DeriveKey(object deriveBytes, int byteCount)
        {
            return ((System.Security.Cryptography.DeriveBytes)deriveBytes).GetBytes(byteCount);
        }

        /// <summary>
        /// Must run before CreateEncryptor or CreateDecryptor, since the transform takes the mode
        /// in effect when it is created.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetMode(object algorithm, System.Security.Cryptography.CipherMode mode)
        {
            ((System.Security.Cryptography.SymmetricAlgorithm)algorithm).Mode = mode;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object CreateEncryptor(object algorithm, object key, object iv)
        {
            return ((System.Security.Cryptography.SymmetricAlgorithm)algorithm).CreateEncryptor((byte[])key, (byte[])iv);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void WriteToStream(object stream, object buffer, int offset, int count)
        {
            ((System.IO.Stream)stream).Write((byte[])buffer, offset, count);
        }

        /// <summary>
        /// May be called only once per CryptoStream; a second call throws NotSupportedException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void FlushFinalBlock(object cryptoStream)
        {
            ((System.Security.Cryptography.CryptoStream)cryptoStream).FlushFinalBlock();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ToArray(object memoryStream)
        {
            return ((System.IO.MemoryStream)memoryStream).ToArray();
        }

        /// <summary>
        /// Encrypt and Decrypt close the memory stream before the crypto stream. In Encrypt this
        /// relies on FlushFinalBlock having already written all output.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void CloseStream(object stream)
        {
            ((System.IO.Stream)stream).Close();
        }

        /// <summary>
        /// The output length is 4 * ceil(n / 3) characters, so 16 bytes give 24 and 32 bytes give
        /// 44.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ToBase64(object bytes)
        {
            return System.Convert.ToBase64String((byte[])bytes);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object FromBase64(object text)
        {
            return System.Convert.FromBase64String((string)text);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object CreateDecryptor(object algorithm, object key, object iv)
        {
            return ((System.Security.Cryptography.SymmetricAlgorithm)algorithm).CreateDecryptor((byte[])key, (byte[])iv);
        }

        /// <summary>
        /// Returns how many bytes were placed in the buffer, which can be fewer than count; Decrypt
        /// takes that number as the plaintext length.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int ReadFromStream(object stream, object buffer, int offset, int count)
        {
            return ((System.IO.Stream)stream).Read((byte[])buffer, offset, count);
        }

        /// <summary>
        /// Decodes only the bytes from index to index + count - 1, so the zero bytes left after the
        /// decrypted data never reach the string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetString(object encoding, object bytes, int index, int count)
        {
            return ((System.Text.Encoding)encoding).GetString((byte[])bytes, index, count);
        }
    }
}
