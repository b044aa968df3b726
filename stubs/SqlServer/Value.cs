// Stand-in for SQL Server: the TDS encodings of the parameter and column types that the library
// sends and reads.
using System.Globalization;
using System.Text;

namespace Stubs.SqlServer;

static class Value
{
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>A TYPE_INFO: the type's code and its length, precision or scale.</summary>
    public record struct Type(byte Code, int Size);

    public static Type ReadType(BinaryReader r)
    {
        var code = r.ReadByte();
        switch (code)
        {
            case 0x26 or 0x68 or 0x24 or 0x2A:
                return new Type(code, r.ReadByte());
            case 0xE7:
                var size = r.ReadUInt16();
                r.ReadBytes(5);
                return new Type(code, size);
            case 0x63:
                r.ReadInt32();
                r.ReadBytes(5);
                return new Type(code, 0);
            case 0xF3:
                return new Type(code, 0);
            default:
                // Parameter types beyond these, such as decimal, float, date or varbinary, are
                // refused here, though SQL Server accepts them.
                throw new NotSupportedException($"TDS type 0x{code:X2} is not supported.");
        }
    }

    public static object Read(BinaryReader r, Type type)
    {
        if (type.Code == 0xF3)
        {
            return ReadTable(r);
        }
        if (type.Code == 0x63)
        {
            var length = r.ReadInt32();
            return length == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }
        if (type.Code == 0xE7)
        {
            var text = type.Size == 0xFFFF ? ReadPlp(r) : r.ReadUInt16() is var n && n == 0xFFFF ? null : r.ReadBytes(n);
            return text == null ? null : Encoding.Unicode.GetString(text);
        }
        var b = r.ReadBytes(r.ReadByte());
        return b.Length == 0 ? null : type.Code switch
        {
            0x26 => b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
            0x68 => b[0] != 0,
            0x24 => new Guid(b),
            _ => new DateTime(ReadInt(b, 0, b.Length - 3) * (long)Math.Pow(10, 7 - type.Size) + ReadInt(b, b.Length - 3, 3) * TimeSpan.TicksPerDay)
        };
    }

    static long ReadInt(byte[] b, int start, int count)
    {
        long value = 0;
        for (var i = count - 1; i >= 0; i--)
        {
            value = value << 8 | b[start + i];
        }
        return value;
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
        {
            return null;
        }
        var data = new MemoryStream();
        for (uint length; (length = r.ReadUInt32()) != 0;)
        {
            data.Write(r.ReadBytes((int)length));
        }
        return data.ToArray();
    }

    /// <summary>TVP_TYPENAME, the columns' metadata, optional metadata tokens, then the rows.</summary>
    static TableValue ReadTable(BinaryReader r)
    {
        r.ReadBytes(r.ReadByte() * 2);
        r.ReadBytes(r.ReadByte() * 2);
        var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        var count = r.ReadUInt16();
        var columns = new List<Type>();
        for (var i = 0; count != 0xFFFF && i < count; i++)
        {
            r.ReadUInt32();
            r.ReadUInt16();
            columns.Add(ReadType(r));
            r.ReadBytes(r.ReadByte() * 2);
        }
        for (byte token; (token = r.ReadByte()) != 0;)
        {
            r.ReadBytes(r.ReadUInt16() * (token == 0x10 ? 3 : 2));
        }
        var rows = new List<object[]>();
        while (r.ReadByte() == 0x01)
        {
            rows.Add(columns.Select(c => Read(r, c)).ToArray());
        }
        return new TableValue(name, rows);
    }

    public static void WriteType(BinaryWriter w, string kind)
    {
        switch (kind)
        {
            case "uniqueidentifier": w.Write([0x24, 16]); break;
            case "bit": w.Write([0x68, 1]); break;
            case "int": w.Write([0x26, 4]); break;
            case "bigint": w.Write([0x26, 8]); break;
            case "datetime2": w.Write([0x2A, 7]); break;
            default:
                // Every other column kind, float and decimal included, is sent as nvarchar(max),
                // so a reader sees those values as strings where SQL Server would send their own
                // type.
                w.Write([0xE7, 0xFF, 0xFF]);
                w.Write(Collation);
                break;
        }
    }

    /// <summary>A column value in its kind's encoding: a length and the bytes, nvarchar(max) in PLP chunks.</summary>
    public static void Write(BinaryWriter w, string kind, object value)
    {
        if (value is DBNull)
        {
            if (kind == "nvarchar")
            {
                w.Write(ulong.MaxValue);
            }
            else
            {
                w.Write((byte)0);
            }
            return;
        }
        byte[] bytes = kind switch
        {
            "uniqueidentifier" => Guid.Parse(value.ToString()).ToByteArray(),
            "bit" => [(byte)(Database.ToBit(value) ? 1 : 0)],
            "int" => BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture)),
            "bigint" => BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            "datetime2" => DateTime2(DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)),
            _ => null
        };
        if (bytes != null)
        {
            w.Write((byte)bytes.Length);
            w.Write(bytes);
            return;
        }
        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture).TrimStart(Database.JsonMark));
        w.Write((ulong)text.Length);
        if (text.Length > 0)
        {
            w.Write(text.Length);
            w.Write(text);
        }
        w.Write(0);
    }

    /// <summary>Time as 100-nanosecond units since midnight in 5 bytes, then days since 0001-01-01 in 3.</summary>
    static byte[] DateTime2(DateTime date) =>
        [.. BitConverter.GetBytes(date.TimeOfDay.Ticks)[..5], .. BitConverter.GetBytes((int)(date.Date.Ticks / TimeSpan.TicksPerDay))[..3]];
}
