/*
 * Holds a user name and password as sent to log in; either may be null.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class LoginRequestModel
{
    public string? UserName { get; set; }

    public string? Password { get; set; }
}
