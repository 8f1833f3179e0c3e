// Stand-in for West Wind's Westwind.Utilities package: Encryption, written from Westwind.Licensing's calls.
// One symmetric cipher (AES, its key the SHA256 hash of the key bytes, PKCS7 padding).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Westwind.Utilities
{
    public static class Encryption
    {
        public static string ComputeHash(string value, string algorithm, string salt, bool useBinHex = false)
        {
            return ComputeHash(value, algorithm, Encoding.UTF8.GetBytes(salt), useBinHex);
        }

        /// <summary>
        /// HMACSHA256 keyed with the salt, or MD5 of the value followed by the salt.
        /// </summary>
        public static string ComputeHash(string value, string algorithm, byte[] salt, bool useBinHex = false)
        {
            var data = Encoding.UTF8.GetBytes(value);
            HashAlgorithm hasher;
            // Only HMACSHA256 and MD5 are handled here, and any other name throws; the library's
            // ComputeHash also accepts names such as SHA256 and SHA512.
            if (algorithm == "HMACSHA256")
                hasher = new HMACSHA256(salt);
            else if (algorithm == "MD5")
            {
                hasher = MD5.Create();
                data = data.Concat(salt).ToArray();
            }
            else
                throw new ArgumentException("Unsupported hash algorithm: " + algorithm);

            using (hasher)
                return Encode(hasher.ComputeHash(data), useBinHex);
        }

        /// <summary>
        /// Encrypts the text in ECB mode, returned as BinHex or base64.
        /// </summary>
        public static string EncryptString(string text, string key, bool useBinHex = false)
        {
            var data = Transform(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(key), CipherMode.ECB, true);
            return Encode(data, useBinHex);
        }

        public static string DecryptString(string text, string key, bool useBinHex = false)
        {
            var data = useBinHex
                ? Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray()
                : Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(DecryptBytes(data, Encoding.UTF8.GetBytes(key), CipherMode.ECB));
        }

        public static byte[] DecryptBytes(byte[] data, byte[] key, CipherMode mode)
        {
            return Transform(data, key, mode, false);
        }

        private static byte[] Transform(byte[] data, byte[] key, CipherMode mode, bool encrypt)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(key);
                aes.Mode = mode;
                aes.Padding = PaddingMode.PKCS7;
                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static string Encode(byte[] data, bool useBinHex)
        {
            return useBinHex ? StringUtils.BinaryToBinHex(data) : Convert.ToBase64String(data);
        }
    }
}
