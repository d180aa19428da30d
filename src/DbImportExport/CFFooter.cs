using System.Collections.Generic;

namespace DbImportExport
{
    /// <summary>
    /// The footer of a compound file: the blocks in file order
    /// </summary>
    public class CFFooter
    {
        public CFFooter()
        {
            BlocksInfos = new List<CFDataBlockInfo>();
        }

        public List<CFDataBlockInfo> BlocksInfos { get; private set; }
    }
}
