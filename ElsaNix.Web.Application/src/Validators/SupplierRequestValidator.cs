using FluentValidation;
using ElsaNix.Web.Application.Dtos.Purchasing;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for the supplier form.</summary>
public class SupplierRequestValidator : AbstractValidator<SupplierRequestDto>
{
    public SupplierRequestValidator()
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage(ValidationMessages.Required("نام تأمین\u200Cکننده"))
            .MaximumLength(200).WithMessage(ValidationMessages.MaxLength("نام تأمین\u200Cکننده", 200));
        // Mobile, national ID, address and note are optional: MaximumLength passes null and empty,
        // so only overlong input fails.
        RuleFor(x => x.Mobile).MaximumLength(20).WithMessage(ValidationMessages.MaxLength("شماره\u200Cی تماس", 20));
        RuleFor(x => x.NationalId).MaximumLength(20).WithMessage(ValidationMessages.MaxLength("کد ملی/شناسه\u200Cی اقتصادی", 20));
        RuleFor(x => x.Address).MaximumLength(1000).WithMessage(ValidationMessages.MaxLength("آدرس", 1000));
        RuleFor(x => x.Note).MaximumLength(500).WithMessage(ValidationMessages.MaxLength("توضیحات", 500));
    }
}
