/*
 * Queries users and their roles through the EF Core context for lookups by name, role-membership
 * checks, counts, a paged listing and token-state reads. Role names are reached either by an
 * explicit join from UserRole to Role or through the User.UserRoles navigation. The paged listing
 * and the token-state query use AsNoTracking, while GetByUserNameAsync returns a tracked entity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Security;

public class UserRepository(ApplicationDbContext ctx) : RepositoryBase<User>(ctx), IUserRepository
{
    public Task<User?> GetByUserNameAsync(string userName, CancellationToken ct = default)
        => ctx.Set<User>().FirstOrDefaultAsync(x => x.UserName == userName, ct);

    public Task<List<string>> GetUserRolesAsync(int userId, CancellationToken ct = default)
        => ctx.Set<UserRole>()
            .Where(ur => ur.UserId == userId)
            .Join(ctx.Set<Role>(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Returns true once any user-role row links to a role with this exact name, so roles that no
    /// user holds yield false.
    /// </summary>
    public Task<bool> AnyUserInRoleAsync(string roleName, CancellationToken ct = default)
        => ctx.Set<UserRole>()
            .Join(ctx.Set<Role>(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .AnyAsync(name => name == roleName, ct);

    /// <summary>
    /// Ordering by Id makes the returned user names come back in a stable order.
    /// </summary>
    public Task<List<string>> GetUserNamesInRoleAsync(string roleName, CancellationToken ct = default)
        => ctx.Set<User>()
            .Where(u => u.UserRoles.Any(ur => ur.Role.Name == roleName))
            .OrderBy(u => u.Id)
            .Select(u => u.UserName)
            .ToListAsync(ct);

    public async Task<PagedResult<UserListItemModel>> GetPagedAsync(
        string? search,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        var query = ctx.Set<User>().AsNoTracking();

        // Only a null search skips filtering; otherwise a user matches when the text occurs in the
        // user name or a non-null display name.
        if (search is not null)
        {
            query = query.Where(u =>
                u.UserName.Contains(search) ||
                (u.DisplayName != null && u.DisplayName.Contains(search)));
        }

        // The total counts every filtered row before paging, so it covers all matches, not only
        // the current page.
        var total = await query.CountAsync(ct);

        // ThenBy on Id breaks ties between equal user names so paging stays stable; page is
        // 1-based, so page 3 with pageSize 20 skips 40 rows and takes rows 41 to 60.
        var items = await query
            .OrderBy(u => u.UserName).ThenBy(u => u.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(u => new UserListItemModel
            {
                Id = u.Id,
                UserName = u.UserName,
                DisplayName = u.DisplayName,
                IsActive = u.IsActive,
                MustChangePassword = u.MustChangePassword,
                LockoutEndUtc = u.LockoutEndUtc,
                SellerId = u.SellerId,
                BranchId = u.BranchId,
                SellerName = u.Seller != null ? u.Seller.Name : null,
                BranchName = u.Branch != null ? u.Branch.Name : null,
                Roles = u.UserRoles.Select(ur => ur.Role.Name).OrderBy(n => n).ToList()
            })
            .ToListAsync(ct);

        return new PagedResult<UserListItemModel>(items, page, pageSize, total);
    }

    public Task<int> CountActiveUsersInRoleAsync(string roleName, CancellationToken ct = default)
        => ctx.Set<User>().CountAsync(u => u.IsActive && u.UserRoles.Any(ur => ur.Role.Name == roleName), ct);

    public Task<int> CountByBranchAsync(int branchId, CancellationToken ct = default)
        => ctx.Set<User>().CountAsync(u => u.BranchId == branchId, ct);

    public Task<int> CountActiveAsync(CancellationToken ct = default)
        => ctx.Set<User>().CountAsync(u => u.IsActive, ct);

    /// <summary>
    /// Projects only TokenVersion and IsActive, and yields null when no user has this id.
    /// </summary>
    public Task<UserTokenState?> GetTokenStateAsync(int userId, CancellationToken ct = default)
        => ctx.Set<User>()
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new UserTokenState(u.TokenVersion, u.IsActive))
            .FirstOrDefaultAsync(ct);
}
