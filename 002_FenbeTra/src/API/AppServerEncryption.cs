/*
 * Encrypts and decrypts strings with AES under a key stretched from a shared secret by
 * PBKDF2-SHA256. Each encryption picks a fresh salt and IV and writes them before the cipher text.
 * Decryption reads both back from the same offsets and derives the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTra.API
{
    /// <summary>
    /// AES (CBC, PKCS7) text encryption with a key derived from a pass phrase (PBKDF2-SHA256, random salt).
    /// The result is Base64 of salt + IV + cipher text.
    /// </summary>
    public static class AppServerEncryption
    {
        /// <summary>
        /// The salt takes the first 16 bytes of the output.
        /// </summary>
        private const int SaltSize = 16;
        /// <summary>
        /// A 32-byte key selects AES-256.
        /// </summary>
        private const int KeySize = 32;
        /// <summary>
        /// Both encryption and decryption pay these iterations on every call.
        /// </summary>
        private const int Iterations = 100000;

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            // An empty text is allowed and encrypts to a single padding block.
            if (plainText == null)
                throw new ArgumentNullException("plainText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            // A new salt per call gives the same text and secret a different result each time.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(sharedSecret, salt);
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    // The layout is salt at bytes 0-15, IV at 16-31, then cipher text;
                    // DecryptStringAES depends on this order.
                    output.Write(salt, 0, salt.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the final padded block, so the output is
                    // read only after this block closes.
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(data, 0, data.Length);
                    }
                    // For example, a 5-byte text pads to one 16-byte block: 16 + 16 + 16 = 48
                    // bytes, which is 64 Base64 characters.
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Throws on text that is not Base64, is too short, or was encrypted with another pass phrase.
        /// </summary>
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            byte[] data = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                // The 128-bit AES block gives a 16-byte IV.
                int ivSize = aes.BlockSize / 8;
                // Anything under 32 bytes cannot hold the salt and IV.
                if (data.Length < SaltSize + ivSize)
                    throw new CryptographicException("Cipher text is too short.");

                byte[] salt = new byte[SaltSize];
                byte[] iv = new byte[ivSize];
                Buffer.BlockCopy(data, 0, salt, 0, SaltSize);
                Buffer.BlockCopy(data, SaltSize, iv, 0, ivSize);
                aes.Key = DeriveKey(sharedSecret, salt);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    // The cipher text starts after the salt and IV; a wrong secret usually shows
                    // up here as a padding error.
                    byte[] plain = decryptor.TransformFinalBlock(data, SaltSize + ivSize, data.Length - SaltSize - ivSize);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static byte[] DeriveKey(string sharedSecret, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(sharedSecret, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        }
    }
}
