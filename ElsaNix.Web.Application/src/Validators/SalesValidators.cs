/*
 * Validators for sales operations: voiding an invoice, invoice item rows, invoice payment rows,
 * manual customer transactions and cheque status changes. Each constructor registers independent
 * FluentValidation rules for one DTO, with no shared state and no validator composing another.
 * Method and status codes are checked as plain integer ranges or sets.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Validators;

// اعتبارسنجی درخواست ابطال فاکتور.
public class InvoiceVoidRequestValidator : AbstractValidator<InvoiceVoidRequestDto>
{
    public InvoiceVoidRequestValidator()
    {
        // The 200-character limit is written inline and passed separately to the message, so both
        // literals must be edited together.
        RuleFor(x => x.Reason)
            .MaximumLength(200)
                .WithMessage(ValidationMessages.MaxLength("علت ابطال", 200));

        // When applies to the whole chain, so a null refund method passes; a set value of 0 or 4
        // is rejected.
        RuleFor(x => x.RefundMethod)
            .InclusiveBetween(1, 3)
                .WithMessage("روش بازپرداخت نامعتبر است (نقد، کارت یا نسیه)")
            .When(x => x.RefundMethod.HasValue);
    }
}

/// <summary>
/// اعتبارسنجی ردیف کالای فاکتور فروش.
/// </summary>
public class InvoiceItemRequestValidator : AbstractValidator<InvoiceItemRequestDto>
{
    public InvoiceItemRequestValidator()
    {
        RuleFor(x => x.ProductId).GreaterThan(0)
            .WithMessage(ValidationMessages.Required("کالا"));

        RuleFor(x => x.Qty).GreaterThan(0)
            .WithMessage(ValidationMessages.Positive("تعداد"));

        // Zero is allowed, so a row without discount passes; only negative values fail.
        RuleFor(x => x.Discount).GreaterThanOrEqualTo(0)
            .WithMessage(ValidationMessages.NotNegative("تخفیف ردیف"));
    }
}

/// <summary>
/// اعتبارسنجی ردیف پرداخت فاکتور.
/// </summary>
public class InvoicePaymentValidator : AbstractValidator<InvoicePaymentDto>
{
    public InvoicePaymentValidator()
    {
        // Accepts 1 to 4 inclusive; 0 or 5 fails with the invalid-method message.
        RuleFor(x => x.Method)
            .InclusiveBetween(1, 4)
                .WithMessage(ValidationMessages.Invalid("روش پرداخت"));

        RuleFor(x => x.Amount)
            .GreaterThan(0)
                .WithMessage(ValidationMessages.Positive("مبلغ پرداخت"));

        RuleFor(x => x.Reference)
            .MaximumLength(ValidationMessages.PaymentReferenceMax)
                .WithMessage(ValidationMessages.MaxLength("شماره‌ی پیگیری/چک", ValidationMessages.PaymentReferenceMax));

        RuleFor(x => x.BankName)
            .MaximumLength(ValidationMessages.BankNameMax)
                .WithMessage(ValidationMessages.MaxLength("نام بانک", ValidationMessages.BankNameMax));
    }
}

/// <summary>
/// اعتبارسنجی تراکنش دستی اشخاص.
/// </summary>
public class CustomerTransactionRequestValidator : AbstractValidator<CustomerTransactionRequestDto>
{
    public CustomerTransactionRequestValidator()
    {
        // Accepts only 1, 2 or 4: for m = 3 the range test fails and m == 4 is false, so it is
        // rejected, unlike in InvoicePaymentValidator.
        RuleFor(x => x.Method)
            .Must(m => m is >= 1 and <= 2 || m == 4)
                .WithMessage(ValidationMessages.Invalid("روش پرداخت"));

        // Both comparisons run independently; an amount above MaxAmount gets the generic invalid
        // message rather than the positivity one.
        RuleFor(x => x.Amount)
            .GreaterThan(0)
                .WithMessage(ValidationMessages.Positive("مبلغ"))
            .LessThanOrEqualTo(ValidationMessages.MaxAmount)
                .WithMessage(ValidationMessages.Invalid("مبلغ"));

        RuleFor(x => x.Reference)
            .MaximumLength(ValidationMessages.PaymentReferenceMax)
                .WithMessage(ValidationMessages.MaxLength("شماره‌ی پیگیری/چک", ValidationMessages.PaymentReferenceMax));

        RuleFor(x => x.BankName)
            .MaximumLength(ValidationMessages.BankNameMax)
                .WithMessage(ValidationMessages.MaxLength("نام بانک", ValidationMessages.BankNameMax));

        RuleFor(x => x.Note)
            .MaximumLength(ValidationMessages.AccountNoteMax)
                .WithMessage(ValidationMessages.MaxLength("توضیح", ValidationMessages.AccountNoteMax));
    }
}

/// <summary>
/// اعتبارسنجی تغییر وضعیت چک.
/// </summary>
public class ChequeStatusRequestValidator : AbstractValidator<ChequeStatusRequestDto>
{
    public ChequeStatusRequestValidator()
    {
        // Only the target values 2 and 3 are accepted; any other status, including 1, fails.
        RuleFor(x => x.Status)
            .Must(s => s is 2 or 3)
                .WithMessage("وضعیت جدید چک باید «وصول‌شده» یا «برگشتی» باشد");
    }
}
