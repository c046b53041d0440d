/*
 * Declares FluentValidation rules for the supplier form: the name is required and capped in
 * length, while the other text fields only have upper length limits. Each failure message is built
 * from a field label and the same limit the rule checks.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Domain.Entities.Purchasing;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for the supplier form.</summary>
public class SupplierRequestValidator : AbstractValidator<SupplierRequestDto>
{
    public SupplierRequestValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only names, and each WithMessage applies
        // only to the rule chained just before it.
        RuleFor(x => x.Name).NotEmpty().WithMessage(ValidationMessages.Required("نام تأمین\u200Cکننده"))
            .MaximumLength(ValidationMessages.SupplierNameMax).WithMessage(ValidationMessages.MaxLength("نام تأمین\u200Cکننده", ValidationMessages.SupplierNameMax));
        // Mobile, national ID, address and note are optional: MaximumLength passes null and empty,
        // so only overlong input fails.
        RuleFor(x => x.Mobile).MaximumLength(ValidationMessages.PhoneMax).WithMessage(ValidationMessages.MaxLength("شماره\u200Cی تماس", ValidationMessages.PhoneMax));
        // The national ID and note caps come from constants on the Supplier entity rather than
        // ValidationMessages.
        RuleFor(x => x.NationalId).MaximumLength(Supplier.NationalIdMaxLength).WithMessage(ValidationMessages.MaxLength("کد ملی/شناسه\u200Cی اقتصادی", Supplier.NationalIdMaxLength));
        RuleFor(x => x.Address).MaximumLength(ValidationMessages.AddressMax).WithMessage(ValidationMessages.MaxLength("آدرس", ValidationMessages.AddressMax));
        RuleFor(x => x.Note).MaximumLength(Supplier.NoteMaxLength).WithMessage(ValidationMessages.MaxLength("توضیحات", Supplier.NoteMaxLength));
    }
}
