/*
 * Declares user administration: paged search, the role list, creation, role assignment,
 * activation, and setting a user's branch or display name. It also covers password reset,
 * unlocking and session revocation, all asynchronous with an optional cancellation token.
 */
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Security;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IUserFacade
{
    /// <summary>
    /// The page and pageSize arguments have no defaults, while search may be null.
    /// </summary>
    Task<PagedResultDto<UserResponseDto>> GetPagedAsync(string? search, int page, int pageSize, CancellationToken ct = default);
    Task<List<RoleResponseDto>> GetRolesAsync(CancellationToken ct = default);
    Task<int> CreateUserAsync(UserCreateRequestDto dto, CancellationToken ct = default);
    /// <summary>
    /// AssignRolesAsync and SetActiveAsync are the only methods here that take an actorUserId, the
    /// id of the user making the change.
    /// </summary>
    Task AssignRolesAsync(int actorUserId, UserAssignRolesRequestDto dto, CancellationToken ct = default);
    Task SetActiveAsync(int actorUserId, int userId, UserSetActiveRequestDto dto, CancellationToken ct = default);
    Task SetBranchAsync(int userId, UserSetBranchRequestDto dto, CancellationToken ct = default);
    Task SetDisplayNameAsync(int userId, UserSetDisplayNameRequestDto dto, CancellationToken ct = default);
    Task ResetPasswordAsync(int userId, UserResetPasswordRequestDto dto, CancellationToken ct = default);

    /// <summary>قفل کاربر را باز می‌کند.</summary>
    Task UnlockAsync(int userId, CancellationToken ct = default);

    /// <summary>نشست‌های فعال کاربر را لغو می‌کند.</summary>
    Task RevokeSessionsAsync(int userId, CancellationToken ct = default);
}
