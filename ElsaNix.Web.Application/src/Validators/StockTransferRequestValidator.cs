/*
 * Validates a branch-to-branch stock transfer: an optional source, a required destination, a
 * bounded non-empty item list and inline per-item rules.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

public class StockTransferRequestValidator : AbstractValidator<ElsaNix.Web.Application.Dtos.Inventory.StockTransferRequestDto>
{
    public StockTransferRequestValidator()
    {
        // A null source branch skips the check; a given id of 0 or below fails.
        RuleFor(x => x.FromBranchId)
            .GreaterThan(0).When(x => x.FromBranchId.HasValue)
            .WithMessage(ValidationMessages.Invalid("شعبه‌ی مبدأ"));

        RuleFor(x => x.ToBranchId)
            .GreaterThan(0).WithMessage(ValidationMessages.Required("شعبه‌ی مقصد"));

        RuleFor(x => x.Items)
            .NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
            .Must(items => items == null || items.Count <= ValidationMessages.MaxItems).WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));

        // ChildRules builds an inline item validator instead of a separate class; a null item
        // fails NotNull and skips these rules.
        RuleForEach(x => x.Items).NotNull().WithMessage(ValidationMessages.Invalid("قلم انتقال")).ChildRules(item =>
        {
            item.RuleFor(i => i.ProductId).GreaterThan(0).WithMessage(ValidationMessages.Required("کالا"));
            item.RuleFor(i => i.Qty).GreaterThan(0).WithMessage(ValidationMessages.Positive("تعداد"));
        });
    }
}
