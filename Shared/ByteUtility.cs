using System;

namespace TalbeNia.Shared
{
    public static class ByteUtility
    {
        /// <summary>
        /// Hex text, with or without spaces, to bytes. Example: "32 0A" and "320A" give 0x32 0x0A.
        /// </summary>
        public static byte[] ConvertToByte(string hex)
        {
            hex = hex.Replace(" ", "");
            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// copy of the first bytes
        /// </summary>
        public static byte[] SubBytes(byte[] data, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(data, bytes, length);
            return bytes;
        }

        public static string ToString(byte[] data, int length, string separator)
        {
            string[] texts = new string[length];

            for (int i = 0; i < length; i++)
            {
                texts[i] = data[i].ToString("X2");
            }

            return string.Join(separator, texts);
        }
    }
}
