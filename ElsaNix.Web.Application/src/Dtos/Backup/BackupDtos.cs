/*
 * Carries the backup screen's state from the API to the client: database name, size and folder,
 * capability flags, the automatic-backup settings, the list of backup files, and the last error
 * and last copy error with their times. The restore request carries only a file name.
 */
namespace ElsaNix.Web.Application.Dtos.Backup;

/// <summary>وضعیت بکاپ: پوشه، تنظیمات خودکار، فایل‌ها و آخرین خطاها.</summary>
public class BackupStatusResponseDto
{
    public string DatabaseName { get; set; } = "";
    public string Directory { get; set; } = "";
    public bool CanBackup { get; set; }
    public bool CanRestore { get; set; }
    public bool IsCloud { get; set; }
    /// <summary>
    /// Settings and Files start as empty objects, so a status that never sets them serialises as an
    /// empty object and an empty array rather than null.
    /// </summary>
    public BackupSettingsDto Settings { get; set; } = new();
    public List<BackupFileResponseDto> Files { get; set; } = new();
    public string? DirectoryError { get; set; }
    public DateTime? LastAutoBackupUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorUtc { get; set; }
    public string? Busy { get; set; }
    public string? CopyDirectory { get; set; }
    public string? LastCopyError { get; set; }
    public DateTime? LastCopyErrorUtc { get; set; }
    public long DatabaseSizeBytes { get; set; }
    public bool IsExpress { get; set; }
}

/// <summary>بکاپ خودکار؛ Time به شکل HH:mm است.</summary>
public class BackupSettingsDto
{
    public bool Enabled { get; set; }
    public string Time { get; set; } = "";
    public int KeepCount { get; set; }
}

public class BackupFileResponseDto
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public class BackupRestoreRequestDto
{
    public string FileName { get; set; } = "";
}
