/*
 * Creates, lists, disables, deletes and restores shops. Each shop is an entry in a tenants file
 * and, when created here, also has its own SQL Server database and optionally its own SQL login.
 * Each instance operation first reads the current TenancyOptions through Settings and loads the
 * tenants file; the operations that change the file save it as their last step before logging.
 * Work against one shop's database runs inside _tenants.Use with that shop's connection string,
 * and services are resolved from the injected provider there. Server statements use short-lived
 * connections, and CreateAsync drops the database and login it made if any later step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Tenancy;
public sealed class TenantProvisioner
{
    /// <summary>
    /// Only stores the injected dependencies. _services is used both to resolve services directly
    /// and to create scopes for per-shop database work.
    /// </summary>
    public TenantProvisioner(
        IServiceProvider services,
        IConfiguration configuration,
        ITenantAccessor tenants,
        IOptionsMonitor<TenancyOptions> options,
        ILogger<TenantProvisioner> logger)
    {
        _services = services;
        _configuration = configuration;
        _tenants = tenants;
        _options = options;
        _logger = logger;
    }

    private readonly IServiceProvider _services;
    private readonly IConfiguration _configuration;
    private readonly ITenantAccessor _tenants;
    private readonly IOptionsMonitor<TenancyOptions> _options;
    private readonly ILogger<TenantProvisioner> _logger;
    /// <summary>یوزر SQL هر فروشگاه پیشوند ثابتی دارد تا ساختن و حذفش خطری برای بقیه نداشته باشد</summary>
    public const string LoginPrefix = "fa_";
    /// <summary>
    /// Hyphens become underscores, so id "my-shop" gives "fa_my_shop". DeleteAsync rebuilds this
    /// name to decide whether the shop's SQL user may be dropped.
    /// </summary>
    public static string LoginName(string id) => LoginPrefix + id.Replace('-', '_');
    /// <summary>
    /// The id is appended unchanged, hyphens included, to the configured prefix. DeleteAsync and
    /// RestoreAsync compare a shop's real database name against this value before they touch it.
    /// </summary>
    public static string DatabaseName(TenantProvisioningOptions provisioning, string id) => provisioning.DatabasePrefix + id;
/// <summary>
/// Validates everything and checks the server for existing names before it creates anything. It
/// then creates the database, the login and the user, and fills the database from a backup or a
/// fresh install. The tenants file is written only at the end.
/// </summary>
public async Task<CreatedTenant> CreateAsync(TenantCreateRequest request, CancellationToken ct = default)
    {
        TenancyOptions o = Settings(needServer: true);
        // The id is trimmed and lower-cased before validation, so " Shop1 " is checked and stored
        // as "shop1".
        string id = request.Id.Trim().ToLowerInvariant();
        if (!TenantIds.IsValid(id))
        {
            throw new TenantProvisioningException(
                $"شناسه‌ی «{request.Id}» درست نیست: ۲ تا ۳۰ حرف کوچک انگلیسی، عدد و خط تیره، با حرف شروع شود و نام رزرو (www، api، admin، ...) نباشد");
        }
        string? shopName = Name(request.ShopName, 150, "نام فروشگاه");
        string? branchName = Name(request.BranchName, 150, "نام شعبه");
        // The "admin" default is used only for a fresh shop. The backup check below looks at the
        // raw request field, so this default never triggers it.
        string adminUserName = string.IsNullOrWhiteSpace(request.AdminUserName) ? "admin" : request.AdminUserName.Trim();
        string? fromBackup = string.IsNullOrWhiteSpace(request.FromBackup) ? null : Path.GetFullPath(request.FromBackup.Trim());
        // A backup brings its own seller, branch and users, so giving a name, a branch or an admin
        // together with a backup is rejected.
        if (fromBackup is not null && (shopName is not null || branchName is not null || !string.IsNullOrWhiteSpace(request.AdminUserName)))
        {
            throw new TenantProvisioningException(
                "فروشگاهی که از بکاپ ساخته می‌شود نام، شعبه و کاربرهای خودش را از بکاپ می‌گیرد؛ --name، --branch و --admin را ننویسید");
        }
        if (fromBackup is not null && !File.Exists(fromBackup))
        {
            throw new TenantProvisioningException($"فایل بکاپ «{fromBackup}» پیدا نشد");
        }
        TenantsFile file = TenantsFile.Load(o.TenantsFile);
        // The id must be unknown both to the tenants file and to the tenant accessor.
        if (file.Contains(id) || _tenants.Settings(id) is not null)
        {
            throw new TenantProvisioningException($"فروشگاه «{id}» از قبل وجود دارد");
        }
        string database = DatabaseName(o.Provisioning, id);
        string? login = o.Provisioning.CreateLogin ? LoginName(id) : null;
        // فقط وقتی جلو می‌رویم که چیزی با این نام‌ها در سرور نیست - اگر بود دست نمی‌زنیم
        string serverCs = o.Provisioning.ServerConnectionString!;
        SqlConnection server = await OpenAsync(serverCs, "master", ct);
        try
        {
            // DB_ID returns NULL for an unknown name, and ScalarAsync turns that into null, so a
            // non-null result means the database already exists.
            if (await ScalarAsync(server, "SELECT DB_ID(@db)", ct, ("@db", database)) is not null)
            {
                throw new TenantProvisioningException($"دیتابیس «{database}» از قبل روی SQL Server هست؛ دست نخورد");
            }
            // The login is checked only when logins are being created. A missing row gives null
            // from ExecuteScalar.
            if (login is not null && await ScalarAsync(server, "SELECT principal_id FROM sys.server_principals WHERE name = @n", ct, ("@n", login)) is not null)
            {
                throw new TenantProvisioningException($"کاربر SQL «{login}» از قبل هست؛ دست نخورد");
            }
        }
        finally
        {
            await server.DisposeAsync();
        }

        // These flags record only what this call itself made, so the catch block never drops a
        // database or login that existed before. Existing names were already rejected above.
        bool createdDatabase = false, createdLogin = false;
        try
        {
            server = await OpenAsync(serverCs, "master", ct);
            string shopCs;
            try
            {
                // The name is bracket-quoted by Quote because identifiers cannot be passed as
                // parameters.
                await ExecuteAsync(server, $"CREATE DATABASE {Quote(database)}", ct);
                createdDatabase = true;
                if (login is null)
                {
                    shopCs = ShopConnectionString(serverCs, database, login: null, password: null);
                }
                else
                {
                    // The generated password contains only letters and digits, so it cannot end
                    // the N'...' literal it is placed in.
                    string sqlPassword = Secrets.SqlPassword();
                    await ExecuteAsync(
                        server,
                        $"CREATE LOGIN {Quote(login)} WITH PASSWORD = N'{sqlPassword}', DEFAULT_DATABASE = {Quote(database)}, CHECK_POLICY = ON, CHECK_EXPIRATION = OFF",
                        ct);
                    createdLogin = true;
                    // The shop's connection string carries this password. It is kept only in the
                    // tenants file entry written at the end.
                    shopCs = ShopConnectionString(serverCs, database, login, sqlPassword);
                }
            }
            finally
            {
                // The master connection is closed here. A new connection is opened on the shop
                // database, because CREATE USER creates the user in whichever database the
                // connection is using.
                await server.DisposeAsync();
            }

            // یوزر دیتابیس در خود دیتابیس ساخته می‌شود و سطحش مالک دیتابیس است
            // اما نه سرور-سطح: هر شاپ فقط داخل دیتابیس خودش کار می‌کند
            if (login is not null)
            {
                server = await OpenAsync(serverCs, database, ct);
                try
                {
                    // The user gets db_owner inside its own database only. No server role is
                    // granted.
                    await ExecuteAsync(server, $"CREATE USER {Quote(login)} FOR LOGIN {Quote(login)}; ALTER ROLE db_owner ADD MEMBER {Quote(login)};", ct);
                }
                finally
                {
                    await server.DisposeAsync();
                }
            }

            CreatedTenant created;
            if (fromBackup is not null)
            {
                using (_tenants.Use(new Tenant(id, shopCs)))
                {
                    // The restorer gets null as its safety backup path, because the new database
                    // holds nothing that needs protecting.
                    await ActivatorUtilities.CreateInstance<DatabaseRestorer>(_services).RestoreAsync(serverCs, database, fromBackup, null, ct);
                    using IServiceScope scope = _services.CreateScope();
                    ApplicationDbContext dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // FirstOrDefault is used because the restored data may have no seller. In that
                    // case the seller name in the result is null.
                    Seller? seller = await dbContext.Sellers.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
                    LicenseClock? clock = await scope.ServiceProvider.GetRequiredService<ILicenseRepository>().GetClockAsync(ct);
                    // The admin user and password slots are null because users come from the
                    // backup. The trial end is null when the restored database has no license
                    // clock.
                    created = new CreatedTenant(id, Address(o, id), database, login, null, null, clock is null ? null : ClockSnapshot.Of(clock).TrialEndsUtc, seller?.Name);
                }
                // The file entry is added only after the restore and the reads succeeded. A
                // failure earlier leaves the file unchanged and is cleaned up by the catch block.
                file.Add(id, shopCs, request.PlatformSignupId);
                file.Save();
                _logger.LogInformation("Tenancy: shop {Tenant} was created from the backup {Path} (database {Database})", id, fromBackup, database);
                return created;
            }

            // The admin password is generated here and returned once in the CreatedTenant result.
            string adminPassword = Secrets.AdminPassword();
            DateTime trialEndsUtc;
            using (_tenants.Use(new Tenant(id, shopCs)))
            {
                // The install step must leave a seller, a branch for it and a license clock,
                // because the following FirstAsync calls and the clock check throw otherwise. Any
                // such throw reaches the catch block and its cleanup.
                await InstallSetup.InitializeAsync(_services, _configuration, false, ct);
                {
                    using IServiceScope scope = _services.CreateScope();
                    InitialAdminResult result = await scope.ServiceProvider.GetRequiredService<IInitialAdminService>()
                        .EnsureInitialAdminAsync(adminUserName, adminPassword, ct);
                    // Any result other than Created, including an admin that already exists,
                    // aborts the creation and rolls it back.
                    if (result != InitialAdminResult.Created)
                    {
                        throw new TenantProvisioningException($"ادمین فروشگاه ساخته نشد ({result})");
                    }
                    ApplicationDbContext dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // فروشنده و شعبه‌ی پیش‌فرض نام‌های داده‌شده را می‌گیرند
                    Seller seller = await dbContext.Sellers.OrderBy(s => s.Id).FirstAsync(ct);
                    // Only the names that were given overwrite the defaults. A null name keeps
                    // whatever the install step wrote.
                    if (shopName is not null)
                    {
                        seller.Name = shopName;
                    }
                    if (branchName is not null)
                    {
                        // The first branch of the first seller, ordered by Id, gets the name.
                        // FirstAsync throws if that seller has no branch.
                        Branch branch = await dbContext.Branches.Where(b => b.SellerId == seller.Id).OrderBy(b => b.Id).FirstAsync(ct);
                        branch.Name = branchName;
                    }
                    await dbContext.SaveChangesAsync(ct);

                    LicenseClock? clock = await scope.ServiceProvider.GetRequiredService<ILicenseRepository>().GetClockAsync(ct);
                    // Unlike the backup path, a fresh install without a license clock is treated
                    // as a failure.
                    LicenseClock clockState = clock ?? throw new InvalidOperationException("The license clock was not created");
                    trialEndsUtc = ClockSnapshot.Of(clockState).TrialEndsUtc;
                }
            }

            file.Add(id, shopCs, request.PlatformSignupId);
            file.Save();
            _logger.LogInformation("Tenancy: shop {Tenant} was created (database {Database})", id, database);
            return new CreatedTenant(id, Address(o, id), database, login, adminUserName, adminPassword, trialEndsUtc, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tenancy: creating shop {Tenant} failed; removing what was made", id);
            // DropAsync runs with throwOnError false here, so a failed cleanup is only logged and
            // the original exception is still rethrown.
            await DropAsync(serverCs, createdDatabase ? database : null, createdLogin ? login : null);
            // Validation errors from domain services are rewrapped as provisioning errors with the
            // same message. All other exceptions are rethrown unchanged.
            if (ex is DomainValidationException)
            {
                throw new TenantProvisioningException(ex.Message);
            }
            throw;
        }
    }

    /// <summary>فروشگاه‌های ثبت‌شده با دیتابیس و وضعیت‌شان، بدون رمز - به‌ترتیب شناسه</summary>
    public IReadOnlyList<TenantListItem> List()
    {
        // No server is needed to list shops. The connection strings stay in the file, and only the
        // database name is extracted from each.
        TenancyOptions o = Settings(needServer: false);
        TenantsFile file = TenantsFile.Load(o.TenantsFile);
        return file.Tenants()
            .OrderBy(t => t.Key, StringComparer.Ordinal)
            .Select(t => new TenantListItem(t.Key, t.Value.Disabled, DatabaseOf(t.Value.ConnectionString)))
            .ToList();
    }

    /// <summary>غیرفعال یا دوباره فعال کردن فروشگاه</summary>
    public void SetDisabled(string id, bool disabled)
    {
        TenancyOptions o = Settings(needServer: false);
        TenantsFile file = TenantsFile.Load(o.TenantsFile);
        // Known matches the id case-insensitively and returns the key exactly as stored, so the
        // file is updated under its own spelling.
        id = Known(file, id);
        file.SetDisabled(id, disabled);
        file.Save();
        _logger.LogInformation("Tenancy: shop {Tenant} was {State}", id, disabled ? "disabled" : "enabled");
    }

    /// <summary>
    /// حذف یک فروشگاه: فقط وقتی غیرفعال باشد، با بکاپ آخر. دیتابیس فقط وقتی حذف می‌شود که نامش همان نام ساخته‌شده برای این فروشگاه باشد
    /// و یوزر SQL فقط وقتی که همان یوزر ساخته‌شده برای این فروشگاه باشد.
    /// با keepDatabase فقط فهرست پاک می‌شود؛ برای وقتی که دیتابیس جایی بکاپ شده
    /// </summary>
    public async Task<DeletedTenant> DeleteAsync(string id, bool keepDatabase, bool backup, CancellationToken ct = default)
    {
        // The server connection string is required only when the database will actually be
        // dropped.
        TenancyOptions o = Settings(needServer: !keepDatabase);
        TenantsFile file = TenantsFile.Load(o.TenantsFile);
        id = Known(file, id);
        string connectionString = file.Tenants()[id].ConnectionString;
        // A shop must be disabled before it can be deleted. That is a separate SetDisabled call.
        if (!file.Tenants()[id].Disabled)
        {
            throw new TenantProvisioningException($"فروشگاه «{id}» فعال است؛ اول آن را غیرفعال کنید (tenant disable {id})");
        }
        string? database = DatabaseOf(connectionString);
        // A null or unparsable database name also fails this comparison, so a drop never runs with
        // a null database.
        if (!keepDatabase && !string.Equals(database, DatabaseName(o.Provisioning, id), StringComparison.OrdinalIgnoreCase))
        {
            throw new TenantProvisioningException(
                $"دیتابیس این فروشگاه «{database}» است، نه «{DatabaseName(o.Provisioning, id)}»؛ برای امنیت حذف نمی‌شود. با --keep-database فقط از فهرست بردارید و دیتابیس را خودتان بررسی کنید");
        }

        // بکاپ باید واقعاً ساخته شود و مسیرش معلوم باشد؛ اگر موفق نشد، هیچ چیزی حذف نمی‌شود
        string? backupPath = null;
        // The final backup runs inside the shop's tenant scope and is skipped when the entry has
        // no connection string.
        if (backup && !string.IsNullOrEmpty(connectionString))
        {
            using (_tenants.Use(new Tenant(id.ToLowerInvariant(), connectionString)))
            {
                IDatabaseBackupService backups = _services.GetRequiredService<IDatabaseBackupService>();
                try
                {
                    BackupFile made = await backups.CreateAsync(BackupKind.Manual, ct);
                    // The full path is built from the backup service's status directory and the
                    // new file name.
                    backupPath = Path.Combine((await backups.GetStatusAsync(ct)).Directory, made.Name);
                }
                catch (Exception e) when (e is DomainValidationException || e is SqlException)
                {
                    // Only validation and SQL errors are turned into a provisioning error here.
                    // Any error at this point still happens before anything is removed.
                    throw new TenantProvisioningException(
                        $"بکاپ آخر فروشگاه «{id}» ساخته نشد، پس چیزی حذف نشد: {(e is DomainValidationException ? e.Message : "خطای SQL؛ جزئیات در لاگ")} (بدون بکاپ: --no-backup)");
                }
            }
        }

        bool dropped = false;
        if (!keepDatabase)
        {
            // The shop's SQL login is dropped only when its connection string actually uses the
            // derived login name. A shop that connects with another account keeps that account.
            string login = LoginName(id.ToLowerInvariant());
            string? shopLogin = new SqlConnectionStringBuilder(connectionString).UserID;
            // throwOnError is true, so a failed drop propagates and the file entry stays in place.
            await DropAsync(
                o.Provisioning.ServerConnectionString!,
                database,
                string.Equals(shopLogin, login, StringComparison.OrdinalIgnoreCase) ? login : null,
                throwOnError: true);
            dropped = true;
        }

        // فهرست آخرین کار است: وقتی دیتابیس پاک نشده، فروشگاه هم از فهرست نمی‌رود تا حذف دوباره ممکن باشد
        file.Remove(id);
        file.Save();
        _logger.LogWarning("Tenancy: shop {Tenant} was deleted (database {Database} {Action})", id, database, dropped ? "dropped" : "kept");
        return new DeletedTenant(id, database, dropped, backupPath);
    }
/// <summary>
    /// بازگردانی بکاپ روی یک فروشگاه موجود و غیرفعال. اگر خواسته شود، اول از همان فروشگاه
    /// بکاپ ایمنی گرفته می‌شود و بعد دیتابیس از فایل بکاپ بازگردانده می‌شود
    /// </summary>
    public async Task<RestoredTenant> RestoreAsync(string id, string path, bool backup, CancellationToken ct = default)
    {
        // A restore always needs the server connection, because the restorer works at server
        // level.
        TenancyOptions o = Settings(needServer: true);
        TenantsFile file = TenantsFile.Load(o.TenantsFile);
        id = Known(file, id);
        string connectionString = file.Tenants()[id].ConnectionString;
        if (!file.Tenants()[id].Disabled)
        {
            throw new TenantProvisioningException($"فروشگاه «{id}» فعال است؛ اول آن را غیرفعال کنید (tenant disable {id}) و بعد از بازیابی دوباره فعال کنید");
        }
        string? database = DatabaseOf(connectionString);
        // As in DeleteAsync, only a database whose name matches the derived name is overwritten.
        if (!string.Equals(database, DatabaseName(o.Provisioning, id), StringComparison.OrdinalIgnoreCase))
        {
            throw new TenantProvisioningException(
                $"دیتابیس این فروشگاه «{database}» است، نه «{DatabaseName(o.Provisioning, id)}»؛ برای امنیت (SQL Server مشترک) بازیابی نمی‌شود");
        }
        // Relative paths are resolved against the current working directory before the existence
        // check.
        path = Path.GetFullPath(path.Trim());
        if (!File.Exists(path))
        {
            throw new TenantProvisioningException($"فایل بکاپ «{path}» پیدا نشد");
        }
        using (_tenants.Use(new Tenant(id.ToLowerInvariant(), connectionString)))
        {
            string? safetyPath = null;
            if (backup)
            {
                IDatabaseBackupService backups = _services.GetRequiredService<IDatabaseBackupService>();
                try
                {
                    // The safety backup is a PreRestore backup of the current database. Its full
                    // path is passed on so the restorer has it.
                    safetyPath = backups.GetFilePath((await backups.CreateAsync(BackupKind.PreRestore, ct)).Name);
                }
                catch (Exception e) when (e is DomainValidationException || e is SqlException)
                {
                    throw new TenantProvisioningException(
                        $"بکاپ قبل از بازیابی فروشگاه «{id}» ساخته نشد، پس چیزی تغییر نکرد: {(e is DomainValidationException ? e.Message : "خطای SQL؛ جزئیات در لاگ")} (بدون بکاپ: --no-backup)");
                }
            }
            // safetyPath stays null when backup is false.
            await ActivatorUtilities.CreateInstance<DatabaseRestorer>(_services).RestoreAsync(o.Provisioning.ServerConnectionString!, database, path, safetyPath, ct);
            _logger.LogWarning("Tenancy: shop {Tenant} was restored from {Path}", id, path);
            // The tenants file is not touched, so the shop remains disabled until it is enabled
            // again.
            return new RestoredTenant(id, database, safetyPath);
        }
    }

    /// <summary>
    /// CurrentValue is read on every call, so configuration changes apply to the next operation.
    /// Only callers that reach SQL Server ask for the server check.
    /// </summary>
    private TenancyOptions Settings(bool needServer)
    {
        TenancyOptions o = _options.CurrentValue;
        if (!o.Enabled)
        {
            throw new TenantProvisioningException("حالت ابری روشن نیست: Tenancy__Enabled=true لازم است");
        }
        if (string.IsNullOrWhiteSpace(o.TenantsFile))
        {
            throw new TenantProvisioningException("Tenancy__TenantsFile تنظیم نشده؛ فروشگاه‌ها فقط در فایل فروشگاه‌ها ساخته و حذف می‌شوند");
        }
        if (needServer && string.IsNullOrWhiteSpace(o.Provisioning.ServerConnectionString))
        {
            throw new TenantProvisioningException("Tenancy__Provisioning__ServerConnectionString تنظیم نشده (مثلاً Server=.;Integrated Security=True;TrustServerCertificate=True)");
        }
        return o;
    }

    /// <summary>
    /// The lookup trims and ignores case. Input "  Shop1 " finds the stored key "shop1" and returns
    /// "shop1", and a missing id throws.
    /// </summary>
    private static string Known(TenantsFile file, string id) =>
        file.Tenants().Keys.FirstOrDefault(k => string.Equals(k, id.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new TenantProvisioningException($"فروشگاه «{id}» در فایل فروشگاه‌ها نیست");

    /// <summary>
    /// Whitespace-only or null input gives null, meaning "not given". Other input is trimmed, then
    /// checked against max, so "  Tehran  " becomes "Tehran".
    /// </summary>
    private static string? Name(string? value, int max, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        string trimmed = value.Trim();
        if (trimmed.Length > max)
        {
            throw new TenantProvisioningException($"{label} حداکثر {max} کاراکتر است");
        }
        return trimmed;
    }

    /// <summary>
    /// Surrounding spaces and leading or trailing dots are removed from BaseDomain, so the host is
    /// always the id, one dot, and the domain.
    /// </summary>
    private static string Address(TenancyOptions o, string id) => $"https://{id}.{o.BaseDomain.Trim().Trim('.')}";

    /// <summary>نام دیتابیس را از روی رشته‌ی اتصال می‌گیرد؛ دستی خوانده نمی‌شود</summary>
    public static string? DatabaseOf(string? connectionString)
    {
        // Returns null for an empty string, for a string without Initial Catalog, and for one the
        // builder cannot parse.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }
        try
        {
            string name = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
            return name.Length == 0 ? null : name;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// اتصال بانک فروشگاه: همان سرور، دیتابیس اختصاصی و حساب همان دیتابیس. بدون حساب، ادغام سسشن ویندوزی می‌ماند
    /// </summary>
    public static string ShopConnectionString(string serverConnectionString, string database, string? login, string? password)
    {
        // Copies every server setting and only swaps the database. With a login, Windows
        // authentication is switched off and any Authentication mode is cleared so that the user
        // ID and password are used.
        SqlConnectionStringBuilder builder = new(serverConnectionString)
        {
            InitialCatalog = database,
        };
        if (login is not null)
        {
            builder.IntegratedSecurity = false;
            builder.Authentication = SqlAuthenticationMethod.NotSpecified;
            builder.UserID = login;
            builder.Password = password;
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Closing brackets are doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Uses the server connection string with only the database replaced. The caller owns the open
    /// connection and must dispose it.
    /// </summary>
    private static async Task<SqlConnection> OpenAsync(string serverCs, string database, CancellationToken ct)
    {
        SqlConnection connection = new(new SqlConnectionStringBuilder(serverCs) { InitialCatalog = database }.ConnectionString);
        await connection.OpenAsync(ct);
        return connection;
    }

    private static async Task ExecuteAsync(SqlConnection connection, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        // The 300-second timeout covers slow CREATE and DROP DATABASE statements. ScalarAsync
        // keeps the default timeout.
        await using SqlCommand command = new(sql, connection) { CommandTimeout = 300 };
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        await command.ExecuteNonQueryAsync(ct);
    }

    private static async Task<object?> ScalarAsync(SqlConnection connection, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using SqlCommand command = new(sql, connection);
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        object? result = await command.ExecuteScalarAsync(ct);
        // SQL NULL arrives as DBNull, and no row arrives as null, so both mean "not found" to
        // callers.
        return result is DBNull ? null : result;
    }

    /// <summary>بهترین تلاش: درستی ساخت قبل از هر کاری بررسی شده پس هر چه پاک شود فقط همان شاپ است</summary>
    private async Task DropAsync(string serverCs, string? database, string? login, bool throwOnError = false)
    {
        // Clearing the pools closes this process's idle connections to the shop database so they
        // do not keep it in use.
        SqlConnection.ClearAllPools();
        try
        {
            // CancellationToken.None lets cleanup run even when the caller's token is what caused
            // the failure.
            await using SqlConnection server = await OpenAsync(serverCs, "master", CancellationToken.None);
            if (database is not null && await ScalarAsync(server, "SELECT DB_ID(@db)", CancellationToken.None, ("@db", database)) is not null)
            {
                // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions so that DROP
                // DATABASE is not blocked. The existence check makes a repeated call a no-op.
                await ExecuteAsync(
                    server,
                    $"ALTER DATABASE {Quote(database)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE {Quote(database)};",
                    CancellationToken.None);
            }
            if (login is not null && await ScalarAsync(server, "SELECT principal_id FROM sys.server_principals WHERE name = @n", CancellationToken.None, ("@n", login)) is not null)
            {
                // The login is dropped after the database, so its database user is already gone
                // with that database.
                await ExecuteAsync(server, $"DROP LOGIN {Quote(login)}", CancellationToken.None);
            }
        }
        catch (Exception ex) when (!throwOnError)
        {
            _logger.LogError(ex, "Tenancy: removing database {Database} / login {Login} failed; remove them by hand", database, login);
        }
    }

    /// <summary>
    /// Generates passwords from a cryptographic random source, with at least one lowercase letter,
    /// one uppercase letter and one digit.
    /// </summary>
    public static class Secrets
    {
        /// <summary>
        /// The pools leave out "l" and "o", "I" and "O", and "0" and "1". The combined pool has 24
        /// + 24 + 8 = 56 characters.
        /// </summary>
        private const string Lower = "abcdefghijkmnpqrstuvwxyz";
        private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const string Digits = "23456789";

        /// <summary>رمز SQL را برنامه می‌سازد و فقط در رشته‌ی اتصال فایل فروشگاه‌ها نگه داشته می‌شود</summary>
        public static string SqlPassword() => Make(32);

        /// <summary>
        /// Fourteen characters for the shop admin, compared with 32 for the SQL login.
        /// </summary>
        public static string AdminPassword() => Make(14);

        private static string Make(int length)
        {
            const string all = Lower + Upper + Digits;
            char[] chars = new char[length];
            // The first three slots guarantee one character of each class, and the remaining slots
            // draw from all 56. Make therefore needs a length of at least 3.
            chars[0] = Lower[RandomNumberGenerator.GetInt32(Lower.Length)];
            chars[1] = Upper[RandomNumberGenerator.GetInt32(Upper.Length)];
            chars[2] = Digits[RandomNumberGenerator.GetInt32(Digits.Length)];
            for (int i = 3; i < length; i++)
            {
                chars[i] = all[RandomNumberGenerator.GetInt32(all.Length)];
            }
            // Shuffling moves the guaranteed characters to random positions, so the password does
            // not always start with a lowercase, an uppercase and a digit.
            RandomNumberGenerator.Shuffle(chars.AsSpan());
            return new string(chars);
        }
    }
}
