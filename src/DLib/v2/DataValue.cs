/*
 * Pairs a TypeCode with encoded bytes and decodes them with ByteConverter.ToObject each time Value
 * is read; the explicit casts and ToString all go through Value.
 */
using System;
using DLib.Common;

namespace DLib.v2
{
    /// <summary>
    /// A typed value of a DataRow, kept in its encoded form
    /// </summary>
    public class DataValue
    {
        public DataValue(TypeCode type, byte[] bytes)
        {
            Type = type;
            Bytes = bytes;
        }

        public TypeCode Type { get; private set; }
        public byte[] Bytes { get; private set; }

        public object Value
        {
            get { return ByteConverter.ToObject(Bytes, Type); }
        }

        public override string ToString()
        {
            // Null bytes give a null Value, which Convert.ToString turns into an empty string.
            return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The numeric casts convert through Convert, so an Int32 value can be cast to long; the
        /// DateTime cast needs a DateTime value.
        /// </summary>
        public static explicit operator short(DataValue value) { return Convert.ToInt16(value.Value); }
        public static explicit operator int(DataValue value) { return Convert.ToInt32(value.Value); }
        public static explicit operator long(DataValue value) { return Convert.ToInt64(value.Value); }
        public static explicit operator double(DataValue value) { return Convert.ToDouble(value.Value); }
        public static explicit operator DateTime(DataValue value) { return (DateTime)value.Value; }
        public static explicit operator string(DataValue value) { return value.ToString(); }
    }
}
