/*
 * Validates two alert requests with FluentValidation: the cheque-reminder day count in alert
 * settings, and the list of alert keys sent to mark alerts as seen. For that list, both the number
 * of keys and each key's length are capped.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Alerts;
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Services;

namespace ElsaNix.Web.Application.Validators;

public class AlertSettingsValidator : AbstractValidator<AlertSettingsDto>
{
    public AlertSettingsValidator()
    {
        RuleFor(x => x.ChequeDays)
            .InclusiveBetween(0, AlertPlan.MaxChequeDays)
            .WithMessage($"تعداد روزهای یادآوری چک باید بین ۰ تا {AlertPlan.MaxChequeDays} باشد");
    }
}

public class AlertSeenRequestValidator : AbstractValidator<AlertSeenRequestDto>
{
    public AlertSeenRequestValidator()
    {
        RuleFor(x => x.Keys).NotNull().WithMessage("هشداری انتخاب نشده")
            .Must(k => k == null || k.Count <= AlertService.MaxSeenKeys)
            .WithMessage($"حداکثر {AlertService.MaxSeenKeys} هشدار در هر بار");
        RuleForEach(x => x.Keys).NotEmpty().MaximumLength(AlertSeen.KeyMaxLength)
            .WithMessage("شناسه\u200Cی هشدار نامعتبر است");
    }
}
