/*
 * Wraps AES with a key and IV supplied at construction. Encrypt writes the text through a
 * CryptoStream and returns Base64, and Decrypt reverses it. GetKey and GetIv turn a string into
 * key or IV bytes by right-padding it with '-' to 32 or 16 characters, so the same string always
 * gives the same bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ReworkPro
{
    public class Cryptor
    {
        private readonly byte[] encryptionKey;
        private readonly byte[] iv;

        public Cryptor(byte[] encryptionKey, byte[] iv)
        {
            this.encryptionKey = encryptionKey;
            this.iv = iv;
        }

        public string Encrypt(string plaintext)
        {
            using (Aes aes = Aes.Create())
            {
                ICryptoTransform encryptor = aes.CreateEncryptor(this.encryptionKey, this.iv);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // The writer must be disposed before ms.ToArray, because disposing it
                        // flushes and closes the CryptoStream, which writes the final padded
                        // block.
                        using (StreamWriter sw = new StreamWriter(cs))
                            sw.Write(plaintext);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public string Decrypt(string cyphertext)
        {
            byte[] ciphertextBytes = Convert.FromBase64String(cyphertext);

            using (Aes aes = Aes.Create())
            {
                ICryptoTransform decryptor = aes.CreateDecryptor(this.encryptionKey, this.iv);

                using (MemoryStream ms = new MemoryStream(ciphertextBytes))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                            return sr.ReadToEnd();
                    }
                }
            }
        }

        public static byte[] GetKey(string key)
        {
            // PadRight never truncates, so the string must be 32 characters or fewer to give a
            // 32-byte AES key; a 10-character string gains 22 dashes.
            return Encoding.ASCII.GetBytes(key.PadRight(32, '-'));
        }

        public static byte[] GetIv(string key)
        {
            // Likewise an AES IV needs exactly 16 bytes, so the string must be 16 characters or
            // fewer.
            return Encoding.ASCII.GetBytes(key.PadRight(16, '-'));
        }
    }
}
