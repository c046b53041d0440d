/*
 * Keeps a seller's tax rate, duty rate and cashier discount cap each within 0 to 100, and each
 * rule reports its own labelled percentage message.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Org;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for a seller's general sale settings (tax / duty / cashier cap).</summary>
public class SellerSaleSettingsRequestValidator : AbstractValidator<SellerSaleSettingsRequestDto>
{
    public SellerSaleSettingsRequestValidator()
    {
        // Both bounds are inclusive, so 0 and 100 pass, while -0.5 or 100.5 fail.
        RuleFor(x => x.TaxPercent)
            .InclusiveBetween(0m, 100m).WithMessage(ValidationMessages.Percent("نرخ مالیات"));

        RuleFor(x => x.DutyPercent)
            .InclusiveBetween(0m, 100m).WithMessage(ValidationMessages.Percent("نرخ عوارض"));

        RuleFor(x => x.CashierMaxDiscountPercent)
            .InclusiveBetween(0m, 100m).WithMessage(ValidationMessages.Percent("سقف تخفیف صندوق\u200Cدار"));
    }
}
