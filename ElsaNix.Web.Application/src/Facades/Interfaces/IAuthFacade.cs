using ElsaNix.Web.Application.Dtos.Security;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// ورود، تغییر رمز، تمدید و خروج؛ هر نتیجه‌ای به شکل LoginResponseDto برمی‌گردد.
/// </summary>
public interface IAuthFacade
{
    Task<LoginResponseDto> LoginAsync(LoginRequestDto dto, CancellationToken ct = default);
    Task<LoginResponseDto> ChangePasswordAsync(int userId, ChangePasswordRequestDto dto, CancellationToken ct = default);
    Task<LoginResponseDto> RefreshAsync(RefreshTokenRequestDto dto, CancellationToken ct = default);
    Task LogoutAsync(RefreshTokenRequestDto dto, CancellationToken ct = default);
}
