/*
 * Validates a point-of-sale sale request: an optional positive customer id, a non-negative order
 * discount, a non-empty capped item list checked entry by entry, and an optional capped payment
 * list.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Validators;

public class PosSaleRequestValidator : AbstractValidator<PosSaleRequestDto>
{
    public PosSaleRequestValidator()
    {
        // A missing customer is allowed; only a supplied id must be above zero.
        When(x => x.CustomerId.HasValue, () => RuleFor(x => x.CustomerId).GreaterThan(0).WithMessage(ValidationMessages.Invalid("مشتری")));
        RuleFor(x => x.Discount).GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("تخفیف"));
        // Null or empty items fail NotEmpty; the Must lets null through so only one message
        // appears.
        RuleFor(x => x.Items).NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
            .Must(items => items == null || items.Count <= ValidationMessages.MaxItems).WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));
        // Null entries get their own message here, and each other entry goes through
        // PosSaleItemValidator.
        RuleForEach(x => x.Items).NotNull().WithMessage(ValidationMessages.Invalid("قلم فروش")).SetValidator(new PosSaleItemValidator());
        RuleFor(x => x.Payments).Must(p => p == null || p.Count <= ValidationMessages.MaxPayments).WithMessage(ValidationMessages.TooManyPayments(ValidationMessages.MaxPayments));
        RuleForEach(x => x.Payments).NotNull().WithMessage(ValidationMessages.Invalid("پرداخت")).SetValidator(new InvoicePaymentValidator());
    }
}
