/*
 * Request carrying a single active flag, which is false unless the body sets it.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class UserSetActiveRequestDto
{
    public bool IsActive { get; set; }
}
