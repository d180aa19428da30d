using System;
using System.Collections.Generic;

namespace DbImportExport
{
    public interface ICompoundFile
    {
        CFFooter Footer { get; }
        CFDataBlock ReadDataBlock(int index);
        void CloseFile();
    }

    public class CFFooter
    {
        public List<CFDataBlockInfo> BlocksInfos { get; } = new List<CFDataBlockInfo>();
    }

    public class CFDataBlockInfo
    {
        public string Name { get; set; }
    }

    public class CFDataBlock
    {
        public byte[] Data { get; set; }
    }

    public static class CFUtils
    {
        public enum CFAccessMode { READ_ONLY }

        public static ICompoundFile OpenFile(string path, CFAccessMode mode, string password) { throw new NotImplementedException("issue 7"); }
    }
}
