/*
 * Declares asynchronous revocation of a user's sessions, with a SessionRevocation value choosing
 * the scope.
 */
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public interface ISessionService
    {
        Task RevokeAsync(User user, SessionRevocation scope, CancellationToken ct = default);
    }
}
