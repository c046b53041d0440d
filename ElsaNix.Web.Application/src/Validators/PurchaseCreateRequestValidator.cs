using FluentValidation;
using ElsaNix.Web.Application.Dtos.Purchasing;

namespace ElsaNix.Web.Application.Validators
{
    /// <summary>اعتبارسنجی درخواست ثبت خرید.</summary>
    public class PurchaseCreateRequestValidator : AbstractValidator<PurchaseCreateRequestDto>
    {
        public PurchaseCreateRequestValidator()
        {
            // A SupplierId of 0 counts as missing and gets the Required message.
            RuleFor(x => x.SupplierId)
                .GreaterThan(0).WithMessage(ValidationMessages.Required("تأمین‌کننده"));

            RuleFor(x => x.SupplierInvoiceNo)
                .MaximumLength(50).WithMessage(ValidationMessages.MaxLength("شماره‌ی فاکتور تأمین‌کننده", 50));

            RuleFor(x => x.Note)
                .MaximumLength(200).WithMessage(ValidationMessages.MaxLength("توضیح", 200));
            // Zero passes; amounts above 1,000,000,000,000 get the Invalid message.
            RuleFor(x => x.Discount)
                .GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("تخفیف"))
                .LessThanOrEqualTo(1_000_000_000_000m).WithMessage(ValidationMessages.Invalid("تخفیف"));
            RuleFor(x => x.TaxAmount)
                .GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("مالیات و عوارض"))
                .LessThanOrEqualTo(1_000_000_000_000m).WithMessage(ValidationMessages.Invalid("مالیات و عوارض"));

            // NotEmpty already rejects a null or empty list, so the Must lets null pass to avoid a
            // duplicate error; at most 500 lines are allowed.
            RuleFor(x => x.Items)
                .NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
                .Must(items => items == null || items.Count <= 500).WithMessage(ValidationMessages.TooManyItems(500));

            // Null elements are reported by NotNull.
            RuleForEach(x => x.Items).NotNull()
                .WithMessage(ValidationMessages.Invalid("قلم خرید"))
                .ChildRules(item =>
                {
                    item.RuleFor(i => i.ProductId)
                        .GreaterThan(0).WithMessage(ValidationMessages.Required("کالا"));
                    // Quantity must exceed zero, while a zero unit price passes.
                    item.RuleFor(i => i.Qty)
                        .GreaterThan(0).WithMessage(ValidationMessages.Positive("تعداد"))
                        .LessThanOrEqualTo(1_000_000).WithMessage(ValidationMessages.Invalid("تعداد"));
                    item.RuleFor(i => i.UnitPrice)
                        .GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("فی خرید"))
                        .LessThanOrEqualTo(1_000_000_000_000m).WithMessage(ValidationMessages.Invalid("فی خرید"));
                });

            // Payments are optional: a null list passes, and at most 10 entries are allowed.
            RuleFor(x => x.Payments)
                .Must(p => p == null || p.Count <= 10).WithMessage(ValidationMessages.TooManyPayments(10));
            RuleForEach(x => x.Payments).NotNull()
                .WithMessage(ValidationMessages.Invalid("پرداخت"))
                .SetValidator(new InvoicePaymentValidator());
        }
    }
}
