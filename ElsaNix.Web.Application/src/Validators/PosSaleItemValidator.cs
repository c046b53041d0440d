/*
 * Validates one point-of-sale line: the barcode must be present and within its length cap, the
 * quantity above zero, and the line discount zero or more.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Validators;

public class PosSaleItemValidator : AbstractValidator<PosSaleItemRequestDto>
{
    public PosSaleItemValidator()
    {
        RuleFor(x => x.Barcode).NotEmpty().WithMessage(ValidationMessages.Required("بارکد"))
            .MaximumLength(ValidationMessages.BarcodeMax).WithMessage(ValidationMessages.MaxLength("بارکد", ValidationMessages.BarcodeMax));
        // A quantity of 0 fails here, while a discount of 0 passes below.
        RuleFor(x => x.Qty).GreaterThan(0).WithMessage(ValidationMessages.Positive("تعداد"));
        RuleFor(x => x.Discount).GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("تخفیف ردیف"));
    }
}
