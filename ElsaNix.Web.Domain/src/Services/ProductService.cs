/*
 * Validates and normalizes product input before handing it to the product repository, which does
 * all storage and lookups. Lookups by id or barcode that find nothing throw a not-found exception,
 * and invalid input throws a validation exception before anything is written. Barcodes are
 * trimmed, blank ones become null, and a non-blank code must not belong to another product. Writes
 * change the tracked entity and then call SaveChangesAsync in the same method, so each public
 * write is committed on its own.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class ProductService(IProductRepository productRepository) : IProductService
{
    /// <summary>
    /// Paging and search limits used by GetPagedAsync; MaxMinStock is the upper bound enforced by
    /// CheckMinStock.
    /// </summary>
    public const int DefaultPageSize = 20;
    public const int MaxPageSize = 100;
    public const int MaxSearchLength = 100;
    public const int MaxMinStock = 1_000_000;

    // سقف‌های ثبت (هم‌خوان اندازه‌ی ستون‌ها در HasMaxLength)
    public const int MaxNameLength = 150;
    public const int MaxBarcodeLength = 50;
    public const int MaxDescriptionLength = 500;

    public Task<PagedResult<Product>> GetPagedAsync(string? search, int page, int pageSize,
        CancellationToken ct = default)
    {
        // A blank or whitespace search becomes null, so the repository gets either no filter or a
        // trimmed term, and the length limit is checked after trimming.
        var term = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        if (term is not null && term.Length > MaxSearchLength)
            throw new DomainValidationException($"عبارت جستجو حداکثر {MaxSearchLength} کاراکتر است");

        // Page is clamped to at least 1, and a non-positive page size falls back to the default
        // while larger ones are capped, e.g. page -3 becomes 1, pageSize 0 becomes 20 and pageSize
        // 250 becomes 100.
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? DefaultPageSize : Math.Min(pageSize, MaxPageSize);
        return productRepository.GetPagedAsync(term, page, pageSize, ct);
    }

    public async Task<Dictionary<int, int>> GetBranchStockAsync(IEnumerable<int> productIds,
        RequestScopeModel scope, int? branchId, CancellationToken ct = default)
    {
        // شعبهٔ مشخص: فروشگاه خاص → همان؛ وگرنه شعبهٔ درخواستی؛ وگرنه شعبهٔ خانهٔ سازمان
        var target = scope.SellerId != 0 || scope.BranchId != 0
            ? scope.BranchId
            : branchId ?? scope.HomeBranchId;

        // A missing or non-positive branch yields an empty map rather than a repository call, e.g.
        // a seller scope whose BranchId is 0.
        if (target is null || target <= 0)
            return new Dictionary<int, int>();

        return await productRepository.GetBranchStockAsync(target.Value, productIds, ct);
    }

    public async Task<int> CreateAsync(Product product, int initialStock, RequestScopeModel scope,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(product.Name))
            throw new DomainValidationException("نام کالا الزامی است");

        if (product.PurchasePrice <= 0)
            throw new DomainValidationException("قیمت خرید معتبر نیست");

        if (initialStock < 0)
            throw new DomainValidationException("موجودی نمی‌تواند منفی باشد");

        CheckMinStock(product.MinStock);

        // Passing null as the product id means any existing product with the same barcode is a
        // conflict.
        product.Barcode = await CheckBarcodeAsync(product.Barcode, null, cancellationToken);
        product.Name = product.Name.Trim();

        // موجودی اولیه: کالا روی فروشگاه خاص (درخت) → همان فروشگاه؛ والد/مدیر منبع → انبار؛
        // فروشنده‌ی منبع → شعبه‌ی خانه
        if (initialStock > 0)
        {
            // Only the branch id from RequireEffectiveIds is used to place the initial stock row,
            // and no row is added when initialStock is zero.
            var (sellerId, branchId) = scope.RequireEffectiveIds();
            product.Stocks.Add(new Stock { BranchId = branchId, Qty = initialStock });
        }

        productRepository.Add(product);
        await productRepository.SaveChangesAsync(cancellationToken);

        // The id is read after the save, once the new row has been stored.
        return product.Id;
    }

    public Task<List<Product>> GetByBarcodesAsync(IEnumerable<string> barcodes,
        CancellationToken ct = default)
        => productRepository.GetByBarcodesAsync(barcodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(), ct);

    public async Task<Product> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(barcode))
            throw new DomainValidationException("بارکد الزامی است");

        var code = barcode.Trim();
        var product = await productRepository.GetByBarcodeAsync(code, ct)
                      ?? throw new EntityNotFoundException($"کالا با بارکد '{code}' یافت نشد");

        return product;
    }

    /// <summary>
    /// Loads first so an unknown id reports not-found before any stock check runs.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var product = await productRepository.GetByIdAsync(id, ct)
                      ?? throw new EntityNotFoundException("کالا یافت نشد");

        // کالای دارای موجودی حذف نمی‌شود
        var total = await productRepository.GetTotalStockAsync(id, ct);
        // Any non-zero total blocks deletion, including a negative one.
        if (total != 0)
            throw new DomainValidationException($"کالای دارای موجودی ({total}) حذف نمی‌شود؛ اول موجودی را در همه‌ی شعبه‌ها صفر کنید");

        productRepository.Remove(product);
        await productRepository.SaveChangesAsync(ct);
    }

    public async Task SetTaxExemptAsync(int id, bool taxExempt, CancellationToken ct = default)
    {
        var product = await productRepository.GetByIdAsync(id, ct)
                      ?? throw new EntityNotFoundException("کالا یافت نشد");

        product.TaxExempt = taxExempt;
        productRepository.Update(product);
        await productRepository.SaveChangesAsync(ct);
    }

    public async Task SetMinStockAsync(int id, int? minStock, CancellationToken ct = default)
    {
        // Validation runs before the lookup, so an out-of-range value fails even for an id that
        // does not exist.
        CheckMinStock(minStock);

        var product = await productRepository.GetByIdAsync(id, ct)
                      ?? throw new EntityNotFoundException("کالا یافت نشد");

        product.MinStock = minStock;
        productRepository.Update(product);
        await productRepository.SaveChangesAsync(ct);
    }

    public async Task<Product> GetDetailAsync(int id, CancellationToken ct = default)
        => await productRepository.GetDetailAsync(id, ct)
           ?? throw new EntityNotFoundException("کالا یافت نشد");

    public async Task UpdateAsync(int id, Product changes, RequestScopeModel scope,
        CancellationToken ct = default)
    {
        // Replaces every editable field with the values in changes; all checks run before any
        // assignment, so a rejected update leaves the loaded entity unchanged.
        var product = await productRepository.GetByIdAsync(id, ct)
                      ?? throw new EntityNotFoundException("کالا یافت نشد");

        var name = changes.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            throw new DomainValidationException("نام کالا الزامی است");
        if (name.Length > MaxNameLength)
            throw new DomainValidationException($"نام کالا حداکثر {MaxNameLength} کاراکتر است");

        // تغییر قیمت فروش فقط مدیر/ادمین مجازند (پیام دامنه → نمایش همان پیام کاربرپسند)
        if (changes.Price != product.Price)
        {
            // The price lock and the positive check apply only when the sale price actually
            // changes, so an unchanged price passes as it is.
            if (scope.PriceLocked)
                throw new DomainValidationException("تغییر قیمت فروش فقط با نقش مدیر ممکن است");
            if (changes.Price <= 0)
                throw new DomainValidationException("قیمت فروش معتبر نیست");
        }

        if (changes.PurchasePrice != product.PurchasePrice && changes.PurchasePrice <= 0)
            throw new DomainValidationException("قیمت خرید معتبر نیست");

        CheckMinStock(changes.MinStock);

        var description = string.IsNullOrWhiteSpace(changes.Description) ? null : changes.Description.Trim();
        if (description is not null && description.Length > MaxDescriptionLength)
            throw new DomainValidationException($"توضیحات حداکثر {MaxDescriptionLength} کاراکتر است");

        // A category is checked only when it is set and differs from the current one; a null
        // CategoryId clears the category without a lookup.
        if (changes.CategoryId is { } categoryId && categoryId != product.CategoryId
            && !await productRepository.CategoryExistsAsync(categoryId, ct))
            throw new DomainValidationException("دسته‌بندی یافت نشد");

        // بارکد یکتای کل سرور (و فیلدهای موجودی/تاریخ دست نخورده‌اند)
        product.Barcode = await CheckBarcodeAsync(changes.Barcode, id, ct);
        product.Name = name;
        product.Price = changes.Price;
        product.PurchasePrice = changes.PurchasePrice;
        product.CategoryId = changes.CategoryId;
        product.Description = description;
        product.TaxExempt = changes.TaxExempt;
        product.MinStock = changes.MinStock;
        productRepository.Update(product);
        await productRepository.SaveChangesAsync(ct);
    }

    /// <summary>اعتبارسنجی بارکد: خالی → null؛ طول ≤ MaxBarcodeLength؛ یکتای کل سرور.</summary>
    private async Task<string?> CheckBarcodeAsync(string? barcode, int? productId, CancellationToken ct)
    {
        var code = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        if (code is null) return null;

        if (code.Length > MaxBarcodeLength)
            throw new DomainValidationException($"بارکد حداکثر {MaxBarcodeLength} کاراکتر است");

        // The product being updated is excluded by its id, so keeping its own barcode is not a
        // conflict.
        var other = await productRepository.GetOtherByBarcodeAsync(code, productId, ct);
        if (other is not null)
            throw new DomainValidationException($"این بارکد برای کالای «{other.Name}» ثبت شده است");

        return code;
    }

    /// <summary>حداقل موجودی: null = ندارد؛ وگرنه 0..MaxMinStock.</summary>
    public static void CheckMinStock(int? minStock)
    {
        // Null means no minimum; otherwise both ends are inclusive, e.g. 0 and 1,000,000 pass
        // while -1 and 1,000,001 throw.
        if (minStock is { } m && (m < 0 || m > MaxMinStock))
            throw new DomainValidationException($"حداقل موجودی باید بین ۰ و {MaxMinStock:N0} باشد");
    }
}
