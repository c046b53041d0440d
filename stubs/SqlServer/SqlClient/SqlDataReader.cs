// SQL Server stand-in (over SQLite): SqlDataReader over the result sets of a batch, read in full when the command
// ran (the server statements are carried out in C#, the rest by SQLite). Getters convert, as SQLite keeps every
// integer as a 64-bit one.
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace Microsoft.Data.SqlClient;

public sealed class SqlDataReader : DbDataReader
{
    internal sealed record ResultSet(string[] Names, List<object[]> Rows);

    private readonly List<ResultSet> _sets;
    private readonly int _recordsAffected;
    private int _set;
    private int _row = -1;
    private bool _closed;

    internal SqlDataReader(List<ResultSet> sets, int recordsAffected)
    {
        _sets = sets;
        _recordsAffected = recordsAffected;
    }

    private ResultSet Set => _set < _sets.Count ? _sets[_set] : new([], []);

    private object[] Row => _row >= 0 && _row < Set.Rows.Count ? Set.Rows[_row] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

    public override int FieldCount => Set.Names.Length;

    public override bool HasRows => Set.Rows.Count > 0;

    public override bool IsClosed => _closed;

    public override int RecordsAffected => _recordsAffected;

    public override int Depth => 0;

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read() => ++_row < Set.Rows.Count;

    public override bool NextResult()
    {
        _row = -1;
        return ++_set < _sets.Count;
    }

    /// <summary>
    /// Only sets a flag; Read and the getters keep working afterwards, whereas SqlClient throws
    /// InvalidOperationException on a closed reader.
    /// </summary>
    public override void Close() => _closed = true;

    public override string GetName(int ordinal) => Set.Names[ordinal];

    public override int GetOrdinal(string name)
    {
        var index = Array.FindIndex(Set.Names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : throw new IndexOutOfRangeException(name);
    }

    public override object GetValue(int ordinal) => Row[ordinal];

    public override int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        Array.Copy(Row, values, count);
        return count;
    }

    public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;

    /// <summary>
    /// Taken from the first non-null value of the column in the current set, or object when there
    /// is none, while SqlClient takes it from the column's declared type.
    /// </summary>
    public override Type GetFieldType(int ordinal) => Set.Rows.Select(r => r[ordinal]).FirstOrDefault(v => v is not DBNull)?.GetType() ?? typeof(object);

    /// <summary>
    /// Gives the .NET type name, such as Int64, where SqlClient gives the server type name, such as
    /// int or nvarchar.
    /// </summary>
    public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override Guid GetGuid(int ordinal) => GetValue(ordinal) is byte[] bytes ? new Guid(bytes) : Guid.Parse(GetString(ordinal));

    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override string GetString(int ordinal) => (string)GetValue(ordinal);

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
        => Copy((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
        => Copy(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);

    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    private static long Copy<T>(T[] source, long offset, T[]? buffer, int bufferOffset, int length)
    {
        if (buffer is null) return source.Length;
        var count = (int)Math.Max(0, Math.Min(length, source.Length - offset));
        Array.Copy(source, offset, buffer, bufferOffset, count);
        return count;
    }
}
