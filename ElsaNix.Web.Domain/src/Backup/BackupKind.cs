/*
 * Kinds of backup, numbered 1 to 6. The value 0 names no kind.
 */
namespace ElsaNix.Web.Domain.Backup;

public enum BackupKind
{
    Auto = 1,
    Manual = 2,
    PreRestore = 3,
    Upload = 4,
    Other = 5,
    PreUpdate = 6
}
