using System.Collections.Generic;

namespace DLib.Common
{
    /// <summary>
    /// Orders encoded numbers: by length, then by the little-endian bytes from the most significant one
    /// </summary>
    public class ByteArrayComparer : IComparer<byte[]>
    {
        public virtual int Compare(byte[] first, byte[] second)
        {
            if (first == null || second == null)
                return (first == null ? 0 : 1) - (second == null ? 0 : 1);

            if (first.Length != second.Length)
                return first.Length - second.Length;

            for (int i = first.Length - 1; i >= 0; i--)
            {
                if (first[i] != second[i])
                    return first[i] - second[i];
            }
            return 0;
        }
    }

    /// <summary>
    /// Orders encoded strings by their text
    /// </summary>
    public class ByteArrayStringComparer : ByteArrayComparer
    {
        public override int Compare(byte[] first, byte[] second)
        {
            return string.CompareOrdinal(ByteConverter.ToString(first), ByteConverter.ToString(second));
        }
    }
}
