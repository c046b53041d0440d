/*
 * Request carrying a display name that may be null to clear it.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class UserSetDisplayNameRequestDto
{
    public string? DisplayName { get; set; }
}
