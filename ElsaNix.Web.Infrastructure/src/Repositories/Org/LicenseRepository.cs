/*
 * Reads and stages license records and the license clock row. It also finds the newest timestamp
 * written to invoices or audit logs. Latest means highest Id.
 */
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Org;

public class LicenseRepository : ILicenseRepository
{
    private readonly ApplicationDbContext _context;

    public LicenseRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Untracked read, suited to inspection. GetLatestTrackedAsync is the variant to use when the
    /// row will be changed.
    /// </summary>
    public Task<License?> GetLatestAsync(CancellationToken ct = default)
    {
        return _context.Licenses.AsNoTracking()
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync(ct);
    }

    public void Add(License license)
    {
        _context.Licenses.Add(license);
    }

    /// <summary>
    /// Takes the clock row with the lowest Id. It is tracked, so updates to it are saved.
    /// </summary>
    public Task<LicenseClock?> GetClockAsync(CancellationToken ct = default)
    {
        return _context.LicenseClocks
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(ct);
    }

    public void AddClock(LicenseClock clock)
    {
        _context.LicenseClocks.Add(clock);
    }

    /// <summary>
    /// Ignores global query filters so that every invoice and audit row counts toward the maximum.
    /// </summary>
    public async Task<DateTime?> GetLatestRecordUtcAsync(CancellationToken ct = default)
    {
        var sale = await _context.Invoices.IgnoreQueryFilters().MaxAsync(x => (DateTime?)x.CreatedAt, ct);
        var audit = await _context.AuditLogs.IgnoreQueryFilters().MaxAsync(x => (DateTime?)x.OccurredAtUtc, ct);

        // A comparison with null is false. So if sale is null and audit is set, audit is returned;
        // if audit is null, sale is returned, which gives null when both are null. Equal values
        // return audit.
        return sale > audit || audit is null ? sale : audit;
    }

    public Task<License?> GetLatestTrackedAsync(CancellationToken ct = default)
    {
        return _context.Licenses
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync(ct);
    }
}
