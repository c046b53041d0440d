/*
 * Connects the database backup service to the web layer. Each method forwards to
 * IDatabaseBackupService and turns the domain results (status, settings and backup files) into
 * response DTOs. On the way in, the time of day arrives as an "HH:mm" string and is parsed; on the
 * way out, it is formatted with the same pattern, so a saved time comes back in the same form. The
 * facade keeps no state besides the injected service.
 */
using System.Globalization;
using ElsaNix.Web.Application.Dtos.Backup;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class BackupFacade : IBackupFacade
{
    private readonly IDatabaseBackupService service;

    public BackupFacade(IDatabaseBackupService service)
    {
        this.service = service;
    }

    /// <summary>
    /// Copies the status field by field. Settings and each listed file go through the same private
    /// ToDto helpers that SaveSettingsAsync and CreateAsync use, so clients see one shape
    /// everywhere.
    /// </summary>
    public async Task<BackupStatusResponseDto> GetStatusAsync(CancellationToken ct = default)
    {
        BackupStatus status = await service.GetStatusAsync(ct);
        return new BackupStatusResponseDto
        {
            DatabaseName = status.DatabaseName,
            Directory = status.Directory,
            CanBackup = status.CanBackup,
            CanRestore = status.CanRestore,
            IsCloud = status.IsCloud,
            Settings = ToDto(status.Settings),
            Files = status.Files.Select(ToDto).ToList(),
            DirectoryError = status.DirectoryError,
            LastAutoBackupUtc = status.LastAutoBackupUtc,
            NextRunUtc = status.NextRunUtc,
            LastError = status.LastError,
            LastErrorUtc = status.LastErrorUtc,
            Busy = status.Busy,
            CopyDirectory = status.CopyDirectory,
            LastCopyError = status.LastCopyError,
            LastCopyErrorUtc = status.LastCopyErrorUtc,
            DatabaseSizeBytes = status.DatabaseSizeBytes,
            IsExpress = status.IsExpress,
        };
    }

    public async Task<BackupSettingsDto> SaveSettingsAsync(BackupSettingsDto dto, CancellationToken ct = default)
    {
        // Parses with an exact pattern and the invariant culture: "23:00" passes, while "23:00:00"
        // fails. A failure throws DomainValidationException before the service is called, so
        // nothing is saved.
        if (!TimeOnly.TryParseExact(dto.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly time))
            throw new DomainValidationException("ساعت بکاپ خودکار نامعتبر است (مثلاً 23:00)");
        // The reply is built from the settings the service returns, not from the incoming request.
        BackupSettings settings = await service.SaveSettingsAsync(new BackupSettings
        {
            Enabled = dto.Enabled,
            Time = time,
            KeepCount = dto.KeepCount,
        }, ct);
        return ToDto(settings);
    }

    public async Task<BackupFileResponseDto> CreateAsync(CancellationToken ct = default)
    {
        // Every backup created through this facade is tagged Manual. ToDto reports that kind to
        // the client as the enum's name.
        BackupFile file = await service.CreateAsync(BackupKind.Manual, ct);
        return ToDto(file);
    }

    public async Task<BackupFileResponseDto> UploadAsync(Stream content, CancellationToken ct = default)
    {
        // The uploaded stream goes straight to the service, and the metadata of the stored file is
        // returned.
        BackupFile file = await service.SaveUploadAsync(content, ct);
        return ToDto(file);
    }

    public Task RestoreAsync(BackupRestoreRequestDto dto, CancellationToken ct = default)
        => service.RestoreAsync(dto.FileName, ct);

    public Task DeleteAsync(string fileName, CancellationToken ct = default)
        => service.DeleteAsync(fileName, ct);

    public async Task<string> PrepareDownloadAsync(string fileName, CancellationToken ct = default)
    {
        // The path is resolved before the download is logged. If GetFilePath throws for a name, no
        // download is recorded. Only the path is returned, and opening the file is left to the
        // caller.
        string path = service.GetFilePath(fileName);
        await service.LogDownloadAsync(fileName, ct);
        return path;
    }

    /// <summary>
    /// Formats the time with the same "HH:mm" pattern that SaveSettingsAsync parses, so a stored
    /// 23:00 is sent as "23:00".
    /// </summary>
    private static BackupSettingsDto ToDto(BackupSettings s) => new()
    {
        Enabled = s.Enabled,
        Time = s.Time.ToString("HH:mm", CultureInfo.InvariantCulture),
        KeepCount = s.KeepCount,
    };

    /// <summary>
    /// Kind becomes its enum name; for example, a backup from CreateAsync shows as "Manual".
    /// </summary>
    private static BackupFileResponseDto ToDto(BackupFile f) => new()
    {
        Name = f.Name,
        Kind = f.Kind.ToString(),
        SizeBytes = f.SizeBytes,
        CreatedAtUtc = f.CreatedAtUtc,
    };
}
