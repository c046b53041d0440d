/*
 * Request with the current and new password, both defaulting to empty strings.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class ChangePasswordRequestDto
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}
