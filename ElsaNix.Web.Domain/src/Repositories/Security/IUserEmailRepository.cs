/*
 * Per-user email records, read and added by user. Also resolves the EmailRecipient entries for one
 * seller and records a last digest as a local date.
 */
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Entities.Security;

namespace ElsaNix.Web.Domain.Repositories.Security;

public interface IUserEmailRepository
{
    Task<UserEmail> GetAsync(int userId, CancellationToken ct = default);

    void Add(UserEmail email);

    Task<List<EmailRecipient>> GetRecipientsAsync(int sellerId, CancellationToken ct = default);
    Task SetLastDigestAsync(int userId, DateTime localDate, CancellationToken ct = default);
}
