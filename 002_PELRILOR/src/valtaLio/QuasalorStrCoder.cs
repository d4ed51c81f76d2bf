using System;
using System.Security.Cryptography;
using System.Text;

namespace valtaLio
{
    /// <summary>
    /// Encrypts text with a key string, for appdata.dat and the DB passwords. The text is
    /// encrypted with AES under the SHA-256 hash of the key and given back as Base64 of a random
    /// IV followed by the cipher text.
    /// </summary>
    public static class QuasalorStrCoder
    {
        /// <summary>
        /// AES under the SHA-256 hash of the key string, the same for both directions.
        /// </summary>
        private static Aes CreateAes(string _key)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(_key));
            return aes;
        }

        public static string strEncryptPublic(string _text, string _key)
        {
            using (Aes aes = CreateAes(_key))
            {
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(_text), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Gives back the text that strEncryptPublic encrypted with the same key. Nothing
        /// authenticates the cipher text: a wrong key mostly throws a CryptographicException, but
        /// about one time in 256 it gives other text. Text that is not Base64 throws a
        /// FormatException, and Base64 of fewer than 16 bytes an ArgumentOutOfRangeException.
        /// </summary>
        public static string strDecryptPublic(string _text, string _key)
        {
            byte[] data = Convert.FromBase64String(_text);
            using (Aes aes = CreateAes(_key))
            {
                int ivLength = aes.BlockSize / 8;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength)));
            }
        }
    }
}
