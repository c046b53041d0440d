/*
 * Validates a bulk purchase entered by barcode: the request validator checks the list size and
 * hands each non-null item to PurchaseByBarcodeItemValidator, which checks the barcode, the
 * quantity and the optional price.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

// -----------------------------------------------------------------------
// ثبت خرید عمده از طریق بارکد
// -----------------------------------------------------------------------
public class PurchaseByBarcodeRequestValidator
    : AbstractValidator<ElsaNix.Web.Application.Dtos.Inventory.PurchaseByBarcodeRequestDto>
{
    public PurchaseByBarcodeRequestValidator()
    {
        RuleFor(x => x.Items)
            .NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
            .Must(items => items == null || items.Count <= ValidationMessages.MaxItems).WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));

        // A null entry is reported by NotNull; the child validator skips null items, so no further
        // errors follow for it.
        RuleForEach(x => x.Items)
            .NotNull().WithMessage(ValidationMessages.Invalid("قلم خرید"))
            .SetValidator(new PurchaseByBarcodeItemValidator());
    }
}

public class PurchaseByBarcodeItemValidator
    : AbstractValidator<ElsaNix.Web.Application.Dtos.Inventory.PurchaseByBarcodeItemDto>
{
    public PurchaseByBarcodeItemValidator()
    {
        RuleFor(x => x.Barcode)
            .NotEmpty().WithMessage(ValidationMessages.Required("بارکد"))
            .MaximumLength(ValidationMessages.BarcodeMax).WithMessage(ValidationMessages.MaxLength("بارکد", ValidationMessages.BarcodeMax));

        // Zero or a negative quantity fails; for example, 0 is rejected and 1 passes.
        RuleFor(x => x.Qty)
            .GreaterThan(0).WithMessage(ValidationMessages.Positive("تعداد"));

        // A missing price is allowed; when a price is given, 0 passes and any negative value such
        // as -1 fails.
        RuleFor(x => x.PurchasePrice)
            .GreaterThanOrEqualTo(0).When(x => x.PurchasePrice.HasValue)
            .WithMessage(ValidationMessages.NotNegative("قیمت خرید"));
    }
}
