/*
 * Settings bound from the "Lockout" section; the defaults are five failed attempts and 15 minutes.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class LockoutOptions
{
    public const string SectionName = "Lockout";

    public int MaxFailedAttempts { get; set; } = 5;

    public int DurationMinutes { get; set; } = 15;
}
