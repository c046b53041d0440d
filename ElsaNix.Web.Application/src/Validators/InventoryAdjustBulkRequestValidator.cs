/*
 * Validates a bulk stock adjustment: a non-empty list within the shared item limit, with each
 * entry passed to the single-adjustment validator.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

// -----------------------------------------------------------------------
// تنظیم دستی موجودی (شمارش انبار)
// -----------------------------------------------------------------------
public class InventoryAdjustBulkRequestValidator
    : AbstractValidator<ElsaNix.Web.Application.Dtos.Inventory.InventoryAdjustBulkRequestDto>
{
    public InventoryAdjustBulkRequestValidator()
    {
        // The null guard in Must is needed because, under the default cascade mode, Must still
        // runs after NotEmpty fails on a null list, and Count would then throw.
        RuleFor(x => x.Items)
            .NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
            .Must(items => items == null || items.Count <= ValidationMessages.MaxItems).WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));

        RuleForEach(x => x.Items)
            .NotNull().WithMessage(ValidationMessages.Invalid("قلم تنظیم موجودی"))
            .SetValidator(new InventoryAdjustRequestValidator());
    }
}
