/*
 * Reads roles by name through the context shared with the generic repository: a tracked lookup for
 * one role and an untracked list sorted by name.
 */
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Security;

public class RoleRepository(ApplicationDbContext context): 
    RepositoryBase<Role>(context), IRoleRepository
{
    /// <summary>
    /// Tracked, so a found role can be changed and saved. Name matching follows the database
    /// collation.
    /// </summary>
    public Task<Role?> GetByNameAsync(string name, CancellationToken ct = default)
        => context.Set<Role>().FirstOrDefaultAsync(r => r.Name == name, ct);

    /// <summary>
    /// Untracked list for reading only, sorted by Name.
    /// </summary>
    public Task<List<Role>> GetListAsync(CancellationToken ct = default)
        => context.Set<Role>().AsNoTracking().OrderBy(r => r.Name).ToListAsync(ct);
}
