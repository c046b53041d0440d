/*
 * Validates email settings and three email request types. Settings get range checks on the SMTP
 * port and digest hour plus length caps on their strings. Addresses are judged by whether
 * EmailPlan.NormalizeAddress returns a non-null result.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Email;
using ElsaNix.Web.Domain.Email;

namespace ElsaNix.Web.Application.Validators;

public class EmailSettingsValidator : AbstractValidator<EmailSettingsDto>
{
    public EmailSettingsValidator()
    {
        // Port 0 is rejected, and the digest hour must be a whole hour of the day from 0 to 23.
        RuleFor(x => x.SmtpPort).InclusiveBetween(1, 65535).WithMessage("پورت SMTP باید بین ۱ تا ۶۵۵۳۵ باشد");
        RuleFor(x => x.DigestHour).InclusiveBetween(0, 23).WithMessage("ساعت خلاصه\u200Cی روزانه باید بین ۰ تا ۲۳ باشد");
        // A null host, user name, sender or URL passes, since only length is checked for these
        // fields.
        RuleFor(x => x.SmtpHost).MaximumLength(200).WithMessage("نشانی سرور SMTP طولانی است");
        RuleFor(x => x.SmtpUserName).MaximumLength(200).WithMessage("نام کاربری SMTP طولانی است");
        RuleFor(x => x.FromAddress).MaximumLength(254).WithMessage("ایمیل فرستنده طولانی است");
        RuleFor(x => x.PublicUrl).MaximumLength(300).WithMessage("نشانی سرور طولانی است");
    }
}

public class EmailCodeRequestValidator : AbstractValidator<EmailCodeRequestDto>
{
    public EmailCodeRequestValidator()
    {
        RuleFor(x => x.Address)
            .Must(a => EmailPlan.NormalizeAddress(a) is not null)
            .WithMessage("ایمیل نامعتبر است");
    }
}

public class EmailConfirmRequestValidator : AbstractValidator<EmailConfirmRequestDto>
{
    public EmailConfirmRequestValidator()
    {
        RuleFor(x => x.Code).NotEmpty().MaximumLength(20).WithMessage("کد را وارد کنید");
    }
}

public class EmailTestRequestValidator : AbstractValidator<EmailTestRequestDto>
{
    public EmailTestRequestValidator()
    {
        RuleFor(x => x.To)
            .Must(a => string.IsNullOrWhiteSpace(a) || EmailPlan.NormalizeAddress(a) is not null)
            .WithMessage("ایمیل گیرنده نامعتبر است");
    }
}
