using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElsaNix.Web.Domain.Entities.Security;

/// <summary>
/// Marks one alert, by its key, as seen by one user.
/// </summary>
[Table("AlertSeen", Schema = "Security")]
public class AlertSeen
{
    public const int KeyMaxLength = 120;

    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    [Required, MaxLength(KeyMaxLength)]
    public string Key { get; set; } = null!;

    public DateTime SeenAtUtc { get; set; }
}
