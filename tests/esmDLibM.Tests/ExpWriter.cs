using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Encryption;

namespace esmDLibM.Tests
{
    /// <summary>
    /// Writes legacy .exp files (DESIGN §5): blocks, footer, footer offset; encrypted when a password is given
    /// </summary>
    public static class ExpWriter
    {
        /// <summary>
        /// Each block: its name, its column names joined by '|', then each row's values joined by '|'
        /// </summary>
        public static void Write(string path, string password, params string[][] blocks)
        {
            Stream stream = new FileStream(path, FileMode.Create);
            if (password != null)
                stream = new EncryptedStream(stream, password);
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                List<long> offsets = new List<long>();
                List<int> lengths = new List<int>();
                foreach (string[] block in blocks)
                {
                    // block[0] is the name, block[1] the columns and block[2..] the rows, so a
                    // block needs at least two entries.
                    string[] columns = block[1].Split('|');
                    // The leading bookmark column accounts for the +1. For example, "a|b" with one
                    // row gives "cols:3;bookmark,int;a,str;b,str;~;~rows:1".
                    StringBuilder text = new StringBuilder("cols:" + (columns.Length + 1) + ";bookmark,int;");
                    foreach (string column in columns)
                        text.Append(column + ",str;");
                    text.Append("~;~rows:" + (block.Length - 2));
                    for (int r = 2; r < block.Length; r++)
                        text.Append(";r:" + (r - 2) + ",\"" + block[r].Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("|", "\";\"") + "\"");
                    // UTF-16 bytes, so the stored lengths are twice the character counts.
                    byte[] data = Encoding.Unicode.GetBytes(text.ToString());
                    offsets.Add(stream.Position);
                    lengths.Add(data.Length);
                    writer.Write(data);
                }
                // The footer holds the block count, then each block's name, offset (long) and
                // length (int). The footer's own offset is the last 8 bytes.
                long footer = stream.Position;
                writer.Write(blocks.Length);
                for (int i = 0; i < blocks.Length; i++)
                {
                    writer.Write(blocks[i][0]);
                    writer.Write(offsets[i]);
                    writer.Write(lengths[i]);
                }
                writer.Write(footer);
            }
        }

        /// <summary>
        /// An anonymized value: Base64 of a 16-byte IV and the AES-CBC cipher text, key SHA-256 of the passwords
        /// </summary>
        public static string Anonymize(string value, string passwords)
        {
            using (Aes aes = Aes.Create())
            {
                // SHA-256 gives a 32-byte key, so this is AES-256. The caller joins the passwords,
                // for example "p1p2".
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(passwords));
                // Aes.Create makes a random IV, so the same value encrypts differently each time.
                // With PKCS7 padding, "WS7" gives 16 cipher bytes, 32 with the IV, and 44 Base64
                // characters.
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
                byte[] result = new byte[16 + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, 16);
                return Convert.ToBase64String(result);
            }
        }
    }
}
