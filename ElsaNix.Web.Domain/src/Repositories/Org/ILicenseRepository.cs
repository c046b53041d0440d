/*
 * Reads and stages license records and the license clock. It covers the latest license, read
 * plainly or tracked, adding licenses and clocks, and the time of the latest record.
 */
using ElsaNix.Web.Domain.Entities.Org;
namespace ElsaNix.Web.Domain.Repositories.Org;

public interface ILicenseRepository
{
    Task<License?> GetLatestAsync(CancellationToken ct = default);
    void Add(License license);

    // The rollback clock.
    Task<LicenseClock?> GetClockAsync(CancellationToken ct = default);
    void AddClock(LicenseClock clock);
    Task<DateTime?> GetLatestRecordUtcAsync(CancellationToken ct = default);
    Task<License?> GetLatestTrackedAsync(CancellationToken ct = default);
}
