/*
 * Request holding only the new password to set, which defaults to an empty string.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class UserResetPasswordRequestDto
{
    public string NewPassword { get; set; } = "";
}
