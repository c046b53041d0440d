// SQL Server stand-in (over SQLite): the server statements of a batch, with their effect on the stand-in folder.
// CREATE/DROP DATABASE make and delete the file; ALTER DATABASE ... SET OFFLINE/ONLINE/SINGLE_USER/MULTI_USER,
// logins, users, roles and ALTER AUTHORIZATION ON DATABASE change ServerCatalog. BACKUP DATABASE ... TO DISK writes
// a copy of the file at that path (SQLite's backup), holding its backup name, database and dates in the table
// __StandInBackupHeader; RESTORE HEADERONLY / FILELISTONLY / VERIFYONLY read that file and RESTORE DATABASE copies
// it back over the database's file. Failures raise SQL Server's error numbers for the same conditions, and
// permissions are those of SQL Server (sysadmin, dbcreator, the owner, db_owner, db_backupoperator).
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.EntityFrameworkCore;
using static SqlServerStandIn.EntityFrameworkCore.TSqlTranslator;

namespace SqlServerStandIn.SqlClient;

internal sealed partial class ServerBatch
{
    private const string HeaderTable = "__StandInBackupHeader";

    private sealed record BackupHeader(string? BackupName, string DatabaseName, DateTime StartUtc, DateTime FinishUtc);

    private sealed record Options(HashSet<string> Flags, string? Name, List<(string Logical, string Physical)> Moves);

    /// <summary>Carries out a server statement; false when <paramref name="w"/> (the statement without spaces) is not one.</summary>
    private bool Server(List<Token> w)
    {
        string Word(int i) => i < w.Count && w[i].Kind == TokenKind.Word ? w[i].Text.ToUpperInvariant() : "";
        switch (Word(0), Word(1))
        {
            case ("CREATE", "DATABASE"):
                // Only the name is read, so ON, LOG ON, COLLATE and the other clauses of CREATE
                // DATABASE are ignored here, where SQL Server uses them to place the files and set
                // the collation.
                CreateDatabase(Name(w[2]));
                return true;
            case ("CREATE", "LOGIN"):
                // Everything after the name other than FROM WINDOWS is ignored, including WITH
                // PASSWORD, so a SQL login is made without a password, where SQL Server refuses
                // CREATE LOGIN that has neither a password nor a source.
                CreateLogin(Name(w[2]), Word(3) == "FROM" && Word(4) == "WINDOWS" ? "U" : "S");
                return true;
            case ("CREATE", "USER") when Word(3) == "FOR" && Word(4) == "LOGIN":
                CreateUser(Name(w[2]), Name(w[5]));
                return true;
            case ("DROP", "DATABASE"):
                DropDatabase(Name(w[2]));
                return true;
            case ("DROP", "LOGIN"):
                DropLogin(Name(w[2]));
                return true;
            case ("DROP", "USER"):
                DropUser(Name(w[2]));
                return true;
            case ("ALTER", "DATABASE") when Word(3) == "SET":
                // Only the word after SET is read, so WITH ROLLBACK IMMEDIATE and similar clauses
                // are ignored and only the new state is recorded, where SQL Server waits for other
                // connections or rolls them back.
                SetDatabase(Name(w[2]), Word(4));
                return true;
            case ("ALTER", "ROLE") when Word(3) == "ADD" && Word(4) == "MEMBER":
                AddRoleMember(Name(w[2]), Name(w[5]));
                return true;
            case ("ALTER", "SERVER") when Word(2) == "ROLE" && Word(4) == "ADD" && Word(5) == "MEMBER":
                AddServerRoleMember(Name(w[3]), Name(w[6]));
                return true;
            case ("ALTER", "AUTHORIZATION") when Word(3) == "DATABASE" && w[4].IsSymbol(":") && Word(7) == "TO":
                SetOwner(Name(w[6]), Name(w[8]));
                return true;
            case ("BACKUP", "DATABASE") when Word(3) == "TO" && Word(4) == "DISK":
                Backup(Name(w[2]), Name(w[6]), ReadOptions(w, 7));
                return true;
            case ("RESTORE", "DATABASE") when Word(3) == "FROM" && Word(4) == "DISK":
                Restore(Name(w[2]), Name(w[6]), ReadOptions(w, 7));
                return true;
            case ("RESTORE", "HEADERONLY" or "FILELISTONLY" or "VERIFYONLY") when Word(2) == "FROM" && Word(3) == "DISK":
                ReadBackup(Word(1), Name(w[5]));
                return true;
        }
        return false;
    }

    /// <summary>The name or value a token stands for: [x] or x, 'x', or a parameter's or variable's value.</summary>
    private string Name(Token k) => k.Kind switch
    {
        TokenKind.Parameter => _variables.TryGetValue(k.Text, out var value)
            ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            : throw SqlException.Create((137, $"Must declare the scalar variable \"{k.Text}\".")),
        TokenKind.String => k.Text[1..^1].Replace("''", "'"),
        _ => k.Identifier
    };

    private Options ReadOptions(List<Token> w, int with)
    {
        var options = new Options(new(StringComparer.OrdinalIgnoreCase), null, []);
        if (with >= w.Count || !w[with].Is("WITH")) return options;
        // Any option that is not MOVE or NAME is kept as a flag without a check, so unknown or
        // misspelt options are accepted, where SQL Server raises a syntax error.
        foreach (var o in SplitTop(w[(with + 1)..], ",").Where(o => o.Count > 0))
            if (o[0].Is("MOVE") && o.Count == 4) options.Moves.Add((Name(o[1]), Name(o[3])));
            else if (o[0].Is("NAME") && o.Count == 3) options = options with { Name = _variables.GetValueOrDefault(o[2].Text) is DBNull ? null : Name(o[2]) };
            else options.Flags.Add(o[0].Text);
        return options;
    }

    private static SqlException Error(params (int Number, string Message)[] errors) => SqlException.Create(errors);

    private static void Require(bool allowed, params (int Number, string Message)[] errors)
    {
        if (!allowed) throw Error(errors);
    }

    // ---- databases

    private void CreateDatabase(string db)
    {
        Require(ServerCatalog.IsServerRoleMember(Login, "dbcreator"), (262, "CREATE DATABASE permission denied in database 'master'."));
        Require(ServerCatalog.FindDatabase(db) is null, (1801, $"Database '{db}' already exists. Choose a different database name."));
        using (var file = ServerCatalog.OpenFile(ServerCatalog.FileOf(db)))
            ServerCatalog.Execute(file, "PRAGMA user_version = 0; VACUUM");
        ServerCatalog.FindDatabase(db);
        ServerCatalog.SetDatabase(db, "owner_sid", ServerCatalog.FindLogin(Login)?.Sid);
    }

    private void DropDatabase(string db)
    {
        var allowed = ServerCatalog.FindDatabase(db) is not null && !ServerCatalog.IsMaster(db) && MayAlter(db);
        Require(allowed, (3701, $"Cannot drop the database '{db}', because it does not exist or you do not have permission."));
        // Open connections are not checked, so this stub clears the pools and deletes the files,
        // where SQL Server refuses to drop a database that is in use with error 3702.
        SqliteConnection.ClearAllPools();
        var file = ServerCatalog.FileOf(db);
        foreach (var path in new[] { file, file + "-wal", file + "-shm", file + "-journal" }) File.Delete(path);
        ServerCatalog.ForgetDatabase(db);
    }

    /// <summary>ALTER and DROP DATABASE: dbcreator, the owner or db_owner.</summary>
    private bool MayAlter(string db) => ServerCatalog.IsServerRoleMember(Login, "dbcreator") || ServerCatalog.OwnsOrIsMember(Login, db, "db_owner");

    /// <summary>ALTER DATABASE ... SET OFFLINE / ONLINE / SINGLE_USER / MULTI_USER [WITH ROLLBACK IMMEDIATE].</summary>
    private void SetDatabase(string db, string option)
    {
        var allowed = ServerCatalog.FindDatabase(db) is not null && MayAlter(db);
        Require(allowed, (5011, $"User does not have permission to alter database '{db}', the database does not exist, or the database is not in a state that allows access checks."),
            (5069, "ALTER DATABASE statement failed."));
        if (option is "OFFLINE" or "ONLINE") ServerCatalog.SetDatabase(db, "state_desc", option);
        else if (option is "SINGLE_USER" or "MULTI_USER" or "RESTRICTED_USER") ServerCatalog.SetDatabase(db, "user_access_desc", option);
        else throw Error((102, $"Incorrect syntax near '{option}'."));
    }

    private void SetOwner(string db, string login)
    {
        Require(ServerCatalog.FindDatabase(db) is not null, (15010, $"The database '{db}' does not exist. Supply a valid database name. To see available databases, use sys.databases."));
        Require(ServerCatalog.IsSysAdmin(Login) || ServerCatalog.OwnsOrIsMember(Login, db), (15247, "User does not have permission to perform this action."));
        var owner = ServerCatalog.FindLogin(login);
        Require(owner is { Type: not "R" }, (15151, $"Cannot find the principal '{login}', because it does not exist or you do not have permission."));
        Require(!ServerCatalog.DatabasePrincipals(db).Any(p => p.Id >= 5 && p.Sid is { } sid && sid.AsSpan().SequenceEqual(owner!.Sid)),
            (15110, "The proposed new database owner is already a user or aliased in the database."));
        ServerCatalog.SetDatabase(db, "owner_sid", owner!.Sid);
    }

    // ---- logins, users and roles

    private void CreateLogin(string name, string type)
    {
        Require(ServerCatalog.IsServerRoleMember(Login, "securityadmin"), (15247, "User does not have permission to perform this action."));
        Require(ServerCatalog.FindLogin(name) is null, (15025, $"The server principal '{name}' already exists."));
        ServerCatalog.AddLogin(name, type);
    }

    private void DropLogin(string name)
    {
        var login = ServerCatalog.FindLogin(name);
        Require(login is { Type: not "R" } && ServerCatalog.IsServerRoleMember(Login, "securityadmin"),
            (15151, $"Cannot drop the login '{name}', because it does not exist or you do not have permission."));
        ServerCatalog.DropLogin(login!);
    }

    private void AddServerRoleMember(string role, string member)
    {
        Require(ServerCatalog.IsSysAdmin(Login), (15247, "User does not have permission to perform this action."));
        var r = ServerCatalog.FindLogin(role);
        Require(r is { Type: "R" }, (15151, $"Cannot alter the server role '{role}', because it does not exist or you do not have permission."));
        var m = ServerCatalog.FindLogin(member);
        Require(m is { Type: not "R" }, (15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission."));
        ServerCatalog.AddServerRoleMember(r!, m!);
    }

    private void CreateUser(string user, string loginName)
    {
        Require(ServerCatalog.IsDbOwner(Login, Database), (15247, "User does not have permission to perform this action."));
        var login = ServerCatalog.FindLogin(loginName);
        Require(login is { Type: not "R" }, (15007, $"'{loginName}' is not a valid login or you do not have permission."));
        var principals = ServerCatalog.DatabasePrincipals(Database);
        Require(!principals.Any(p => p.Name.Equals(user, StringComparison.OrdinalIgnoreCase)), (15023, $"User, group, or role '{user}' already exists in the current database."));
        Require(!principals.Any(p => p.Sid is { } sid && sid.AsSpan().SequenceEqual(login!.Sid)), (15063, "The login already has an account under a different user name."));
        ServerCatalog.AddUser(Database, user, login!.Type, login.Sid);
    }

    private void DropUser(string name)
    {
        Require(ServerCatalog.IsDbOwner(Login, Database), (15247, "User does not have permission to perform this action."));
        var user = ServerCatalog.FindPrincipal(Database, name);
        Require(user is { Type: not "R" }, (15151, $"Cannot drop the user '{name}', because it does not exist or you do not have permission."));
        Require(user!.Id >= 5, (15150, $"Cannot drop the user '{name}'."));
        ServerCatalog.DropUser(Database, user);
    }

    private void AddRoleMember(string role, string member)
    {
        Require(ServerCatalog.IsDbOwner(Login, Database), (15247, "User does not have permission to perform this action."));
        var r = ServerCatalog.FindPrincipal(Database, role);
        Require(r is { Type: "R" }, (15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission."));
        var m = ServerCatalog.FindPrincipal(Database, member);
        Require(m is not null, (15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission."));
        ServerCatalog.AddRoleMember(Database, r!, m!);
    }

    // ---- backup and restore

    private void Backup(string db, string path, Options options)
    {
        const string Abort = "BACKUP DATABASE is terminating abnormally.";
        var database = ServerCatalog.FindDatabase(db);
        Require(database is not null, (911, $"Database '{db}' does not exist. Make sure that the name is entered correctly."), (3013, Abort));
        Require(ServerCatalog.CanBackup(Login, db), (262, $"BACKUP DATABASE permission denied in database '{db}'."), (3013, Abort));
        Require(database!.State == "ONLINE", (942, $"Database '{db}' cannot be opened because it is offline."), (3013, Abort));
        // Compression is always refused, as on Express Edition, while other editions of SQL Server
        // accept WITH COMPRESSION.
        Require(!options.Flags.Contains("COMPRESSION"), (1844, "BACKUP DATABASE WITH COMPRESSION is not supported on Express Edition (64-bit)."), (3013, Abort));
        var start = DateTime.UtcNow;
        Device(path, Abort, () =>
        {
            // INIT or not, the file holds this one backup.
            File.Delete(path);
            // SQL Server's default, NOINIT, appends another backup set to an existing media file,
            // and FILE = n picks among the sets, but this stub replaces the file each time and
            // keeps FILE only as an unused flag.
            using var source = ServerCatalog.OpenFile(ServerCatalog.FileOf(db), SqliteOpenMode.ReadWrite);
            using var target = ServerCatalog.OpenFile(path);
            source.BackupDatabase(target);
            ServerCatalog.Execute(target, $"""
                PRAGMA journal_mode = DELETE;
                CREATE TABLE {HeaderTable} (BackupName TEXT, DatabaseName TEXT, BackupStartDate TEXT, BackupFinishDate TEXT);
                INSERT INTO {HeaderTable} VALUES (@name, @db, @start, @finish);
                """, ("@name", options.Name), ("@db", db), ("@start", start.ToString("O")), ("@finish", DateTime.UtcNow.ToString("O")));
        });
    }

    /// <summary>RESTORE HEADERONLY / FILELISTONLY / VERIFYONLY FROM DISK = path.</summary>
    private void ReadBackup(string kind, string path)
    {
        var abort = $"{(kind == "VERIFYONLY" ? "VERIFY DATABASE" : "RESTORE " + kind)} is terminating abnormally.";
        Require(ServerCatalog.IsServerRoleMember(Login, "dbcreator"), (262, "CREATE DATABASE permission denied in database 'master'."), (3013, abort));
        var header = Header(path, abort, verify: kind == "VERIFYONLY");
        var local = (DateTime utc) => DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified);
        // These result sets carry only a few columns, where SQL Server returns many more.
        // BackupType is always 1. The file list holds one data row and no log file row, which a
        // real backup also lists.
        if (kind == "HEADERONLY")
            Results.Add(new(["BackupName", "BackupType", "DatabaseName", "BackupStartDate", "BackupFinishDate"],
                [[(object?)header.BackupName ?? DBNull.Value, 1, header.DatabaseName, local(header.StartUtc), local(header.FinishUtc)]]));
        else if (kind == "FILELISTONLY")
            Results.Add(new(["LogicalName", "PhysicalName", "Type", "FileId"], [[header.DatabaseName, ServerCatalog.FileOf(header.DatabaseName), "D", 1L]]));
    }

    private void Restore(string db, string path, Options options)
    {
        const string Abort = "RESTORE DATABASE is terminating abnormally.";
        Require(ServerCatalog.CanRestore(Login, db), (3110, $"User does not have permission to RESTORE database '{db}'."), (3013, Abort));
        var header = Header(path, Abort, verify: false);
        var existing = ServerCatalog.FindDatabase(db);
        Require(existing is null || options.Flags.Contains("REPLACE") || header.DatabaseName.Equals(db, StringComparison.OrdinalIgnoreCase),
            (3154, $"The backup set holds a backup of a database other than the existing '{db}' database."), (3013, Abort));
        foreach (var (logical, _) in options.Moves)
            Require(logical.Equals(header.DatabaseName, StringComparison.OrdinalIgnoreCase),
                (3234, $"Logical file '{logical}' is not part of database '{db}'. Use RESTORE FILELISTONLY to list the logical file names."), (3013, Abort));
        // The data goes to the database's own file: the stand-in maps a database name to one file (MOVE names that file).
        SqliteConnection.ClearAllPools();
        Device(path, Abort, () =>
        {
            using var source = ServerCatalog.OpenFile(path, SqliteOpenMode.ReadOnly);
            using var target = ServerCatalog.OpenFile(ServerCatalog.FileOf(db));
            source.BackupDatabase(target);
            ServerCatalog.Execute(target, $"DROP TABLE {HeaderTable}");
        });
        ServerCatalog.FindDatabase(db);
        ServerCatalog.SetDatabase(db, "state_desc", options.Flags.Contains("NORECOVERY") ? "RESTORING" : "ONLINE");
        if (existing is null) ServerCatalog.SetDatabase(db, "owner_sid", ServerCatalog.FindLogin(Login)?.Sid);
    }

    /// <summary>The header of a stand-in backup file; with <paramref name="verify"/> its pages are checked as well.</summary>
    private static BackupHeader Header(string path, string abort, bool verify)
    {
        BackupHeader? header = null;
        Device(path, abort, () =>
        {
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            using var file = ServerCatalog.OpenFile(path, SqliteOpenMode.ReadOnly);
            try
            {
                header = ServerCatalog.Query(file, $"SELECT BackupName, DatabaseName, BackupStartDate, BackupFinishDate FROM {HeaderTable}")
                    .Select(r => new BackupHeader(r[0] as string, (string)r[1], Date(r[2]), Date(r[3]))).FirstOrDefault();
            }
            catch (SqliteException)
            {
                header = null;
            }
            Require(header is not null,
                (3241, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family."), (3013, abort));
            Require(!verify || ServerCatalog.Query(file, "PRAGMA integrity_check") is [[string ok]] && ok == "ok",
                (3189, "Damage to the backup set was detected."), (3013, abort));
        });
        return header!;
    }

    private static DateTime Date(object value) => DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>Runs file work on a backup device, with SQL Server's 3201 for a file or folder that cannot be opened.</summary>
    private static void Device(string path, string abort, Action work)
    {
        string? osError;
        try
        {
            if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir && !Directory.Exists(dir)) throw new DirectoryNotFoundException(dir);
            work();
            return;
        }
        catch (UnauthorizedAccessException)
        {
            osError = "5(Access is denied.)";
        }
        catch (DirectoryNotFoundException)
        {
            osError = "3(The system cannot find the path specified.)";
        }
        catch (FileNotFoundException)
        {
            osError = "2(The system cannot find the file specified.)";
        }
        catch (SqliteException e) when (e.SqliteErrorCode is 14 or 23) // can't open, no access
        {
            osError = "5(Access is denied.)";
        }
        catch (SqliteException e) when (e.SqliteErrorCode is 11 or 26) // corrupt, not a database
        {
            throw Error((3241, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family."), (3013, abort));
        }
        catch (SqliteException e)
        {
            throw SqlException.From(e);
        }
        catch (IOException e)
        {
            osError = e.Message;
        }
        throw Error((3201, $"Cannot open backup device '{path}'. Operating system error {osError}."), (3013, abort));
    }
}
