/*
 * Role storage built on IRepositoryBase. It adds a lookup by role name and a parameterless query
 * for the role list.
 */
using ElsaNix.Web.Domain.Entities.Security;

namespace ElsaNix.Web.Domain.Repositories.Security;

public interface IRoleRepository : IRepositoryBase<Role>, IDisposable
{
    Task<Role> GetByNameAsync(string name, CancellationToken ct = default);
    Task<List<Role>> GetListAsync(CancellationToken ct = default);
}
