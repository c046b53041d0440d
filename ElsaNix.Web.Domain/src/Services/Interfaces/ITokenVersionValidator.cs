/*
 * Declares an asynchronous check that a token version is current for a user, and a synchronous
 * per-user invalidation.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public interface ITokenVersionValidator
    {
        Task<bool> IsCurrentAsync(int userId, int tokenVersion, CancellationToken ct = default);
        void Invalidate(int userId);
    }
}
