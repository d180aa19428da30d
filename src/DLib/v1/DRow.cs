using System.Collections.Generic;

namespace DLib
{
    /// <summary>
    /// A row of a DLib v1 table: the values of its columns and its dynamic values by column number
    /// </summary>
    public class DRow
    {
        private List<byte[]> m_values = new List<byte[]>();
        private Dictionary<short, byte[]> m_dynValues = new Dictionary<short, byte[]>();

        public List<byte[]> Values
        {
            get { return m_values; }
        }

        public Dictionary<short, byte[]> DynValues
        {
            get { return m_dynValues; }
        }
    }
}
