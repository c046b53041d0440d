/*
 * Rejects an activation code that is null, empty, whitespace only or longer than 64 characters,
 * each with its own message.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

public class LicenseActivateRequestValidator : AbstractValidator<ElsaNix.Web.Application.Dtos.Licensing.LicenseActivateRequestDto>
{
    public LicenseActivateRequestValidator()
    {
        RuleFor(x => x.Code)
            .NotEmpty().WithMessage("کد فعال‌سازی را بنویسید")
            .MaximumLength(64).WithMessage("کد فعال‌سازی ۲۰ حرف و رقم است");
    }
}
