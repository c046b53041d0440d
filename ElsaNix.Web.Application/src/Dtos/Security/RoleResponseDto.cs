/*
 * Role as returned to clients: a numeric id and a name that defaults to empty.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class RoleResponseDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
