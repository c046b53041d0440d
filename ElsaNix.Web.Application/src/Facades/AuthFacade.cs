/*
 * Maps authentication calls between DTOs and the auth service. Login and password change each
 * build a request model. Refresh and logout pass only the refresh token through. Every call that
 * returns tokens goes through one shared mapper to produce a LoginResponseDto.
 */
using ElsaNix.Web.Application.Dtos.Security;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class AuthFacade : IAuthFacade
{
    private readonly IAuthService _service;
    public AuthFacade(IAuthService service) => _service = service;

    public async Task<LoginResponseDto> LoginAsync(LoginRequestDto dto, CancellationToken ct = default)
    {
        var model = new LoginRequestModel { UserName = dto.UserName, Password = dto.Password };
        return ToLoginResponse(await _service.LoginAsync(model, ct));
    }

    public async Task<LoginResponseDto> ChangePasswordAsync(int userId, ChangePasswordRequestDto dto, CancellationToken ct = default)
    {
        // The user id comes from the method argument, not from the DTO body.
        var model = new ChangePasswordRequestModel
        {
            UserId = userId,
            CurrentPassword = dto.CurrentPassword,
            NewPassword = dto.NewPassword
        };
        return ToLoginResponse(await _service.ChangePasswordAsync(model, ct));
    }

    public async Task<LoginResponseDto> RefreshAsync(RefreshTokenRequestDto dto, CancellationToken ct = default)
        => ToLoginResponse(await _service.RefreshAsync(dto.RefreshToken, ct));

    public Task LogoutAsync(RefreshTokenRequestDto dto, CancellationToken ct = default)
        => _service.LogoutAsync(dto.RefreshToken, ct);

    /// <summary>
    /// Copies all five result fields unchanged, including MustChangePassword and both expiry times.
    /// </summary>
    private static LoginResponseDto ToLoginResponse(LoginResultModel result) => new()
    {
        Token = result.Token,
        ExpiresAt = result.ExpiresAt,
        MustChangePassword = result.MustChangePassword,
        RefreshToken = result.RefreshToken,
        RefreshTokenExpiresAt = result.RefreshTokenExpiresAt
    };
}
