/*
 * Validates an invoice creation request by checking its top-level fields, capping item and payment
 * counts, and passing each item and payment to its own nested validator.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Validators;

public class InvoiceCreateRequestValidator : AbstractValidator<InvoiceCreateRequestDto>
{
    public InvoiceCreateRequestValidator()
    {
        // A missing customer id passes, and only a supplied id of zero or less is rejected.
        When(x => x.CustomerId.HasValue, () => RuleFor(x => x.CustomerId).GreaterThan(0).WithMessage(ValidationMessages.Invalid("مشتری")));
        RuleFor(x => x.Discount).GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("تخفیف"));
        // The Must accepts null so that a missing list reports only the NotEmpty message.
        RuleFor(x => x.Items)
            .NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
            .Must(items => items == null || items.Count <= ValidationMessages.MaxItems).WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));
        RuleForEach(x => x.Items).NotNull().WithMessage(ValidationMessages.Invalid("قلم فاکتور")).SetValidator(new InvoiceItemRequestValidator());
        // Payments may be absent or empty, and only their count is limited.
        RuleFor(x => x.Payments).Must(p => p == null || p.Count <= ValidationMessages.MaxPayments).WithMessage(ValidationMessages.TooManyPayments(ValidationMessages.MaxPayments));
        RuleForEach(x => x.Payments).NotNull().WithMessage(ValidationMessages.Invalid("پرداخت")).SetValidator(new InvoicePaymentValidator());
    }
}
