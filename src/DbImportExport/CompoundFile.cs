using System.IO;
using System.Text;

namespace DbImportExport
{
    /// <summary>
    /// A compound file read from a stream: blocks, then the footer (Int32 count, each block: string name,
    /// Int64 offset, Int32 length), then the footer's Int64 offset as the last 8 bytes
    /// </summary>
    public class CompoundFile : ICompoundFile
    {
        private readonly BinaryReader m_reader;

        public CompoundFile(Stream stream)
        {
            m_reader = new BinaryReader(stream, Encoding.UTF8);
            Footer = new CFFooter();

            stream.Seek(-8, SeekOrigin.End);
            stream.Seek(m_reader.ReadInt64(), SeekOrigin.Begin);
            int count = m_reader.ReadInt32();
            for (int i = 0; i < count; i++)
                Footer.BlocksInfos.Add(new CFDataBlockInfo { Name = m_reader.ReadString(), Offset = m_reader.ReadInt64(), Length = m_reader.ReadInt32() });
        }

        public CFFooter Footer { get; private set; }

        public CFDataBlock ReadDataBlock(int index)
        {
            CFDataBlockInfo info = Footer.BlocksInfos[index];
            m_reader.BaseStream.Seek(info.Offset, SeekOrigin.Begin);
            return new CFDataBlock { Data = m_reader.ReadBytes(info.Length) };
        }

        public void CloseFile()
        {
            m_reader.Dispose();
        }
    }
}
