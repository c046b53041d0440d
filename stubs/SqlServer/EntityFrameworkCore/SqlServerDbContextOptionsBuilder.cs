// SQL Server stand-in (over SQLite): the builder handed to UseSqlServer's options action. Its relational options
// (MigrationsAssembly, CommandTimeout, ...) are stored on the SQLite options extension that does the work.
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;

namespace Microsoft.EntityFrameworkCore.Infrastructure;

public class SqlServerDbContextOptionsBuilder(DbContextOptionsBuilder optionsBuilder)
    : RelationalDbContextOptionsBuilder<SqlServerDbContextOptionsBuilder, SqliteOptionsExtension>(optionsBuilder);
