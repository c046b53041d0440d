/*
 * FluentValidation rules for the user create, role assignment, branch change and password reset
 * requests. Each constructor registers its rules and takes limits and Persian message texts from
 * ValidationMessages, so wording and caps match across validators.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Security;

namespace ElsaNix.Web.Application.Validators;

public class UserCreateRequestValidator : AbstractValidator<UserCreateRequestDto>
{
    public UserCreateRequestValidator()
    {
        RuleFor(x => x.UserName)
            .NotEmpty().WithMessage(ValidationMessages.Required("نام کاربری"))
            .MaximumLength(ValidationMessages.UserNameMax).WithMessage(ValidationMessages.MaxLength("نام کاربری", ValidationMessages.UserNameMax));

        RuleFor(x => x.Password)
            .NotEmpty().WithMessage(ValidationMessages.Required("رمز عبور"))
            .MaximumLength(ValidationMessages.PasswordMax).WithMessage(ValidationMessages.MaxLength("رمز عبور", ValidationMessages.PasswordMax));

        // SellerId is optional: the positivity rule applies only when a value is present.
        RuleFor(x => x.SellerId)
            .GreaterThan(0).When(x => x.SellerId.HasValue)
            .WithMessage(ValidationMessages.Invalid("فروشنده"));

        // Unlike SellerId, the branch is mandatory: a null value fails NotNull, and a present
        // value must be above zero.
        RuleFor(x => x.BranchId)
            .NotNull().WithMessage(ValidationMessages.Required("شعبه"))
            .GreaterThan(0).WithMessage(ValidationMessages.Invalid("شعبه"));

        // The list itself must exist but may be empty; each entry is then checked on its own for
        // being non-empty and within RoleMax (50) characters.
        RuleFor(x => x.Roles)
            .NotNull().WithMessage(ValidationMessages.Invalid("نقش‌ها"));
        RuleForEach(x => x.Roles)
            .NotEmpty().WithMessage(ValidationMessages.Invalid("نقش"))
            .MaximumLength(ValidationMessages.RoleMax).WithMessage(ValidationMessages.MaxLength("نقش", ValidationMessages.RoleMax));
    }
}

public class UserAssignRolesRequestValidator : AbstractValidator<UserAssignRolesRequestDto>
{
    public UserAssignRolesRequestValidator()
    {
        // A zero or negative id is reported with the Required message rather than Invalid.
        RuleFor(x => x.UserId)
            .GreaterThan(0).WithMessage(ValidationMessages.Required("کاربر"));

        RuleFor(x => x.Roles)
            .NotNull().WithMessage(ValidationMessages.Invalid("نقش‌ها"));
        RuleForEach(x => x.Roles)
            .NotEmpty().WithMessage(ValidationMessages.Invalid("نقش"))
            .MaximumLength(ValidationMessages.RoleMax).WithMessage(ValidationMessages.MaxLength("نقش", ValidationMessages.RoleMax));
    }
}

public class UserSetBranchRequestValidator : AbstractValidator<UserSetBranchRequestDto>
{
    public UserSetBranchRequestValidator()
    {
        RuleFor(x => x.BranchId)
            .GreaterThan(0).WithMessage(ValidationMessages.Required("شعبه"));
    }
}

public class UserResetPasswordRequestValidator : AbstractValidator<UserResetPasswordRequestDto>
{
    public UserResetPasswordRequestValidator()
    {
        // Only presence and the 128-character cap are enforced here; no other password rules
        // apply.
        RuleFor(x => x.NewPassword)
            .NotEmpty().WithMessage(ValidationMessages.Required("رمز عبور جدید"))
            .MaximumLength(ValidationMessages.PasswordMax).WithMessage(ValidationMessages.MaxLength("رمز عبور جدید", ValidationMessages.PasswordMax));
    }
}
