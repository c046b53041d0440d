/*
 * Carries a user id with the current and new passwords, both of which default to empty.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class ChangePasswordRequestModel
{
    public int UserId { get; set; }

    public string CurrentPassword { get; set; } = string.Empty;

    public string NewPassword { get; set; } = string.Empty;
}
