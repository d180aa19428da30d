using System.IO;

namespace DLib
{
    /// <summary>
    /// A DLib v1 database (read only): the folder &lt;path&gt;/&lt;name&gt; with one &lt;table&gt;.tbl file per table
    /// </summary>
    public class DBase
    {
        private string m_folder;

        public DBase(string path, string name)
        {
            m_folder = Path.Combine(path, name);
        }

        /// <summary>
        /// Reads a table; a table with no file is empty
        /// </summary>
        public DTable GetTable(string name)
        {
            return new DTable(Path.Combine(m_folder, name + ".tbl"));
        }

        /// <summary>
        /// Nothing stays open: each table is read whole by GetTable
        /// </summary>
        public void ShutDown()
        {
        }
    }
}
