/*
 * Request naming a user id and the role names to assign; the list starts empty.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class UserAssignRolesRequestDto
{
    public int UserId { get; set; }
    public List<string> Roles { get; set; } = new();
}
