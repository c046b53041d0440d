/*
 * Checks a branch request: a seller id above zero, a non-empty name within the name limit, and an
 * address within its own limit.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

public class BranchRequestValidator : AbstractValidator<ElsaNix.Web.Application.Dtos.Org.BranchRequestDto>
{
    public BranchRequestValidator()
    {
        RuleFor(x => x.SellerId).GreaterThan(0).WithMessage(ValidationMessages.Required("فروشنده"));
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(ValidationMessages.Required("عنوان شعبه"))
            .MaximumLength(ValidationMessages.NameMax).WithMessage(ValidationMessages.MaxLength("عنوان شعبه", ValidationMessages.NameMax));
        // There is no NotEmpty here, so a null or empty address passes and only its length is
        // checked.
        RuleFor(x => x.Address)
            .MaximumLength(ValidationMessages.BranchAddressMax).WithMessage(ValidationMessages.MaxLength("آدرس شعبه", ValidationMessages.BranchAddressMax));
    }
}
