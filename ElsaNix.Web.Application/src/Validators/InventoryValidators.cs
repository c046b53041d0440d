/*
 * Validates product, category and stock-adjustment requests, mostly with shared limits and message
 * builders from ValidationMessages. Optional ids are checked only when they are present, and
 * numeric amounts must not be negative.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Inventory;

namespace ElsaNix.Web.Application.Validators;

public class ProductRequestValidator : AbstractValidator<ProductRequestDto>
{
    public ProductRequestValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only names, so a name made only of spaces
        // fails even though its length is within the limit.
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(ValidationMessages.Required("نام کالا"))
            .MaximumLength(ValidationMessages.NameMax).WithMessage(ValidationMessages.MaxLength("نام کالا", ValidationMessages.NameMax));
        RuleFor(x => x.Barcode)
            .NotEmpty().WithMessage(ValidationMessages.Required("بارکد"))
            .MaximumLength(ValidationMessages.BarcodeMax).WithMessage(ValidationMessages.MaxLength("بارکد", ValidationMessages.BarcodeMax));
        RuleFor(x => x.Description)
            .MaximumLength(ValidationMessages.DescriptionMax).WithMessage(ValidationMessages.MaxLength("توضیحات", ValidationMessages.DescriptionMax));
        // Zero is accepted for both prices and for the stock count; only negative values fail.
        RuleFor(x => x.Price).GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("قیمت فروش"));
        RuleFor(x => x.PurchasePrice).GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("قیمت خرید"));
        RuleFor(x => x.InventoryCount).GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("موجودی"));
        // A null CategoryId means no category and skips the check, while a supplied value must be
        // at least 1.
        RuleFor(x => x.CategoryId).GreaterThan(0).When(x => x.CategoryId.HasValue)
            .WithMessage(ValidationMessages.Invalid("دسته\u200Cبندی"));
    }
}

public class CategoryRequestValidator : AbstractValidator<CategoryRequestDto>
{
    public CategoryRequestValidator()
    {
        RuleFor(x => x.Title)
            .NotEmpty().WithMessage(ValidationMessages.Required("عنوان دسته\u200Cبندی"))
            .MaximumLength(150).WithMessage(ValidationMessages.MaxLength("عنوان دسته\u200Cبندی", 150));
        RuleFor(x => x.Description)
            .MaximumLength(ValidationMessages.DescriptionMax).WithMessage(ValidationMessages.MaxLength("توضیحات", ValidationMessages.DescriptionMax));
        // Unlike CategoryId, a supplied ParentId of 0 passes here; only negative parent ids are
        // rejected.
        RuleFor(x => x.ParentId).GreaterThanOrEqualTo(0).When(x => x.ParentId.HasValue)
            .WithMessage(ValidationMessages.Invalid("دسته\u200Cی والد"));
    }
}

public class InventoryAdjustRequestValidator : AbstractValidator<InventoryAdjustRequestDto>
{
    public InventoryAdjustRequestValidator()
    {
        // A ProductId of 0 or less is reported with the required-field message rather than as
        // invalid.
        RuleFor(x => x.ProductId).GreaterThan(0).WithMessage(ValidationMessages.Required("کالا"));
        // Positive and negative quantities both pass; only 0 is refused.
        RuleFor(x => x.Qty).NotEqual(0).WithMessage("تعداد تنظیم موجودی نمی\u200Cتواند صفر باشد");
        // Reason must be 1, 2 or 3, so a value of 0 or 4 fails.
        RuleFor(x => x.Reason).InclusiveBetween(1, 3).WithMessage(ValidationMessages.Invalid("علت تغییر موجودی"));
        RuleFor(x => x.PurchasePrice).GreaterThanOrEqualTo(0).When(x => x.PurchasePrice.HasValue)
            .WithMessage(ValidationMessages.NotNegative("قیمت خرید"));
    }
}
