/*
 * Sets up and recovers the admin account: makes sure one exists with a given name and password,
 * flags a legacy default password, and resets a password; in the reset, password and actor may be
 * null.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IInitialAdminService
{
    Task<InitialAdminResult> EnsureInitialAdminAsync(string userName, string password, CancellationToken ct = default);
    Task<bool> FlagLegacyDefaultPasswordAsync(CancellationToken ct = default);

    Task<AdminResetResult> ResetAdminPasswordAsync(string userName, string? password, string? actor, CancellationToken ct = default);
}
