/*
 * Database backup management: status and settings, manual and scheduled backups, health checks,
 * download logging, deletion, upload and restore. Files are addressed by file name throughout, and
 * GetFilePath maps a name to a path.
 */
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Email;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IDatabaseBackupService
{
    /// <summary>بازیابی در جریان است.</summary>
    bool IsRestoring { get; }

    Task<BackupStatus> GetStatusAsync(CancellationToken ct = default);

    Task<BackupSettings> SaveSettingsAsync(BackupSettings settings, CancellationToken ct = default);

    /// <summary>پشتیبان تازه.</summary>
    Task<BackupFile> CreateAsync(BackupKind kind, CancellationToken ct = default);

    /// <summary>سلامت پشتیبان‌گیری خودکار</summary>
    BackupHealth GetHealth(DateTime nowUtc);

    /// <summary>
    /// Like GetHealth, this takes the current UTC time from the caller instead of reading a clock.
    /// It returns a bool.
    /// </summary>
    Task<bool> RunScheduledAsync(DateTime nowUtc, CancellationToken ct = default);

    string GetFilePath(string fileName);
    Task LogDownloadAsync(string fileName, CancellationToken ct = default);

    Task DeleteAsync(string fileName, CancellationToken ct = default);

    Task<BackupFile> SaveUploadAsync(Stream content, CancellationToken ct = default);

    /// <summary>
    /// Restores from a named file. IsRestoring lets other callers see that a restore is in
    /// progress.
    /// </summary>
    Task RestoreAsync(string fileName, CancellationToken ct = default);
}
