/*
 * Updates the database schema of each shop in the tenancy options and reports server and shop
 * health. MigrateAsync walks the shops, optionally narrowed to one id. For each shop it makes that
 * tenant current through tenants.Use, lists pending migrations in a fresh service scope, can take
 * a pre-update backup, and then runs InstallSetup.InitializeAsync. StatusAsync walks the same list
 * and gathers pending counts, backup health and problem codes per shop, plus free space for the
 * backup folders. When tenancy is off, that list is a single entry with an empty id. A failing
 * shop becomes a result record instead of an exception, while cancellation still propagates.
 */
using System.IO;
using ElsaNix.Web.Domain;
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.Backup;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>آپدیت فروشگاه‌های ابری و سلامت آن‌ها.</summary>
public sealed class TenantMaintenance
{
    private readonly IServiceProvider services;
    private readonly IConfiguration configuration;
    private readonly ITenantAccessor tenants;
    private readonly IOptionsMonitor<TenancyOptions> options;
    private readonly IOptions<BackupOptions> backupOptions;
    private readonly IDatabaseBackupService backups;
    private readonly TenantInitializer initializer;
    private readonly ILogger<TenantMaintenance> logger;

    public TenantMaintenance(IServiceProvider services, IConfiguration configuration, ITenantAccessor tenants,
        IOptionsMonitor<TenancyOptions> options, IOptions<BackupOptions> backupOptions, IDatabaseBackupService backups,
        TenantInitializer initializer, ILogger<TenantMaintenance> logger)
    {
        this.services = services;
        this.configuration = configuration;
        this.tenants = tenants;
        this.options = options;
        this.backupOptions = backupOptions;
        this.backups = backups;
        this.initializer = initializer;
        this.logger = logger;
    }

    /// <summary>فروشگاه‌های فایل فروشگاه‌ها را آپدیت می‌کند: اول بکاپ (اگر خواسته شود)، بعد شمای تازه.</summary>
    public async Task<IReadOnlyList<MigrateResult>> MigrateAsync(string? onlyId, bool backup, bool dryRun,
        Action<MigrateResult>? onEach = null, CancellationToken ct = default)
    {
        // Options are read once per call, so a configuration reload partway through does not
        // change the shop list being processed.
        var o = options.CurrentValue;
        if (!o.Enabled)
        {
            throw new TenantProvisioningException("حالت ابری روشن نیست: Tenancy__Enabled=true لازم است");
        }

        var shops = Shops(o);
        if (onlyId != null)
        {
            // The filter trims onlyId and ignores case, so " Shop1 " matches the key "shop1". A
            // filter that matches nothing throws instead of returning an empty list.
            shops = shops.Where(s => string.Equals(s.Id, onlyId.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (shops.Count == 0)
            {
                throw new TenantProvisioningException($"فروشگاه «{onlyId}» در فایل فروشگاه‌ها نیست");
            }
        }

        var results = new List<MigrateResult>();
        // Shops are processed one after another. onEach reports each result as soon as it exists,
        // and an exception thrown by onEach stops the remaining shops.
        foreach (var (id, settings) in shops)
        {
            ct.ThrowIfCancellationRequested();
            var result = await MigrateOneAsync(id, settings, backup, dryRun, ct);
            results.Add(result);
            onEach?.Invoke(result);
        }

        return results;
    }

    private async Task<MigrateResult> MigrateOneAsync(string id, TenantSettings settings, bool backup, bool dryRun,
        CancellationToken ct)
    {
        // Entries with an invalid lowercased id or a blank connection string are reported as
        // Failed without any database access.
        if (!TenantIds.IsValid(id.ToLowerInvariant()) || string.IsNullOrWhiteSpace(settings.ConnectionString))
        {
            return new MigrateResult(id, settings.Disabled, MigrateOutcome.Failed, Array.Empty<string>(), null,
                "شناسه یا ConnectionString این فروشگاه در فایل درست نیست");
        }

        // The tenant scope stays open until the method returns, so every step below runs while
        // this shop is the current tenant.
        using var scope = tenants.Use(new Tenant(id.ToLowerInvariant(), settings.ConnectionString));
        // These are declared outside the try so the catch can report how far the update got.
        var pending = new List<string>();
        string? backupName = null;
        try
        {
            pending = await PendingAsync(ct);
            // With nothing pending, no backup is taken even when one was requested.
            if (pending.Count == 0)
            {
                return new MigrateResult(id, settings.Disabled, MigrateOutcome.UpToDate, Array.Empty<string>(), null,
                    null);
            }
            // A dry run returns the pending list without creating a backup or changing the
            // database.
            if (dryRun)
            {
                return new MigrateResult(id, settings.Disabled, MigrateOutcome.Pending, pending, null, null);
            }

            // The backup comes before the schema update. If CreateAsync throws, control jumps to
            // the catch and InitializeAsync never runs.
            if (backup)
            {
                backupName = (await backups.CreateAsync(BackupKind.PreUpdate, ct)).Name;
            }

            await InstallSetup.InitializeAsync(services, configuration, initialAdmin: false, ct);
            logger.LogInformation("Tenancy: shop {Tenant} updated ({Count} migrations)", id, pending.Count);
            return new MigrateResult(id, settings.Disabled, MigrateOutcome.Updated, pending, backupName, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded from this catch, so cancellation escapes
            // MigrateAsync instead of becoming a Failed record.
            logger.LogError(ex, "Tenancy: updating shop {Tenant} failed", id);
            // Validation messages are kept as written, and other errors are prefixed with their
            // type, e.g. "TimeoutException: ...".
            var message = ex is DomainValidationException ? ex.Message : $"{ex.GetType().Name}: {ex.Message}";
            // The "backup was not made" prefix applies only when a backup was requested, none was
            // recorded, and PendingAsync had already found migrations. That combination means the
            // backup step is what failed.
            return new MigrateResult(id, settings.Disabled, MigrateOutcome.Failed, pending, backupName,
                backup && backupName == null && pending.Count > 0
                    ? "بکاپ قبل از آپدیت ساخته نشد، پس آپدیت نشد: " + message
                    : message);
        }
    }

    private async Task<List<string>> PendingAsync(CancellationToken ct)
    {
        // A separate scope disposes the DbContext after the query. The context is resolved while
        // the caller's tenant scope is open.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
    }

    /// <summary>
    ///     بیرون از حالت ابری فقط فروشگاهِ جاری گزارش می‌شود و سلامتِ دیتابیس وصلِ درخواستِ فعلی
    ///     بررسی می‌شود.
    /// </summary>
    public async Task<ServerStatus> StatusAsync(bool checkDatabase, CancellationToken ct = default)
    {
        // One timestamp serves both the backup health checks and the reported CheckedAtUtc.
        var now = DateTime.UtcNow;
        var o = options.CurrentValue;
        var shops = new List<ShopStatus>();
        // Outside cloud mode the only entry has an empty id and uses the current tenant's
        // connection string.
        var all = o.Enabled ? Shops(o) : [("", new TenantSettings { ConnectionString = tenants.Current.ConnectionString })];
        foreach (var (id, settings) in all)
        {
            ct.ThrowIfCancellationRequested();
            shops.Add(await ShopAsync(id, settings, checkDatabase, now, ct));
        }

        var paths = new List<string> { BackupRoot(backupOptions.Value.Directory) };
        if (!string.IsNullOrWhiteSpace(backupOptions.Value.CopyDirectory))
        {
            paths.Add(backupOptions.Value.CopyDirectory!);
        }

        // Entries are deduplicated by the path that Disk returns, which is the drive root for
        // local paths. D:\Backups and D:\Copy both yield D:\, so they produce one entry, while an
        // unresolvable path keeps its own text.
        var disks = paths.Select(Disk)
            .GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        return new ServerStatus(now, disks, shops);
    }

    private async Task<ShopStatus> ShopAsync(string id, TenantSettings settings, bool checkDatabase, DateTime now,
        CancellationToken ct)
    {
        // An empty id marks the non-cloud entry: it is kept as is and skips id validation.
        var tenantId = id.Length == 0 ? id : id.ToLowerInvariant();
        if (tenantId.Length > 0 && (!TenantIds.IsValid(tenantId) || string.IsNullOrWhiteSpace(settings.ConnectionString)))
        {
            return new ShopStatus(id, settings.Disabled, false, null, null,
                "شناسه یا ConnectionString این فروشگاه در فایل درست نیست", ["DATABASE"]);
        }

        using var scope = tenants.Use(new Tenant(tenantId, settings.ConnectionString ?? string.Empty));
        var problems = new List<string>();
        var databaseOk = true;
        int? pending = null;
        string? error = null;
        BackupHealth? backup;

        // Without checkDatabase no query is made. A cloud shop that is not disabled is then marked
        // unhealthy only if its initializer recorded a failure.
        if (checkDatabase)
        {
            try
            {
                pending = (await PendingAsync(ct)).Count;
                if (pending > 0)
                {
                    problems.Add("PENDING_MIGRATIONS");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                databaseOk = false;
                error = $"{ex.GetType().Name}: {ex.Message}";
            }
        }
        else if (tenants.IsCloud && !settings.Disabled && initializer.HasFailed(tenantId))
        {
            databaseOk = false;
        }
        if (!databaseOk)
        {
            problems.Add("DATABASE");
        }

        backup = null;
        // A backup folder that cannot be read is flagged as BACKUP_FOLDER, even for disabled
        // shops. Because of ??=, an earlier database error message is kept.
        try
        {
            backup = backups.GetHealth(now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DomainValidationException)
        {
            problems.Add("BACKUP_FOLDER");
            error ??= ex.Message;
        }
        // The backup rules are skipped for disabled shops, but their health data is still
        // returned.
        if (backup is { } h && !settings.Disabled)
        {
            if (h.DirectoryError != null)
            {
                problems.Add("BACKUP_FOLDER");
            }

            if (!h.AutoEnabled)
            {
                problems.Add("BACKUP_AUTO_OFF");
            }

            if (h.Late)
            {
                problems.Add("BACKUP_LATE");
            }

            if (h.LastError != null)
            {
                problems.Add("BACKUP_FAILED");
            }
            // COPY_MISSING is reported only when there is no copy error, so at most one copy
            // problem is listed.
            if (h.LastCopyError != null)
            {
                problems.Add("COPY_FAILED");
            }
            else if (h.CopyMissing)
            {
                problems.Add("COPY_MISSING");
            }
        }

        return new ShopStatus(id, settings.Disabled, databaseOk, pending, backup, error, problems);
    }

    /// <summary>
    /// Sorting keys case-insensitively gives a stable order for both migrations and status output.
    /// </summary>
    private static List<(string Id, TenantSettings Settings)> Shops(TenancyOptions o) =>
        o.Tenants.OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase).Select(t => (t.Key, t.Value)).ToList();

    /// <summary>
    ///     اگر مسیر پشتیبان‌ها در تنظیم خالی باشد، پوشه پیش‌فرض زیر پوشه داده‌های مشترک برنامه‌ها است.
    /// </summary>
    private static string BackupRoot(string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }
        // With no configured path, backups live under CommonApplicationData, e.g. a folder
        // ElsaNix\Backups beneath it.
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(data, "ElsaNix", "Backups");
    }

    /// <summary>فضای آزاد دیسکی که مسیر روی آن است؛ مسیر شبکه‌ای یا ناموجود خالی برمی‌گردد.</summary>
    public static DiskSpace Disk(string path)
    {
        try
        {
            // GetFullPath resolves a relative path against the process's current directory before
            // the root is taken.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // UNC paths (starting with \\) and paths without a root report no sizes and keep the
            // original path.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return new DiskSpace(path, null, null);
            }

            // For a local drive the reported path is the drive root, which is what the caller's
            // deduplication relies on.
            var drive = new DriveInfo(root);
            return new DiskSpace(root, drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Malformed paths or inaccessible drives produce an entry with null sizes instead of
            // an exception.
            return new DiskSpace(path, null, null);
        }
    }
}
