/*
 * Checks a branch edit before it is applied: the name is required and capped at
 * ValidationMessages.NameMax characters, and the address is capped at BranchAddressMax.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Org;

namespace ElsaNix.Web.Application.Validators;

/// <summary>Validation rules for editing a seller branch's details.</summary>
public class BranchUpdateRequestValidator : AbstractValidator<BranchUpdateRequestDto>
{
    public BranchUpdateRequestValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(ValidationMessages.Required("عنوان شعبه"))
            .MaximumLength(ValidationMessages.NameMax).WithMessage(ValidationMessages.MaxLength("عنوان شعبه", ValidationMessages.NameMax));

        // The address has no NotEmpty rule, so a null or empty address passes, and MaximumLength
        // fails only on a longer string.
        RuleFor(x => x.Address)
            .MaximumLength(ValidationMessages.BranchAddressMax).WithMessage(ValidationMessages.MaxLength("آدرس شعبه", ValidationMessages.BranchAddressMax));
    }
}
