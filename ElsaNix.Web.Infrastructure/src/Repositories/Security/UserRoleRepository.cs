/*
 * Reads the user-role link rows for a single user through the context's UserRoles set, returning
 * tracked entities because no AsNoTracking is applied.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Security;

public class UserRoleRepository : RepositoryBase<UserRole>, IUserRoleRepository
{
    public UserRoleRepository(ApplicationDbContext ctx) : base(ctx) { }

    public Task<List<UserRole>> GetByUserIdAsync(int userId, CancellationToken ct = default)
        => DbContext.UserRoles.Where(ur => ur.UserId == userId).ToListAsync(ct);
}
