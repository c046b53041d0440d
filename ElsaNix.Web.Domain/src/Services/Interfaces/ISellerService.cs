/*
 * Store records: listing, creation, fetch by id, active status, sale settings and profile.
 */
using ElsaNix.Web.Domain.Entities.Org;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ISellerService
{
    Task<List<Seller>> GetListAsync(CancellationToken ct = default);

    /// <summary>برمی‌گرداند: شماره فروشگاه ایجادشده</summary>
    Task<int> CreateAsync(Seller seller, CancellationToken ct = default);
    Task UpdateStatusAsync(int sellerId, bool isActive, CancellationToken ct = default);
    /// <summary>
    /// Tax, duty and the cashier's maximum discount arrive as separate decimal percentages, and all
    /// three are set for one seller id in a single call.
    /// </summary>
    Task UpdateSaleSettingsAsync(int sellerId, decimal taxPercent, decimal dutyPercent,
        decimal cashierMaxDiscountPercent, CancellationToken ct = default);

    /// <summary>مشخصات قابل تغییر فروشگاه — نام و لوگو</summary>
    Task UpdateProfileAsync(int sellerId, string name, byte[] logo, CancellationToken ct = default);

    Task<Seller> GetByIdAsync(int sellerId, CancellationToken ct = default);
}
