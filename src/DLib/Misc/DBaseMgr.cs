using selmcrmi.DbConnections;

namespace DLib.Misc
{
    /// <summary>
    /// Opens DLib v1 databases
    /// </summary>
    public class DBaseMgr
    {
        /// <summary>
        /// The DLib v1 main database of the settings (LegacyFileStorage)
        /// </summary>
        public static DLib.DBase GetMainDBase()
        {
            DbConnInfo legacy = DbConnsMgr.LegacyFileStorage;
            return GetMainDBase(legacy.Path, legacy.DbName);
        }

        public static DLib.DBase GetMainDBase(string path, string name)
        {
            return new DLib.DBase(path, name);
        }
    }
}
