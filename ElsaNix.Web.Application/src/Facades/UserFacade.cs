/*
 * Translates user-management requests between DTOs and the user service. Reads await the service
 * and map entities and roles to response DTOs through the ToDto extensions. Writes unpack the
 * request DTO and return the service's task directly without awaiting it. Only role assignment and
 * activation pass an acting user's id next to the target user.
 */
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Security;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class UserFacade : IUserFacade
{
    private readonly IUserService _service;

    public UserFacade(IUserService service)
    {
        _service = service;
    }

    public async Task<PagedResultDto<UserResponseDto>> GetPagedAsync(
        string? search, int page, int pageSize, CancellationToken ct = default)
    {
        var result = await _service.GetPagedAsync(search, page, pageSize, ct);
        // The time is read once so that every user on the page is mapped against the same instant,
        // instead of each item reading the clock.
        var now = DateTime.UtcNow;

        // Page, PageSize and Total come from the service result, not from the arguments, so any
        // adjustment the service makes to them is what the caller sees.
        return new PagedResultDto<UserResponseDto>
        {
            Items = result.Items.Select(u => u.ToDto(now)).ToList(),
            Page = result.Page,
            PageSize = result.PageSize,
            Total = result.Total,
        };
    }

    public async Task<List<RoleResponseDto>> GetRolesAsync(CancellationToken ct = default)
    {
        var roles = await _service.GetRolesAsync(ct);
        return roles.Select(r => r.ToDto()).ToList();
    }

    /// <summary>
    /// The password and roles are passed separately from the entity built by ToEntity, and the
    /// service's int result is returned unchanged.
    /// </summary>
    public Task<int> CreateUserAsync(UserCreateRequestDto dto, CancellationToken ct = default)
        => _service.CreateUserAsync(dto.ToEntity(), dto.Password, dto.Roles, ct);

    /// <summary>
    /// Here the target user's id comes from the DTO, whereas SetActiveAsync takes it as a separate
    /// argument.
    /// </summary>
    public Task AssignRolesAsync(int actorUserId, UserAssignRolesRequestDto dto, CancellationToken ct = default)
        => _service.AssignRolesAsync(actorUserId, dto.UserId, dto.Roles, ct);

    public Task SetActiveAsync(int actorUserId, int userId, UserSetActiveRequestDto dto, CancellationToken ct = default)
        => _service.SetActiveAsync(actorUserId, userId, dto.IsActive, ct);

    public Task SetBranchAsync(int userId, UserSetBranchRequestDto dto, CancellationToken ct = default)
        => _service.SetBranchAsync(userId, dto.BranchId, ct);

    public Task SetDisplayNameAsync(int userId, UserSetDisplayNameRequestDto dto, CancellationToken ct = default)
        => _service.SetDisplayNameAsync(userId, dto.DisplayName, ct);

    public Task ResetPasswordAsync(int userId, UserResetPasswordRequestDto dto, CancellationToken ct = default)
        => _service.ResetPasswordAsync(userId, dto.NewPassword, ct);

    public Task UnlockAsync(int userId, CancellationToken ct = default)
        => _service.UnlockAsync(userId, ct);

    public Task RevokeSessionsAsync(int userId, CancellationToken ct = default)
        => _service.RevokeSessionsAsync(userId, ct);
}
