using System.Data;
using System.Text.RegularExpressions;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>
/// Every SQL Server step of backup and restore. RESTORE refuses a database with open connections, therefore the database is taken
/// offline, restored over and brought back online. The owner and the database users are read before the restore and written back
/// after it.
/// </summary>
public static class SqlRestore
{
    /// <summary>Ids below this belong to dbo, guest, INFORMATION_SCHEMA and sys.</summary>
    private const int FirstUserPrincipalId = 5;

    public const string NewerMessage =
        "این بکاپ با نسخه‌ی جدیدتر فروش آرا ساخته شده؛ اول برنامه‌ی همین سرور را به آخرین نسخه آپدیت کنید، بعد دوباره بازیابی کنید";

    public const string NotElsaNixMessage = "این فایل بکاپ دیتابیس فروش آرا نیست";

    /// <summary>
    /// File names inside the backup can belong to a database that no longer exists under that name. The names the restore uses are those
    /// of the current files, next to them, and the ones inside the backup are only used when that database is not there.
    /// </summary>
    public static async Task<List<(string Logical, string Physical)>?> FileMovesAsync(SqlConnection master, string db, string path, int timeoutSeconds)
    {
        var current = new List<(string Type, string Path)>();
        var inBackup = new List<(string Type, string Logical)>();
        try
        {
            // DB_ID is NULL for a missing database, so current stays empty and every file keeps
            // its backup path.
            await using (var cmd = Command(master, "SELECT type_desc, physical_name FROM sys.master_files WHERE database_id = DB_ID(@db) ORDER BY file_id", timeoutSeconds, ("@db", db)))
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                // Anything other than LOG counts as "D", so backup files of any type other than L
                // or D find no current file and keep their backup paths.
                while (await reader.ReadAsync())
                    current.Add((reader.GetString(0) == "LOG" ? "L" : "D", reader.GetString(1)));
            }

            await using (var cmd = Command(master, "RESTORE FILELISTONLY FROM DISK = @path", timeoutSeconds, ("@path", path)))
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                // Columns are looked up by name because FILELISTONLY returns a different column
                // set on different SQL Server versions.
                var logical = reader.GetOrdinal("LogicalName");
                var type = reader.GetOrdinal("Type");
                while (await reader.ReadAsync())
                    inBackup.Add((reader.GetString(type), reader.GetString(logical)));
            }
        }
        catch (SqlException ex) when (IsPermissionError(ex)) { return null; }

        var moves = new List<(string, string)>();
        foreach (var group in inBackup.GroupBy(f => f.Type))
        {
            var files = current.Where(c => c.Type == group.Key).Select(c => c.Path).ToList();
            var index = 0;
            foreach (var file in group)
            {
                // The n-th backup file of a type goes to the n-th current file of that type. Extra
                // backup files go next to the first current file; for example, db "Sales" with
                // logical "Extra" and current "D:\Data\Sales.mdf" gives "D:\Data\Sales_Extra.mdf".
                // With no current file of that type, no MOVE is added and the backup's own path is
                // used.
                var physical = index < files.Count ? files[index]
                    : files.Count > 0 ? Path.Combine(Path.GetDirectoryName(files[0])!, db + "_" + file.Logical + Path.GetExtension(files[0]))
                    : null;
                if (physical is not null) moves.Add((file.Logical, physical));
                index++;
            }
        }
        return moves;
    }

    /// <summary>
    /// Takes the database offline, restores over it and lets RECOVERY bring it online. On failure
    /// it tries to bring the database back online and rethrows the restore error.
    /// </summary>
    public static async Task RestoreOverAsync(SqlConnection master, string db, string path, IReadOnlyList<(string Logical, string Physical)>? moves, int timeoutSeconds, Action<SqlException>? onlineFailed = null)
    {
        // Best effort: if a connection cannot be closed for some reason, the restore below reports that it could not get exclusive access
        await ExecuteAsync(master, "DECLARE @q nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET OFFLINE WITH ROLLBACK IMMEDIATE'; EXEC (@q);", timeoutSeconds, ("@db", db));
        // Only the restore is covered; if going offline fails, no SET ONLINE is attempted.
        try
        {
            var with = new System.Text.StringBuilder("RESTORE DATABASE @db FROM DISK = @path WITH REPLACE, RECOVERY");
            var parameters = new List<(string, object?)> { ("@db", db), ("@path", path) };
            for (var i = 0; i < (moves?.Count ?? 0); i++)
            {
                // Logical and physical names are passed as parameters, never spliced into the
                // text.
                with.Append($", MOVE @l{i} TO @p{i}");
                parameters.Add(($"@l{i}", moves![i].Logical));
                parameters.Add(($"@p{i}", moves[i].Physical));
            }
            await ExecuteAsync(master, with.ToString(), timeoutSeconds, parameters.ToArray());
        }
        catch (SqlException)
        {
            // An offline database cannot do the client update afterwards, so it has to come back no matter how the restore failed
            try { await ExecuteAsync(master, "DECLARE @q nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET ONLINE'; EXEC (@q);", timeoutSeconds, ("@db", db)); }
            catch (SqlException ex) { onlineFailed?.Invoke(ex); }
            // The restore error is rethrown even when going online also failed; that failure only
            // reaches onlineFailed.
            throw;
        }
    }

    /// <summary>
    /// Reads the owner login and every login-mapped user with its roles, before the restore
    /// replaces them.
    /// </summary>
    public static async Task<DatabaseAccess> CaptureAccessAsync(string serverConnectionString, string db, int timeoutSeconds)
    {
        // Null when the database is missing or its owner SID has no login here; the repair then
        // falls back to the current login.
        string? owner;
        await using (var server = await OpenAsync(serverConnectionString, "master"))
        await using (var cmd = Command(server, "SELECT SUSER_SNAME(owner_sid) FROM sys.databases WHERE name = @db", timeoutSeconds, ("@db", db)))
            owner = await cmd.ExecuteScalarAsync() as string;

        var members = new List<DatabaseAccess.Member>();
        await using (var inDb = await OpenAsync(serverConnectionString, db))
        {
            // The join keeps only users whose SID matches a login on this server. Principal ids of
            // 5 and above skip the built-in users.
            var users = new List<(int Id, string User, string? Login)>();
            await using (var cmd = Command(inDb,
                $"SELECT dp.principal_id, dp.name, sp.name FROM sys.database_principals dp\r\n" +
                $"JOIN sys.server_principals sp ON sp.sid = dp.sid\r\n" +
                $"WHERE dp.type IN ('S', 'U', 'G') AND dp.principal_id >= {FirstUserPrincipalId}", timeoutSeconds))
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync()) users.Add((reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
            }
            // Users are read fully first because the connection cannot run the role query while
            // the user reader is still open.
            foreach (var (id, user, login) in users)
            {
                var roles = new List<string>();
                await using (var cmd = Command(inDb,
                    "SELECT r.name FROM sys.database_role_members rm\r\n" +
                    "JOIN sys.database_principals r ON r.principal_id = rm.role_principal_id\r\n" +
                    "WHERE rm.member_principal_id = @id", timeoutSeconds))
                {
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = id });
                    await using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync()) roles.Add(reader.GetString(0));
                }
                members.Add(new DatabaseAccess.Member(user, login, roles));
            }
        }
        return new DatabaseAccess(owner, members);
    }

    /// <summary>
    /// Drops every user that came with the backup, sets the database owner, then recreates the
    /// captured users and role memberships.
    /// </summary>
    public static async Task RepairAccessAsync(string serverConnectionString, string db, DatabaseAccess access, int timeoutSeconds)
    {
        await using (var inDb = await OpenAsync(serverConnectionString, db))
        {
            var foreign = new List<(int Id, string Name)>();
            await using (var cmd = Command(inDb,
                $"SELECT principal_id, name FROM sys.database_principals\r\n" +
                $"WHERE type IN ('S', 'U', 'G', 'E', 'X', 'C', 'K') AND principal_id >= {FirstUserPrincipalId}", timeoutSeconds))
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync()) foreign.Add((reader.GetInt32(0), reader.GetString(1)));
            }
            // Ownership has to go before the user, and only inside the database that the backup restored over
            foreach (var (id, name) in foreign)
            {
                // DROP USER fails while the user owns a schema or role, so these move to dbo
                // first. If it owns nothing, @q stays empty and EXEC does nothing.
                await ExecuteAsync(inDb,
                    "DECLARE @q nvarchar(max) = N'';\r\n" +
                    "SELECT @q += N'ALTER AUTHORIZATION ON SCHEMA::' + QUOTENAME(name) + N' TO dbo; ' FROM sys.schemas WHERE principal_id = @id;\r\n" +
                    "SELECT @q += N'ALTER AUTHORIZATION ON ROLE::' + QUOTENAME(name) + N' TO dbo; ' FROM sys.database_principals WHERE type = 'R' AND owning_principal_id = @id;\r\n" +
                    "EXEC (@q);", timeoutSeconds, ("@id", id));
                await ExecuteAsync(inDb, "DECLARE @q nvarchar(max) = N'DROP USER ' + QUOTENAME(@n); EXEC (@q);", timeoutSeconds, ("@n", name));
            }
        }

        await using (var inDb = await OpenAsync(serverConnectionString, "master"))
        {
            // SQL Server refuses an owner login that already has a user in the database. That is
            // why this runs after the drop and before users are recreated. It falls back to the
            // current login when the captured owner is null or missing on this server.
            await ExecuteAsync(inDb,
                "DECLARE @o sysname = CASE WHEN @owner IS NOT NULL AND SUSER_ID(@owner) IS NOT NULL THEN @owner ELSE SUSER_SNAME() END;\r\n" +
                "DECLARE @q nvarchar(max) = N'ALTER AUTHORIZATION ON DATABASE::' + QUOTENAME(@db) + N' TO ' + QUOTENAME(@o); EXEC (@q);",
                timeoutSeconds, ("@db", db), ("@owner", access.OwnerLogin));
        }

        await using var inBackup = await OpenAsync(serverConnectionString, db);
        foreach (var member in access.Members)
        {
            // This skips logins missing on this server and logins that already have a user, such
            // as the new owner, which maps to dbo.
            await ExecuteAsync(inBackup,
                "IF SUSER_ID(@login) IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = SUSER_SID(@login))\r\n" +
                "BEGIN\r\n    DECLARE @q nvarchar(max) = N'CREATE USER ' + QUOTENAME(@user) + N' FOR LOGIN ' + QUOTENAME(@login); EXEC (@q);\r\nEND",
                timeoutSeconds, ("@user", member.User), ("@login", member.Login));
            // Roles absent from the restored database, or users that were not created, are skipped
            // without error.
            foreach (var role in member.Roles)
                await ExecuteAsync(inBackup,
                    "IF DATABASE_PRINCIPAL_ID(@role) IS NOT NULL AND DATABASE_PRINCIPAL_ID(@user) IS NOT NULL\r\n" +
                    "BEGIN\r\n    DECLARE @q nvarchar(max) = N'ALTER ROLE ' + QUOTENAME(@role) + N' ADD MEMBER ' + QUOTENAME(@user); EXEC (@q);\r\nEND",
                    timeoutSeconds, ("@role", role), ("@user", member.User));
        }
    }

    public static async Task<RestoredVersion> CheckVersionAsync(ApplicationDbContext db, CancellationToken ct = default)
    {
        IReadOnlyList<string> applied;
        try { applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList(); }
        // The backup may be a healthy database that has never had EF migrations applied; that is handled the same way as any other non elsanix file
        catch (SqlException e) when (e.Number == 208) { return RestoredVersion.NotElsaNix; }
        if (applied.Count == 0) return RestoredVersion.NotElsaNix;
        var known = db.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
        // Any applied migration this build does not know means the backup came from a newer build.
        return applied.All(known.Contains) ? RestoredVersion.Ok : RestoredVersion.Newer;
    }

    /// <summary>
    /// This checks every error in the collection, not only ex.Number, which is the first one's.
    /// </summary>
    public static bool Has(SqlException ex, params int[] numbers) => ex.Errors.Cast<SqlError>().Any(e => numbers.Contains(e.Number));
    public static bool IsPermissionError(SqlException ex) => Has(ex, 262, 229, 230, 916, 15247, 3110);

    /// <summary>
    /// Turns the SQL Server errors of backup and restore into messages the user can act on.
    /// </summary>
    public static DomainValidationException Translate(SqlException ex, string operation, string dir)
    {
        var message = string.Join(" ", ex.Errors.Cast<SqlError>().Select(e => e.Message));
        // OS error 5 inside 3201 is access denied, so this must come before the general 3201 case.
        if (Has(ex, 3201) && Regex.IsMatch(message, @"error 5(?!\d)", RegexOptions.IgnoreCase))
            return new DomainValidationException(
                $"SQL Server اجازه‌ی دسترسی به پوشه‌ی بکاپ «{dir}» را ندارد. به حساب سرویس SQL Server (مثلاً NT Service\\MSSQLSERVER) روی این پوشه اجازه‌ی Modify بدهید یا مسیر دیگری با تنظیم Backup__Directory بگذارید");
        if (Has(ex, 3201))
            return new DomainValidationException(
                $"SQL Server پوشه یا فایل بکاپ «{dir}» را پیدا نکرد. اگر SQL Server روی کامپیوتر دیگری است، Backup__Directory باید مسیری باشد که هر دو کامپیوتر می‌بینند");
        if (IsPermissionError(ex))
            return new DomainValidationException($"کاربر SQL برنامه اجازه‌ی {operation} دیتابیس را ندارد");
        // File in use by another session
        if (Has(ex, 3101, 5061))
            return new DomainValidationException("دیتابیس در حال استفاده است و در اختیار بازیابی قرار نگرفت؛ چند لحظه بعد دوباره تلاش کنید");
        // The backup was made with a newer engine
        if (Has(ex, 3169))
            return new DomainValidationException("این بکاپ با نسخه‌ی جدیدتری از SQL Server ساخته شده و روی این سرور بازیابی نمی‌شود؛ SQL Server همین نسخه یا جدیدتر لازم است");
        // The file is not a backup, or the backup is damaged
        if (Has(ex, 3241, 3242, 3183, 3189, 3203, 3266))
            return new DomainValidationException("فایل بکاپ معتبر نیست یا خراب است");
        if (Has(ex, 3257, 1105, 9002))
            return new DomainValidationException("فضای دیسک برای این کار کافی نیست");
        // ex.Number is only the first error's number.
        return new DomainValidationException($"{operation} در SQL Server ناموفق بود (کد خطا {ex.Number}؛ جزئیات در لاگ سرور)");
    }

    /// <summary>
    /// Pooling is off on purpose: a pooled connection would stay open on the database after it is disposed and keep it in use
    /// while it is taken offline and restored.
    /// </summary>
    public static async Task<SqlConnection> OpenAsync(string connectionString, string? database)
    {
        var builder = new SqlConnectionStringBuilder(connectionString) { Pooling = false };
        // With null, the connection string's own catalog is kept.
        if (database is not null) builder.InitialCatalog = database;
        var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    private static SqlCommand Command(SqlConnection connection, string sql, int timeoutSeconds, params (string Name, object? Value)[] parameters)
    {
        var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds };
        // An int becomes an Int parameter; every other value becomes NVarChar(4000), and null
        // becomes DBNull.
        foreach (var (name, value) in parameters) command.Parameters.Add(value is int n ? new SqlParameter(name, SqlDbType.Int) { Value = n } : new SqlParameter(name, SqlDbType.NVarChar, 4000) { Value = value ?? DBNull.Value });
        return command;
    }

    private static async Task ExecuteAsync(SqlConnection connection, string sql, int timeoutSeconds, params (string Name, object? Value)[] parameters)
    {
        await using var cmd = Command(connection, sql, timeoutSeconds, parameters);
        await cmd.ExecuteNonQueryAsync();
    }
}
