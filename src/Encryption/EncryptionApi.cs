using System;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    /// <summary>
    /// Decrypts anonymized values: Base64 of a 16-byte IV followed by the AES-256-CBC (PKCS7) cipher text
    /// of the UTF-8 text, the key being the SHA-256 of the composed passwords
    /// </summary>
    public static class EncryptionApi
    {
        private static byte[] m_anonKey;

        public static void InitializeAnonDecryption(string password)
        {
            m_anonKey = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        }

        public static string DecryptStringForAnon(string value)
        {
            byte[] data = Convert.FromBase64String(value);
            using (Aes aes = Aes.Create())
            {
                aes.Key = m_anonKey;
                byte[] text = aes.DecryptCbc(new ReadOnlySpan<byte>(data, 16, data.Length - 16), new ReadOnlySpan<byte>(data, 0, 16), PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(text);
            }
        }
    }
}
