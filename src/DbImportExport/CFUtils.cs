using System.IO;
using Encryption;

namespace DbImportExport
{
    /// <summary>
    /// Opens compound files
    /// </summary>
    public static class CFUtils
    {
        public enum CFAccessMode { READ_ONLY }

        /// <summary>
        /// Opens a compound file and reads its footer; with a password the whole file is encrypted
        /// </summary>
        public static ICompoundFile OpenFile(string path, CFAccessMode mode, string password)
        {
            Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            // An empty password counts as none, and the file is read as is.
            if (!string.IsNullOrEmpty(password))
                stream = new EncryptedStream(stream, password);
            // On success the stream is not disposed here but goes to the compound file. It is
            // disposed only when the constructor throws.
            try
            {
                return new CompoundFile(stream);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }
}
