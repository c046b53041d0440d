/*
 * Login request with a user name and password; neither has a default value.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class LoginRequestDto
{
    public string UserName { get; set; }
    public string Password { get; set; }
}
