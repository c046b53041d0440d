/*
 * License state. Loading and clock touching are asynchronous, while GetStatus and CanActivate are
 * read synchronously. Import and activation take an optional user id and return the resulting
 * LicenseStatus.
 */
using ElsaNix.Web.Domain.Licensing;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ILicenseService
{
    Task LoadAsync(CancellationToken ct = default);

    Task TouchClockAsync(CancellationToken ct = default);

    LicenseStatus GetStatus();

    Task<LicenseStatus> ImportAsync(string content, int? userId, CancellationToken ct = default);

    bool CanActivate { get; }

    Task<LicenseStatus> ActivateAsync(string code, int? userId, CancellationToken ct = default);
    /// <summary>
    /// Returns ActivationTry?, so a refresh may produce no attempt at all.
    /// </summary>
    Task<ActivationTry?> RefreshAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes a UTC clock value from the caller instead of reading the time itself.
    /// </summary>
    bool RefreshDue(DateTime clockUtc);
}
