/*
 * Opens a v2 database folder, creating it first when missing, then checks the password of an
 * encrypted one and builds a DTable for the .schema files found there. Tables are looked up by
 * name without regard to case, and OpenFile gives the tables their file streams, adding the
 * encryption wrapper when the database is encrypted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Encryption;

namespace DLib.v2
{
    /// <summary>
    /// A DLib v2 database: the folder &lt;path&gt;/&lt;name&gt; holding its info file and its tables.
    /// Opening a missing one creates it, encrypted when a password is given.
    /// </summary>
    public class DBase
    {
        private readonly Dictionary<string, DTable> m_tables = new Dictionary<string, DTable>(StringComparer.OrdinalIgnoreCase);
        private readonly string m_password;

        internal DBase(DConnectionInfo info)
        {
            Path = info.Path;
            Name = info.Name;
            // System.IO.Path is spelled out because Path inside this class means the property.
            DataPath = System.IO.Path.Combine(info.Path, info.Name);

            if (!DBUtils.DoesDbExists(Path, Name))
                DBUtils.Create(Path, Name, info.Encrypted ? info.Password : null);

            // The stored database decides this, so an existing database's state wins over
            // info.Encrypted.
            Encrypted = DBUtils.IsDbEncrypted(Path, Name);
            m_password = info.Password;
            if (Encrypted && !DBUtils.IsPasswordOK(Path, Name, m_password))
                throw new Exception("Database at \"" + Path + "\" with name \"" + Name + "\" is encrypted and the password is incorrect.");

            // A file "Events.schema" registers table "Events"; names that differ only in case keep
            // the last one found.
            foreach (string schema in Directory.GetFiles(DataPath, "*.schema"))
            {
                string table = System.IO.Path.GetFileNameWithoutExtension(schema);
                m_tables[table] = new DTable(this, table);
            }
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
        public string DataPath { get; private set; }
        public bool Encrypted { get; private set; }

        public DTable GetTable(string name)
        {
            DTable table;
            return m_tables.TryGetValue(name, out table) ? table : null;
        }

        public bool HasTable(string name)
        {
            return m_tables.ContainsKey(name);
        }

        public void ShutDown()
        {
            DLibConnector.DLibAPI.CloseDBase(Path, Name);
        }

        /// <summary>
        /// Opens a file of the database, through the database's encryption when it has one
        /// </summary>
        internal Stream OpenFile(string file, bool write)
        {
            // Reading uses FileMode.Open, so a missing file throws, while writing creates it;
            // FileShare.ReadWrite lets other handles use the file at the same time.
            Stream stream = new FileStream(file, write ? FileMode.OpenOrCreate : FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
            return Encrypted ? new EncryptedStream(stream, m_password) : stream;
        }
    }
}
