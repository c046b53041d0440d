// SQL Server stand-in (over SQLite): SQL Server's default collation ignores case in string searches, so EF's
// string.Contains / IndexOf (LIKE / CHARINDEX there, instr() on SQLite) find "Tea" for "tea". Each opened SQLite
// connection gets an instr() that ignores case; = and ORDER BY already do through the columns' COLLATE NOCASE.
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SqlServerStandIn.EntityFrameworkCore;

public sealed class CaseInsensitiveSearchInterceptor : DbConnectionInterceptor
{
    public static readonly CaseInsensitiveSearchInterceptor Instance = new();

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        => ((SqliteConnection)connection).CreateFunction("instr", (string? text, string? part)
            => text == null || part == null ? (long?)null : text.IndexOf(part, StringComparison.OrdinalIgnoreCase) + 1, isDeterministic: true);

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        ConnectionOpened(connection, eventData);
        return Task.CompletedTask;
    }
}
