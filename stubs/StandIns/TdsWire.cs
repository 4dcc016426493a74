// SQL Server stand-in (mode "sqlserver"): the TDS 7.4 wire pieces it needs, from [MS-TDS]:
// packets, reading requests and TYPE_INFO values, writing tokens and result sets.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace StandIns;

#region Packets

/// <summary>Reads and writes whole TDS messages (one or more packets) on a client stream.</summary>
internal sealed class TdsPackets
{
    private readonly Stream m_oStream;

    /// <summary>Packet size used for what the server sends (negotiated at login).</summary>
    public int iPacketSize = 4096;

    public TdsPackets(Stream oStream) { m_oStream = oStream; }

    /// <summary>Reads one message; returns false when the client has gone. bStatus is the first packet's status.</summary>
    public bool Read(out byte bType, out byte bStatus, out byte[] abData)
    {
        var msData = new MemoryStream();
        byte[] abHeader = new byte[8];
        bType = 0; bStatus = 0; abData = null;
        bool bFirst = true;
        while (true)
        {
            if (!ReadExact(abHeader)) return false;
            if (bFirst) { bType = abHeader[0]; bStatus = abHeader[1]; bFirst = false; }
            int iLength = (abHeader[2] << 8) | abHeader[3];
            byte[] abBody = new byte[Math.Max(0, iLength - 8)];
            if (!ReadExact(abBody)) return false;
            msData.Write(abBody);
            if ((abHeader[1] & 0x01) != 0) break;
        }
        abData = msData.ToArray();
        return true;
    }

    /// <summary>Sends a message as packets of the negotiated size.</summary>
    public void Write(byte bType, TdsWriter oWriter)
    {
        byte[] abData = oWriter.ToArray();
        int iChunk = iPacketSize - 8, iPos = 0;
        byte bPacketId = 1;
        do
        {
            int iLen = Math.Min(iChunk, abData.Length - iPos);
            bool bLast = iPos + iLen >= abData.Length;
            byte[] abPacket = new byte[iLen + 8];
            abPacket[0] = bType;
            abPacket[1] = (byte)(bLast ? 0x01 : 0x00);
            abPacket[2] = (byte)((iLen + 8) >> 8);
            abPacket[3] = (byte)(iLen + 8);
            // Every packet of every session carries this same SPID, whereas SQL Server gives each
            // connection its own, so clients cannot tell sessions apart by the SPID in the packet
            // header.
            abPacket[5] = 0x33;                      // SPID 51
            abPacket[6] = bPacketId++;
            Array.Copy(abData, iPos, abPacket, 8, iLen);
            m_oStream.Write(abPacket);
            iPos += iLen;
        } while (iPos < abData.Length);
        m_oStream.Flush();
    }

    private bool ReadExact(byte[] abBuffer)
    {
        return m_oStream.ReadAtLeast(abBuffer, abBuffer.Length, false) == abBuffer.Length;
    }
}

#endregion

#region Types and columns

/// <summary>A TYPE_INFO as read from the client (RPC parameter or bulk-load column).</summary>
internal sealed class TdsType
{
    public byte bType;
    public int iLength;
    public byte bScale;
    public bool bPlp;
    public bool bFixed;
}

/// <summary>A result column as the stand-in sends it: one of INTN, BITN, FLTN, DECIMALN, DATETIME2N, GUID,
/// BIGVARBINARY(MAX) or NVARCHAR(MAX).</summary>
internal sealed class TdsColumn
{
    public const byte INTN = 0x26, BITN = 0x68, FLTN = 0x6D, DECIMALN = 0x6A, DATETIME2N = 0x2A, GUID = 0x24,
        BIGVARBINARY = 0xA5, NVARCHAR = 0xE7;

    public string strName;
    public byte bType = NVARCHAR;
    public int iLength;            // INTN / FLTN byte length
    public byte bPrecision = 38, bScale;
    public int iFlags = 0x0001;    // nullable

    /// <summary>The column for a .NET value type as Npgsql returns it; anything else goes as text.</summary>
    public static TdsColumn ForClrType(string strName, Type oType)
    {
        var oColumn = new TdsColumn { strName = strName };
        if (oType == typeof(short)) { oColumn.bType = INTN; oColumn.iLength = 2; }
        else if (oType == typeof(int)) { oColumn.bType = INTN; oColumn.iLength = 4; }
        else if (oType == typeof(long) || oType == typeof(uint)) { oColumn.bType = INTN; oColumn.iLength = 8; }
        else if (oType == typeof(bool)) oColumn.bType = BITN;
        else if (oType == typeof(float)) { oColumn.bType = FLTN; oColumn.iLength = 4; }
        else if (oType == typeof(double)) { oColumn.bType = FLTN; oColumn.iLength = 8; }
        else if (oType == typeof(decimal)) oColumn.bType = DECIMALN;
        else if (oType == typeof(DateTime) || oType == typeof(DateOnly)) oColumn.bType = DATETIME2N;
        else if (oType == typeof(Guid)) oColumn.bType = GUID;
        else if (oType == typeof(byte[])) oColumn.bType = BIGVARBINARY;
        return oColumn;
    }

    /// <summary>The column for a PostgreSQL type name (pg_type.typname) and type modifier.</summary>
    public static TdsColumn ForPgType(string strName, string strPgType, int iTypeMod)
    {
        switch (strPgType)
        {
            case "int2": return ForClrType(strName, typeof(short));
            case "int4": return ForClrType(strName, typeof(int));
            case "int8": return ForClrType(strName, typeof(long));
            case "bool": return ForClrType(strName, typeof(bool));
            case "float4": return ForClrType(strName, typeof(float));
            case "float8": return ForClrType(strName, typeof(double));
            case "timestamp": case "timestamptz": case "date": return ForClrType(strName, typeof(DateTime));
            case "uuid": return ForClrType(strName, typeof(Guid));
            case "bytea": return ForClrType(strName, typeof(byte[]));
            case "numeric":
                var oColumn = ForClrType(strName, typeof(decimal));
                if (iTypeMod >= 4)
                {
                    oColumn.bPrecision = (byte)Math.Min(38, (iTypeMod - 4) >> 16);
                    oColumn.bScale = (byte)Math.Min(oColumn.bPrecision, (iTypeMod - 4) & 0xFFFF);
                }
                else oColumn.bScale = 10;
                return oColumn;
            default: return ForClrType(strName, typeof(string));
        }
    }
}

#endregion

#region Reading

/// <summary>Reads the parts of a client message.</summary>
internal sealed class TdsReader
{
    private readonly byte[] m_abData;
    public int iPos;

    public TdsReader(byte[] abData, int iStart = 0) { m_abData = abData; iPos = iStart; }

    public bool More => iPos < m_abData.Length;
    public byte Byte() => m_abData[iPos++];
    public ushort UShort() { ushort v = BinaryPrimitives.ReadUInt16LittleEndian(m_abData.AsSpan(iPos)); iPos += 2; return v; }
    public int Int() { int v = BinaryPrimitives.ReadInt32LittleEndian(m_abData.AsSpan(iPos)); iPos += 4; return v; }
    public long Long() { long v = BinaryPrimitives.ReadInt64LittleEndian(m_abData.AsSpan(iPos)); iPos += 8; return v; }
    public byte[] Bytes(int n) { byte[] ab = m_abData.AsSpan(iPos, n).ToArray(); iPos += n; return ab; }
    public string Unicode(int iChars) { string s = Encoding.Unicode.GetString(m_abData, iPos, iChars * 2); iPos += iChars * 2; return s; }
    public string BVarchar() => Unicode(Byte());
    public string Rest() => Unicode((m_abData.Length - iPos) / 2);

    /// <summary>Skips ALL_HEADERS (transaction descriptor and the rest: the session keeps its own state).</summary>
    public void SkipAllHeaders()
    {
        int iStart = iPos;
        iPos = iStart + Int();
    }

    /// <summary>Reads a TYPE_INFO.</summary>
    public TdsType TypeInfo()
    {
        var oType = new TdsType { bType = Byte() };
        switch (oType.bType)
        {
            case 0x1F: oType.bFixed = true; break;                                         // NULL
            case 0x30: case 0x32: oType.bFixed = true; oType.iLength = 1; break;           // INT1, BIT
            case 0x34: oType.bFixed = true; oType.iLength = 2; break;                      // INT2
            case 0x38: case 0x3A: case 0x3B: case 0x7A: oType.bFixed = true; oType.iLength = 4; break;
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: oType.bFixed = true; oType.iLength = 8; break;
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: oType.iLength = Byte(); break;
            case 0x6A: case 0x6C: oType.iLength = Byte(); Byte(); oType.bScale = Byte(); break;  // DECIMALN, NUMERICN
            case 0x28: break;                                                              // DATEN
            case 0x29: case 0x2A: case 0x2B: oType.bScale = Byte(); break;                 // TIMEN, DATETIME2N, DATETIMEOFFSETN
            case 0xA5: case 0xAD: oType.iLength = UShort(); break;                         // BIGVARBINARY, BIGBINARY
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: oType.iLength = UShort(); Bytes(5); break;  // + collation
            // Only the types listed above are read. TEXT, NTEXT, IMAGE, XML, SQL_VARIANT and
            // user-defined types throw here, whereas SQL Server accepts them.
            default: throw new NotSupportedException($"TDS data type 0x{oType.bType:X2} is not supported by the stand-in");
        }
        oType.bPlp = oType.iLength == 0xFFFF && oType.bType is 0xA5 or 0xA7 or 0xE7;
        return oType;
    }

    /// <summary>Reads one value and gives it as PostgreSQL input text (null for NULL).</summary>
    public string ValueText(TdsType oType)
    {
        byte[] ab;
        if (oType.bFixed) ab = oType.bType == 0x1F ? null : Bytes(oType.iLength);
        else if (oType.bPlp) ab = Plp();
        else if (oType.bType is 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF)
        {
            int n = UShort();
            ab = n == 0xFFFF ? null : Bytes(n);
        }
        else
        {
            int n = Byte();
            ab = n == 0 ? null : Bytes(n);
        }
        if (ab == null) return null;

        var ci = CultureInfo.InvariantCulture;
        switch (oType.bType)
        {
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                return ab.Length switch
                {
                    1 => ab[0].ToString(ci),
                    2 => BinaryPrimitives.ReadInt16LittleEndian(ab).ToString(ci),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(ab).ToString(ci),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(ab).ToString(ci)
                };
            case 0x32: case 0x68: return ab[0] != 0 ? "true" : "false";
            case 0x3B: case 0x3E: case 0x6D:
                return ab.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(ab).ToString("R", ci)
                                      : BinaryPrimitives.ReadDoubleLittleEndian(ab).ToString("R", ci);
            case 0x6A: case 0x6C:
                {
                    string strDigits = new BigInteger(ab.AsSpan(1), isUnsigned: true).ToString(ci).PadLeft(oType.bScale + 1, '0');
                    if (oType.bScale > 0) strDigits = strDigits.Insert(strDigits.Length - oType.bScale, ".");
                    return (ab[0] == 0 ? "-" : "") + strDigits;
                }
            case 0x3C: case 0x7A: case 0x6E:
                {
                    long lRaw = ab.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(ab)
                        : ((long)BinaryPrimitives.ReadInt32LittleEndian(ab) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(ab.AsSpan(4));
                    return (lRaw / 10000m).ToString(ci);
                }
            case 0x3A: case 0x3D: case 0x6F:
                {
                    DateTime dt = ab.Length == 4
                        ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(ab)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(ab.AsSpan(2)))
                        : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(ab))
                            .AddMilliseconds(Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(ab.AsSpan(4)) * 10 / 3.0));
                    return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", ci);
                }
            case 0x28: return Date(ab, 0).ToString("yyyy-MM-dd", ci);
            case 0x29: return new DateTime(Time(ab, ab.Length, oType.bScale)).ToString("HH:mm:ss.fffffff", ci);
            case 0x2A: return Date(ab, ab.Length - 3).AddTicks(Time(ab, ab.Length - 3, oType.bScale)).ToString("yyyy-MM-dd HH:mm:ss.fffffff", ci);
            case 0x2B:
                {
                    int iOffset = BinaryPrimitives.ReadInt16LittleEndian(ab.AsSpan(ab.Length - 2));
                    DateTime dtUtc = Date(ab, ab.Length - 5).AddTicks(Time(ab, ab.Length - 5, oType.bScale));
                    return new DateTimeOffset(dtUtc.AddMinutes(iOffset), TimeSpan.FromMinutes(iOffset)).ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz", ci);
                }
            case 0x24: return new Guid(ab).ToString();
            case 0xA5: case 0xAD: return "\\x" + Convert.ToHexString(ab);
            // The collation read with the TYPE_INFO is skipped, so VARCHAR and CHAR bytes are
            // always decoded as Latin-1. SQL Server decodes them with the code page of the
            // collation that was sent.
            case 0xA7: case 0xAF: return Encoding.Latin1.GetString(ab);
            default: return Encoding.Unicode.GetString(ab);
        }
    }

    private static DateTime Date(byte[] ab, int iAt) => DateTime.MinValue.AddDays(ab[iAt] | (ab[iAt + 1] << 8) | (ab[iAt + 2] << 16));

    private static long Time(byte[] ab, int iLength, int iScale)
    {
        long lUnits = 0;
        for (int i = iLength - 1; i >= 0; i--) lUnits = (lUnits << 8) | ab[i];
        for (int i = iScale; i < 7; i++) lUnits *= 10;
        return lUnits;
    }

    private byte[] Plp()
    {
        if ((ulong)Long() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n = Int(); n != 0; n = Int()) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

#endregion

#region Writing

/// <summary>Builds the token stream of one server message.</summary>
internal sealed class TdsWriter
{
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const int DONE_MORE = 0x0001, DONE_ERROR = 0x0002, DONE_COUNT = 0x0010, DONE_ATTN = 0x0020;

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly MemoryStream m_ms = new();

    public int Length => (int)m_ms.Length;
    public byte[] ToArray() => m_ms.ToArray();
    public void Truncate(int iLength) => m_ms.SetLength(iLength);

    public void Byte(int b) => m_ms.WriteByte((byte)b);
    public void Bytes(ReadOnlySpan<byte> ab) => m_ms.Write(ab);
    public void UShort(int v) { Span<byte> ab = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(ab, (ushort)v); m_ms.Write(ab); }
    public void Int(int v) { Span<byte> ab = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(ab, v); m_ms.Write(ab); }
    public void Long(long v) { Span<byte> ab = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(ab, v); m_ms.Write(ab); }
    public void Unicode(string s) => m_ms.Write(Encoding.Unicode.GetBytes(s));
    public void BVarchar(string s) { Byte(s.Length); Unicode(s); }
    public void UsVarchar(string s) { UShort(s.Length); Unicode(s); }

    /// <summary>Writes a 2-byte length placeholder; PatchLength fills it with what was written since.</summary>
    public int StartLength() { UShort(0); return Length; }
    public void PatchLength(int iMark)
    {
        long lEnd = m_ms.Position;
        m_ms.Position = iMark - 2;
        UShort(Length - iMark);
        m_ms.Position = lEnd;
    }

    #region Tokens

    public void Done(byte bToken, int iStatus, long lCount)
    {
        // The CurCmd field is the same fixed value in every DONE, DONEPROC and DONEINPROC token.
        // SQL Server sets it to the command that produced the token.
        Byte(bToken); UShort(iStatus); UShort(0xC1); Long(lCount);
    }

    public void EnvChange(int iType, string strNew, string strOld)
    {
        Byte(0xE3); int iMark = StartLength();
        Byte(iType); BVarchar(strNew); BVarchar(strOld);
        PatchLength(iMark);
    }

    public void EnvChange(int iType, byte[] abNew, byte[] abOld)
    {
        Byte(0xE3); int iMark = StartLength();
        Byte(iType); Byte(abNew.Length); Bytes(abNew); Byte(abOld.Length); Bytes(abOld);
        PatchLength(iMark);
    }

    /// <summary>ERROR token: number 50000, class 16, so that SqlClient raises a SqlException with the text.</summary>
    public void Error(string strMessage, int iNumber = 50000)
    {
        Byte(0xAA); int iMark = StartLength();
        // State and line number are always 1, the server name is a fixed string and the procedure
        // name is empty. SQL Server reports its own name and the procedure and line where the
        // error arose.
        Int(iNumber); Byte(1); Byte(16);
        UsVarchar(strMessage); BVarchar("PGSTANDIN"); BVarchar(""); Int(1);
        PatchLength(iMark);
    }

    public void ReturnStatus(int iStatus) { Byte(0x79); Int(iStatus); }

    public void ColMetadata(IList<TdsColumn> lstColumns)
    {
        Byte(0x81); UShort(lstColumns.Count);
        foreach (TdsColumn oColumn in lstColumns)
        {
            Int(0); UShort(oColumn.iFlags); Byte(oColumn.bType);
            switch (oColumn.bType)
            {
                case TdsColumn.INTN: case TdsColumn.FLTN: Byte(oColumn.iLength); break;
                case TdsColumn.BITN: Byte(1); break;
                case TdsColumn.GUID: Byte(16); break;
                // Every DECIMALN column is declared with the largest length, 17, and Value also
                // sends every decimal in 17 bytes. SQL Server uses 5, 9, 13 or 17 bytes depending
                // on the precision.
                case TdsColumn.DECIMALN: Byte(17); Byte(oColumn.bPrecision); Byte(oColumn.bScale); break;
                // DATETIME2N columns are always declared with scale 7, whatever the PostgreSQL
                // column's precision. SQL Server uses the scale the column was declared with.
                case TdsColumn.DATETIME2N: Byte(7); break;
                case TdsColumn.BIGVARBINARY: UShort(0xFFFF); break;
                // Any column type not mapped to one of the types above goes out as NVARCHAR(MAX)
                // with the fixed collation, so values such as times or arrays reach the client as
                // strings. SQL Server describes such columns by their own TDS type.
                default: UShort(0xFFFF); Bytes(Collation); break;
            }
            BVarchar(oColumn.strName);
        }
    }

    /// <summary>ROW token; values are what Npgsql returned (DBNull or null for NULL).</summary>
    public void Row(IList<TdsColumn> lstColumns, object[] aoValues)
    {
        Byte(0xD1);
        for (int i = 0; i < lstColumns.Count; i++) Value(lstColumns[i], aoValues[i]);
    }

    private void Value(TdsColumn oColumn, object oValue)
    {
        bool bNull = oValue == null || oValue is DBNull;
        var ci = CultureInfo.InvariantCulture;
        switch (oColumn.bType)
        {
            case TdsColumn.INTN:
                if (bNull) { Byte(0); return; }
                Byte(oColumn.iLength);
                long l = Convert.ToInt64(oValue, ci);
                for (int i = 0; i < oColumn.iLength; i++) Byte((int)(l >> (8 * i)));
                return;
            case TdsColumn.BITN:
                if (bNull) { Byte(0); return; }
                Byte(1); Byte(Convert.ToBoolean(oValue, ci) ? 1 : 0);
                return;
            case TdsColumn.FLTN:
                if (bNull) { Byte(0); return; }
                Byte(oColumn.iLength);
                if (oColumn.iLength == 4) Int(BitConverter.SingleToInt32Bits(Convert.ToSingle(oValue, ci)));
                else Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(oValue, ci)));
                return;
            case TdsColumn.DECIMALN:
                {
                    if (bNull) { Byte(0); return; }
                    decimal d = Math.Round(Convert.ToDecimal(oValue, ci), oColumn.bScale);
                    int[] aiBits = decimal.GetBits(d);
                    int iScale = (aiBits[3] >> 16) & 0xFF;
                    BigInteger oUnscaled = new BigInteger((uint)aiBits[0]) | (new BigInteger((uint)aiBits[1]) << 32) | (new BigInteger((uint)aiBits[2]) << 64);
                    oUnscaled *= BigInteger.Pow(10, oColumn.bScale - iScale);
                    byte[] ab = new byte[16];
                    oUnscaled.TryWriteBytes(ab, out _, isUnsigned: true);
                    Byte(17); Byte(d < 0 ? 0 : 1); Bytes(ab);
                    return;
                }
            case TdsColumn.DATETIME2N:
                {
                    if (bNull) { Byte(0); return; }
                    DateTime dt = oValue is DateOnly oDate ? oDate.ToDateTime(TimeOnly.MinValue) : (DateTime)oValue;
                    if (dt.Kind == DateTimeKind.Utc) dt = dt.ToLocalTime();
                    long lTime = dt.TimeOfDay.Ticks;
                    int iDays = (int)(dt.Date.Ticks / TimeSpan.TicksPerDay);
                    Byte(8);
                    for (int i = 0; i < 5; i++) Byte((int)(lTime >> (8 * i)));
                    for (int i = 0; i < 3; i++) Byte(iDays >> (8 * i));
                    return;
                }
            case TdsColumn.GUID:
                if (bNull) { Byte(0); return; }
                Byte(16); Bytes(((Guid)oValue).ToByteArray());
                return;
            case TdsColumn.BIGVARBINARY:
                Plp(bNull ? null : (byte[])oValue);
                return;
            default:
                Plp(bNull ? null : Encoding.Unicode.GetBytes(Text(oValue)));
                return;
        }
    }

    /// <summary>A value of a type the stand-in sends as text (arrays as {a,b}).</summary>
    private static string Text(object oValue)
    {
        if (oValue is string s) return s;
        if (oValue is TimeOnly oTime) return oTime.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        if (oValue is Array a && oValue is not byte[])
            return "{" + string.Join(",", a.Cast<object>().Select(o => Convert.ToString(o, CultureInfo.InvariantCulture))) + "}";
        return Convert.ToString(oValue, CultureInfo.InvariantCulture);
    }

    private void Plp(byte[] ab)
    {
        if (ab == null) { Long(-1); return; }
        Long(ab.Length);
        if (ab.Length > 0) { Int(ab.Length); Bytes(ab); }
        Int(0);
    }

    #endregion
}

#endregion
