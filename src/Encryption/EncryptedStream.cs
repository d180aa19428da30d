/*
 * Encrypts and decrypts by XOR with an AES keystream, so the same Transform serves both Read and
 * Write, and each byte depends only on its absolute position in the inner stream. Position, length
 * and seeking pass straight through to the inner stream. This is what allows random access: the
 * keystream block is recomputed from the current position on each call. The last computed
 * keystream block is cached in m_key, with its block number in m_keyBlock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    /// <summary>
    /// AES-256 in counter mode over another stream: the key is the SHA-256 of the UTF-8 password, the counter the
    /// 16-byte block number from the start of the stream. Same length as the inner stream, seekable where it is.
    /// </summary>
    public class EncryptedStream : Stream
    {
        private readonly Stream m_inner;
        private readonly ICryptoTransform m_aes;
        /// <summary>
        /// -1 matches no block, so the first Transform always computes a keystream block.
        /// </summary>
        private long m_keyBlock = -1;
        private readonly byte[] m_key = new byte[16];

        public EncryptedStream(Stream inner, string password)
        {
            m_inner = inner;
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty));
            // ECB without padding, applied to a single 16-byte block, is a plain block encryption;
            // it turns each counter into 16 keystream bytes.
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            m_aes = aes.CreateEncryptor();
        }

        public override bool CanRead { get { return m_inner.CanRead; } }
        public override bool CanSeek { get { return m_inner.CanSeek; } }
        public override bool CanWrite { get { return m_inner.CanWrite; } }
        public override long Length { get { return m_inner.Length; } }

        public override long Position
        {
            get { return m_inner.Position; }
            set { m_inner.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The position is taken before reading, because the read moves it.
            long position = m_inner.Position;
            int read = m_inner.Read(buffer, offset, count);
            Transform(buffer, offset, read, position);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The bytes are transformed in a copy, so the caller's buffer keeps its plaintext.
            byte[] copy = new byte[count];
            Array.Copy(buffer, offset, copy, 0, count);
            Transform(copy, 0, count, m_inner.Position);
            m_inner.Write(copy, 0, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return m_inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            m_inner.SetLength(value);
        }

        public override void Flush()
        {
            m_inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_inner.Dispose();
            base.Dispose(disposing);
        }

        private void Transform(byte[] buffer, int offset, int count, long position)
        {
            for (int i = 0; i < count; i++, position++)
            {
                // Position 37 is in block 2 and uses keystream byte 5; bytes 32 to 47 all share
                // one computed block.
                long block = position / 16;
                if (block != m_keyBlock)
                {
                    byte[] counter = new byte[16];
                    // The counter holds the block number's BitConverter bytes in its first 8 bytes
                    // and zeros in the rest.
                    BitConverter.GetBytes(block).CopyTo(counter, 0);
                    m_aes.TransformBlock(counter, 0, 16, m_key, 0);
                    m_keyBlock = block;
                }
                buffer[offset + i] ^= m_key[position % 16];
            }
        }
    }
}
