/*
 * Rejects a sale-return request whose reason is too long, whose refund method is set but outside 1
 * to 3, or whose item list is empty, too long, or holds null or non-positive entries.
 */
using FluentValidation;
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Validators;

/// <summary>
/// اعتبارسنجی درخواست برگشت از فروش.
/// </summary>
public class SaleReturnRequestValidator : AbstractValidator<SaleReturnRequestDto>
{
    public SaleReturnRequestValidator()
    {
        RuleFor(x => x.Reason)
            .MaximumLength(ValidationMessages.ReturnReasonMax)
                .WithMessage(ValidationMessages.MaxLength("علت برگشت", ValidationMessages.ReturnReasonMax));

        RuleFor(x => x.RefundMethod)
            .InclusiveBetween(1, 3)
                .WithMessage("روش بازپرداخت نامعتبر است (نقد، کارت یا نسیه)")
            .When(x => x.RefundMethod.HasValue);

        // Both checks run even when NotEmpty fails, so Must guards against null itself; a null
        // list then reports only the NotEmpty message.
        RuleFor(x => x.Items)
            .NotEmpty()
                .WithMessage("حداقل یک قلم کالا لازم است")
            .Must(items => items == null || items.Count <= ValidationMessages.MaxItems)
                .WithMessage(ValidationMessages.TooManyItems(ValidationMessages.MaxItems));

        // A null list yields no per-item errors, and a null entry reports only the NotNull message
        // because the child rules are not applied to it.
        RuleForEach(x => x.Items)
            .NotNull()
                .WithMessage(ValidationMessages.Invalid("قلم برگشتی"))
            .ChildRules(item =>
            {
                item.RuleFor(i => i.InvoiceItemId).GreaterThan(0)
                    .WithMessage(ValidationMessages.Required("قلم فاکتور"));
                item.RuleFor(i => i.Qty).GreaterThan(0)
                    .WithMessage(ValidationMessages.Positive("تعداد برگشتی"));
            });
    }
}
