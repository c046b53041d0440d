// SQL Server stand-in (over SQLite): UseSqlServer hands on to UseSqlite for the file that the SQL Server
// connection string maps to (StandInDatabases), with the stand-in's migrations SQL generator, its T-SQL command
// interceptor, its case-insensitive instr() and its model customizer. The SQL Server options the product sets
// (MigrationsAssembly, ...) are kept.
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SqlServerStandIn;
using SqlServerStandIn.EntityFrameworkCore;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDbContextOptionsExtensions
{
    public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string? connectionString,
        Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
    {
        optionsBuilder.UseSqlite(StandInDatabases.SqliteConnectionString(connectionString));
        sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(optionsBuilder));
        optionsBuilder.ReplaceService<IMigrationsSqlGenerator, SqlServerStandInMigrationsSqlGenerator>();
        optionsBuilder.ReplaceService<IModelCustomizer, SqlServerStandInModelCustomizer>();
        optionsBuilder.AddInterceptors(TSqlCommandInterceptor.Instance, CaseInsensitiveSearchInterceptor.Instance);
        // The migrations' snapshot is SQL Server's model, which the SQLite model of the same entities differs from;
        // and SQLite has no schemas, which the stand-in drops on purpose.
        optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning, SqliteEventId.SchemaConfiguredWarning));
        return optionsBuilder;
    }

    public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder,
        string? connectionString, Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);
}
