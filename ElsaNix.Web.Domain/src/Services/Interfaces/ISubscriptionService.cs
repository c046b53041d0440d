/*
 * Declares one asynchronous query for the current SubscriptionStatus, with no inputs besides
 * cancellation.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public interface ISubscriptionService
    {
        Task<SubscriptionStatus> GetStatusAsync(CancellationToken ct = default);
    }
}
