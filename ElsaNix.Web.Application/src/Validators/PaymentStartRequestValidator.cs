/*
 * Validates a web subscription payment start: a plan must be named within 30 characters, and the
 * month count must be an allowed renewal length.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Domain.Payments;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for starting a subscription payment.</summary>
public class PaymentStartRequestValidator : AbstractValidator<PaymentStartRequestDto>
{
    public PaymentStartRequestValidator()
    {
        RuleFor(x => x.Plan)
            .NotEmpty().WithMessage("بسته را انتخاب کنید")
            .MaximumLength(30);

        // Checked by membership in PaymentOptions.AllowedMonths, so changing that set changes what
        // passes here.
        RuleFor(x => x.Months)
            .Must(m => PaymentOptions.AllowedMonths.Contains(m))
            .WithMessage("مدت تمدید ۱، ۳، ۶ یا ۱۲ ماه است");
    }
}
