using System;
using System.Security.Cryptography;
using System.Text;

namespace TalbeNia.Shared
{
    /// <summary>
    /// Decrypts record and rule files stored AES-encrypted: AES-256-CBC with PKCS7 padding, the key
    /// is the SHA-256 of the key text, and the first 16 bytes of the cipher data are the IV.
    /// </summary>
    public static class CryptoAES
    {
        /// <summary>
        /// Base64 cipher text to UTF-8 text
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(cipherText), key));
        }

        public static byte[] Decrypt(byte[] cipherData, string key)
        {
            byte[] iv = new byte[16];
            Array.Copy(cipherData, iv, iv.Length);

            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), iv))
            {
                return decryptor.TransformFinalBlock(cipherData, iv.Length, cipherData.Length - iv.Length);
            }
        }
    }
}
