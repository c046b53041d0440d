/*
 * User-to-role link storage built on IRepositoryBase. It adds a fetch of the link rows for one
 * user.
 */
using ElsaNix.Web.Domain.Entities.Security;

namespace ElsaNix.Web.Domain.Repositories.Security;

public interface IUserRoleRepository : IRepositoryBase<UserRole>, IDisposable
{
    Task<List<UserRole>> GetByUserIdAsync(int userId, CancellationToken ct = default);
}
