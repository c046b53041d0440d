/*
 * Rejects a store purchase callback whose store is unknown or whose receipt parts are missing or
 * oversized.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Domain.Payments;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for completing a store-app subscription payment callback.</summary>
public class StorePaymentCompleteRequestValidator : AbstractValidator<StorePaymentCompleteRequestDto>
{
    public StorePaymentCompleteRequestValidator()
    {
        RuleFor(x => x.Store)
            .Must(StoreBilling.IsStore).WithMessage("فروشگاه برنامه نامعتبر است");

        // WithMessage binds only to MaximumLength, so an empty value reports FluentValidation's
        // default message instead of this one.
        RuleFor(x => x.PurchaseData).NotEmpty().MaximumLength(4000).WithMessage("رسید خرید نامعتبر است");
        // This follows the same pairing as the purchase data, with a 2000-character cap.
        RuleFor(x => x.Signature).NotEmpty().MaximumLength(2000).WithMessage("رسید خرید نامعتبر است");
    }
}
