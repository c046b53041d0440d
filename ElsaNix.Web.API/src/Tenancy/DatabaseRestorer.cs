using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Infrastructure.Backup;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// Restores a full shop database backup (RESTORE DATABASE FROM DISK on
/// the server itself) onto a database, keeping the program's own access
/// to it. After that the restored data is verified: a backup of a
/// database that is not a Elsanix one is not something to keep serving.
/// </summary>
public sealed class DatabaseRestorer
{
    /// <summary>
    /// A restore is a full database copy: far longer than the default
    /// SqlCommand timeout.
    /// </summary>
    private const int TimeoutSeconds = 3600;

    private readonly IServiceProvider _services;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DatabaseRestorer> _logger;

    public DatabaseRestorer(
        IServiceProvider services,
        IConfiguration configuration,
        ILogger<DatabaseRestorer> logger)
    {
        _services = services;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Restores a full backup onto a database. If the restored data turns
    /// out to be something that cannot be kept serving and a safety backup
    /// was given, that one is put back before the failure is reported.
    /// </summary>
    public async Task RestoreAsync(
        string serverConnectionString,
        string database,
        string path,
        string? safetyPath,
        CancellationToken ct = default)
    {
        await CheckFileAsync(serverConnectionString, path);

        // The program's access to the database is captured before the
        // restore, so it can be repaired after the restored data replaces it.
        var access = await SqlRestore.CaptureAccessAsync(serverConnectionString, database, TimeoutSeconds);
        _logger.LogWarning(
            "Restore: {Database} from {Path} (safety backup {Safety})",
            database, path, safetyPath ?? "none");
        await RestoreKeepingAccessAsync(serverConnectionString, database, path, access);

        var problem = await CheckRestoredAsync(ct);
        if (problem != null)
        {
            if (safetyPath == null)
                throw new TenantProvisioningException(problem);

            _logger.LogWarning(
                "Restore: {Path} is not usable here ({Problem}); putting back {Safety}",
                path, problem, safetyPath);
            await RestoreKeepingAccessAsync(serverConnectionString, database, safetyPath, access);

            throw new TenantProvisioningException(problem + "؛ دیتابیس به همان حالت قبل از بازیابی برگشت");
        }

        await InstallSetup.InitializeAsync(_services, _configuration, false, ct);
        _logger.LogWarning("Restore: {Database} restored from {Path}", database, path);
    }

    /// <summary>
    /// The server is asked to read the backup's header before the restore.
    /// A path that is not there, a file that is not a full backup, or one
    /// whose header cannot be read is refused with a Persian message,
    /// before the database is touched.
    /// </summary>
    private async Task CheckFileAsync(string serverConnectionString, string path)
    {
        if (!File.Exists(path))
            throw new TenantProvisioningException($"فایل «{path}» پیدا نشد");

        await using var master = await SqlRestore.OpenAsync(serverConnectionString, "master");
        try
        {
            await using var cmd = new SqlCommand(
                "RESTORE HEADERONLY FROM DISK = @path", master)
            {
                CommandTimeout = TimeoutSeconds,
            };
            cmd.Parameters.AddWithValue("@path", path);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                throw new TenantProvisioningException("فایل هیچ بکاپی ندارد");
            if (Convert.ToInt32(reader["BackupType"]) != 1)
                throw new TenantProvisioningException("این فایل بکاپ کامل دیتابیس نیست (فقط بکاپ کامل بازیابی می‌شود)");
        }
        catch (SqlException e)
        {
            _logger.LogWarning(e, "Restore: {Path} is not a readable backup", path);
            throw new TenantProvisioningException(SqlRestore.Translate(e, "خواندن فایل بکاپ", Path.GetDirectoryName(path)).Message);
        }
    }

    /// <summary>
    /// Restores the backup over the database, keeping its files where they
    /// are placed now, and then repairs the program's access the way it was
    /// captured before.
    /// </summary>
    private async Task RestoreKeepingAccessAsync(
        string serverConnectionString,
        string database,
        string path,
        DatabaseAccess access)
    {
        SqlConnection.ClearAllPools();

        await using (var master = await SqlRestore.OpenAsync(serverConnectionString, "master"))
        {
            var moves = await SqlRestore.FileMovesAsync(master, database, path, TimeoutSeconds);
            try
            {
                await SqlRestore.RestoreOverAsync(
                    master,
                    database,
                    path,
                    moves,
                    TimeoutSeconds,
                    e => _logger.LogCritical(
                        e,
                        "Restore: {Database} could not be brought back online after the failed restore",
                        database));
            }
            catch (SqlException e)
            {
                _logger.LogError(e, "Restore: RESTORE of {Database} from {Path} failed", database, path);
                throw new TenantProvisioningException(SqlRestore.Translate(e, "بازیابی", Path.GetDirectoryName(path)).Message);
            }
        }

        await SqlRestore.RepairAccessAsync(serverConnectionString, database, access, TimeoutSeconds);
        SqlConnection.ClearAllPools();
    }

    private async Task<string?> CheckRestoredAsync(CancellationToken ct)
    {
        using var scope = _services.CreateScope();
        try
        {
            return await SqlRestore.CheckVersionAsync(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(), ct) switch
            {
                RestoredVersion.NotElsaNix => "این فایل بکاپ دیتابیس فروش آرا نیست",
                RestoredVersion.Newer => "این بکاپ با نسخه‌ی جدیدتر فروش آرا ساخته شده؛ اول برنامه‌ی همین سرور را به آخرین نسخه آپدیت کنید، بعد دوباره بازیابی کنید",
                _ => null,
            };
        }
        catch (SqlException e) when (SqlRestore.Has(e, 4060, 18456, 916))
        {
            // The restored database gives the program's SQL login no access.
            _logger.LogError(e, "Restore: the program's SQL login cannot open the restored database");
            return "کاربر SQL برنامه بعد از بازیابی به دیتابیس راه ندارد (جزئیات در لاگ)";
        }
    }
}
