// Stand-in for Microsoft SQL Server, used by the tests and local runs of the updater's server mode.
// Reading RPC parameters and writing response tokens of TDS 7.4 ([MS-TDS] 2.2.5, 2.2.7).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Gardatra.Updater.SqlServerStandIn;

/// <summary>
/// An error as SQL Server reports it, sent as an ERROR token of class 16.
/// </summary>
public sealed class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

public enum ColumnType { Int, BigInt, DateTime, NVarChar }

public sealed record Column(string Name, ColumnType Type, int Length = 0);

/// <summary>
/// What one statement gives: a row count, and for a SELECT its columns and rows.
/// </summary>
public sealed record StatementResult(long Count, ushort Command, Column[]? Columns = null, List<object?[]>? Rows = null)
{
    public List<object?[]> Rows { get; } = Rows ?? new();
}

/// <summary>
/// A datetime value as TDS carries it: days since 1900-01-01 and 1/300 seconds since midnight.
/// It is kept as text with milliseconds, which maps back to the same ticks.
/// </summary>
public readonly record struct TdsDateTime(int Days, uint Ticks)
{
    private const string TextFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private static readonly DateTime mBase = new(1900, 1, 1);

    public string ToText() => mBase.AddDays(Days).AddMilliseconds((Ticks * 10L + 1) / 3).ToString(TextFormat, CultureInfo.InvariantCulture);

    public static TdsDateTime FromText(string text)
    {
        DateTime value = DateTime.ParseExact(text, TextFormat, CultureInfo.InvariantCulture);
        long milliseconds = (long)(value - value.Date).TotalMilliseconds;
        return new((int)(value.Date - mBase).TotalDays, (uint)((milliseconds * 3 + 5) / 10));
    }
}

public sealed class TdsReader
{
    private readonly byte[] mData;
    private int mPosition;

    public TdsReader(byte[] data, int position)
    {
        mData = data;
        mPosition = position;
    }

    public bool AtEnd => mPosition >= mData.Length;

    public byte Byte() => Take(1)[0];
    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public string Chars(int count) => Encoding.Unicode.GetString(Take(count * 2));

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || mPosition + count > mData.Length)
            throw new InvalidDataException("Message ends inside a value.");
        mPosition += count;
        return mData.AsSpan(mPosition - count, count);
    }

    /// <summary>
    /// One RPC parameter: name, status flags, TYPE_INFO and value, for the types SqlClient sends
    /// for int, bigint, datetime, string and byte[] values. A parameter sent with the default
    /// flag (a null .NET value) counts as not supplied.
    /// </summary>
    public (string Name, object? Value, bool Supplied) Parameter()
    {
        string name = Chars(Byte());
        byte status = Byte();
        byte type = Byte();
        object? value;
        switch (type)
        {
            case 0x26:   // INTN
                Byte();
                ReadOnlySpan<byte> integer = Take(Byte());
                value = integer.Length switch
                {
                    0 => null,
                    1 => (long)integer[0],
                    2 => (long)BinaryPrimitives.ReadInt16LittleEndian(integer),
                    4 => (long)BinaryPrimitives.ReadInt32LittleEndian(integer),
                    8 => BinaryPrimitives.ReadInt64LittleEndian(integer),
                    _ => throw new InvalidDataException("Bad INTN length."),
                };
                break;
            case 0x6F:   // DATETIMN
                Byte();
                ReadOnlySpan<byte> dateTime = Take(Byte());
                if (dateTime.Length is not (0 or 8))
                    throw new SqlError(50000, "The stand-in reads only 8-byte datetime values.");
                value = dateTime.Length == 0 ? null
                    : new TdsDateTime(BinaryPrimitives.ReadInt32LittleEndian(dateTime), BinaryPrimitives.ReadUInt32LittleEndian(dateTime[4..]));
                break;
            case 0xE7:   // NVARCHAR, PLP when its maximum length is 0xFFFF (nvarchar(max))
            case 0xA5:   // BIGVARBINARY, PLP when varbinary(max)
                ushort maxLength = UInt16();
                if (type == 0xE7)
                    Take(5);   // collation
                byte[]? bytes = maxLength == 0xFFFF ? PartiallyLengthPrefixed() : ShortLengthPrefixed();
                value = bytes == null ? null : type == 0xE7 ? Encoding.Unicode.GetString(bytes) : bytes;
                break;
            default:
                throw new SqlError(50000, $"The stand-in does not read parameters of TDS type 0x{type:X2} ({name}).");
        }
        return (name, value, (status & 0x02) == 0);
    }

    private byte[]? ShortLengthPrefixed()
    {
        ushort length = UInt16();
        return length == 0xFFFF ? null : Take(length).ToArray();
    }

    private byte[]? PartiallyLengthPrefixed()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        if (total == ulong.MaxValue)
            return null;
        MemoryStream value = new();
        for (int i = 0; i < 100000; i++)
        {
            int chunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
            if (chunk == 0)
                return value.ToArray();
            value.Write(Take(chunk));
        }
        throw new InvalidDataException("Too many PLP chunks.");
    }
}

public sealed class TokenWriter
{
    private static readonly byte[] mCollation = [0x09, 0x04, 0xD0, 0x00, 0x00];
    private readonly MemoryStream mBuffer = new();

    public byte[] ToArray() => mBuffer.ToArray();

    private void Byte(byte value) => mBuffer.WriteByte(value);
    private void UInt16(int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); mBuffer.Write(b); }
    private void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); mBuffer.Write(b); }
    private void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); mBuffer.Write(b); }
    private void Unicode(string value) => mBuffer.Write(Encoding.Unicode.GetBytes(value));
    private void ByteChars(string value) { Byte((byte)value.Length); Unicode(value); }

    public void Done(byte token, ushort status, long count, ushort command = 0)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);   // SqlClient counts affected rows only for commands other than SELECT
        Int64(count);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UInt16(3 + newValue.Length + oldValue.Length);
        Byte(type);
        Byte((byte)newValue.Length);
        mBuffer.Write(newValue);
        Byte((byte)oldValue.Length);
        mBuffer.Write(oldValue);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(0xE3);
        UInt16(3 + 2 * (newValue.Length + oldValue.Length));
        Byte(type);
        ByteChars(newValue);
        ByteChars(oldValue);
    }

    public void LoginAck()
    {
        const string program = "Gardatra SQL Server stand-in";
        Byte(0xAD);
        UInt16(1 + 4 + 1 + 2 * program.Length + 4);
        Byte(1);   // SQL_TSQL
        mBuffer.Write([0x74, 0x00, 0x00, 0x04]);   // TDS 7.4
        ByteChars(program);
        mBuffer.Write([16, 0, 0x10, 0x00]);   // server version 16.0.4096
    }

    public void Error(int number, string message)
    {
        const string server = "SqlServerStandIn";
        Byte(0xAA);
        UInt16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
        Int32(number);
        Byte(1);    // state
        Byte(16);   // class: an error the user can correct
        UInt16(message.Length);
        Unicode(message);
        ByteChars(server);
        ByteChars("");
        Int32(1);   // line number
    }

    public void ReturnStatus(int value)
    {
        Byte(0x79);
        Int32(value);
    }

    public void ColumnMetadata(Column[] columns)
    {
        Byte(0x81);
        UInt16(columns.Length);
        foreach (Column column in columns)
        {
            Int32(0);    // user type
            // Flags: nullable. SqlClient reads a not-nullable INTN or DATETIMN value as if it had
            // no length byte, so every column is sent nullable.
            UInt16(1);
            switch (column.Type)
            {
                case ColumnType.Int: Byte(0x26); Byte(4); break;
                case ColumnType.BigInt: Byte(0x26); Byte(8); break;
                case ColumnType.DateTime: Byte(0x6F); Byte(8); break;
                case ColumnType.NVarChar: Byte(0xE7); UInt16(column.Length * 2); mBuffer.Write(mCollation); break;
            }
            ByteChars(column.Name);
        }
    }

    public void Row(Column[] columns, object?[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Length; i++)
        {
            object? value = values[i];
            switch (columns[i].Type)
            {
                case ColumnType.Int when value != null: Byte(4); Int32((int)Convert.ToInt64(value)); break;
                case ColumnType.BigInt when value != null: Byte(8); Int64(Convert.ToInt64(value)); break;
                case ColumnType.DateTime when value is TdsDateTime d: Byte(8); Int32(d.Days); Int32((int)d.Ticks); break;
                case ColumnType.NVarChar when value is string s: UInt16(s.Length * 2); Unicode(s); break;
                case ColumnType.NVarChar: UInt16(0xFFFF); break;
                default: Byte(0); break;
            }
        }
    }
}
