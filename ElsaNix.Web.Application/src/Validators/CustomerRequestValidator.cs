using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Validators
{
    /// <summary>اعتبارسنجی درخواست ثبت مشتری.</summary>
    public class CustomerRequestValidator : AbstractValidator<CustomerRequestDto>
    {
        /// <summary>
        /// Every field is optional. MaximumLength passes null and empty strings, so only values
        /// that are too long fail.
        /// </summary>
        public CustomerRequestValidator()
        {
            RuleFor(x => x.FullName)
                .MaximumLength(200).WithMessage(ValidationMessages.MaxLength("نام مشتری", 200));

            RuleFor(x => x.Mobile)
                .MaximumLength(20).WithMessage(ValidationMessages.MaxLength("موبایل", 20));

            RuleFor(x => x.NationalId)
                .MaximumLength(20).WithMessage(ValidationMessages.MaxLength("کد ملی", 20));

            RuleFor(x => x.Address)
                .MaximumLength(1000).WithMessage(ValidationMessages.MaxLength("آدرس", 1000));
        }
    }
}
