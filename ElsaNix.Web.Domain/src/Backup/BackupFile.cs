namespace ElsaNix.Web.Domain.Backup;

/// <summary>One file in the backup folder, seen by the server.</summary>
public sealed record BackupFile(string Name, BackupKind Kind, long SizeBytes, DateTime CreatedAtUtc);
