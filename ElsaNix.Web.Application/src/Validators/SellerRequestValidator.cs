/*
 * FluentValidation rules for a seller request. Only Name is checked, and ValidationMessages builds
 * the Persian texts for the required case and the maximum-length case.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

public class SellerRequestValidator : AbstractValidator<ElsaNix.Web.Application.Dtos.Org.SellerRequestDto>
{
    public SellerRequestValidator()
    {
        // Name must be non-blank and at most 150 characters; whitespace-only fails.
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(ValidationMessages.Required("عنوان فروشنده"))
            .MaximumLength(ValidationMessages.NameMax).WithMessage(ValidationMessages.MaxLength("عنوان فروشنده", ValidationMessages.NameMax));
    }
}
