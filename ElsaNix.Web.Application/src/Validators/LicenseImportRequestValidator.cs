/*
 * Rejects imported license text that is null, empty or whitespace only, or longer than 16 * 1024 =
 * 16384 characters, counted as characters and not bytes.
 */
using FluentValidation;

namespace ElsaNix.Web.Application.Validators;

public class LicenseImportRequestValidator : AbstractValidator<ElsaNix.Web.Application.Dtos.Licensing.LicenseImportRequestDto>
{
    public LicenseImportRequestValidator()
    {
        RuleFor(x => x.Content)
            .NotEmpty().WithMessage("فایل لایسنس را انتخاب کنید")
            .MaximumLength(16 * 1024).WithMessage("این فایل لایسنس فروش‌آرا نیست (بیش از حد بزرگ است)");
    }
}
