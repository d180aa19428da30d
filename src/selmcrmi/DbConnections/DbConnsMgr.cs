/*
 * Hands out the four connection settings held in Config.Settings. The two file storages come back
 * as new DbConnInfo objects whose Path is resolved through Config.FullPath, leaving the stored
 * settings untouched. The two database connections are returned exactly as Config.Settings gives
 * them.
 */
namespace selmcrmi.DbConnections
{
    public static class DbConnsMgr
    {
        public static DbConnInfo MainFileStorage
        {
            get { return WithFullPath(Config.Settings.MainFileStorage); }
        }

        public static DbConnInfo LegacyFileStorage
        {
            get { return WithFullPath(Config.Settings.LegacyFileStorage); }
        }

        public static DbConnInfo MainDatabaseConnection
        {
            get { return Config.Settings.MainDatabaseConnection; }
        }

        public static DbConnInfo BackupDatabaseConnection
        {
            get { return Config.Settings.BackupDatabaseConnection; }
        }

        /// <summary>
        /// The name the database of the given setting is stored under
        /// </summary>
        public static string GetDbName(string dbName)
        {
            // Returns the given name unchanged, so callers get exactly the DbName from the
            // settings.
            return dbName;
        }

        /// <summary>
        /// Copies only the file-storage fields. Server, UseWinAuth, UserName and Password stay at
        /// their defaults in the result. A null setting makes this throw NullReferenceException.
        /// </summary>
        private static DbConnInfo WithFullPath(DbConnInfo info)
        {
            return new DbConnInfo
            {
                Path = Config.FullPath(info.Path),
                DbName = info.DbName,
                EncryptDb = info.EncryptDb,
                EncryptionPassword = info.EncryptionPassword,
                RotateSizeMB = info.RotateSizeMB
            };
        }
    }
}
