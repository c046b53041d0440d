/*
 * User storage built on IRepositoryBase, with lookup by user name, role queries, counters and a
 * paged listing. Throughout this contract, roles are identified by name strings rather than ids,
 * which matches the string list that GetUserRolesAsync returns.
 */
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Repositories.Security;

public interface IUserRepository : IRepositoryBase<User>, IDisposable
{
    Task<User> GetByUserNameAsync(string userName, CancellationToken ct = default);
    Task<List<string>> GetUserRolesAsync(int userId, CancellationToken ct = default);
    Task<bool> AnyUserInRoleAsync(string roleName, CancellationToken ct = default);
    Task<List<string>> GetUserNamesInRoleAsync(string roleName, CancellationToken ct = default);
    /// <summary>
    /// Returns a PagedResult of UserListItemModel rather than User entities, so callers of this
    /// page get list models and not full entities.
    /// </summary>
    Task<PagedResult<UserListItemModel>> GetPagedAsync(string search, int page, int pageSize, CancellationToken ct = default);
    Task<int> CountActiveUsersInRoleAsync(string roleName, CancellationToken ct = default);
    Task<int> CountByBranchAsync(int branchId, CancellationToken ct = default);
    Task<int> CountActiveAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a UserTokenState for one user id, separate from the User entity that the other
    /// lookups return.
    /// </summary>
    Task<UserTokenState> GetTokenStateAsync(int userId, CancellationToken ct = default);
}
