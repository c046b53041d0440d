/*
 * Validates a purchase invoice request before it is recorded. A supplier and at least one line
 * item are required. Discount, tax and each item's price must lie between zero and MaxAmount
 * inclusive, and the item and payment lists have upper size limits. Each item is checked inline by
 * child rules, while each payment is handed to InvoicePaymentValidator.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Domain.Entities.Purchasing;

namespace ElsaNix.Web.Application.Validators
{
    /// <summary>اعتبارسنجی درخواست ثبت خرید.</summary>
    public class PurchaseCreateRequestValidator : AbstractValidator<PurchaseCreateRequestDto>
    {
        public PurchaseCreateRequestValidator()
        {
            // Ids start at 1, so a default 0 counts as "supplier not chosen".
            RuleFor(x => x.SupplierId)
                .GreaterThan(0).WithMessage(ValidationMessages.Required("تأمین‌کننده"));

            RuleFor(x => x.SupplierInvoiceNo)
                .MaximumLength(ValidationMessages.SupplierInvoiceNoMax).WithMessage(ValidationMessages.MaxLength("شماره‌ی فاکتور تأمین‌کننده", ValidationMessages.SupplierInvoiceNoMax));

            RuleFor(x => x.Note)
                .MaximumLength(PurchaseInvoice.NoteMaxLength).WithMessage(ValidationMessages.MaxLength("توضیح", PurchaseInvoice.NoteMaxLength));
            // The range is inclusive at both ends: 0 and exactly MaxAmount pass, while -1 fails
            // with the not-negative message.
            RuleFor(x => x.Discount)
                .GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("تخفیف"))
                .LessThanOrEqualTo(ValidationMessages.MaxAmount).WithMessage(ValidationMessages.Invalid("تخفیف"));
            RuleFor(x => x.TaxAmount)
                .GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("مالیات و عوارض"))
                .LessThanOrEqualTo(ValidationMessages.MaxAmount).WithMessage(ValidationMessages.Invalid("مالیات و عوارض"));

            // NotEmpty already rejects a null list, so the Must lets null through to avoid a null
            // dereference and a second error for the same problem.
            RuleFor(x => x.Items)
                .NotEmpty().WithMessage("حداقل یک قلم کالا لازم است")
                .Must(items => items == null || items.Count <= ValidationMessages.MaxItems).WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));

            // A null entry is reported by NotNull; the child rules below apply only to entries
            // that exist.
            RuleForEach(x => x.Items).NotNull()
                .WithMessage(ValidationMessages.Invalid("قلم خرید"))
                .ChildRules(item =>
                {
                    item.RuleFor(i => i.ProductId)
                        .GreaterThan(0).WithMessage(ValidationMessages.Required("کالا"));
                    // Qty must be strictly positive, so 0 fails, but UnitPrice below may be 0.
                    item.RuleFor(i => i.Qty)
                        .GreaterThan(0).WithMessage(ValidationMessages.Positive("تعداد"))
                        .LessThanOrEqualTo(ValidationMessages.MaxQty).WithMessage(ValidationMessages.Invalid("تعداد"));
                    item.RuleFor(i => i.UnitPrice)
                        .GreaterThanOrEqualTo(0).WithMessage(ValidationMessages.NotNegative("فی خرید"))
                        .LessThanOrEqualTo(ValidationMessages.MaxAmount).WithMessage(ValidationMessages.Invalid("فی خرید"));
                });

            // Payments are optional: a null or empty list passes, and only the count is capped.
            RuleFor(x => x.Payments)
                .Must(p => p == null || p.Count <= ValidationMessages.MaxPayments).WithMessage(ValidationMessages.TooManyPayments(ValidationMessages.MaxPayments));
            // Each non-null payment gets the same rules as an invoice payment through a fresh
            // InvoicePaymentValidator.
            RuleForEach(x => x.Payments).NotNull()
                .WithMessage(ValidationMessages.Invalid("پرداخت"))
                .SetValidator(new InvoicePaymentValidator());
        }
    }
}
