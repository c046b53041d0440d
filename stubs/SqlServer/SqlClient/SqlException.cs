// SQL Server stand-in (over SQLite): SqlException with SQL Server's error numbers for the conditions the stand-in
// meets. Like SQL Server it can carry several errors (e.g. 3201 then 3013); Number is the first one's.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    private SqlException(SqlErrorCollection errors)
        : base(string.Join(Environment.NewLine, errors.Select(e => e.Message))) => Errors = errors;

    public SqlErrorCollection Errors { get; }

    public int Number => Errors[0].Number;

    internal static SqlException Create(params (int Number, string Message)[] errors)
        => new(new SqlErrorCollection(errors.Select(e => new SqlError(e.Number, e.Message)).ToList()));

    /// <summary>SQLite's error for a statement run as it is, under SQL Server's number for the same condition.</summary>
    internal static SqlException From(SqliteException e)
    {
        var message = e.Message;
        string After(string prefix) => message[(message.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)..].TrimEnd('.', '\'');
        return message.Contains("no such table: ", StringComparison.Ordinal) ? Create((208, $"Invalid object name '{After("no such table: ")}'."))
            : message.Contains("no such column: ", StringComparison.Ordinal) ? Create((207, $"Invalid column name '{After("no such column: ")}'."))
            : Create((e.SqliteExtendedErrorCode switch
            {
                1555 => 2627, // primary key
                2067 => 2601, // unique index
                1299 => 515, // NOT NULL
                787 or 275 => 547, // foreign key, check
                5 or 6 or 261 or 262 or 517 => 1222, // busy, locked
                8 or 264 or 520 or 776 or 1032 => 3906, // read-only
                13 => 1105, // disk full
                _ => 50000
            }, message));
    }
}

public sealed class SqlError
{
    internal SqlError(int number, string message)
    {
        Number = number;
        Message = message;
    }

    public int Number { get; }

    public string Message { get; }
}

public sealed class SqlErrorCollection : IEnumerable<SqlError>
{
    private readonly List<SqlError> _errors;

    internal SqlErrorCollection(List<SqlError> errors) => _errors = errors;

    public int Count => _errors.Count;

    public SqlError this[int index] => _errors[index];

    public IEnumerator<SqlError> GetEnumerator() => _errors.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
