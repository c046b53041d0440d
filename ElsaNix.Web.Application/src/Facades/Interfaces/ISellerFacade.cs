/*
 * Declares seller administration by seller id: listing, creation, active status and sale settings.
 * It also declares reading and updating the current shop's profile, which is reached through the
 * request scope rather than an id.
 */
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface ISellerFacade
{
    /// <summary>همهٔ فروشندگان.</summary>
    Task<List<SellerResponseDto>> GetListAsync(CancellationToken ct = default);
    /// <summary>
    /// Create returns an int, and active status and sale settings are changed through separate
    /// calls.
    /// </summary>
    Task<int> CreateAsync(SellerRequestDto dto, CancellationToken ct = default);
    Task UpdateStatusAsync(int id, bool isActive, CancellationToken ct = default);
    Task UpdateSaleSettingsAsync(int id, SellerSaleSettingsRequestDto dto, CancellationToken ct = default);

    /// <summary>نمایهٔ فروشگاه جاری.</summary>
    Task<ShopProfileResponseDto> GetProfileAsync(RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>به‌روزرسانی نمایهٔ فروشگاه جاری.</summary>
    Task<ShopProfileResponseDto> UpdateProfileAsync(RequestScopeModel scope, ShopProfileRequestDto dto, CancellationToken ct = default);
}
