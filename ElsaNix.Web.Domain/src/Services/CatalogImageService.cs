/*
 * Stores or clears the single image of a product or a category and stamps the owner with when its
 * image last changed. SetAsync validates the bytes, where an empty array means removal. It then
 * loads the owner and updates its timestamp, and after that adds, replaces or removes the image
 * row for that owner and type. One save at the end commits the owner and the image row together.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// تصویر کالا/دسته‌بندی: اعتبارسنجی محتوا، نگاشت به ردیف تصویر و نشانگر زمان به‌روزرسانی
/// تصویر روی خود کالا/دسته‌بندی.
/// </summary>
public class CatalogImageService : ICatalogImageService
{
    private readonly ICatalogImageRepository _images;
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly IUnitOfWork _uow;

    public CatalogImageService(
        ICatalogImageRepository images,
        IProductRepository products,
        ICategoryRepository categories,
        IUnitOfWork uow)
    {
        _images = images;
        _products = products;
        _categories = categories;
        _uow = uow;
    }

    public async Task SetAsync(CatalogImageOwner ownerType, int ownerId, byte[] image, CancellationToken ct = default)
    {
        // محتوا (فرمت/حجم) اعتبارسنجی می‌شود؛ آرایه‌ی خالی یعنی حذف تصویر
        var contentType = image.Length == 0 ? null : ImageRules.Validate(image, "تصویر");

        var now = DateTime.UtcNow;

        switch (ownerType)
        {
            case CatalogImageOwner.Product:
                var product = await _products.GetByIdAsync(ownerId, ct)
                              ?? throw new EntityNotFoundException("کالا یافت نشد");
                // Cleared when the image is removed and set to the shared time when one is stored,
                // so it matches UpdatedAtUtc on the image row.
                product.ImageUpdatedAtUtc = contentType == null ? null : now;
                _products.Update(product);
                break;

            case CatalogImageOwner.Category:
                var category = await _categories.GetByIdAsync(ownerId, ct)
                               ?? throw new EntityNotFoundException("دسته‌بندی یافت نشد");
                category.ImageUpdatedAtUtc = contentType == null ? null : now;
                _categories.Update(category);
                break;

            default:
                // An unknown owner type throws before any image lookup or change.
                throw new DomainValidationException("نوع تصویر نامعتبر است");
        }

        var existing = await _images.GetAsync(ownerType, ownerId, ct);
        if (contentType == null)
        {
            // Removing an image that does not exist is not an error. The owner's timestamp is
            // still cleared and saved.
            if (existing != null)
                _images.Remove(existing);
        }
        else if (existing == null)
        {
            _images.Add(new CatalogImage
            {
                OwnerType = ownerType,
                OwnerId = ownerId,
                Data = image,
                ContentType = contentType,
                UpdatedAtUtc = now
            });
        }
        else
        {
            // An existing row is updated in place, so each owner keeps at most one image row.
            existing.Data = image;
            existing.ContentType = contentType;
            existing.UpdatedAtUtc = now;
        }

        await _uow.SaveChangesAsync(ct);
    }

    public Task<CatalogImage?> GetAsync(CatalogImageOwner ownerType, int ownerId, CancellationToken ct = default)
        => _images.GetAsync(ownerType, ownerId, ct);
}
