/*
 * Checks backup settings, which are an HH:mm time and a keep count bounded by BackupSettings
 * constants, and the file name sent in a restore request.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Backup;
using ElsaNix.Web.Domain.Backup;

namespace ElsaNix.Web.Application.Validators;

public class BackupSettingsValidator : AbstractValidator<BackupSettingsDto>
{
    public BackupSettingsValidator()
    {
        RuleFor(x => x.Time)
            .NotEmpty().WithMessage(ValidationMessages.Required("ساعت بکاپ خودکار"))
            .Matches(@"^([01]\d|2[0-3]):[0-5]\d$").WithMessage("ساعت بکاپ خودکار نامعتبر است (مثلاً 23:00)");

        RuleFor(x => x.KeepCount)
            .InclusiveBetween(BackupSettings.MinKeepCount, BackupSettings.MaxKeepCount)
            .WithMessage($"تعداد نگهداری بکاپ خودکار باید بین {BackupSettings.MinKeepCount} تا {BackupSettings.MaxKeepCount} باشد");
    }
}

public class BackupRestoreRequestValidator : AbstractValidator<BackupRestoreRequestDto>
{
    public BackupRestoreRequestValidator()
    {
        RuleFor(x => x.FileName)
            .NotEmpty().WithMessage(ValidationMessages.Required("فایل بکاپ"))
            .MaximumLength(120)
            .WithMessage(ValidationMessages.MaxLength("نام فایل بکاپ", 120));
    }
}
