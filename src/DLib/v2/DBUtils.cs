/*
 * Keeps a database's encryption state in a key=value info file beside its tables and turns whole
 * table files from one password to another. A database counts as encrypted exactly when its info
 * file has a "check" line, the Base64 of a fixed text encrypted with the password. IsPasswordOK
 * compares a freshly made check with the stored one. Rewrite first checks the old password, then
 * re-encodes each .data and .index file, and writes the info file last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Encryption;

namespace DLib.v2
{
    /// <summary>
    /// Database-level operations. The info file holds whether the database is encrypted and a check value
    /// (a known text encrypted with the password) that tells a wrong password.
    /// </summary>
    public static class DBUtils
    {
        private const string InfoFileName = "dlib.info";
        private const string CheckText = "DLib v2 password check";

        public static bool DoesDbExists(string path, string name)
        {
            return File.Exists(InfoFile(path, name));
        }

        public static bool IsDbEncrypted(string path, string name)
        {
            // A database whose info file is absent reads as not encrypted; the existence test also
            // keeps ReadInfo from being called on a missing file.
            return DoesDbExists(path, name) && ReadInfo(path, name).ContainsKey("check");
        }

        public static bool IsPasswordOK(string path, string name, string password)
        {
            string check;
            // With no "check" line any password passes, null included; otherwise a null password
            // is checked as the empty string. Reading the info file throws when it does not exist.
            return !ReadInfo(path, name).TryGetValue("check", out check) || check == MakeCheck(password ?? string.Empty);
        }

        public static bool EncryptDatabase(string path, string name, string password)
        {
            return Rewrite(path, name, null, password);
        }

        public static bool DecryptDatabase(string path, string name, string password)
        {
            return Rewrite(path, name, password, null);
        }

        internal static void Create(string path, string name, string password)
        {
            // The new tables start as empty data and index files, so they read the same with or
            // without a password.
            string dataPath = Path.Combine(path, name);
            Directory.CreateDirectory(dataPath);
            DTable.Create(dataPath, "events");
            DTable.Create(dataPath, "descriptions");
            WriteInfo(path, name, password);
        }

        /// <summary>
        /// Rewrites the table files of a database from one password (or none) to another (or none); false when
        /// the database is not encrypted with the old password
        /// </summary>
        private static bool Rewrite(string path, string name, string oldPassword, string newPassword)
        {
            // Whether an old password is given must match whether the database is encrypted. For
            // example, EncryptDatabase on an already encrypted database has oldPassword null but
            // IsDbEncrypted true, so it returns false without touching a file.
            if (IsDbEncrypted(path, name) != (oldPassword != null) || !IsPasswordOK(path, name, oldPassword))
                return false;
            DLibConnector.DLibAPI.CloseDBase(path, name);
            string dataPath = Path.Combine(path, name);
            foreach (string file in Directory.GetFiles(dataPath, "*.data").Concat(Directory.GetFiles(dataPath, "*.index")))
            {
                byte[] content;
                // Each file is read whole into memory first, because the FileMode.Create below
                // truncates the same path before writing.
                using (Stream input = Wrap(new FileStream(file, FileMode.Open, FileAccess.Read), oldPassword))
                using (MemoryStream memory = new MemoryStream())
                {
                    input.CopyTo(memory);
                    content = memory.ToArray();
                }
                using (Stream output = Wrap(new FileStream(file, FileMode.Create, FileAccess.ReadWrite), newPassword))
                {
                    output.Write(content, 0, content.Length);
                }
            }
            // The info file is written only after every table file is rewritten, so its check
            // matches the new password; a null or empty new password writes no check line, and the
            // database then reads as not encrypted.
            WriteInfo(path, name, newPassword);
            return true;
        }

        private static Stream Wrap(Stream stream, string password)
        {
            // A null or empty password leaves the stream unwrapped, so an empty password is the
            // same as no encryption.
            return string.IsNullOrEmpty(password) ? stream : new EncryptedStream(stream, password);
        }

        private static string InfoFile(string path, string name)
        {
            return Path.Combine(path, name, InfoFileName);
        }

        private static void WriteInfo(string path, string name, string password)
        {
            List<string> lines = new List<string> { "version=2" };
            if (!string.IsNullOrEmpty(password))
                lines.Add("check=" + MakeCheck(password));
            File.WriteAllLines(InfoFile(path, name), lines);
        }

        private static Dictionary<string, string> ReadInfo(string path, string name)
        {
            // Each line is split at its first '=': "check=ab==" gives the key "check" and the
            // value "ab==". Lines without '=' are skipped, and a repeated key makes ToDictionary
            // throw.
            return File.ReadAllLines(InfoFile(path, name)).Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        private static string MakeCheck(string password)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] text = Encoding.UTF8.GetBytes(CheckText);
                // The check is the Base64 of what EncryptedStream has written into the memory
                // stream when ToArray is called.
                new EncryptedStream(memory, password).Write(text, 0, text.Length);
                return Convert.ToBase64String(memory.ToArray());
            }
        }
    }
}
