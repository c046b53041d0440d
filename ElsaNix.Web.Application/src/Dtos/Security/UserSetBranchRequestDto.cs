/*
 * Request carrying one branch id, which is zero unless the body sets it.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

public class UserSetBranchRequestDto
{
    public int BranchId { get; set; }
}
