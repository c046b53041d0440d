// SQL Server stand-in (over SQLite): SqlParameter and SqlParameterCollection. The values are bound as SQLite
// parameters under the same names; the statements the stand-in carries out itself read them by name.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : DbParameter
{
    public SqlParameter()
    {
    }

    public SqlParameter(string parameterName, object? value)
    {
        ParameterName = parameterName;
        Value = value;
    }

    public SqlParameter(string parameterName, SqlDbType dbType)
    {
        ParameterName = parameterName;
        SqlDbType = dbType;
    }

    public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) => Size = size;

    /// <summary>
    /// Kept apart from DbType here and never inferred from Value. SqlClient infers the type from
    /// the value and keeps SqlDbType and DbType in step.
    /// </summary>
    public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;

    public override DbType DbType { get; set; } = DbType.String;

    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    public override bool IsNullable { get; set; }

    [AllowNull]
    public override string ParameterName { get; set; } = "";

    [AllowNull]
    public override string SourceColumn { get; set; } = "";

    public override bool SourceColumnNullMapping { get; set; }

    public override int Size { get; set; }

    public override object? Value { get; set; }

    public override void ResetDbType() => DbType = DbType.String;
}

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> _items = [];

    public SqlParameter Add(SqlParameter value)
    {
        _items.Add(value);
        return value;
    }

    public SqlParameter AddWithValue(string parameterName, object? value) => Add(new SqlParameter(parameterName, value));

    public override int Count => _items.Count;

    public override object SyncRoot => ((ICollection)_items).SyncRoot;

    public override int Add(object value)
    {
        Add((SqlParameter)value);
        return _items.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (SqlParameter value in values) Add(value);
    }

    public override void Clear() => _items.Clear();

    public override bool Contains(object value) => _items.Contains(value);

    public override bool Contains(string value) => IndexOf(value) >= 0;

    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

    public override IEnumerator GetEnumerator() => _items.GetEnumerator();

    public override int IndexOf(object value) => _items.IndexOf((SqlParameter)value);

    public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);

    public override void Insert(int index, object value) => _items.Insert(index, (SqlParameter)value);

    public override void Remove(object value) => _items.Remove((SqlParameter)value);

    public override void RemoveAt(int index) => _items.RemoveAt(index);

    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));

    protected override DbParameter GetParameter(int index) => _items[index];

    protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];

    protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlParameter)value;

    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (SqlParameter)value;
}
