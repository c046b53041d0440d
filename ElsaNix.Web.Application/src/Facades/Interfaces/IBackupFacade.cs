using ElsaNix.Web.Application.Dtos.Backup;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>بکاپ دستی و خودکار، دانلود، بارگذاری و بازیابی.</summary>
public interface IBackupFacade
{
    Task<BackupStatusResponseDto> GetStatusAsync(CancellationToken ct = default);
    Task<BackupSettingsDto> SaveSettingsAsync(BackupSettingsDto dto, CancellationToken ct = default);
    Task<BackupFileResponseDto> CreateAsync(CancellationToken ct = default);
    Task<BackupFileResponseDto> UploadAsync(Stream content, CancellationToken ct = default);
    Task RestoreAsync(BackupRestoreRequestDto dto, CancellationToken ct = default);
    Task DeleteAsync(string fileName, CancellationToken ct = default);

    /// <summary>
    /// Returns the file's path on disk and records the download.
    /// </summary>
    Task<string> PrepareDownloadAsync(string fileName, CancellationToken ct = default);
}
