/*
 * Validates authentication inputs: login credentials, a password change and a token refresh. Each
 * field is checked only for presence and an upper length bound taken from ValidationMessages; no
 * format or content rules apply.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Security;

namespace ElsaNix.Web.Application.Validators;

/// <summary>
/// اعتبارسنجی ورود کاربر.
/// </summary>
public class LoginRequestValidator : AbstractValidator<LoginRequestDto>
{
    public LoginRequestValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only names. An empty value passes the length
        // check and an over-long one passes NotEmpty, so each field reports at most one message.
        RuleFor(x => x.UserName)
            .NotEmpty().WithMessage(ValidationMessages.Required("نام کاربری"))
            .MaximumLength(ValidationMessages.UserNameMax).WithMessage(ValidationMessages.MaxLength("نام کاربری", ValidationMessages.UserNameMax));

        RuleFor(x => x.Password)
            .NotEmpty().WithMessage(ValidationMessages.Required("رمز عبور"))
            .MaximumLength(ValidationMessages.PasswordMax).WithMessage(ValidationMessages.MaxLength("رمز عبور", ValidationMessages.PasswordMax));
    }
}

/// <summary>
/// اعتبارسنجی تغییر رمز عبور.
/// </summary>
public class ChangePasswordRequestValidator : AbstractValidator<ChangePasswordRequestDto>
{
    public ChangePasswordRequestValidator()
    {
        RuleFor(x => x.CurrentPassword)
            .NotEmpty().WithMessage(ValidationMessages.Required("رمز عبور فعلی"))
            .MaximumLength(ValidationMessages.PasswordMax).WithMessage(ValidationMessages.MaxLength("رمز عبور فعلی", ValidationMessages.PasswordMax));

        // The new password shares PasswordMax with the current password and with the login
        // password.
        RuleFor(x => x.NewPassword)
            .NotEmpty().WithMessage(ValidationMessages.Required("رمز عبور جدید"))
            .MaximumLength(ValidationMessages.PasswordMax).WithMessage(ValidationMessages.MaxLength("رمز عبور جدید", ValidationMessages.PasswordMax));
    }
}

/// <summary>
/// ورودی تازه‌سازی توکن.
/// </summary>
public class RefreshTokenRequestValidator : AbstractValidator<RefreshTokenRequestDto>
{
    public RefreshTokenRequestValidator()
    {
        // Only length is checked, so a null or empty token passes this validator; a token longer
        // than RefreshTokenMax is reported as invalid rather than too long.
        RuleFor(x => x.RefreshToken)
            .MaximumLength(ValidationMessages.RefreshTokenMax).WithMessage(ValidationMessages.Invalid("توکن تمدید"));
    }
}
