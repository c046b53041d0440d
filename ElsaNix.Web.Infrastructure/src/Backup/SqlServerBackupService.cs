using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>
/// Backs the database up to the server's own disk with T-SQL BACKUP DATABASE. The server writes the
/// files itself, so no dump tool ships with the app and nothing is streamed through the web
/// process. Works for single- and multi-tenant installs; the connection is resolved per call from
/// the tenant accessor, like the rest of the app.
///
/// In a cloud (multi-tenant) install every tenant shares one SQL Server but has its own database
/// and its own, tenant-scoped, backup folder — a restore replaces only that tenant's database.
///
/// The SQL login the app uses in production is a member of db_owner, which is allowed to run
/// BACKUP DATABASE but not RESTORE; a local installation with integrated authentication runs as
/// the admin (sysadmin) and can. Every capability is checked and reported before it is needed.
/// </summary>
public sealed partial class SqlServerBackupService : IDatabaseBackupService
{
  private const string SettingsFileName = "backup-settings.json";

  private const string BusyBackup = "backup";
  private const string BusyRestore = "restore";

  /// Long enough that a full backup of a large database on a machine under load still finishes.
  private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
  {
    WriteIndented = true
  };

  /// <summary>
  /// Per-tenant backup state — tenants must not share a busy flag, a failure, or a copy folder;
  /// in a single-tenant install there is only one tenant, so this changes nothing there.
  /// </summary>
  private sealed class TenantState
  {
    /// <summary>Which operation holds the gate right now, so a second one can say what is running.</summary>
    public volatile string? Busy;

    /// <summary>
    /// LastError through LastCopyErrorUtc are read and written under Lock.
    /// </summary>
    public string? LastError;
    public DateTime? LastErrorUtc;
    public DateTime? LastAutoUtc;
    /// <summary>
    /// Cached once resolved and kept for the life of the process.
    /// </summary>
    public string? DatabaseName;
    public string? LastCopyError;
    public DateTime? LastCopyErrorUtc;

    /// <summary>
    /// One holder at a time. Every entry point tries it with Wait(0), never blocking.
    /// </summary>
    public readonly SemaphoreSlim Gate = new(1, 1);
    public readonly object Lock = new();
  }

  private readonly ITenantAccessor _tenants;
  private readonly IOptions<BackupOptions> _options;
  private readonly IServiceScopeFactory _scopes;
  private readonly IMemoryCache _cache;
  private readonly ILogger<SqlServerBackupService> _logger;

  private readonly ConcurrentDictionary<string, TenantState> _states = new(StringComparer.Ordinal);

  public SqlServerBackupService(
    ITenantAccessor tenants,
    IOptions<BackupOptions> options,
    IServiceScopeFactory scopes,
    IMemoryCache cache,
    ILogger<SqlServerBackupService> logger)
  {
    _tenants = tenants;
    _options = options;
    _scopes = scopes;
    _cache = cache;
    _logger = logger;
  }

  /// <summary>
  /// Resolves the state of whichever tenant is current at each access, so two tenants never share a
  /// gate or an error. Entries are only ever added here, never removed.
  /// </summary>
  private TenantState S => _states.GetOrAdd(_tenants.CurrentId, _ => new TenantState());

  public bool IsRestoring => S.Busy == BusyRestore;

  public async Task<BackupStatus> GetStatusAsync(CancellationToken ct = default)
  {
    var (canBackup, canRestore) = await GetPermissionsAsync(ct);
    var (sizeBytes, isExpress) = await GetSizeAsync(ct);
    var databaseName = await GetDatabaseNameAsync(ct);
    var settings = LoadSettings();
    var (files, directoryError) = TryListFiles();
    var last = LastAutoUtc(files);
    var now = DateTime.UtcNow;

    // The slow database and disk reads happen above, outside the lock. Only the shared state
    // fields are read under it.
    lock (S.Lock)
    {
      return new()
      {
        DatabaseName = databaseName,
        Directory = Folder,
        CanBackup = canBackup,
        CanRestore = canRestore,
        IsCloud = _tenants.IsCloud,
        Settings = settings,
        Files = files,
        DirectoryError = directoryError,
        LastAutoBackupUtc = last,
        NextRunUtc = BackupPlan.NextRunUtc(settings, last, now),
        LastError = S.LastError,
        LastErrorUtc = S.LastErrorUtc,
        Busy = S.Busy,
        CopyDirectory = CopyFolder,
        LastCopyError = S.LastCopyError,
        LastCopyErrorUtc = S.LastCopyErrorUtc,
        DatabaseSizeBytes = sizeBytes,
        IsExpress = isExpress
      };
    }
  }

  /// <summary>The small summary of backup health, touching the database at most once to resolve its name.</summary>
  public BackupHealth GetHealth(DateTime nowUtc)
  {
    var settings = LoadSettings();
    var (files, directoryError) = TryListFiles();
    var last = LastAutoUtc(files);

    var copyFolder = CopyFolder;
    var copyMissing = false;
    // Only the newest backup is checked in the copy folder. An I/O or permission error counts as
    // missing.
    if (copyFolder is not null && files.Count > 0)
    {
      try
      {
        copyMissing = !File.Exists(Path.Combine(copyFolder, files[0].Name));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        copyMissing = true;
      }
    }

    lock (S.Lock)
    {
      return new()
      {
        Directory = Folder,
        CopyDirectory = copyFolder,
        AutoEnabled = settings.Enabled,
        LastAutoBackupUtc = last,
        LastBackupUtc = files.Count > 0 ? files[0].CreatedAtUtc : null,
        Late = BackupPlan.IsLate(settings, last, nowUtc),
        LastError = S.LastError,
        DirectoryError = directoryError,
        LastCopyError = S.LastCopyError,
        CopyMissing = copyMissing
      };
    }
  }

  public Task<BackupSettings> SaveSettingsAsync(BackupSettings settings, CancellationToken ct = default)
  {
    var problem = BackupPlan.Validate(settings);
    if (problem is not null)
    {
      throw new DomainValidationException(problem);
    }

    // The file is per tenant, so the folder is too.
    var dir = EnsureFolder();
    try
    {
      // Stored as invariant "HH:mm", so seconds are dropped and LoadSettings can read it back on
      // any culture.
      var file = new SettingsFile(settings.Enabled, settings.Time.ToString("HH\\:mm", System.Globalization.CultureInfo.InvariantCulture), settings.KeepCount);
      File.WriteAllText(Path.Combine(dir, SettingsFileName), JsonSerializer.Serialize(file, Json));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _logger.LogWarning(ex, "Backup: saving settings in {Directory} failed", dir);
      throw new DomainValidationException($"ذخیره‌ی تنظیمات در پوشه‌ی بکاپ «{dir}» ممکن نشد؛ برنامه (API) باید اجازه‌ی نوشتن در این پوشه را داشته باشد");
    }

    lock (S.Lock)
    {
      // Only the time is cleared. The message stays visible, but the cooldown check in
      // RunScheduledAsync no longer blocks, so a corrected schedule can run on the next tick.
      S.LastErrorUtc = null;
    }

    return Task.FromResult(settings);
  }

  public async Task<BackupFile> CreateAsync(BackupKind kind, CancellationToken ct = default)
  {
    Enter(BusyBackup);
    try
    {
      var file = await BackupCoreAsync(kind, ct);
      SyncCopies(LoadSettings().KeepCount, DateTime.UtcNow);
      return file;
    }
    finally
    {
      Exit();
    }
  }

  /// <summary>
  /// Called on a timer. Skips quickly when disabled, not due, in cooldown after a failure, or when
  /// another backup already holds the gate.
  /// </summary>
  public async Task<bool> RunScheduledAsync(DateTime nowUtc, CancellationToken ct = default)
  {
    var settings = LoadSettings();
    if (!settings.Enabled)
    {
      return false;
    }

    lock (S.Lock)
    {
      // After a failed automatic backup, nothing is tried again until RetryAfterFailure has
      // passed. A failure at 02:00 means no retry before 02:30.
      if (S.LastErrorUtc is { } failed && nowUtc - failed < RetryAfterFailure)
      {
        return false;
      }
    }

    var (files, _) = TryListFiles();
    if (!BackupPlan.IsDue(settings, LastAutoUtc(files), nowUtc))
    {
      // Not due, but last night's copy may still be waiting for a disk that has come back.
      RetryCopies(settings.KeepCount, nowUtc, files);
      return false;
    }

    // Same non-blocking try as Enter, but a held gate only skips this tick instead of throwing.
    // The timer must never wait behind a restore.
    if (!S.Gate.Wait(0))
    {
      return false; // a manual backup, a restore or another automatic run holds the gate
    }

    // Set only after the gate is won, so a refused caller sees what is actually running.
    S.Busy = BusyBackup;
    try
    {
      await BackupCoreAsync(BackupKind.Auto, ct);
      lock (S.Lock)
      {
        S.LastError = null;
        S.LastErrorUtc = null;
      }

      // Pruning runs before copying, so the copy step sees the folder as it is after expiry. Only
      // the scheduled path prunes; manual, uploaded and pre-restore files are not pruned here.
      Prune(settings.KeepCount);
      SyncCopies(settings.KeepCount, nowUtc);
      return true;
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // The message is what the admin panel shows; the detail stays in the log.
      var message = ex is DomainValidationException ? ex.Message : "خطای داخلی هنگام بکاپ خودکار؛ جزئیات در لاگ سرور است";
      lock (S.Lock)
      {
        S.LastError = message;
        S.LastErrorUtc = nowUtc;
      }

      _logger.LogError(ex, "Backup: the automatic backup failed; next try in {Minutes} minutes", RetryAfterFailure.TotalMinutes);
      return false;
    }
    finally
    {
      Exit();
    }
  }

  /// <summary>
  /// The backup itself: BACKUP → RESTORE VERIFYONLY. Caller owns the gate.
  /// </summary>
  private async Task<BackupFile> BackupCoreAsync(BackupKind kind, CancellationToken ct)
  {
    var dir = EnsureFolder();
    var path = NewFilePath(dir, kind);
    var db = await GetDatabaseNameAsync(ct);

    // BACKUP cannot run inside a transaction, so it gets its own connection.
    await using var connection = await OpenAsync(null, ct);
    try
    {
      try
      {
        // CHECKSUM lets the restore catch a damaged file. COMPRESSION needs Standard/Enterprise;
        // Express returns 1844 and the same backup is taken again without it.
        await ExecuteAsync(connection,
          "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, INIT, CHECKSUM, COMPRESSION, NAME = @name",
          ct, ("@db", db), ("@path", path), ("@name", $"ElsaNix {kind}"));
      }
      catch (SqlException ex) when (Has(ex, 1844)) // compression is not supported by this edition
      {
        await ExecuteAsync(connection,
          "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, INIT, CHECKSUM, NAME = @name",
          ct, ("@db", db), ("@path", path), ("@name", $"ElsaNix {kind}"));
      }
    }
    catch (SqlException ex)
    {
      _logger.LogError(ex, "Backup: BACKUP DATABASE {Database} to {Path} failed", db, path);
      throw Translate(ex, "بکاپ", dir);
    }

    // Verification sits outside the try above, so a verify failure is reported as a damaged file,
    // not as a failed BACKUP.
    await VerifyAsync(connection, path, ct);

    var file = Describe(path, kind);
    // Remembered in memory so that LastAutoUtc still sees this run when the folder later cannot be
    // listed and TryListFiles returns an empty list.
    lock (S.Lock)
    {
      if (kind == BackupKind.Auto)
      {
        S.LastAutoUtc = file.CreatedAtUtc;
      }
    }

    _logger.LogInformation("Backup: {Kind} backup of {Database} written to {Path} ({Bytes} bytes)", kind, db, path, file.SizeBytes);
    await AuditAsync(AuditEvents.BackupFile("Backup", file.Name, new() { ["Kind"] = kind.ToString(), ["SizeBytes"] = file.SizeBytes }));
    return file;
  }

  /// RESTORE VERIFYONLY needs CHECKSUM to have been given, which BACKUP always does here.
  /// A permission failure is not a corrupt file, so it is not treated as one.
  private async Task VerifyAsync(SqlConnection connection, string path, CancellationToken ct)
  {
    try
    {
      await ExecuteAsync(connection, "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM", ct, ("@path", path));
    }
    catch (SqlException ex) when (IsPermissionError(ex))
    {
      _logger.LogInformation("Backup: {Path} not verified, the SQL login may not run RESTORE VERIFYONLY", path);
    }
    catch (SqlException ex)
    {
      _logger.LogError(ex, "Backup: {Path} failed verification and was deleted", path);
      // A file that fails its checksum is removed, so it can never be offered for restore.
      TryDelete(path);
      throw new DomainValidationException("فایل بکاپ ساخته شد ولی بررسی سلامتش ناموفق بود و پاک شد؛ دوباره تلاش کنید");
    }
  }

  private void Prune(int keepCount)
  {
    var (files, _) = TryListFiles();
    foreach (var file in BackupPlan.Expired(files, keepCount))
    {
      if (TryDelete(Path.Combine(Folder, file.Name)))
      {
        _logger.LogInformation("Backup: old automatic backup {Name} deleted (keeping {Keep})", file.Name, keepCount);
      }
    }
  }

  /// <summary>
  /// Copies that could not be made were left behind; once the disk is back retry them, without
  /// waiting for the next backup. Backs off after a failure so a disk that is really gone is not
  /// hammered.
  /// </summary>
  private void RetryCopies(int keepCount, DateTime nowUtc, IReadOnlyList<BackupFile> files)
  {
    var copyFolder = CopyFolder;
    if (copyFolder is null || files.Count == 0)
    {
      return;
    }

    lock (S.Lock)
    {
      if (S.LastCopyErrorUtc is { } failed && nowUtc - failed < RetryAfterFailure)
      {
        return;
      }
      // files[0] is the newest, because ListFolder sorts by write time descending. With no error
      // recorded and that file already in the copy folder, there is nothing to retry.
      if (S.LastCopyError is null && File.Exists(Path.Combine(copyFolder, files[0].Name)))
      {
        return;
      }
    }

    // Copying touches backup files, so it takes the same gate. A busy gate just skips this tick.
    if (!S.Gate.Wait(0))
    {
      return;
    }

    S.Busy = BusyBackup;
    try
    {
      SyncCopies(keepCount, nowUtc);
    }
    finally
    {
      Exit();
    }
  }

  /// <summary>
  /// Brings the copy folder in line with the backup folder: every backup it lacks is copied, and
  /// the automatic copies past keepCount are dropped as Prune drops them at home. A failure is kept
  /// for the status and retried by RetryCopies. Caller owns the gate.
  /// </summary>
  private void SyncCopies(int keepCount, DateTime nowUtc)
  {
    var copyFolder = CopyFolder;
    if (copyFolder is null)
    {
      return;
    }

    try
    {
      Directory.CreateDirectory(copyFolder);
      foreach (var file in ListFolder(Folder))
      {
        var target = Path.Combine(copyFolder, file.Name);
        if (!File.Exists(target))
        {
          // Written under another name first, so a half-made copy never counts as made; the copy
          // keeps the backup's time, which is what ListFolder and Expired order by.
          File.Copy(Path.Combine(Folder, file.Name), target + ".part", true);
          File.SetLastWriteTimeUtc(target + ".part", file.CreatedAtUtc);
          File.Move(target + ".part", target);
        }
      }

      foreach (var file in BackupPlan.Expired(ListFolder(copyFolder), keepCount))
      {
        File.Delete(Path.Combine(copyFolder, file.Name));
      }

      lock (S.Lock)
      {
        S.LastCopyError = null;
        S.LastCopyErrorUtc = null;
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _logger.LogWarning(ex, "Backup: copying to {Directory} failed", copyFolder);
      lock (S.Lock)
      {
        S.LastCopyError = $"کپی بکاپ در پوشه‌ی «{copyFolder}» ممکن نشد؛ مسیر و اجازه‌ی نوشتن برنامه (API) را بررسی کنید";
        S.LastCopyErrorUtc = nowUtc;
      }
    }
  }

  /// Resolved from the full path and checked against the backup folder so a crafted name cannot escape it.
  public string GetFilePath(string fileName)
  {
    if (!BackupPlan.IsSafeFileName(fileName))
    {
      throw new DomainValidationException("نام فایل بکاپ نامعتبر است");
    }

    var dir = Folder;
    // GetFullPath collapses ".." segments. The resolved parent must then equal the backup folder
    // itself, not a subfolder, ignoring a trailing separator and letter case. A missing file is
    // reported the same way as an escaped one.
    var full = Path.GetFullPath(Path.Combine(dir, fileName));
    if (!string.Equals(Path.GetDirectoryName(full), dir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
    {
      throw new EntityNotFoundException("فایل بکاپ پیدا نشد");
    }

    return full;
  }

  public Task LogDownloadAsync(string fileName, CancellationToken ct = default)
    => AuditAsync(AuditEvents.BackupFile("Export", fileName, null));

  public async Task DeleteAsync(string fileName, CancellationToken ct = default)
  {
    // Resolved before the gate is taken, so a bad or unknown name fails without blocking anyone.
    var path = GetFilePath(fileName);
    Enter(BusyBackup);
    try
    {
      try
      {
        File.Delete(path);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        _logger.LogWarning(ex, "Backup: deleting {Path} failed", path);
        throw new DomainValidationException("پاک کردن فایل ممکن نشد؛ برنامه (API) اجازه‌ی پاک کردن در پوشه‌ی بکاپ را ندارد یا فایل در حال استفاده است");
      }

      await AuditAsync(AuditEvents.BackupFile("Delete", fileName, null));
    }
    finally
    {
      Exit();
    }
  }

  public async Task<BackupFile> SaveUploadAsync(Stream content, CancellationToken ct = default)
  {
    Enter(BusyBackup);
    string? path = null;
    try
    {
      var dir = EnsureFolder();
      path = NewFilePath(dir, BackupKind.Upload);
      try
      {
        // CreateNew never overwrites an existing file, and FileShare.None keeps other readers out
        // while the upload is written.
        await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
          await content.CopyToAsync(target, ct);
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        _logger.LogWarning(ex, "Backup: storing the uploaded file in {Directory} failed", dir);
        throw new DomainValidationException($"ذخیره‌ی فایل در پوشه‌ی بکاپ «{dir}» ممکن نشد؛ فضای دیسک و اجازه‌ی نوشتن برنامه را بررسی کنید");
      }

      // Throws for a file with no backup set or with a non-full backup, which discards the upload.
      // A null result, when the header is unreadable with this login, still keeps the file.
      var header = await ReadHeaderAsync(path, ct);
      var file = Describe(path, BackupKind.Upload);
      await AuditAsync(AuditEvents.BackupFile("Backup", file.Name, new()
      {
        ["Kind"] = BackupKind.Upload.ToString(),
        ["SizeBytes"] = file.SizeBytes,
        ["SourceDatabase"] = header?.DatabaseName
      }));
      path = null;
      return file;
    }
    finally
    {
      if (path is not null)
      {
        TryDelete(path);
      }

      Exit();
    }
  }

  public async Task RestoreAsync(string fileName, CancellationToken ct = default)
  {
    // Name checks happen before the gate is taken, as in DeleteAsync.
    var path = GetFilePath(fileName);
    Enter(BusyRestore);
    try
    {
      // The cancellation token is honoured only up to the header read. From the safety backup on,
      // every step runs with CancellationToken.None, so a restore is never abandoned half-way.
      var (_, canRestore) = await GetPermissionsAsync(ct);
      if (!canRestore)
      {
        throw new DomainValidationException("کاربر SQL برنامه اجازه‌ی بازیابی دیتابیس را ندارد (نقش dbcreator یا مالک دیتابیس لازم است). بازیابی را از SQL Server Management Studio انجام دهید یا به این کاربر نقش dbcreator بدهید");
      }

      var header = await ReadHeaderAsync(path, ct);
      var db = await GetDatabaseNameAsync(ct);

      // A safety backup first, so a restore that turns out unusable can be put back the way it was.
      var safety = await BackupCoreAsync(BackupKind.PreRestore, CancellationToken.None);
      _logger.LogWarning("Backup: restoring {Database} from {File} (backed up first to {Safety})", db, fileName, safety.Name);

      // When the new copy has been laid over the old one, re-point the names the application looks
      // logins up by. A restore inside a live instance keeps its server-level logins, but the
      // database user they map to is the one captured in the backup, whose stored SID may differ —
      // so the application could connect to the restored database and get "Cannot open database as
      // the user does not have access".
      //
      // Only attempted when the login the application runs as is a sysadmin here: any other can
      // neither read the captured principals nor repair them.
      DatabaseAccess? access = await IsSysAdminAsync(CancellationToken.None)
        ? await SqlRestore.CaptureAccessAsync(ConnectionString, db, TimeoutSeconds)
        : null;

      await RestoreCoreAsync(db, path);

      if (access is not null)
      {
        await SqlRestore.RepairAccessAsync(ConnectionString, db, access, TimeoutSeconds);
      }

      // Pooled connections still point at the replaced database. The cache is emptied completely
      // because its entries describe data that no longer exists; a cache that is not a MemoryCache
      // is left as is.
      SqlConnection.ClearAllPools();
      (_cache as MemoryCache)?.Compact(1.0);

      // The file name is not proof; a backup of another database has to be refused too, and it
      // has to be rolled back — the old database is already overwritten.
      var problem = await CheckRestoredAsync(CancellationToken.None);
      if (problem is not null)
      {
        _logger.LogWarning("Backup: {File} is not usable here ({Problem}); putting back {Safety}", fileName, problem, safety.Name);
        // The rollback restores from the safety file written at the start of this method, then
        // drops the pools again for the same reason.
        await RestoreCoreAsync(db, Path.Combine(Folder, safety.Name));
        SqlConnection.ClearAllPools();
        throw new DomainValidationException($"{problem}؛ دیتابیس به همان حالت قبل از بازیابی برگشت");
      }

      // A backup taken before this version of the application carries an older schema; bring it
      // up to date rather than leaving a working site that dies on the next request.
      await MigrateAsync(fileName);

      await AuditAsync(AuditEvents.BackupFile("Restore", fileName, new()
      {
        ["SafetyBackup"] = safety.Name,
        ["SourceDatabase"] = header?.DatabaseName,
        ["BackupFinishedUtc"] = header?.FinishedUtc
      }));
      _logger.LogWarning("Backup: {Database} restored from {File}", db, fileName);
      // The safety backup is new, so the copy folder is brought up to date as well.
      SyncCopies(LoadSettings().KeepCount, DateTime.UtcNow);
    }
    finally
    {
      Exit();
    }
  }

  private async Task RestoreCoreAsync(string db, string path)
  {
    await using var master = await OpenAsync("master", CancellationToken.None);
    // Null means the file list could not be read. The restore then keeps the file paths recorded
    // in the backup.
    var moves = await SqlRestore.FileMovesAsync(master, db, path, TimeoutSeconds);
    if (moves is null)
    {
      _logger.LogInformation("Backup: file list not readable with this SQL login; restoring onto the original file names");
    }

    // Pooled connections of this process would keep the database in use while RESTORE needs it to
    // itself.
    SqlConnection.ClearAllPools();
    try
    {
      // The callback only logs. It fires when the database stays offline after a failed restore.
      await SqlRestore.RestoreOverAsync(master, db, path, moves, TimeoutSeconds, online => _logger.LogCritical(online, "Backup: {Database} could not be brought back online after the failed restore", db));
    }
    catch (SqlException ex)
    {
      _logger.LogError(ex, "Backup: RESTORE of {Database} from {Path} failed", db, path);
      throw Translate(ex, "بازیابی", Folder);
    }
  }

  private async Task<string?> CheckRestoredAsync(CancellationToken ct)
  {
    try
    {
      // Opened and disposed straight away, only to prove the login can still reach the database.
      // Errors 4060, 18456 and 916 mean it cannot; any other SqlException propagates.
      await using var connection = await OpenAsync(null, ct);
    }
    catch (SqlException ex) when (Has(ex, 4060, 18456, 916))
    {
      _logger.LogWarning(ex, "Backup: the SQL login cannot open the restored database (a backup from another server)");
      return "این بکاپ از سرور دیگری است (مثلاً نسخه‌ی ابری) و کاربر SQL برنامه بعد از بازیابی به دیتابیس راه ندارد. بازیابی این فایل را مدیر سرور با دستور database restore برنامه انجام دهد (راهنمای جابه‌جایی بین ابری و محلی)";
    }

    using var scope = _scopes.CreateScope();
    // A fresh scope gives a new DbContext, which opens its connection after the pools were
    // cleared.
    return (await SqlRestore.CheckVersionAsync(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(), ct)) switch
    {
      RestoredVersion.NotElsaNix => "این فایل بکاپ دیتابیس فروش آرا نیست",
      RestoredVersion.Newer => "این بکاپ با نسخه‌ی جدیدتر فروش آرا ساخته شده؛ اول برنامه‌ی همین سرور را به آخرین نسخه آپدیت کنید، بعد دوباره بازیابی کنید",
      _ => null
    };
  }

  /// <summary>
  /// Whether the application's login is a member of the instance's own `sysadmin` role — the one
  /// thing no database backup can carry, since server roles are not part of a database.
  /// </summary>
  private async Task<bool> IsSysAdminAsync(CancellationToken ct)
  {
    await using var connection = await OpenAsync(null, ct);
    await using var cmd = Command(connection, "SELECT CAST(IS_SRVROLEMEMBER('sysadmin') AS int)");
    var value = await cmd.ExecuteScalarAsync(ct);
    return Convert.ToInt32(value) == 1;
  }

  /// <summary>
  /// Brings a restored database up to the schema this release is built against, with the same
  /// migrations that run on every startup.
  /// </summary>
  private async Task MigrateAsync(string fileName)
  {
    try
    {
      using var scope = _scopes.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

      // Migrate() is a no-op at the head, so asking which are pending first is only to be able
      // to say in the log that the copy was not of this release.
      var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
      if (pending.Count == 0)
      {
        return;
      }

      await db.Database.MigrateAsync();
      _logger.LogWarning("Backup: {Count} migrations applied to the database restored from {File}", pending.Count, fileName);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Backup: migrating the database restored from {File} failed", fileName);
      throw new DomainValidationException("بازیابی انجام شد ولی به‌روزرسانی ساختار دیتابیس ناموفق بود؛ برنامه (API) را یک بار دوباره اجرا کنید");
    }
  }

  /// <summary>First line of the reply: is this file what it says it is, and what does it hold?</summary>
  private async Task<BackupHeader?> ReadHeaderAsync(string path, CancellationToken ct)
  {
    await using var connection = await OpenAsync("master", ct);
    try
    {
      await using var cmd = Command(connection, "RESTORE HEADERONLY FROM DISK = @path", ("@path", path));
      await using var reader = await cmd.ExecuteReaderAsync(ct);
      if (!await reader.ReadAsync(ct))
      {
        throw new DomainValidationException("فایل هیچ بکاپی ندارد");
      }

      // A differential or log backup cannot be restored on its own, so it is refused.
      if (Convert.ToInt32(reader["BackupType"]) != 1) // 1 = full database backup
      {
        throw new DomainValidationException("این فایل بکاپ کامل دیتابیس نیست (فقط بکاپ کامل بازیابی می‌شود)");
      }

      return new BackupHeader(
        reader["DatabaseName"] as string,
        reader["BackupFinishDate"] is DateTime d ? DateTime.SpecifyKind(d.ToUniversalTime(), DateTimeKind.Utc) : null);
    }
    catch (SqlException ex) when (IsPermissionError(ex))
    {
      _logger.LogInformation("Backup: header of {Path} not readable with this SQL login", path);
      return null;
    }
    catch (SqlException ex)
    {
      _logger.LogWarning(ex, "Backup: {Path} is not a readable backup", path);
      throw Translate(ex, "خواندن فایل بکاپ", Folder);
    }
  }

  /// <summary>
  /// What the SQL login can and cannot do. Computed, because a restore the login cannot run
  /// is better reported up front than as a failed backup.
  /// </summary>
  private async Task<(bool CanBackup, bool CanRestore)> GetPermissionsAsync(CancellationToken ct)
  {
    await using var connection = await OpenAsync(null, ct);

    await using var cmd = Command(connection, """
      SELECT CAST(ISNULL(HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'BACKUP DATABASE'), 0) AS bit),
             CAST(CASE WHEN IS_SRVROLEMEMBER('sysadmin') = 1 OR IS_SRVROLEMEMBER('dbcreator') = 1
                       OR (SELECT owner_sid FROM sys.databases WHERE database_id = DB_ID()) = SUSER_SID()
                  THEN 1 ELSE 0 END AS bit)
      """);
    await using var reader = await cmd.ExecuteReaderAsync(ct);
    // The query has no FROM over rows, so exactly one row always comes back and the read result is
    // not checked.
    await reader.ReadAsync(ct);
    return (reader.GetBoolean(0), reader.GetBoolean(1));
  }

  /// <summary>
  /// What the database's data files actually hold. Edition tells whether COMPRESSION will be
  /// accepted before a backup asks for it.
  /// </summary>
  private async Task<(long SizeBytes, bool IsExpress)> GetSizeAsync(CancellationToken ct)
  {
    await using var connection = await OpenAsync(null, ct);
    await using var cmd = Command(connection, """
      SELECT ISNULL((SELECT SUM(CAST(size AS bigint)) * 8192 FROM sys.database_files WHERE type = 0), 0),
             CAST(CASE WHEN CAST(SERVERPROPERTY('EngineEdition') AS int) = 4 THEN 1 ELSE 0 END AS bit)
      """);
    await using var reader = await cmd.ExecuteReaderAsync(ct);
    await reader.ReadAsync(ct);
    return (reader.GetInt64(0), reader.GetBoolean(1));
  }

  private string ConnectionString
    => _tenants.Current.ConnectionString is { Length: > 0 } connectionString
       ? connectionString
       : throw new InvalidOperationException("ConnectionStrings:DbConnection is not configured");

  /// <summary>
  /// The tenant's own database. A value the connection string itself carries wins; the name the
  /// connection resolves to is the fallback (an integrated-security string names none), and the
  /// only place the server tells it is a query. Kept per tenant — tenants do not share one.
  /// </summary>
  private string DatabaseName => S.DatabaseName ?? GetDatabaseNameAsync(CancellationToken.None).GetAwaiter().GetResult();

  private async Task<string> GetDatabaseNameAsync(CancellationToken ct)
  {
    if (S.DatabaseName is { } cached)
    {
      return cached;
    }

    var name = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
    if (string.IsNullOrEmpty(name))
    {
      await using var connection = await OpenAsync(null, ct);
      await using var cmd = Command(connection, "SELECT DB_NAME()");
      name = (string)(await cmd.ExecuteScalarAsync(ct))!;
    }

    // Cached per tenant, so later calls skip the query.
    return S.DatabaseName = name;
  }

  /// <summary>
  /// A fresh, non-pooled connection. BACKUP DATABASE must run outside a transaction and the
  /// statements here are one-shot.
  /// </summary>
  private async Task<SqlConnection> OpenAsync(string? database, CancellationToken ct)
  {
    // Pooling is off, so nothing opened here lingers in a pool that would hold the database during
    // a restore.
    var builder = new SqlConnectionStringBuilder(ConnectionString) { Pooling = false };
    if (database is not null)
    {
      builder.InitialCatalog = database;
    }

    var connection = new SqlConnection(builder.ConnectionString);
    await connection.OpenAsync(ct);
    return connection;
  }

  private SqlCommand Command(SqlConnection connection, string sql, params (string Name, object? Value)[] parameters)
  {
    var cmd = new SqlCommand(sql, connection) { CommandTimeout = TimeoutSeconds };
    foreach (var (name, value) in parameters)
    {
      // Every parameter goes over as NVARCHAR(4000); the database name, path and backup name are
      // all strings.
      cmd.Parameters.Add(new SqlParameter(name, SqlDbType.NVarChar, 4000) { Value = value ?? DBNull.Value });
    }

    return cmd;
  }

  private async Task ExecuteAsync(SqlConnection connection, string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
  {
    await using var cmd = Command(connection, sql, parameters);
    await cmd.ExecuteNonQueryAsync(ct);
  }

  private static bool Has(SqlException ex, params int[] numbers) => SqlRestore.Has(ex, numbers);

  private static bool IsPermissionError(SqlException ex) => SqlRestore.IsPermissionError(ex);

  private static DomainValidationException Translate(SqlException ex, string operation, string dir) => SqlRestore.Translate(ex, operation, dir);

  /// <summary>
  /// CommandTimeoutMinutes below 1 counts as 1. A value of 0 gives 60 seconds, and 30 gives 1,800.
  /// </summary>
  private int TimeoutSeconds => Math.Max(1, _options.Value.CommandTimeoutMinutes) * 60;

  private string Folder
  {
    get
    {
      var configured = _options.Value.Directory;
      var root = string.IsNullOrWhiteSpace(configured)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElsaNix", "Backups")
        : configured;

      var tenant = _tenants.Current;
      // A local install uses a configured folder as is; without one, it uses a per-database
      // subfolder of the common data folder. A cloud tenant always gets a subfolder named by its
      // id under the root.
      var folder = tenant.IsLocal
        ? string.IsNullOrWhiteSpace(configured) ? Path.Combine(root, SafeFolderName(DatabaseName)) : configured
        : Path.Combine(root, tenant.Id); // a tenant's folder is its own, keyed by its (already safe) id

      return Path.GetFullPath(folder);
    }
  }

  /// <summary>The offsite copy folder — for a tenant its own subfolder beneath it, like the backups.</summary>
  private string? CopyFolder
  {
    get
    {
      var configured = _options.Value.CopyDirectory;
      if (string.IsNullOrWhiteSpace(configured))
      {
        return null;
      }

      var tenant = _tenants.Current;
      var folder = Path.GetFullPath(tenant.IsLocal ? configured : Path.Combine(configured, tenant.Id));

      // A copy folder that is the backup folder itself would list every copy as a backup.
      return string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), Folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
        ? null
        : folder;
    }
  }

  /// A database name can contain characters no folder takes.
  private static string SafeFolderName(string name)
  {
    var invalid = Path.GetInvalidFileNameChars();
    var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    // A name made only of invalid characters still becomes a folder name, just underscores. Only
    // an empty name falls back to "Database".
    return safe.Length > 0 ? safe : "Database";
  }

  private string EnsureFolder()
  {
    var dir = Folder;
    try
    {
      Directory.CreateDirectory(dir);
      return dir;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _logger.LogWarning(ex, "Backup: creating {Directory} failed", dir);
      throw new DomainValidationException($"پوشه‌ی بکاپ «{dir}» ساخته نشد؛ مسیر و اجازه‌ی نوشتن برنامه را بررسی کنید");
    }
  }

  /// Suffixed when two start inside the same second, so a forced backup cannot overwrite the one it follows.
  private static string NewFilePath(string dir, BackupKind kind)
  {
    var now = DateTime.UtcNow;
    // The index goes up until a free name is found. It ends because a finite folder cannot hold
    // every index.
    for (var i = 0; ; i++)
    {
      var path = Path.Combine(dir, BackupPlan.FileName(kind, now, i));
      if (!File.Exists(path))
      {
        return path;
      }
    }
  }

  private (IReadOnlyList<BackupFile> Files, string? Error) TryListFiles()
  {
    var dir = Folder;
    try
    {
      return (ListFolder(dir), null);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _logger.LogWarning(ex, "Backup: listing {Directory} failed", dir);
      return (Array.Empty<BackupFile>(), $"برنامه (API) پوشه‌ی بکاپ «{dir}» را نمی‌تواند بخواند؛ به حساب اجرای برنامه اجازه‌ی خواندن و پاک کردن در این پوشه بدهید");
    }
  }

  private static List<BackupFile> ListFolder(string dir)
  {
    if (!Directory.Exists(dir))
    {
      return [];
    }

    // Only *.bak files with names BackupPlan accepts are listed, so the settings file and stray
    // files never show up. Newest first: GetHealth and RetryCopies read files[0] as the latest.
    return new DirectoryInfo(dir).EnumerateFiles("*.bak")
      .Where(f => BackupPlan.IsSafeFileName(f.Name))
      .Select(f => new BackupFile(f.Name, BackupPlan.KindOf(f.Name), f.Length, DateTime.SpecifyKind(f.LastWriteTimeUtc, DateTimeKind.Utc)))
      .OrderByDescending(f => f.CreatedAtUtc)
      .ToList();
  }

  private BackupFile Describe(string path, BackupKind kind)
  {
    try
    {
      var info = new FileInfo(path);
      return new(info.Name, kind, info.Length, DateTime.SpecifyKind(info.LastWriteTimeUtc, DateTimeKind.Utc));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // When the file cannot be inspected, it is still described, with size 0 and the current
      // time.
      return new(Path.GetFileName(path), kind, 0, DateTime.UtcNow);
    }
  }

  /// <summary>The newest automatic backup, on disk or remembered from this process, whichever is later.</summary>
  private DateTime? LastAutoUtc(IReadOnlyList<BackupFile> files)
  {
    var fromDisk = files.Where(f => f.Kind == BackupKind.Auto).Select(f => (DateTime?)f.CreatedAtUtc).Max();
    lock (S.Lock)
    {
      // The later of the two wins. With no automatic file on disk, the remembered time alone is
      // used.
      return S.LastAutoUtc is { } fromMemory && (fromDisk is null || fromMemory > fromDisk) ? fromMemory : fromDisk;
    }
  }

  /// <summary>False when the file is in use or permission was lost, so Prune can retry on the next backup.</summary>
  private bool TryDelete(string path)
  {
    try
    {
      File.Delete(path);
      return true;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _logger.LogWarning(ex, "Backup: deleting {Path} failed", path);
      return false;
    }
  }

  private BackupSettings LoadSettings()
  {
    var path = Path.Combine(Folder, SettingsFileName);
    try
    {
      // A missing, unparsable or out-of-range settings file always yields the defaults, never an
      // exception. Validate runs on load as well as on save.
      if (!File.Exists(path))
      {
        return new();
      }

      var file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path), Json);
      if (file is null || !TimeOnly.TryParse(file.Time, System.Globalization.CultureInfo.InvariantCulture, out var time))
      {
        return new();
      }

      var settings = new BackupSettings { Enabled = file.Enabled, Time = time, KeepCount = file.KeepCount };
      return BackupPlan.Validate(settings) is null ? settings : new();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    {
      _logger.LogWarning(ex, "Backup: {Path} could not be read; using the default schedule", path);
      return new();
    }
  }

  /// <summary>
  /// Wait(0) never queues. A second caller is refused at once, and Busy, set by the current holder,
  /// decides which message the refusal carries.
  /// </summary>
  private void Enter(string what)
  {
    if (!S.Gate.Wait(0))
    {
      throw new DomainValidationException(S.Busy == BusyRestore
        ? "بازیابی دیتابیس در حال انجام است؛ تا پایان آن صبر کنید"
        : "یک بکاپ یا کار دیگری روی فایل‌های بکاپ در حال انجام است؛ چند لحظه بعد دوباره تلاش کنید");
    }

    S.Busy = what;
  }

  /// <summary>
  /// Busy is cleared before the gate is released. If the order were reversed, the next holder could
  /// set Busy and then have it wiped to null by this call.
  /// </summary>
  private void Exit()
  {
    S.Busy = null;
    S.Gate.Release();
  }

  /// <summary>
  /// The record of who backed up, deleted or restored what — so a bad restore can be traced to a
  /// person. A failure to write it is only logged: the operation it describes has already happened.
  /// </summary>
  private async Task AuditAsync(AuditLog log)
  {
    // Runs in its own scope, so the audit row is saved apart from any work the caller has open.
    try
    {
      using var scope = _scopes.CreateScope();
      scope.ServiceProvider.GetRequiredService<IAuditLogRepository>().Add(log);
      await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Backup: writing the audit row for {Action} {File} failed", log.Action, log.EntityLabel);
    }
  }

  private sealed record SettingsFile(bool Enabled, string Time, int KeepCount);

  private sealed record BackupHeader(string? DatabaseName, DateTime? FinishedUtc);
}
