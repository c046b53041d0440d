/*
 * Validates starting a store-app subscription payment with the same plan and month rules as the
 * web payment start, plus a store check through StoreBilling.IsStore.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Domain.Payments;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for starting a store-app subscription payment.</summary>
public class StorePaymentStartRequestValidator : AbstractValidator<StorePaymentStartRequestDto>
{
    public StorePaymentStartRequestValidator()
    {
        RuleFor(x => x.Store)
            .Must(StoreBilling.IsStore).WithMessage("فروشگاه برنامه نامعتبر است");

        // The 30-character cap has no custom message, so a plan that is too long reports
        // FluentValidation's default text.
        RuleFor(x => x.Plan)
            .NotEmpty().WithMessage("بسته را انتخاب کنید")
            .MaximumLength(30);

        RuleFor(x => x.Months)
            .Must(m => PaymentOptions.AllowedMonths.Contains(m))
            .WithMessage("مدت تمدید ۱، ۳، ۶ یا ۱۲ ماه است");
    }
}
