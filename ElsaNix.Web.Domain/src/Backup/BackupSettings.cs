namespace ElsaNix.Web.Domain.Backup;

/// <summary>The automatic-backup half of the backup screen, as the server stores it.</summary>
public sealed class BackupSettings
{
    /// <summary>
    /// The bounds for KeepCount. The property itself does not clamp, so whoever saves the settings
    /// has to hold it within 1 to 365.
    /// </summary>
    public const int MinKeepCount = 1;
    public const int MaxKeepCount = 365;

    /// <summary>
    /// Automatic backups start switched on, at 23:00 local time, keeping 14.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Local time, on purpose: "every day I close the shop at eleven" is how a person thinks
    /// of it, not "at 18:30 UTC".
    /// </summary>
    public TimeOnly Time { get; set; } = new(23, 0);

    /// <summary>
    /// Must stay between MinKeepCount and MaxKeepCount; the default of 14 lies inside that range.
    /// </summary>
    public int KeepCount { get; set; } = 14;
}

/// <summary>Everything the backup screen needs in one response, so a refresh is one round trip.</summary>
public sealed class BackupStatus
{
    public bool CanBackup { get; init; }

    public bool CanRestore { get; init; }

    public bool IsCloud { get; init; }

    public string DatabaseName { get; init; } = string.Empty;

    /// <summary>Where the backup files live.</summary>
    public string Directory { get; init; } = string.Empty;

    public string? DirectoryError { get; init; }

    public BackupSettings Settings { get; init; } = new();

    public string? CopyDirectory { get; init; }

    public IReadOnlyList<BackupFile> Files { get; init; } = [];

    public DateTime? LastAutoBackupUtc { get; init; }

    /// <summary>When automatic backups next happen.</summary>
    public DateTime? NextRunUtc { get; init; }

    /// <summary>Why the last pass failed.</summary>
    public string? LastError { get; init; }

    public DateTime? LastErrorUtc { get; init; }

    /// <summary>What is going on right now.</summary>
    public string? Busy { get; init; }

    /// <summary>How big the database is.</summary>
    public long DatabaseSizeBytes { get; init; }

    public bool IsExpress { get; init; }

    /// <summary>When the last copy into the copy directory could not be made.</summary>
    public DateTime? LastCopyErrorUtc { get; init; }

    /// <summary>Why the last copy could not be made.</summary>
    public string? LastCopyError { get; init; }
}

/// <summary>
/// What can go wrong with the backup and the copy, read the same way everywhere it is shown.
/// </summary>
public sealed class BackupHealth
{
    public string Directory { get; init; } = string.Empty;

    public string? CopyDirectory { get; init; }

    public bool AutoEnabled { get; init; }

    public DateTime? LastAutoBackupUtc { get; init; }

    public DateTime? LastBackupUtc { get; init; }

    public bool Late { get; init; }

    public string? LastError { get; init; }

    public string? DirectoryError { get; init; }

    public string? LastCopyError { get; init; }

    /// <summary>A backup exists, but no copy of it was made.</summary>
    public bool CopyMissing { get; init; }
}
