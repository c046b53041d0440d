// SQL Server stand-in (over SQLite): the server's own catalog, kept in the stand-in folder. master.db holds the logins,
// the server role members and the databases (id, owner, state); a database exists while its file is in the folder.
// A database's users and role members live in its own file (tables __StandInDatabasePrincipals and
// __StandInDatabaseRoleMembers), so a backup carries them as SQL Server's does. From these come the sys views, the
// server functions (DB_ID, SUSER_SNAME, IS_SRVROLEMEMBER, HAS_PERMS_BY_NAME, ...) and the permission checks.
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.SqlClient;

internal static class ServerCatalog
{
    internal sealed record Login(int Id, string Name, byte[] Sid, string Type);

    internal sealed record Database(int Id, string Name, byte[]? OwnerSid, string State, string UserAccess);

    internal sealed record Principal(int Id, string Name, string Type, byte[]? Sid, int? OwningId);

    /// <summary>
    /// The catalog's tables, with sa, the server roles the product names, and (principal 256) the Windows account that set
    /// the folder up, a sysadmin like the account that installs SQL Server.
    /// </summary>
    private const string MasterSchema = """
        CREATE TABLE IF NOT EXISTS server_principals (principal_id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, sid BLOB NOT NULL, type TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS server_role_members (role_principal_id INTEGER NOT NULL, member_principal_id INTEGER NOT NULL, PRIMARY KEY (role_principal_id, member_principal_id));
        CREATE TABLE IF NOT EXISTS databases (database_id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, owner_sid BLOB,
            state_desc TEXT NOT NULL DEFAULT 'ONLINE', user_access_desc TEXT NOT NULL DEFAULT 'MULTI_USER');
        INSERT OR IGNORE INTO server_principals VALUES (1, 'sa', x'01', 'S'), (3, 'sysadmin', x'03', 'R'), (4, 'securityadmin', x'04', 'R'),
            (9, 'dbcreator', x'09', 'R'), (256, @windows, randomblob(16), 'U');
        INSERT OR IGNORE INTO server_role_members VALUES (3, 1), (3, 256);
        INSERT OR IGNORE INTO databases (database_id, name, owner_sid) VALUES (1, 'master', x'01');
        """;

    private const string PrincipalsTable = "__StandInDatabasePrincipals";
    private const string RoleMembersTable = "__StandInDatabaseRoleMembers";

    /// <summary>The fixed database roles, with SQL Server's principal ids.</summary>
    private static readonly (int Id, string Name)[] FixedRoles =
    [
        (0, "public"), (16384, "db_owner"), (16385, "db_accessadmin"), (16386, "db_securityadmin"), (16387, "db_ddladmin"),
        (16389, "db_backupoperator"), (16390, "db_datareader"), (16391, "db_datawriter"), (16392, "db_denydatareader"), (16393, "db_denydatawriter")
    ];

    /// <summary>The master.db files whose tables this process has made sure of.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Ready = new();

    public static string WindowsLogin => Environment.UserDomainName + "\\" + Environment.UserName;

    public static bool IsMaster(string database) => database.Equals("master", StringComparison.OrdinalIgnoreCase);

    public static string FileOf(string database) => StandInDatabases.FileOf(IsMaster(database) ? "master" : database);

    public static SqliteConnection OpenFile(string file, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    public static SqliteConnection OpenMaster()
    {
        Directory.CreateDirectory(StandInDatabases.Folder);
        var file = FileOf("master");
        var fresh = !File.Exists(file) || !Ready.ContainsKey(file);
        var master = OpenFile(file);
        if (fresh) Execute(master, MasterSchema, ("@windows", WindowsLogin));
        Ready[file] = true;
        return master;
    }

    public static int Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    public static List<object[]> Query(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static int Int(object value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);

    // ---- logins and server roles

    public static List<Login> Logins()
    {
        using var master = OpenMaster();
        return Query(master, "SELECT principal_id, name, sid, type FROM server_principals ORDER BY principal_id")
            .Select(r => new Login(Int(r[0]), (string)r[1], (byte[])r[2], (string)r[3])).ToList();
    }

    public static Login? FindLogin(string? name) => name is null ? null : Logins().FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static Login? FindLogin(byte[]? sid) => sid is null ? null : Logins().FirstOrDefault(l => l.Sid.AsSpan().SequenceEqual(sid));

    public static void AddLogin(string name, string type)
    {
        using var master = OpenMaster();
        Execute(master, "INSERT INTO server_principals SELECT max(MAX(principal_id) + 1, 257), @name, randomblob(16), @type FROM server_principals",
            ("@name", name), ("@type", type));
    }

    public static void DropLogin(Login login)
    {
        using var master = OpenMaster();
        Execute(master, "DELETE FROM server_role_members WHERE member_principal_id = @id; DELETE FROM server_principals WHERE principal_id = @id", ("@id", login.Id));
    }

    public static void AddServerRoleMember(Login role, Login member)
    {
        using var master = OpenMaster();
        Execute(master, "INSERT OR IGNORE INTO server_role_members VALUES (@role, @member)", ("@role", role.Id), ("@member", member.Id));
    }

    public static bool IsServerRoleMember(string login, string role)
    {
        if (!role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase) && IsServerRoleMember(login, "sysadmin")) return true;
        using var master = OpenMaster();
        return Query(master, """
            SELECT 1 FROM server_role_members m JOIN server_principals r ON r.principal_id = m.role_principal_id
            JOIN server_principals l ON l.principal_id = m.member_principal_id WHERE r.name = @role AND l.name = @login
            """, ("@role", role), ("@login", login)).Count > 0;
    }

    // ---- databases: a database is there while its file is

    public static Database? FindDatabase(string name)
    {
        using var master = OpenMaster();
        if (!IsMaster(name) && !File.Exists(FileOf(name)))
        {
            Execute(master, "DELETE FROM databases WHERE name = @name", ("@name", name));
            return null;
        }
        Database? Row() => Query(master, "SELECT database_id, name, owner_sid, state_desc, user_access_desc FROM databases WHERE name = @name", ("@name", name))
            .Select(r => new Database(Int(r[0]), (string)r[1], r[2] as byte[], (string)r[3], (string)r[4])).SingleOrDefault();
        if (Row() is { } database) return database;
        // A file made outside CREATE DATABASE (EF's migrations create theirs) is owned by the folder's Windows administrator.
        Execute(master, """
            INSERT OR IGNORE INTO databases (database_id, name, owner_sid)
            SELECT max(MAX(database_id) + 1, 5), @name, (SELECT sid FROM server_principals WHERE principal_id = 256) FROM databases
            """, ("@name", name));
        return Row();
    }

    public static List<Database> Databases()
    {
        var files = Directory.EnumerateFiles(StandInDatabases.Folder, "*.db").Where(f => f.EndsWith(".db", StringComparison.Ordinal))
            .Select(Path.GetFileNameWithoutExtension);
        // Only master is always listed. SQL Server always has tempdb, model and msdb with ids 2 to
        // 4, but they do not exist here, and other databases are numbered from 5.
        var names = new List<string> { "master" };
        using (var master = OpenMaster())
            names.AddRange(Query(master, "SELECT name FROM databases").Select(r => (string)r[0]));
        return names.Concat(files).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(n => FindDatabase(n!)).OfType<Database>().OrderBy(d => d.Id).ToList();
    }

    public static void SetDatabase(string name, string column, object? value)
    {
        using var master = OpenMaster();
        Execute(master, $"UPDATE databases SET {column} = @value WHERE name = @name", ("@value", value), ("@name", name));
    }

    public static void ForgetDatabase(string name)
    {
        using var master = OpenMaster();
        Execute(master, "DELETE FROM databases WHERE name = @name", ("@name", name));
    }

    // ---- database users and roles, in the database's own file

    public static List<Principal> DatabasePrincipals(string database)
    {
        var ownerSid = FindDatabase(database)?.OwnerSid;
        var principals = new List<Principal>
        {
            new(1, "dbo", "S", ownerSid, null), new(2, "guest", "S", [0], null), new(3, "INFORMATION_SCHEMA", "S", null, null), new(4, "sys", "S", null, null)
        };
        principals.AddRange(FixedRoles.Select(r => new Principal(r.Id, r.Name, "R", null, 1)));
        using var db = OpenFile(FileOf(database), SqliteOpenMode.ReadWrite);
        if (HasTable(db, PrincipalsTable))
            principals.AddRange(Query(db, $"SELECT principal_id, name, type, sid, owning_principal_id FROM {PrincipalsTable}")
                .Select(r => new Principal(Int(r[0]), (string)r[1], (string)r[2], r[3] as byte[], r[4] is DBNull ? null : Int(r[4]))));
        return principals;
    }

    public static Principal? FindPrincipal(string database, string name)
        => DatabasePrincipals(database).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static List<(int Role, int Member)> RoleMembers(string database)
    {
        var members = new List<(int, int)> { (16384, 1) };
        using var db = OpenFile(FileOf(database), SqliteOpenMode.ReadWrite);
        if (HasTable(db, RoleMembersTable))
            members.AddRange(Query(db, $"SELECT role_principal_id, member_principal_id FROM {RoleMembersTable}").Select(r => (Int(r[0]), Int(r[1]))));
        return members;
    }

    public static void AddUser(string database, string name, string type, byte[] sid)
    {
        using var db = OpenFile(FileOf(database), SqliteOpenMode.ReadWrite);
        Execute(db, $"""
            CREATE TABLE IF NOT EXISTS {PrincipalsTable} (principal_id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, type TEXT NOT NULL, sid BLOB, owning_principal_id INTEGER);
            INSERT INTO {PrincipalsTable} SELECT max(IFNULL(MAX(principal_id), 4) + 1, 5), @name, @type, @sid, NULL FROM {PrincipalsTable} WHERE principal_id < 16384
            """, ("@name", name), ("@type", type), ("@sid", sid));
    }

    public static void DropUser(string database, Principal user)
    {
        using var db = OpenFile(FileOf(database), SqliteOpenMode.ReadWrite);
        Execute(db, $"DELETE FROM {PrincipalsTable} WHERE principal_id = @id", ("@id", user.Id));
        if (HasTable(db, RoleMembersTable)) Execute(db, $"DELETE FROM {RoleMembersTable} WHERE member_principal_id = @id", ("@id", user.Id));
    }

    public static void AddRoleMember(string database, Principal role, Principal member)
    {
        using var db = OpenFile(FileOf(database), SqliteOpenMode.ReadWrite);
        Execute(db, $"""
            CREATE TABLE IF NOT EXISTS {RoleMembersTable} (role_principal_id INTEGER NOT NULL, member_principal_id INTEGER NOT NULL, PRIMARY KEY (role_principal_id, member_principal_id));
            INSERT OR IGNORE INTO {RoleMembersTable} VALUES (@role, @member)
            """, ("@role", role.Id), ("@member", member.Id));
    }

    private static bool HasTable(SqliteConnection db, string table)
        => Query(db, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name", ("@name", table)).Count > 0;

    // ---- permissions

    public static bool IsSysAdmin(string login) => login.Equals("sa", StringComparison.OrdinalIgnoreCase) || IsServerRoleMember(login, "sysadmin");

    /// <summary>Whether the login owns the database or, through its user there, is a member of one of the roles.</summary>
    public static bool OwnsOrIsMember(string login, string database, params string[] roles)
    {
        if (FindLogin(login)?.Sid is not { } sid || FindDatabase(database) is not { } db) return false;
        if (db.OwnerSid is { } owner && owner.AsSpan().SequenceEqual(sid)) return true;
        var principals = DatabasePrincipals(database);
        var user = principals.FirstOrDefault(p => p.Type != "R" && p.Sid is { } s && s.AsSpan().SequenceEqual(sid));
        return user is not null && RoleMembers(database).Any(m => m.Member == user.Id
            && roles.Contains(principals.FirstOrDefault(p => p.Id == m.Role)?.Name, StringComparer.OrdinalIgnoreCase));
    }

    public static bool IsDbOwner(string login, string database) => IsSysAdmin(login) || OwnsOrIsMember(login, database, "db_owner");

    public static bool CanBackup(string login, string database) => IsSysAdmin(login) || OwnsOrIsMember(login, database, "db_owner", "db_backupoperator");

    /// <summary>RESTORE: sysadmin, dbcreator, or the owner of the database restored over.</summary>
    public static bool CanRestore(string login, string database) => IsServerRoleMember(login, "dbcreator") || OwnsOrIsMember(login, database);

    // ---- the server functions and the sys views, on a connection

    public static void AddFunctions(SqlConnection connection)
    {
        var sqlite = connection.Sqlite;
        var login = connection.Login;
        var database = connection.Database;
        sqlite.CreateFunction("DB_ID", () => FindDatabase(database)?.Id);
        sqlite.CreateFunction("DB_ID", (string? name) => name is null ? null : FindDatabase(name)?.Id);
        sqlite.CreateFunction("DB_NAME", () => database);
        sqlite.CreateFunction("DB_NAME", (int id) => Databases().FirstOrDefault(d => d.Id == id)?.Name);
        sqlite.CreateFunction("SUSER_SNAME", () => login);
        sqlite.CreateFunction("SUSER_SNAME", (byte[]? sid) => FindLogin(sid)?.Name);
        sqlite.CreateFunction("SUSER_SID", () => FindLogin(login)?.Sid);
        sqlite.CreateFunction("SUSER_SID", (string? name) => FindLogin(name)?.Sid);
        sqlite.CreateFunction("SUSER_ID", (string? name) => FindLogin(name)?.Id);
        // Only the one-argument form exists here: SQL Server's optional second argument, a login
        // to check instead of the current one, is not taken.
        sqlite.CreateFunction("IS_SRVROLEMEMBER", (string role) => FindLogin(role) is { Type: "R" } ? IsServerRoleMember(login, role) ? 1 : 0 : (int?)null);
        // Only the DATABASE class is answered, and any other class gives NULL. Within it, only
        // BACKUP DATABASE is told apart, and every other permission is granted just to db_owner,
        // whereas SQL Server checks each permission on its own.
        sqlite.CreateFunction("HAS_PERMS_BY_NAME", (string? securable, string @class, string permission) =>
            !@class.Equals("DATABASE", StringComparison.OrdinalIgnoreCase) || securable is null || FindDatabase(securable) is null ? (int?)null
            : (permission.Equals("BACKUP DATABASE", StringComparison.OrdinalIgnoreCase) ? CanBackup(login, securable) : IsDbOwner(login, securable)) ? 1 : 0);
        sqlite.CreateFunction("DATABASE_PRINCIPAL_ID", (string? name) => name is null ? null : FindPrincipal(database, name)?.Id);
        // The answers are fixed: every server reports itself as Express (engine edition 4), and
        // any property other than these gives NULL, where SQL Server knows many more.
        sqlite.CreateFunction("SERVERPROPERTY", (string property) => property.ToUpperInvariant() switch
        {
            "ENGINEEDITION" => 4,
            "EDITION" => "Express Edition (64-bit)",
            "SERVERNAME" or "MACHINENAME" => (object)Environment.MachineName,
            _ => null
        });
        sqlite.CreateFunction("OBJECT_ID", (string? name) => ObjectId(sqlite, name, null));
        sqlite.CreateFunction("OBJECT_ID", (string? name, string? type) => ObjectId(sqlite, name, type));
        // Only the bracket form exists here, with no second quote-character argument and no length
        // limit; SQL Server returns NULL for input longer than 128 characters.
        sqlite.CreateFunction("QUOTENAME", (string? name) => name is null ? null : "[" + name.Replace("]", "]]") + "]");
    }

    /// <summary>A table's (U) or view's (V) id, from its last name part: schemas are not kept.</summary>
    private static long? ObjectId(SqliteConnection sqlite, string? name, string? type)
    {
        if (name is null) return null;
        var table = name.Split('.')[^1].Trim('[', ']', '"');
        // Only types U and V are matched; any other type gives an empty kind that finds nothing.
        // The ids returned are sqlite_master rowids, not SQL Server object ids.
        var kind = type?.Trim().ToUpperInvariant() switch { "U" => "table", "V" => "view", null => null, _ => "" };
        return Query(sqlite, "SELECT rowid FROM main.sqlite_master WHERE name = @name COLLATE NOCASE AND type IN ('table', 'view') AND IFNULL(@kind, type) = type",
            ("@name", table), ("@kind", kind)).Select(r => (long?)r[0]).FirstOrDefault();
    }

    /// <summary>Fills the in-memory schema sys with the catalog views, as they stand now, for a statement that reads them.</summary>
    public static void RefreshSys(SqlConnection connection)
    {
        var sqlite = connection.Sqlite;
        if (!connection.SysAttached)
        {
            Execute(sqlite, """
                ATTACH DATABASE ':memory:' AS sys;
                CREATE TABLE sys.databases (database_id INTEGER, name TEXT COLLATE NOCASE, owner_sid BLOB, state_desc TEXT, user_access_desc TEXT);
                CREATE TABLE sys.master_files (database_id INTEGER, file_id INTEGER, type INTEGER, type_desc TEXT, name TEXT COLLATE NOCASE, physical_name TEXT, size INTEGER);
                CREATE TABLE sys.database_files (file_id INTEGER, type INTEGER, type_desc TEXT, name TEXT COLLATE NOCASE, physical_name TEXT, size INTEGER);
                CREATE TABLE sys.server_principals (principal_id INTEGER, name TEXT COLLATE NOCASE, sid BLOB, type TEXT);
                CREATE TABLE sys.database_principals (principal_id INTEGER, name TEXT COLLATE NOCASE, type TEXT, sid BLOB, owning_principal_id INTEGER);
                CREATE TABLE sys.database_role_members (role_principal_id INTEGER, member_principal_id INTEGER);
                CREATE TABLE sys.schemas (schema_id INTEGER, name TEXT COLLATE NOCASE, principal_id INTEGER);
                """);
            connection.SysAttached = true;
        }
        Execute(sqlite, """
            DELETE FROM sys.databases; DELETE FROM sys.master_files; DELETE FROM sys.database_files; DELETE FROM sys.server_principals;
            DELETE FROM sys.database_principals; DELETE FROM sys.database_role_members; DELETE FROM sys.schemas;
            INSERT INTO sys.schemas VALUES (1, 'dbo', 1), (2, 'guest', 2), (3, 'INFORMATION_SCHEMA', 3), (4, 'sys', 4);
            """);
        var current = connection.Database;
        foreach (var db in Databases())
        {
            var file = FileOf(db.Name);
            Execute(sqlite, "INSERT INTO sys.databases VALUES (@id, @name, @owner, @state, @access)",
                ("@id", db.Id), ("@name", db.Name), ("@owner", db.OwnerSid), ("@state", db.State), ("@access", db.UserAccess));
            // Each database gets only its ROWS file here, while SQL Server also lists a LOG file
            // for every database.
            Execute(sqlite, "INSERT INTO sys.master_files VALUES (@id, 1, 0, 'ROWS', @name, @file, @size)",
                ("@id", db.Id), ("@name", db.Name), ("@file", file), ("@size", Pages(file)));
            if (db.Name.Equals(current, StringComparison.OrdinalIgnoreCase))
                Execute(sqlite, "INSERT INTO sys.database_files VALUES (1, 0, 'ROWS', @name, @file, @size)", ("@name", db.Name), ("@file", file), ("@size", Pages(file)));
        }
        foreach (var login in Logins())
            Execute(sqlite, "INSERT INTO sys.server_principals VALUES (@id, @name, @sid, @type)", ("@id", login.Id), ("@name", login.Name), ("@sid", login.Sid), ("@type", login.Type));
        foreach (var p in DatabasePrincipals(current))
            Execute(sqlite, "INSERT INTO sys.database_principals VALUES (@id, @name, @type, @sid, @owner)",
                ("@id", p.Id), ("@name", p.Name), ("@type", p.Type), ("@sid", p.Sid), ("@owner", p.OwningId));
        foreach (var (role, member) in RoleMembers(current))
            Execute(sqlite, "INSERT INTO sys.database_role_members VALUES (@role, @member)", ("@role", role), ("@member", member));
    }

    /// <summary>The size of a database file (with its write-ahead log) in SQL Server's 8 KB pages.</summary>
    private static long Pages(string file)
    {
        long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;
        return (Length(file) + Length(file + "-wal") + 8191) / 8192;
    }
}
