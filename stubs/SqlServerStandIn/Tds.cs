// Part of the SQL Server stand-in: writing TDS tokens and reading RPC parameters (MS-TDS, TDS 7.4).
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public enum ColumnKind { Int, BigInt, Float, DateTime, String, LongString, Binary }

    public class TokenWriter
    {
        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive, sort id 52.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        internal static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        readonly MemoryStream mStream = new MemoryStream();

        public byte[] ToArray()
        {
            return mStream.ToArray();
        }

        public void Byte(byte value)
        {
            mStream.WriteByte(value);
        }

        public void Bytes(byte[] value)
        {
            mStream.Write(value, 0, value.Length);
        }

        public void UShort(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void UShortBigEndian(int value)
        {
            Byte((byte)(value >> 8));
            Byte((byte)value);
        }

        public void Int(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public static byte[] BVarChar(string value)
        {
            byte[] text = Encoding.Unicode.GetBytes(value);
            byte[] result = new byte[text.Length + 1];
            result[0] = (byte)value.Length;
            text.CopyTo(result, 1);
            return result;
        }

        public static byte[] BVarByte(byte[] value)
        {
            byte[] result = new byte[value.Length + 1];
            result[0] = (byte)value.Length;
            value.CopyTo(result, 1);
            return result;
        }

        void UsVarChar(string value)
        {
            UShort(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(1 + newValue.Length + oldValue.Length);
            Byte(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        public void LoginAck(string program)
        {
            byte[] name = BVarChar(program);
            Byte(0xAD);
            UShort(1 + 4 + name.Length + 4);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            Bytes(name);
            Bytes(new byte[] { 16, 0, 0, 1 });
        }

        /// <summary>
        /// DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 0x01 more, 0x02 error,
        /// 0x10 count valid, 0x20 attention. SqlClient adds up the counts of commands other than
        /// SELECT (0xC1) as rows affected.
        /// </summary>
        public void Done(byte token, int status, long count, int command = 0)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void Error(string message)
        {
            byte[] server = BVarChar("stand-in");
            byte[] procedure = BVarChar("");
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + procedure.Length + 4);
            Int(50000);
            Byte(1);
            Byte(16);
            UsVarChar(message);
            Bytes(server);
            Bytes(procedure);
            Int(1);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        public void ReturnValue(int ordinal, SqlRunner.Variable variable)
        {
            Byte(0xAC);
            UShort(ordinal);
            Bytes(BVarChar(variable.Name));
            Byte(0x01);
            Int(0);
            UShort(0x01);
            TypeInfo(variable.Kind);
            Value(variable.Kind, variable.Value);
        }

        public void ColumnMetadata(string[] names, ColumnKind[] kinds)
        {
            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0);
                // Every column is flagged nullable and nothing more, whereas SQL Server reports
                // each column's real nullability, identity and updatable flags.
                UShort(0x01);
                TypeInfo(kinds[i]);
                Bytes(BVarChar(names[i]));
            }
        }

        public void Row(object[] values, ColumnKind[] kinds)
        {
            Byte(0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                Value(kinds[i], values[i]);
            }
        }

        void TypeInfo(ColumnKind kind)
        {
            switch (kind)
            {
                case ColumnKind.Int: Byte(0x26); Byte(4); break;
                case ColumnKind.BigInt: Byte(0x26); Byte(8); break;
                case ColumnKind.Float: Byte(0x6D); Byte(8); break;
                case ColumnKind.DateTime: Byte(0x6F); Byte(8); break;
                // Any character column, char and varchar included, goes out as nvarchar(4000), or
                // as nvarchar(max) when a value is longer, rather than as its declared type and
                // length.
                case ColumnKind.String: Byte(0xE7); UShort(8000); Bytes(Collation); break;
                case ColumnKind.LongString: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                case ColumnKind.Binary: Byte(0xA5); UShort(0xFFFF); break;
            }
        }

        void Value(ColumnKind kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (kind)
            {
                case ColumnKind.Int:
                case ColumnKind.BigInt:
                case ColumnKind.Float:
                case ColumnKind.DateTime:
                    if (isNull)
                    {
                        Byte(0);
                    }
                    else if (kind == ColumnKind.Int)
                    {
                        Byte(4);
                        Int(Convert.ToInt32(value));
                    }
                    else if (kind == ColumnKind.BigInt)
                    {
                        Byte(8);
                        Bytes(BitConverter.GetBytes(Convert.ToInt64(value)));
                    }
                    else if (kind == ColumnKind.Float)
                    {
                        Byte(8);
                        Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    }
                    else
                    {
                        DateTime time = (DateTime)value;
                        int ticks = (int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3);
                        Byte(8);
                        Int((time.Date - Epoch).Days + ticks / 25920000);
                        Int(ticks % 25920000);
                    }
                    break;
                case ColumnKind.String:
                    if (isNull)
                    {
                        UShort(0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        UShort(text.Length);
                        Bytes(text);
                    }
                    break;
                default:
                    // PLP: total length, one chunk, terminator
                    if (isNull)
                    {
                        Bytes(BitConverter.GetBytes(ulong.MaxValue));
                        break;
                    }
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(value.ToString());
                    Bytes(BitConverter.GetBytes((ulong)data.Length));
                    if (data.Length > 0)
                    {
                        Int(data.Length);
                        Bytes(data);
                    }
                    Int(0);
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the body of an RPC request.
    /// </summary>
    public class TdsReader
    {
        readonly byte[] mData;
        int mPosition;

        public TdsReader(byte[] data, int position)
        {
            mData = data;
            mPosition = position;
        }

        public bool AtEnd
        {
            get { return mPosition >= mData.Length; }
        }

        public byte Byte()
        {
            return mData[mPosition++];
        }

        public int UShort()
        {
            int value = BitConverter.ToUInt16(mData, mPosition);
            mPosition += 2;
            return value;
        }

        byte[] Take(int count)
        {
            byte[] result = new byte[count];
            Array.Copy(mData, mPosition, result, 0, count);
            mPosition += count;
            return result;
        }

        public string Chars(int count)
        {
            return Encoding.Unicode.GetString(Take(count * 2));
        }

        /// <summary>
        /// One parameter: name, status (0x01 output), TYPE_INFO and value. Serves the integer,
        /// float, bit, datetime, character and binary types.
        /// </summary>
        public SqlRunner.Variable Parameter()
        {
            SqlRunner.Variable variable = new SqlRunner.Variable { Name = Chars(Byte()) };
            variable.Output = (Byte() & 0x01) != 0;
            byte type = Byte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                    int size = Byte();
                    variable.Kind = type == 0x6F ? ColumnKind.DateTime : type == 0x6D ? ColumnKind.Float : size == 8 ? ColumnKind.BigInt : ColumnKind.Int;
                    byte[] bytes = Take(Byte());
                    variable.Value = bytes.Length == 0 ? DBNull.Value : Fixed(type, bytes);
                    break;
                case 0xA7:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                case 0xA5:
                case 0xAD:
                    int maxLength = UShort();
                    bool binary = type == 0xA5 || type == 0xAD;
                    if (!binary)
                    {
                        Take(5);
                    }
                    variable.Kind = binary ? ColumnKind.Binary : maxLength == 0xFFFF ? ColumnKind.LongString : ColumnKind.String;
                    byte[] data = maxLength == 0xFFFF ? Plp() : Variable();
                    variable.Value = data == null ? DBNull.Value : binary ? data
                        : (object)(type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(data);
                    break;
                default:
                    throw new NotSupportedException(string.Format("The stand-in does not serve parameter {0} of TDS type 0x{1:X2}", variable.Name, type));
            }
            return variable;
        }

        static object Fixed(byte type, byte[] bytes)
        {
            switch (type)
            {
                case 0x6D:
                    return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                case 0x6F:
                    DateTime day = TokenWriter.Epoch.AddDays(bytes.Length == 8 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToUInt16(bytes, 0));
                    return bytes.Length == 8 ? day.AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0))
                        : day.AddMinutes(BitConverter.ToUInt16(bytes, 2));
                default:
                    long value = 0;
                    for (int i = bytes.Length - 1; i >= 0; i--)
                    {
                        value = (value << 8) | bytes[i];
                    }
                    return bytes.Length == 8 ? value : bytes.Length == 4 ? (int)value : bytes.Length == 2 ? (short)value : value;
            }
        }

        byte[] Variable()
        {
            int length = UShort();
            return length == 0xFFFF ? null : Take(length);
        }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(Take(8), 0);
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(Take(4), 0);
                if (chunk == 0)
                {
                    return data.ToArray();
                }
                data.Write(Take(chunk), 0, chunk);
            }
        }
    }
}
