/*
 * Validates and saves changes to seller records. Each write method checks its arguments, loads or
 * looks up sellers through the repository, changes the entity, and then commits with a single
 * unit-of-work SaveChangesAsync call. A failed check or a missing seller throws
 * DomainValidationException before anything is saved. The read methods pass straight through to
 * the repository.
 */
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class SellerService : ISellerService
{
    private readonly ISellerRepository _sellers;
    private readonly IUnitOfWork _uow;

    public SellerService(ISellerRepository sellers, IUnitOfWork uow)
    {
        _sellers = sellers;
        _uow = uow;
    }

    public Task<List<Seller>> GetListAsync(CancellationToken ct = default) => _sellers.GetListAsync(ct);

    /// <summary>
    /// Rejects a blank name, or a name that a lookup on its trimmed form already finds. The
    /// returned Id is read after SaveChangesAsync completes.
    /// </summary>
    public async Task<int> CreateAsync(Seller seller, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(seller.Name))
            throw new DomainValidationException("عنوان فروشنده الزامی است");

        var existing = await _sellers.GetByNameAsync(seller.Name.Trim(), ct);
        if (existing is not null)
            throw new DomainValidationException("این فروشنده قبلاً ثبت شده است");

        _sellers.Add(seller);
        await _uow.SaveChangesAsync(ct);
        return seller.Id;
    }

    public async Task UpdateStatusAsync(int sellerId, bool isActive, CancellationToken ct = default)
    {
        var seller = await _sellers.GetByIdAsync(sellerId, ct)
                     ?? throw new DomainValidationException("فروشنده یافت نشد");
        seller.IsActive = isActive;
        _sellers.Update(seller);
        await _uow.SaveChangesAsync(ct);
    }

    public async Task UpdateSaleSettingsAsync(int sellerId, decimal taxPercent, decimal dutyPercent,
        decimal cashierMaxDiscountPercent, CancellationToken ct = default)
    {
        // All three percentages share one inclusive 0 to 100 range, checked before any database
        // read. For example, 100 passes, while 100.5 or -0.01 throws.
        if (new[] { taxPercent, dutyPercent, cashierMaxDiscountPercent }.Any(p => p < 0 || p > 100))
            throw new DomainValidationException("درصدها باید بین ۰ تا ۱۰۰ باشند");

        var seller = await _sellers.GetByIdAsync(sellerId, ct)
                     ?? throw new DomainValidationException("فروشنده یافت نشد");
        seller.TaxPercent = taxPercent;
        seller.DutyPercent = dutyPercent;
        seller.CashierMaxDiscountPercent = cashierMaxDiscountPercent;
        _sellers.Update(seller);
        await _uow.SaveChangesAsync(ct);
    }

    public async Task UpdateProfileAsync(int sellerId, string name, byte[]? logo,
        CancellationToken ct = default)
    {
        name = name?.Trim() ?? "";
        if (name.Length == 0)
            throw new DomainValidationException("نام فروشگاه الزامی است");
        if (name.Length > 150)
            throw new DomainValidationException("نام فروشگاه حداکثر ۱۵۰ حرف است");
        // The image is checked only when bytes are present, and before the seller is loaded. An
        // empty array skips the check and leaves the content type null.
        var contentType = logo is { Length: > 0 } ? ImageRules.Validate(logo, "لوگو") : null;

        var seller = await _sellers.GetByIdAsync(sellerId, ct)
                     ?? throw new DomainValidationException("فروشنده یافت نشد");

        // The duplicate lookup runs only when the name differs by ordinal comparison. A match that
        // carries this seller's own Id is allowed.
        if (!string.Equals(seller.Name, name, StringComparison.Ordinal))
        {
            var dup = await _sellers.GetByNameAsync(name, ct);
            if (dup is not null && dup.Id != seller.Id)
                throw new DomainValidationException("فروشنده\u200Cی دیگری با این نام هست");
            seller.Name = name;
        }

        // A null logo leaves the stored logo, content type and timestamp unchanged. An empty array
        // clears the logo and type but still stamps the update time.
        if (logo is not null)
        {
            seller.Logo = logo.Length == 0 ? null : logo; // empty bytes = remove the logo
            seller.LogoContentType = contentType;
            seller.LogoUpdatedAtUtc = DateTime.UtcNow;
        }

        _sellers.Update(seller);
        await _uow.SaveChangesAsync(ct);
    }

    public Task<Seller?> GetByIdAsync(int sellerId, CancellationToken ct = default)
        => _sellers.GetByIdAsync(sellerId, ct);
}
