namespace ElsaNix.Web.Infrastructure.Backup;

public sealed class BackupOptions
{
    public const string SectionName = "Backup";

    /// <summary>Where each <c>.bak</c> is saved.</summary>
    public string? Directory { get; set; }

    /// <summary>An extra, off-machine copy of each new <c>.bak</c> (a Google Drive desktop-sync folder, etc.).</summary>
    public string? CopyDirectory { get; set; }

    /// <summary>
    /// How long a backup command may run, in minutes; stays 60 unless configuration sets it.
    /// </summary>
    public int CommandTimeoutMinutes { get; set; } = 60;
}
