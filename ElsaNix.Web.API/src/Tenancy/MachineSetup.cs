/*
 * Installs, updates, stops or removes this program's Windows service from the command line, and
 * reports the outcome to a console writer and an optional result file. RunAsync parses the
 * arguments, checks for administrator rights, and then hands one shared result dictionary to
 * InstallAsync, UpdateAsync, StopService or Uninstall; its finally block writes that dictionary
 * out. Install runs eight ordered steps: find and start a local SQL Server instance, build
 * settings.json, register the service, set folder ACLs, create and initialise the database, open
 * the firewall, write the elsanix.cmd wrapper, then start the service and poll it. Update reads
 * the port, server and database back from the service registry and settings.json, then migrates
 * the database or creates it again. External tools (sc.exe, icacls.exe, netsh.exe and this same
 * exe) run through Run and Child, which turn a failure exit code into a SetupException.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.API.Structure;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// برنامه‌ی نصب ElsaNix (مستر) برای یک کامپیوتر ویندوز. یک فایل exe با چند دستور:
/// <code>
/// ElsaNix.Web.API.exe setup install --root=C:\ElsaNix [--sql=Name] [--port=5234] [--database=ElsaNixDB] [--admin=admin]
/// ElsaNix.Web.API.exe setup update --root=C:\ElsaNix
/// ElsaNix.Web.API.exe setup stop | setup uninstall
/// </code>
/// نصب خودکار پنج چیز را روی هم می‌گذارد که در چنین نصب‌هایی شکست می‌خورند: پیدا کردن خود SQL Server ولو بی‌نام، سطح دسترسی حسابی که نصب
/// می‌کند، دسترسی پوشه‌ها به حساب سرویس، صاحب SQL Server روی پشتیبان‌ها و سرور پیشین، و فایروال.
///
/// کارهای سیستمی (خدمت، فایروال، مجوز پوشه‌ها) را این کلاس هر بار درست می‌کند؛ کار دیتابیس (init/migrate) را برنامه‌ی دیتابیس همین exe انجام می‌دهد.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineSetup
{
    public const string Verb = "setup";
    public const string ServiceName = "ElsaNix";
    /// <summary>
    /// The virtual account the service runs as. sc config obj= sets it, icacls grants name it, and
    /// database init receives it through --grant.
    /// </summary>
    public const string ServiceAccount = @"NT SERVICE\ElsaNix";
    public const string FirewallRule = "ElsaNix";
    /// <summary>
    /// Used when install gets no --port, and when update finds no port it can parse in the
    /// service's registry environment.
    /// </summary>
    public const int DefaultPort = 5234;
    public const string ExeName = "ElsaNix.Web.API.exe";

    /// <summary>
    /// Carries a message meant for the user. RunAsync prints it, stores it as result["error"] and
    /// returns 1, while any other exception is reported as unexpected.
    /// </summary>
    public sealed class SetupException(string message) : Exception(message);

    /// <summary>
    /// Action is the first argument that does not start with "--", lowercased. Values uses
    /// case-insensitive keys because Parse builds it with OrdinalIgnoreCase.
    /// </summary>
    public sealed record Options(string Action, IReadOnlyDictionary<string, string> Values)
    {
        /// <summary>مقدار گزینه، خالی وقتی داده نشده.</summary>
        public string? this[string key] => Values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
    }

    /// <summary>«ElsaNix.exe setup ...» — هر چیزِ دیگر (خدمت/برنامه‌ی عادی) رد می‌شود تا کد خدمت همان مسیر همیشگی را برود.</summary>
    public static bool IsCommand(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Verb, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// args[0] is the verb and is skipped. For example, ["setup","Install","--root=\"C:\\X\"
    /// ","--port"] gives Action "install", root "C:\X" (whitespace and quotes trimmed) and port "".
    /// </summary>
    public static Options Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? action = null;
        foreach (var arg in args.Skip(1))
        {
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                var equal = arg.IndexOf('=');
                // A flag without "=" is stored with an empty value, which the indexer treats as
                // absent. Only the first "=" splits the text, so "--sql=a=b" gives "a=b". A
                // repeated key keeps its last value.
                values[equal > 0 ? arg[2..equal] : arg[2..]] = equal > 0 ? arg[(equal + 1)..].Trim().Trim('"') : "";
            }
            else if (action == null)
                action = arg.ToLowerInvariant();
            else
                throw new SetupException("آرگومان اضافه: " + arg);
        }
        // With no action, "help" falls into RunAsync's usage branch, which returns 2.
        return new Options(action ?? "help", values);
    }

    /// <returns>کد خروج</returns>
    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        // Exit codes: 2 for bad arguments or usage, 1 for a failed action, 0 for success.
        Options options;
        try
        {
            options = Parse(args);
        }
        catch (SetupException ex)
        {
            output.WriteLine("خطا: " + ex.Message);
            return 2;
        }
        // The path is resolved before any work so the finally block can write it even after a
        // failure. Parse errors return earlier, so they write no file.
        var resultFile = options["result"] is { } resultArg ? Path.GetFullPath(resultArg) : null;
        // ok stays "0" unless the action completes, so a partial run still reports failure.
        var result = new Dictionary<string, string> { ["ok"] = "0" };
        try
        {
            // Unknown actions print usage before the administrator check, so help works without
            // elevation.
            switch (options.Action)
            {
                case "install":
                case "update":
                case "stop":
                case "uninstall":
                    break;
                default:
                    output.WriteLine("setup install --root=<folder> --sql=<server> [--port=5234] [--database=ElsaNixDB] [--admin=admin] [--result=<file.json>]");
                    output.WriteLine("setup update --root=<folder> [--result=<file.json>] | setup stop | setup uninstall");
                    return 2;
            }
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                throw new SetupException("برنامه‌ی نصب باید با دسترسی مدیر ویندوز (Administrator) اجرا شود.");
            switch (options.Action)
            {
                case "install": await InstallAsync(options, result, output); break;
                case "update": await UpdateAsync(options, result, output); break;
                case "stop": StopService(output); break;
                // Only "uninstall" can reach here, because the first switch already returned for
                // every other action.
                default: Uninstall(output); break;
            }
            result["ok"] = "1";
            return 0;
        }
        catch (SetupException ex)
        {
            output.WriteLine("خطا: " + ex.Message);
            result["error"] = ex.Message;
            return 1;
        }
        catch (Exception ex)
        {
            output.WriteLine("خطای غیرمنتظره (" + ex.GetType().Name + "): " + ex.Message);
            result["error"] = "خطای غیرمنتظره: " + ex.Message;
            return 1;
        }
        finally
        {
            // پس از خطا هم گزارش نوشته می‌شود تا نصب‌کننده نتیجه را بداند
            if (resultFile != null)
                await File.WriteAllTextAsync(resultFile,
                    "[result]\r\n" + string.Concat(result.Select(r => r.Key + "=" + r.Value.ReplaceLineEndings(" ") + "\r\n")), Encoding.Unicode);
        }
    }

    // ============================================================ install / update

    private static async Task InstallAsync(Options o, Dictionary<string, string> result, TextWriter output)
    {
        // --root is required and is made absolute, so every Layout path derived from it is
        // absolute too.
        var root = Path.GetFullPath(o["root"] ?? throw new SetupException("پوشه‌ی نصب (--root) داده نشده"));
        var layout = new Layout(root);
        // The port must parse and fall in 1..65535. A missing or empty --port means DefaultPort.
        var port = o["port"] is null ? DefaultPort
            : int.TryParse(o["port"], out var parsedPort) && parsedPort is > 0 and < 65536 ? parsedPort
            : throw new SetupException("پورت نامعتبر: " + o["port"]);
        var database = o["database"] ?? "ElsaNixDB";
        var admin = o["admin"] ?? "admin";

        output.WriteLine("1/8 SQL Server");
        // With no --sql, FindSqlInstance needs exactly one installed instance. EnsureRunning then
        // waits up to two minutes for it to start.
        var sql = FindSqlInstance(o["sql"]);
        EnsureRunning(sql.Service, TimeSpan.FromMinutes(2));
        output.WriteLine($"   {sql.Server} (SQL Server {sql.Major})");

        output.WriteLine("2/8 settings");
        // The folders are created before the settings file is read or written, because that file
        // lives under data.
        foreach (var directory in new[] { layout.Data, layout.Backups, layout.Logs })
            Directory.CreateDirectory(directory);
        // An existing settings file is reused, so its JWT key survives a reinstall while the
        // connection string and backup folder are overwritten.
        var settings = BuildSettings(
            File.Exists(layout.SettingsFile) ? File.ReadAllText(layout.SettingsFile) : null,
            ConnectionString(sql.Server, database),
            layout.Backups);

        output.WriteLine("3/8 service");
        StopService(output); // خدمتِ روشن app را قفل می‌کند
        // The port is checked only after the old service has stopped, so its own listener does not
        // count as busy.
        EnsurePortFree(port);
        // The service is registered here, before step 4, because the grants there name its
        // account, NT SERVICE\ElsaNix.
        ConfigureService(layout, sql.Service, port);

        output.WriteLine("4/8 permissions");
        // the service account reads the app and writes its own logs
        Icacls(layout.App, "/grant", ServiceAccount + ":(OI)(CI)RX");
        // Logs needs Modify because the service writes there, while the app folder only needs read
        // and execute.
        Icacls(layout.Logs, "/grant", ServiceAccount + ":(OI)(CI)M");
        // the settings hold the JWT key: only administrators and SYSTEM may change them, the service only reads them
        Icacls(layout.Data,
            "/inheritance:r",
            "/grant:r", @"*S-1-5-32-544:(OI)(CI)F",
            @"*S-1-5-18:(OI)(CI)F",
            ServiceAccount + ":(OI)(CI)R");
        // The file is written after the data folder's inheritance has been cut and replaced. A
        // newly created file therefore takes the restricted rule, and the following /reset brings
        // files that already existed under the same rule.
        await File.WriteAllTextAsync(layout.SettingsFile, settings, new UTF8Encoding(false));
        // files already in data take the folder's rule
        Icacls(Path.Combine(layout.Data, "*"), "/reset", "/T");
        // the service and SQL Server both write backups
        var sqlAccount = sql.Account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) ? @"*S-1-5-18" : sql.Account;
        // SQL Server writes backup files itself under its own account, so that account needs
        // Modify here alongside ServiceAccount.
        Icacls(layout.Backups, "/grant", ServiceAccount + ":(OI)(CI)M", sqlAccount + ":(OI)(CI)M");

        output.WriteLine($"5/8 database {database}");
        // The database must exist before init, which runs this exe's database command against the
        // connection string in settings.json.
        await CreateDatabaseAsync(sql.Server, database);
        await InitDatabaseAsync(layout, admin, result, output);

        output.WriteLine($"6/8 firewall (TCP {port})");
        Firewall(port);

        output.WriteLine("7/8 elsanix.cmd");
        WriteWrapper(layout);

        output.WriteLine("8/8 start");
        // The service is started only after the database, firewall and wrapper are in place. A
        // start or health timeout fails the whole install.
        await StartAsync(port);
        // The SQL instance is passed so the result also carries sqlServer and sqlMajor.
        Report(result, port, sql);
    }

    /// <summary>کد جدید را می‌ریزد؛ همان مسیر نصب می‌ماند، دیتابیس و پشتیبان‌ها و تنظیمات دست نمی‌خورند (آن را برنامه می‌داند).</summary>
    private static async Task UpdateAsync(Options o, Dictionary<string, string> result, TextWriter output)
    {
        var root = Path.GetFullPath(o["root"] ?? throw new SetupException("پوشه‌ی نصب (--root) داده نشده"));
        var layout = new Layout(root);
        // An install is recognised by two things: settings.json exists and the service is
        // registered. Either one missing fails before anything is stopped.
        if (!File.Exists(layout.SettingsFile) || ServiceImagePath() == null)
            throw new SetupException("فروش‌آرا در " + root + " نصب نیست؛ برنامه‌ی نصب را بدون آپدیت اجرا کنید.");
        // The port comes from ASPNETCORE_URLS in the service's registry environment, written by
        // ConfigureService.
        var port = ServicePort() ?? DefaultPort;

        output.WriteLine("1/4 service");
        StopService(output); // روی همان فروش‌آرای در حال اجرا، app قفل است و پشتیبان را هم نمی‌توان نوشت
        EnsurePortFree(port);
        // The service is registered again only when its image path differs from this root's exe,
        // such as after the install folder moved. Its SQL dependency is then taken from
        // settings.json.
        if (!string.Equals(ServiceImagePath(), Quote(layout.Exe), StringComparison.OrdinalIgnoreCase))
            ConfigureService(layout, SqlServiceOfSettings(layout), port); // نصب عوض شده
        Directory.CreateDirectory(layout.Logs); // برای نصب‌هایی که پوشه ندارد
        // The grants are applied again on every update, so files copied into app and Logs are
        // covered.
        Icacls(layout.App, "/grant", ServiceAccount + ":(OI)(CI)RX");
        Icacls(layout.Logs, "/grant", ServiceAccount + ":(OI)(CI)M");

        var (server, database) = DatabaseOfSettings(layout);
        // Both the SQL service name and the server name come from the same connection string in
        // settings.json.
        EnsureRunning(SqlServiceOfSettings(layout), TimeSpan.FromMinutes(2));
        // a missing database is made again, and the result says so
        var exists = await DatabaseExistsAsync(server, database);
        if (exists)
        {
            output.WriteLine("2/4 database migrate (backs up first)");
            // Child throws on a non-zero exit code, so a failed migrate stops the update before
            // the service starts.
            Child(layout, output, "database", "migrate");
        }
        else
        {
            output.WriteLine($"2/4 database {database} not found on {server}: made again");
            await CreateDatabaseAsync(server, database);
            // Update takes no --admin option, so a recreated database always gets the default
            // admin name.
            await InitDatabaseAsync(layout, "admin", result, output);
            result["recreated"] = "1";
        }

        output.WriteLine("3/4 elsanix.cmd");
        WriteWrapper(layout);

        output.WriteLine("4/4 start");
        await StartAsync(port);
        // Null is passed because update never looks up the instance, so sqlServer and sqlMajor are
        // left out of the result.
        Report(result, port, null);
    }

    private static void Uninstall(TextWriter output)
    {
        // Stopping returns immediately when the service is not registered.
        StopService(output);
        // sc delete runs only for a registered service, because Run would throw on its failure for
        // a missing one.
        if (ServiceImagePath() != null)
        {
            Run("sc.exe", "delete", ServiceName);
            output.WriteLine("   service " + ServiceName + " deleted");
        }
        // check is false so a missing firewall rule does not fail the uninstall. Folders, settings
        // and the database are left in place.
        Run(check: false, "netsh.exe", "advfirewall", "firewall", "delete", "rule", "name=" + FirewallRule);
        // Backups are the data: they are not removed
    }

    // ============================================================ SQL Server

    /// <summary>
    /// نمونه‌ی مشخص‌شده، یا تنها نمونه‌ی نصب‌شده.
    /// </summary>
    public static SqlInstance FindSqlInstance(string? wanted)
    {
        // All instances come from the registry, so an instance whose service key is missing is
        // never offered.
        var instances = SqlInstances();
        if (instances.Count == 0)
            throw new SetupException("SQL Server روی این کامپیوتر نصب نیست.");
        // Without a requested name, the single instance is chosen. When there are several, the
        // error lists their server names so the user can pick one.
        if (string.IsNullOrWhiteSpace(wanted))
            return instances.Count == 1 ? instances[0]
                : throw new SetupException("چند SQL Server روی این کامپیوتر هست؛ یکی را انتخاب کنید: " + string.Join("، ", instances.Select(i => i.Server)));
        // Matching is by instance name, so ".\SQLEXPRESS", "localhost\SQLEXPRESS" and "SQLEXPRESS"
        // all select the same instance.
        var name = InstanceName(wanted);
        return instances.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? throw new SetupException($"SQL Server «{wanted}» روی این کامپیوتر نیست. نصب‌شده‌ها: " + string.Join("، ", instances.Select(i => i.Server)));
    }

    /// <summary>نام نمونه از نام سرور؛ "." یا "(local)" یا نام کامپیوتر = همین کامپیوتر، و نامِ تنها خودش نام نمونه است.</summary>
    public static string InstanceName(string server)
    {
        // Trace: "." gives MSSQLSERVER; "(local)\SQLEXPRESS" gives SQLEXPRESS; "SQLEXPRESS" has no
        // backslash and a non-local host, so it is returned as a bare instance name; "OTHERPC\X"
        // throws.
        var source = server.Trim();
        var backslash = source.IndexOf('\\');
        var host = backslash < 0 ? source : source[..backslash];
        var instance = backslash < 0 ? "" : source[(backslash + 1)..];
        // Only these literal hosts and this machine's name count as local. A bare "localhost" has
        // no instance part, so it means the default instance.
        var local = host is "." or "(local)" or "localhost" or "127.0.0.1"
                    || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        if (!local && backslash < 0)
            return host; // فقط نام نمونه
        if (!local)
            throw new SetupException("SQL Server باید روی همین کامپیوتر باشد: " + server);
        return instance.Length > 0 ? instance : "MSSQLSERVER";
    }

    /// <summary>
    /// نمونه‌های نصب‌شده از رجیستری، با نسخه و حسابِ اجرای خدمتشان.
    /// </summary>
    public static List<SqlInstance> SqlInstances()
    {
        var result = new List<SqlInstance>();
        // Each value under this key maps an instance name to an internal id. A machine without the
        // key yields an empty list, which FindSqlInstance reports as SQL Server not installed.
        using var names = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        if (names == null) return result;
        foreach (var name in names.GetValueNames())
        {
            var actual = names.GetValue(name) as string ?? "";
            // The default instance's service is MSSQLSERVER. A named instance's service is MSSQL$
            // followed by its name.
            var service = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : @"MSSQL$" + name;
            // The major version is the number between "MSSQL" and the first dot.
            // "MSSQL16.SQLEXPRESS" has its dot at index 7, so actual[5..7] gives 16. Any other
            // shape gives 0.
            var major = actual.StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase) && actual.IndexOf('.') is > 5 and var end
                        && int.TryParse(actual[5..end], out var m)
                ? m
                : 0;
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service);
            if (key == null) continue;
            // Server is "." for the default instance and ".\Name" for a named one. It goes
            // straight into connection strings and messages.
            result.Add(new SqlInstance(
                name,
                name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + name,
                service,
                major,
                key.GetValue("ObjectName") as string ?? "LocalSystem"));
        }
        return result;
    }

    /// <summary>
    /// Integrated Security connects as the running Windows identity. That is the installing account
    /// for the master connections here, and ServiceAccount once the string is saved in
    /// settings.json for the service.
    /// </summary>
    public static string ConnectionString(string server, string database) =>
        $"Server={server};Database={database};Integrated Security=True;TrustServerCertificate=True";

    /// <summary>
    /// Invalid JSON throws from JsonNode.Parse. Valid JSON that is not an object is replaced by an
    /// empty object. Other settings already in the file are kept untouched.
    /// </summary>
    public static string BuildSettings(string? existing, string connectionString, string backups)
    {
        var json = (existing != null ? JsonNode.Parse(existing) as JsonObject : null) ?? new JsonObject();
        Section(json, "ConnectionStrings")["DbConnection"] = connectionString;
        var jwt = Section(json, "JwtSettings");
        // A key of 32 or more characters is kept. Otherwise 64 random bytes are Base64-encoded
        // into an 88-character key.
        if (jwt["Key"]?.GetValue<string>() is not { Length: >= 32 })
            jwt["Key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        Section(json, "Https")["AllowLocalNetworkHttp"] = true;
        Section(json, "Backup")["Directory"] = backups;
        return json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// A section that is missing, or present but not an object, is replaced by a new empty object
    /// attached to json.
    /// </summary>
    private static JsonObject Section(JsonObject json, string name)
    {
        if (json[name] is JsonObject section)
            return section;
        var created = new JsonObject();
        json[name] = created;
        return created;
    }

    // ============================================================ service

    private static string Quote(string path) => "\"" + path + "\"";

    /// <summary>
    /// A null result means the service is not registered. Callers use this as their existence test,
    /// and compare the value against the quoted exe path that sc create was given.
    /// </summary>
    private static string? ServiceImagePath()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
        return key?.GetValue("ImagePath") as string;
    }

    private static int? ServicePort()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
        var urls = (key?.GetValue("Environment") as string[])?.FirstOrDefault(e => e.StartsWith("ASPNETCORE_URLS=", StringComparison.OrdinalIgnoreCase));
        return urls is not null && urls.LastIndexOf(':') is > 0 and var colon
               && int.TryParse(urls[(colon + 1)..], out var port) ? port : null;
    }

    /// <summary>نام خدمت SQL Server که settings.json این نصب به آن وصل است.</summary>
    private static string SqlServiceOfSettings(Layout layout)
    {
        // With no connection string, null is passed, so the single installed instance is used.
        // Otherwise the Data Source goes through InstanceName, so ".\SQLEXPRESS" resolves to that
        // instance's service.
        var connection = JsonNode.Parse(File.ReadAllText(layout.SettingsFile))?["ConnectionStrings"]?["DbConnection"]?.GetValue<string>();
        return FindSqlInstance(connection == null ? null : new SqlConnectionStringBuilder(connection).DataSource).Service;
    }

    private static void ConfigureService(Layout layout, string sqlService, int port)
    {
        // sc create would register a path that does not exist, so the exe is checked first.
        if (!File.Exists(layout.Exe))
            throw new SetupException("فایل برنامه پیدا نشد: " + layout.Exe);

        var existing = ServiceImagePath();
        // A service registered for another path is deleted and recreated. WaitUntil gives up after
        // 30 seconds without an error, in which case a still-present service makes sc create fail
        // inside Run.
        if (existing != null && !string.Equals(existing, Quote(layout.Exe), StringComparison.OrdinalIgnoreCase))
        {
            Run("sc.exe", "delete", ServiceName);
            WaitUntil(() => ServiceImagePath() == null, TimeSpan.FromSeconds(30));
            existing = null;
        }
        if (existing == null)
            Run("sc.exe", "create", ServiceName, "binPath=", Quote(layout.Exe), "start=", "auto", "DisplayName=", ServiceName);
        Run("sc.exe", "description", ServiceName, "ElsaNix sales server (web app and API on port " + port + ")");
        // The virtual account needs no password, so none is passed.
        Run("sc.exe", "config", ServiceName, "obj=", ServiceAccount);
        // the database must be up when the service starts
        Run("sc.exe", "config", ServiceName, "depend=", sqlService);
        // The failure count resets after 86400 seconds. The first two failures restart after 10
        // seconds and the third after 60 seconds.
        Run("sc.exe", "failure", ServiceName, "reset=", "86400", "actions=", "restart/10000/restart/10000/restart/60000");

        // The key is opened writable only after creation. Its Environment multi-string gives the
        // service its settings path and binds ASPNETCORE_URLS on all IPv4 interfaces, and
        // ServicePort reads the port back from it.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, writable: true)
                        ?? throw new SetupException("سرویس " + ServiceName + " ساخته نشد");
        // فایل تنظیمات بیرون از پوشه‌ی app است تا به‌روزرسانی app به آن دست نزند
        key.SetValue("Environment", new[]
        {
            "Install__SettingsFile=" + layout.SettingsFile,
            $"ASPNETCORE_URLS=http://0.0.0.0:{port}"
        }, RegistryValueKind.MultiString);
    }

    private static void StopService(TextWriter output)
    {
        // Returns without output when the service is not registered, so install and uninstall can
        // call it on a fresh machine.
        if (ServiceImagePath() == null) return;
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        // The PID is read while the service still runs, so its process can be waited on or killed
        // after the stop.
        var processId = ProcessIdOf(ServiceName);
        // A service that is already stopping is only waited on, not sent a second stop.
        if (service.Status != ServiceControllerStatus.StopPending)
            service.Stop();
        try { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); }
        catch (System.ServiceProcess.TimeoutException)
        {
            // خدمتی که متوقف نمی‌شود، پایین‌تر با بستن پروسه‌اش تمام می‌شود
            output.WriteLine("   the service did not stop in 60 seconds; ending its process");
        }
        // A PID of 0 means sc queryex gave none, so there is no process to wait on. Otherwise the
        // process gets another 30 seconds to exit before being killed, and GetProcessById throws
        // ArgumentException once it is gone.
        if (processId > 0)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                if (!process.WaitForExit(30000)) process.Kill();
                process.WaitForExit(10000);
            }
            catch (ArgumentException) { /* رفته */ }
        }
        output.WriteLine("   service " + ServiceName + " stopped");
    }

    /// <summary>PID خدمت از sc.exe؛ ServiceController این را نمی‌دهد.</summary>
    private static int ProcessIdOf(string service)
    {
        // check is false so a query failure just yields 0. The PID line reads like "PID : 1234",
        // and the text after its colon is parsed.
        var (code, output) = Run(false, "sc.exe", "queryex", service);
        var line = output.Split('\n').FirstOrDefault(l => l.Contains("PID", StringComparison.Ordinal));
        return code == 0 && line != null && int.TryParse(line[(line.IndexOf(':') + 1)..].Trim(), out var pid) ? pid : 0;
    }

    /// <summary>
    /// Start is sent only from Stopped or Paused. Pending states are just waited on, and a timeout
    /// becomes a SetupException naming the service.
    /// </summary>
    private static void EnsureRunning(string service, TimeSpan timeout)
    {
        using var sql = new ServiceController(service);
        if (sql.Status == ServiceControllerStatus.Running) return;
        if (sql.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused)
            sql.Start();
        try { sql.WaitForStatus(ServiceControllerStatus.Running, timeout); }
        catch (System.ServiceProcess.TimeoutException)
        {
            throw new SetupException("سرویس SQL Server (" + service + ") روشن نشد.");
        }
    }

    // ============================================================ database

    /// <summary>سرور و نام دیتابیس از همان settings.json که فروش‌آرا و database migrate هم می‌خوانند.</summary>
    private static (string Server, string Database) DatabaseOfSettings(Layout layout)
    {
        // A missing ConnectionStrings section or DbConnection value stops the update with a
        // message pointing to a full install.
        var connection = JsonNode.Parse(File.ReadAllText(layout.SettingsFile))?["ConnectionStrings"]?["DbConnection"]?.GetValue<string>()
                         ?? throw new SetupException("اتصال دیتابیس در " + layout.SettingsFile + " نیست؛ برنامه‌ی نصب را بدون آپدیت اجرا کنید.");
        var builder = new SqlConnectionStringBuilder(connection);
        // An empty Initial Catalog means ElsaNixDB, the same default install uses.
        return (builder.DataSource, string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "ElsaNixDB" : builder.InitialCatalog);
    }

    /// <summary>اتصال به دیتابیس master، با ۳۰ ثانیه مهلت اتصال.</summary>
    private static async Task<SqlConnection> OpenMasterAsync(string server)
    {
        var connectionString = new SqlConnectionStringBuilder(ConnectionString(server, "master")) { ConnectTimeout = 30 }.ConnectionString;
        var master = new SqlConnection(connectionString);
        // The connection is disposed when opening fails, and the SqlException becomes a
        // SetupException. On success the caller owns the connection and disposes it.
        try { await master.OpenAsync(); }
        catch (SqlException ex) { await master.DisposeAsync(); throw new SetupException($"به SQL Server ({server}) وصل نشد: " + ex.Message); }
        return master;
    }

    private static async Task<bool> DatabaseExistsAsync(string server, string database)
    {
        await using var master = await OpenMasterAsync(server);
        await using var cmd = master.CreateCommand();
        // DB_ID gives NULL for a missing database. The CASE and CAST turn that into an int 0 or 1,
        // so the unboxing cast below always sees an int.
        cmd.CommandText = "SELECT CAST(CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END AS int)";
        cmd.Parameters.AddWithValue("@db", database);
        return (int)(await cmd.ExecuteScalarAsync())! == 1;
    }

    private static async Task InitDatabaseAsync(Layout layout, string admin, Dictionary<string, string> result, TextWriter output)
    {
        // init writes the initial password to a FILE only, never to output, which the installer logs
        var initFile = Path.Combine(layout.Data, "init-result.json");
        // File.Delete does not throw for a missing file, so the cleanup also holds when init fails
        // before writing its result.
        try
        {
            Child(layout, output, "database", "init", "--admin=" + admin, @"--grant=NT SERVICE\ElsaNix", "--result=" + initFile);
            // Any field missing from init's result becomes an empty string rather than failing the
            // install.
            var init = JsonNode.Parse(await File.ReadAllTextAsync(initFile))!;
            result["admin"] = init["admin"]?.GetValue<string>() ?? "";
            result["password"] = init["password"]?.GetValue<string>() ?? "";
            result["serverId"] = init["serverId"]?.GetValue<string>() ?? "";
        }
        finally { File.Delete(initFile); } // در صورت شکست هم: رمزِ مدیر روی دیسک نماند
    }

    /// <summary>
    /// دیتابیس را می‌سازد اگر نباشد، و <b>فقط</b> وقتی این حساب روی SQL Server مدیر (sysadmin) باشد؛ وگرنه خطایی روشن می‌دهد.
    /// </summary>
    private static async Task CreateDatabaseAsync(string server, string database)
    {
        await using var master = await OpenMasterAsync(server);
        await using (var cmd = master.CreateCommand())
        {
            // A non-member gets a clear message naming the current Windows account, instead of a
            // CREATE DATABASE permission error.
            cmd.CommandText = "SELECT CAST(IS_SRVROLEMEMBER('sysadmin') AS int)";
            if ((int)(await cmd.ExecuteScalarAsync())! != 1)
                throw new SetupException(
                    $@"حساب ویندوز {Environment.UserDomainName}\{Environment.UserName} روی SQL Server ({server}) مدیر (sysadmin) نیست. " +
                    "با همان حسابی وارد ویندوز شوید که SQL Server را نصب کرد، یا SQL Server دیگری انتخاب کنید.");
        }
        await using var create = master.CreateCommand();
        // CREATE DATABASE cannot take a parameter, so the name is bracketed by QUOTENAME and run
        // as dynamic SQL. The DB_ID test lets a rerun pass over an existing database.
        create.CommandText = "IF DB_ID(@db) IS NULL BEGIN DECLARE @sql nvarchar(400) = N'CREATE DATABASE ' + QUOTENAME(@db); EXEC (@sql) END";
        create.Parameters.AddWithValue("@db", database);
        await create.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// دستورِ برنامه‌ی دیتابیس (init/migrate) را همین exe اجرا می‌کند.
    /// با <c>Install__SettingsFile</c> همان settings خدمت خوانده می‌شود.
    /// </summary>
    private static void Child(Layout layout, TextWriter output, params string[] args)
    {
        // The child runs from the app folder, as the service does, and its output is decoded as
        // UTF-8.
        var info = new ProcessStartInfo(layout.Exe)
        {
            WorkingDirectory = layout.App,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Install__SettingsFile makes the child read the same settings.json as the service.
        info.Environment["Install__SettingsFile"] = layout.SettingsFile;
        using var process = Process.Start(info)!;
        // هر دو باهم خوانده می‌شوند تا پُر شدنِ یکی دیگری را گیر نیندازد
        var errorText = process.StandardError.ReadToEndAsync();
        var standardOutput = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        output.Write(standardOutput);
        // Both streams are copied to the installer output before the exit code is checked, so a
        // failure's details stay visible.
        output.Write(errorText.Result);
        if (process.ExitCode != 0)
        {
            // آخرین سطرِ «خطا»ی برنامه، وگرنه نخستین سطرِ exception
            var reason = standardOutput.Split('\n').LastOrDefault(l => l.StartsWith("خطا", StringComparison.Ordinal))?.Trim();
            if (reason == null)
            {
                // The first line mentioning "exception" in either stream is used, cut to 300
                // characters.
                var exception = (standardOutput + "\n" + errorText.Result).Split('\n').FirstOrDefault(l => l.Contains("exception", StringComparison.OrdinalIgnoreCase))?.Trim();
                if (exception is { Length: > 0 })
                    reason = exception.Length <= 300 ? exception : exception[..300];
            }
            // args.Take(2) names the command, e.g. "database init ناموفق بود: …". When no reason
            // line is found, the exit code is given instead.
            throw new SetupException(string.Join(' ', args.Take(2)) + " ناموفق بود" + (reason != null ? ": " + reason : $" (کد {process.ExitCode})"));
        }
    }

    // ============================================================ system settings

    private static void EnsurePortFree(int port)
    {
        // Any active TCP listener on this port counts as busy, whatever address it is bound to.
        var busy = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(l => l.Port == port);
        if (busy)
            throw new SetupException($"پورت {port} دست برنامه‌ی دیگری است. آن برنامه را ببندید، یا برنامه‌ی نصب را با پورت دیگری اجرا کنید (مثلاً /PORT=5240).");
    }

    private static void Firewall(int port)
    {
        // The old rule is deleted first, without checking, so a rerun does not add a second rule
        // with the same name.
        Run(false, "netsh.exe", "advfirewall", "firewall", "delete", "rule", "name=" + FirewallRule);
        // فقط دامنه و محلّی: در شبکه‌های عمومی دردسر می‌سازد
        Run("netsh.exe", "advfirewall", "firewall", "add", "rule", "name=" + FirewallRule,
            "dir=in", "action=allow", "protocol=TCP", "localport=" + port, "profile=domain,private");
    }

    private static void WriteWrapper(Layout layout)
    {
        // The batch file sets the same settings path as the service, runs the exe with "database"
        // plus the user's arguments, and keeps the exit code across popd. The caret escapes the
        // pipe and angle-bracket characters so the rem line shows them literally. chcp 65001
        // switches the console to UTF-8 for the output.
        var text = "@echo off\r\n" +
               "rem Made by the ElsaNix installer: \"" + ExeName + " database ...\" with the service's settings. Run as administrator:\r\n" +
               "rem   \"" + Path.Combine(layout.Root, "elsanix.cmd") + "\" status ^| migrate ^| restore ^<file.bak^> ^| reset-admin [--admin=^<name^>]\r\n" +
               "chcp 65001 >nul\r\n" +
               "set \"Install__SettingsFile=" + layout.SettingsFile + "\"\r\n" +
               "pushd \"" + layout.App + "\"\r\n" +
               "\"" + layout.Exe + "\" database %*\r\n" +
               "set code=%errorlevel%\r\n" +
               "popd\r\n" +
               "exit /b %code%\r\n";
        // The file is written without a byte-order mark, which cmd would otherwise read as part of
        // the first command.
        File.WriteAllText(Path.Combine(layout.Root, "elsanix.cmd"), text.Replace("\n", "\r\n"), new UTF8Encoding(false));
        // the older PowerShell wrapper is removed
        var ps1 = Path.Combine(layout.Root, "elsanix.ps1");
        if (File.Exists(ps1)) File.Delete(ps1);
    }

    private static async Task StartAsync(int port)
    {
        using (var service = new ServiceController(ServiceName))
        {
            // Start is called without checking the status, because every caller stops the service
            // beforehand.
            service.Start();
            try { service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60)); }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new SetupException("سرویس فروش‌آرا روشن نشد؛ Event Viewer ← Windows Logs ← Application را ببینید.");
            }
        }
        // Each health request may take up to 5 seconds. Between failures there is a 2-second
        // pause, repeated until the 90-second deadline.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = DateTime.UtcNow.AddSeconds(90); // SQL Server هم روی همین کامپیوتر است و شاید خودش هم بالا نبوده باشد
        while (DateTime.UtcNow < deadline)
        {
            // Any HTTP response ends the wait, whatever its status code. Only connection errors
            // and timeouts, which HttpClient raises as TaskCanceledException, are retried.
            try { await http.GetAsync($"http://localhost:{port}/health"); return; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
            {
                await Task.Delay(2000);
            }
        }
        throw new SetupException($"فروش‌آرا در ۹۰ ثانیه روی پورت {port} جواب نداد؛ آخرین فایل پوشه‌ی app\\Logs را به پشتیبانی بفرستید.");
    }

    private static void Report(Dictionary<string, string> result, int port, SqlInstance? sql)
    {
        // port and url are always set. lan lists one URL per address from LanAddresses.IPv4,
        // joined with two spaces.
        result["port"] = port.ToString();
        result["url"] = $"http://localhost:{port}";
        result["lan"] = string.Join("  ", LanAddresses.IPv4().Select(ip => $"http://{ip}:{port}"));
        if (sql != null)
        {
            result["sqlServer"] = sql.Server;
            result["sqlMajor"] = sql.Major.ToString();
        }
    }

    // ============================================================ processes / acl / polling

    private static void Icacls(string path, params string[] args) => Run("icacls.exe", [path, .. args, "/C", "/Q"]);

    /// <summary>
    /// Throws on a non-zero exit code, for the system steps whose failure must stop the setup.
    /// </summary>
    private static void Run(string exe, params string[] args) => Run(true, exe, args);

    /// <summary>
    /// With check false, the caller gets the exit code and standard output to decide for itself.
    /// Error text is used only in the exception message.
    /// </summary>
    private static (int Code, string Output) Run(bool check, string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard error is drained asynchronously while standard output is read, so neither pipe
        // can fill and block the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (check && process.ExitCode != 0)
            throw new SetupException($"{exe} {string.Join(' ', args)} ناموفق بود (کد {process.ExitCode}): {(output + error.Result).Trim()}");
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Polls every 500 ms and returns either when done holds or at the deadline, without saying
    /// which. The caller has to check again if it matters.
    /// </summary>
    private static void WaitUntil(Func<bool> done, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!done() && DateTime.UtcNow < deadline)
            Thread.Sleep(500);
    }

    /// <summary>SQL Server نصب‌شدهٔ این کامپیوتر.</summary>
    public sealed record SqlInstance(string Name, string Server, string Service, int Major, string Account);

    /// <summary>جای بخش‌های فروش‌آرا، زیر پوشه‌ی نصب.</summary>
    public sealed record Layout(string Root)
    {
        /// <summary>
        /// The exe and its Logs folder live in app. data (settings) and Backups sit beside app
        /// under Root, outside the folder an update replaces.
        /// </summary>
        public string App => Path.Combine(Root, "app");
        public string Exe => Path.Combine(App, ExeName);
        public string Logs => Path.Combine(App, "Logs");
        public string Data => Path.Combine(Root, "data");
        public string SettingsFile => Path.Combine(Data, "settings.json");
        public string Backups => Path.Combine(Root, "Backups");
    }
}
