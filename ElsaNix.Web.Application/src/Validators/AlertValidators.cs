using FluentValidation;
using ElsaNix.Web.Application.Dtos.Alerts;

namespace ElsaNix.Web.Application.Validators;

public class AlertSettingsValidator : AbstractValidator<AlertSettingsDto>
{
    public AlertSettingsValidator()
    {
        // Both ends are inclusive, so 0 passes.
        RuleFor(x => x.ChequeDays)
            .InclusiveBetween(0, 60)
            .WithMessage($"تعداد روزهای یادآوری چک باید بین ۰ تا {60} باشد");
    }
}

public class AlertSeenRequestValidator : AbstractValidator<AlertSeenRequestDto>
{
    public AlertSeenRequestValidator()
    {
        // With FluentValidation's default cascade the Must still runs after NotNull fails, so it
        // guards null itself. At most 500 keys per request.
        RuleFor(x => x.Keys).NotNull().WithMessage("هشداری انتخاب نشده")
            .Must(k => k == null || k.Count <= 500)
            .WithMessage($"حداکثر {500} هشدار در هر بار");
        // Each key must be non-blank and at most 120 characters.
        RuleForEach(x => x.Keys).NotEmpty().MaximumLength(120)
            .WithMessage("شناسه\u200Cی هشدار نامعتبر است");
    }
}
