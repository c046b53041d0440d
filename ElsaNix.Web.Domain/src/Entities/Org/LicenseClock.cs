using System.ComponentModel.DataAnnotations.Schema;

namespace ElsaNix.Web.Domain.Entities.Org;

/// <summary>
/// ساعة الترخيص: متى بدأت الـ7 ايام، وآخر توقيت شاهده النظام.
/// </summary>
[Table("LicenseClock", Schema = "Org")]
public class LicenseClock
{
    public int Id { get; set; }

    /// <summary>
    /// Defaults to 7. Neither timestamp has a default, so both start as DateTime.MinValue.
    /// </summary>
    public int TrialDays { get; set; } = 7;
    public DateTime TrialStartedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}
