/*
 * Keeps one DBase per database folder, keyed by the folder's full path, so repeated opens of the
 * same path and name return the same instance. The main database is built from the
 * DbConnsMgr.MainFileStorage settings, and its tables are reached through GetMainDBaseTable.
 * Close, delete and rename all drop the cache entry before touching the folder, so a later open
 * builds a fresh DBase. Rotation totals the size of the main folder's files and renames the folder
 * with a timestamp; the next GetMainDBase then opens a new database under the original name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DLib.v2;
using selmcrmi.DbConnections;

namespace DLibConnector
{
    /// <summary>
    /// Opens DLib v2 databases, one open instance per database in the process
    /// </summary>
    public static class DLibAPI
    {
        /// <summary>
        /// Filled by OpenDBase and emptied one entry at a time by CloseDBase.
        /// </summary>
        private static readonly Dictionary<string, DBase> m_open = new Dictionary<string, DBase>();

        public static DBase GetMainDBase()
        {
            DbConnInfo main = DbConnsMgr.MainFileStorage;
            return OpenDBase(new DConnectionInfo(main.Path, main.DbName, main.EncryptDb, main.EncryptionPassword));
        }

        public static DTable GetMainDBaseTable(string table)
        {
            return GetMainDBase().GetTable(table);
        }

        public static DBase OpenDBase(DConnectionInfo info)
        {
            string key = Key(info.Path, info.Name);
            DBase db;
            if (!m_open.TryGetValue(key, out db))
            {
                db = new DBase(info);
                m_open[key] = db;
            }
            return db;
        }

        public static bool ExistsDBase(string path, string name)
        {
            return DBUtils.DoesDbExists(path, name);
        }

        public static void CloseDBase(string path, string name)
        {
            m_open.Remove(Key(path, name));
        }

        public static void DeleteDBase(string path, string name)
        {
            CloseDBase(path, name);
            Directory.Delete(Path.Combine(path, name), true);
        }

        public static void RenameDBase(string path, string oldName, string newName)
        {
            CloseDBase(path, oldName);
            // The target name is closed too, so a cached instance for the new name is not handed
            // out for the moved folder.
            CloseDBase(path, newName);
            Directory.Move(Path.Combine(path, oldName), Path.Combine(path, newName));
        }

        public static List<DColInfo> GetListDColInfo(List<string> columns)
        {
            return GetMainDBaseTable("events").Info.Columns.FindAll(c => columns.Contains(c.Name));
        }

        public static bool ShouldRotateMainDBase()
        {
            DbConnInfo main = DbConnsMgr.MainFileStorage;
            DirectoryInfo folder = new DirectoryInfo(Path.Combine(main.Path, main.DbName));
            if (main.RotateSizeMB <= 0 || !folder.Exists)
            {
                return false;
            }
            long size = 0;
            foreach (FileInfo file in folder.GetFiles("*", SearchOption.AllDirectories))
            {
                size += file.Length;
            }
            // The long literals keep the product in long arithmetic. A RotateSizeMB of 100 gives
            // 104857600 bytes, and only a total above that triggers rotation.
            return size > main.RotateSizeMB * 1024L * 1024L;
        }

        public static void RotateMainDBase()
        {
            DbConnInfo main = DbConnsMgr.MainFileStorage;
            RenameDBase(main.Path, main.DbName, main.DbName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        }

        private static string Key(string path, string name)
        {
            // The full path makes "data" and "./data" with the same name resolve to one key.
            return Path.GetFullPath(Path.Combine(path, name));
        }
    }
}
