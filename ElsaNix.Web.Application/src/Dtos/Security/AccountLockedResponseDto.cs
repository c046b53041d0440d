/*
 * Response body holding a lock code and the UTC time the lockout ends.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

/// <summary>پاسخ قفل بودن حساب.</summary>
public class AccountLockedResponseDto
{
    public string Code { get; set; } = string.Empty;
    public DateTime LockoutEndUtc { get; set; }
}
