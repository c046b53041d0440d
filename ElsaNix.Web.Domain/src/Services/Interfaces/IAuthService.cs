/*
 * Sign-in flow. Login, password change and refresh all return a LoginResultModel, so a client can
 * handle their outcomes the same way. Logout takes the refresh token string rather than a user id.
 */
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IAuthService
{
    Task<LoginResultModel> LoginAsync(LoginRequestModel model, CancellationToken ct = default);
    Task<LoginResultModel> ChangePasswordAsync(ChangePasswordRequestModel model, CancellationToken ct = default);
    Task<LoginResultModel> RefreshAsync(string refreshToken, CancellationToken ct = default);
    Task LogoutAsync(string refreshToken, CancellationToken ct = default);
}
