using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElsaNix.Web.Domain.Entities.Security;

/// <summary>
/// A user's e-mail address and mail preferences, one row per user (UserId is the key). A change
/// of address waits in PendingAddress until the code sent to it is confirmed.
/// </summary>
[Table("UserEmails", Schema = "Security")]
public class UserEmail
{
    public const int AddressMaxLength = 254;

    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int UserId { get; set; }
    [ForeignKey(nameof(UserId))]
    public User User { get; set; } = null!;

    [MaxLength(AddressMaxLength)]
    public string? Address { get; set; }

    [MaxLength(AddressMaxLength)]
    public string? PendingAddress { get; set; }
    [MaxLength(128)]
    public string? CodeHash { get; set; }
    public DateTime? CodeExpiresUtc { get; set; }
    public DateTime? CodeSentAtUtc { get; set; }
    public int CodeAttempts { get; set; }
    public DateTime? ConfirmedAtUtc { get; set; }

    public bool DigestEnabled { get; set; }
    public bool BackupEnabled { get; set; }
    [MaxLength(64)]
    public string? UnsubscribeToken { get; set; }
    public DateTime? LastDigestDate { get; set; }
}
