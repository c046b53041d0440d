/*
 * Checks a customer registration request by capping the length of its name, mobile, national ID
 * and address, with a Persian message naming the field and its limit. No field is made required.
 * FluentValidation's length rules pass null, so a missing value is accepted.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Application.Validators
{
    /// <summary>اعتبارسنجی درخواست ثبت مشتری.</summary>
    public class CustomerRequestValidator : AbstractValidator<CustomerRequestDto>
    {
        public CustomerRequestValidator()
        {
            RuleFor(x => x.FullName)
                .MaximumLength(ValidationMessages.CustomerNameMax).WithMessage(ValidationMessages.MaxLength("نام مشتری", ValidationMessages.CustomerNameMax));

            RuleFor(x => x.Mobile)
                .MaximumLength(ValidationMessages.PhoneMax).WithMessage(ValidationMessages.MaxLength("موبایل", ValidationMessages.PhoneMax));

            // Unlike the other caps, which come from ValidationMessages, this limit comes from the
            // Customer entity.
            RuleFor(x => x.NationalId)
                .MaximumLength(Customer.NationalIdMaxLength).WithMessage(ValidationMessages.MaxLength("کد ملی", Customer.NationalIdMaxLength));

            RuleFor(x => x.Address)
                .MaximumLength(ValidationMessages.AddressMax).WithMessage(ValidationMessages.MaxLength("آدرس", ValidationMessages.AddressMax));
        }
    }
}
