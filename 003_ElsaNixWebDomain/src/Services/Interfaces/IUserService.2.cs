using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public interface IUserService
    {
        /// <summary>
        /// The page and pageSize arguments select one slice of the search results.
        /// </summary>
        Task<PagedResult<UserListItemModel>> GetPagedAsync(string search, int page, int pageSize, CancellationToken ct = default);
        Task<List<Role>> GetRolesAsync(CancellationToken ct = default);

        // Returns the new user's Id.
        Task<int> CreateUserAsync(User user, string password, IEnumerable<string> roles, CancellationToken ct = default);

        /// <summary>
        /// actorUserId is the user making the change and is kept apart from the target userId.
        /// </summary>
        Task AssignRolesAsync(int actorUserId, int userId, IEnumerable<string> roles, CancellationToken ct = default);

        /// <summary>
        /// Takes an actor like AssignRolesAsync; the setters below take only the target.
        /// </summary>
        Task SetActiveAsync(int actorUserId, int userId, bool isActive, CancellationToken ct = default);

        Task SetBranchAsync(int userId, int branchId, CancellationToken ct = default);

        Task SetDisplayNameAsync(int userId, string displayName, CancellationToken ct = default);

        Task ResetPasswordAsync(int userId, string newPassword, CancellationToken ct = default);

        Task UnlockAsync(int userId, CancellationToken ct = default);

        Task RevokeSessionsAsync(int userId, CancellationToken ct = default);
    }
}
