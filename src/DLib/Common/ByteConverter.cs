/*
 * Converts between values and the byte arrays DLib stores. Each ToByteArray overload encodes one
 * type and the matching To method decodes it, while ToObject picks the decoder from a TypeCode so
 * typed columns can be read generically. Null strings and null arrays pass through as null.
 */
using System;
using System.Text;

namespace DLib.Common
{
    /// <summary>
    /// Encodes values as DLib stores them: numbers little-endian, DateTime as its Ticks, strings UTF-16LE
    /// </summary>
    public static class ByteConverter
    {
        public static byte[] ToByteArray(string value)
        {
            return value == null ? null : Encoding.Unicode.GetBytes(value);
        }

        public static byte[] ToByteArray(int value)
        {
            // BitConverter writes in the machine's byte order, 4 bytes here, so 5 becomes 05 00 00
            // 00 on a little-endian machine.
            return BitConverter.GetBytes(value);
        }

        public static byte[] ToByteArray(long value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] ToByteArray(short value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] ToByteArray(byte value)
        {
            return new byte[] { value };
        }

        public static byte[] ToByteArray(double value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] ToByteArray(DateTime value)
        {
            // Only the Ticks are kept, so the DateTime Kind is lost and ToDateTime returns
            // Unspecified.
            return BitConverter.GetBytes(value.Ticks);
        }

        public static byte ToByte(byte[] value)
        {
            // Reads just the first byte; an empty array throws.
            return value[0];
        }

        public static short ToInt16(byte[] value)
        {
            return BitConverter.ToInt16(value, 0);
        }

        public static int ToInt32(byte[] value)
        {
            // Needs at least 4 bytes or BitConverter throws; bytes past the fourth are ignored.
            return BitConverter.ToInt32(value, 0);
        }

        public static long ToInt64(byte[] value)
        {
            return BitConverter.ToInt64(value, 0);
        }

        public static double ToDouble(byte[] value)
        {
            return BitConverter.ToDouble(value, 0);
        }

        public static DateTime ToDateTime(byte[] value)
        {
            return new DateTime(BitConverter.ToInt64(value, 0));
        }

        public static string ToString(byte[] value)
        {
            return value == null ? null : Encoding.Unicode.GetString(value);
        }

        /// <summary>
        /// Decodes a value of the given type
        /// </summary>
        public static object ToObject(byte[] value, TypeCode type)
        {
            if (value == null)
                return null;

            switch (type)
            {
                case TypeCode.Byte: return ToByte(value);
                case TypeCode.Int16: return ToInt16(value);
                case TypeCode.Int32: return ToInt32(value);
                case TypeCode.Int64: return ToInt64(value);
                case TypeCode.Double: return ToDouble(value);
                case TypeCode.DateTime: return ToDateTime(value);
                // Any other type code, String included, is decoded as UTF-16 text.
                default: return ToString(value);
            }
        }
    }
}
