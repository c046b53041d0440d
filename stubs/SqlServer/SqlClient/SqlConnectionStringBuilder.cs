// SQL Server stand-in (over SQLite): SqlConnectionStringBuilder with the keys the product reads and writes. Synonyms
// (Server, Database, UID, PWD, Trusted_Connection, Timeout ...) are kept under one name, so setting InitialCatalog on
// a string that says Database=... replaces it.
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Data.SqlClient;

public enum SqlAuthenticationMethod
{
    NotSpecified = 0
}

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Server"] = "Data Source", ["Address"] = "Data Source", ["Addr"] = "Data Source", ["Network Address"] = "Data Source",
        ["Database"] = "Initial Catalog",
        ["UID"] = "User ID", ["User"] = "User ID",
        ["PWD"] = "Password",
        ["Trusted_Connection"] = "Integrated Security",
        ["Timeout"] = "Connect Timeout", ["Connection Timeout"] = "Connect Timeout"
    };

    public SqlConnectionStringBuilder()
    {
    }

    public SqlConnectionStringBuilder(string? connectionString) => ConnectionString = connectionString ?? "";

    /// <summary>
    /// Any keyword is stored here after the synonym mapping. SqlClient's builder throws
    /// ArgumentException for unsupported keywords and returns defaults for supported ones never
    /// set, while this lookup throws for those.
    /// </summary>
    [AllowNull]
    public override object this[string keyword]
    {
        get => base[Synonyms.GetValueOrDefault(keyword, keyword)];
        set => base[Synonyms.GetValueOrDefault(keyword, keyword)] = value;
    }

    public string DataSource { get => Text("Data Source"); set => this["Data Source"] = value; }

    public string InitialCatalog { get => Text("Initial Catalog"); set => this["Initial Catalog"] = value; }

    public string UserID { get => Text("User ID"); set => this["User ID"] = value; }

    public string Password { get => Text("Password"); set => this["Password"] = value; }

    public bool IntegratedSecurity
    {
        get => Text("Integrated Security").ToLowerInvariant() is "true" or "yes" or "sspi";
        set => this["Integrated Security"] = value;
    }

    public SqlAuthenticationMethod Authentication
    {
        get => Enum.TryParse<SqlAuthenticationMethod>(Text("Authentication"), true, out var method) ? method : SqlAuthenticationMethod.NotSpecified;
        set => this["Authentication"] = value == SqlAuthenticationMethod.NotSpecified ? null : value.ToString();
    }

    public bool Pooling { get => !Text("Pooling").Equals("false", StringComparison.OrdinalIgnoreCase); set => this["Pooling"] = value; }

    public int ConnectTimeout { get => int.TryParse(Text("Connect Timeout"), out var seconds) ? seconds : 15; set => this["Connect Timeout"] = value; }

    private string Text(string keyword) => TryGetValue(keyword, out var value) ? Convert.ToString(value) ?? "" : "";
}
