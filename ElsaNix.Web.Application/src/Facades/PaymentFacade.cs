/*
 * Adapts payment service results into response DTOs for the payment overview, gateway payments and
 * store purchases. Each public method makes one call to IPaymentService and maps the result; the
 * class holds no state besides that service. Recent payments in the overview and the payment
 * returned by a completed store purchase both go through the same private ToDto mapping. That
 * mapping adds a readable plan title from PlanCatalog.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Services;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class PaymentFacade : IPaymentFacade
    {
        private readonly IPaymentService _service;
        public PaymentFacade(IPaymentService service) { _service = service; }

        public PaymentOverviewDto GetOverview()
        {
            // The overview is read synchronously. Its store list and key map are materialised into
            // a new List and Dictionary with ToList and ToDictionary.
            var o = _service.GetOverview();
            // Each offer flattens its Plan (code, title) and Terms (from, until, keeps-current)
            // into one flat DTO.
            return new PaymentOverviewDto
            {
                Enabled = o.Enabled,
                Gateway = o.Gateway,
                Stores = o.Stores.ToList(),
                StoreKeys = o.StoreKeys.ToDictionary(x => x.Key, x => x.Value),
                Blocked = o.Blocked,
                Current = new PaymentCurrentDto
                {
                    Plan = o.Current.PlanCode,
                    PlanTitle = o.Current.PlanTitle,
                    IsTrial = o.Current.IsTrial,
                    Source = o.Current.Source,
                    ExpiresUtc = o.Current.ExpiresUtc
                },
                Offers = o.Offers.Select(x => new PaymentOfferDto
                {
                    Plan = x.Plan.Code,
                    PlanTitle = x.Plan.Title,
                    Months = x.Months,
                    AmountRial = x.AmountRial,
                    FromUtc = x.Terms.FromUtc,
                    UntilUtc = x.Terms.UntilUtc,
                    KeepsCurrent = x.Terms.KeepsCurrent
                }).ToList(),
                Payments = o.Recent.Select(ToDto).ToList()
            };
        }

        public async Task<PaymentStartResponseDto> StartAsync(PaymentStartRequestDto dto, string callbackUrl,
            int? userId, string userName, CancellationToken ct = default)
        {
            // The sixth argument is passed as null. The string the service returns is handed back
            // unchanged as the redirect target.
            var url = await _service.StartAsync(dto.Plan, dto.Months, callbackUrl, userId, userName, null, ct);
            return new PaymentStartResponseDto { RedirectUrl = url };
        }

        /// <summary>
        /// The service's PaymentOutcome is returned as is, with no DTO mapping.
        /// </summary>
        public Task<PaymentOutcome> CompleteAsync(string authority, string status, CancellationToken ct = default)
            => _service.CompleteAsync(authority, status, ct);

        public StorePaymentStartResponseDto StartStore(StorePaymentStartRequestDto dto, int? userId, string userName)
        {
            // A store start returns only the payment id and the product id for the store to use.
            var r = _service.StartStore(dto.Store, dto.Plan, dto.Months, userId, userName);
            return new StorePaymentStartResponseDto { PaymentId = r.PaymentId, ProductId = r.ProductId };
        }

        public StorePaymentCompleteResponseDto CompleteStore(StorePaymentCompleteRequestDto dto)
        {
            // When the service returns no payment record, Status is still copied and Payment stays
            // null.
            var r = _service.CompleteStore(dto.Store, dto.PurchaseData, dto.Signature);
            return new StorePaymentCompleteResponseDto
            {
                Status = r.Status,
                Payment = r.Payment == null ? null : ToDto(r.Payment)
            };
        }

        /// <summary>
        /// The plan title falls back to the raw plan code when the catalog has no entry or no
        /// title. For example, an unknown plan "x" gets the title "x".
        /// </summary>
        private static PaymentRecordDto ToDto(PaymentRecord r) => new PaymentRecordDto
        {
            Id = r.Id,
            Plan = r.Plan,
            PlanTitle = PlanCatalog.Find(r.Plan)?.Title ?? r.Plan,
            Months = r.Months,
            AmountRial = r.AmountRial,
            Status = r.Status,
            RefId = r.RefId,
            CardPan = r.CardPan,
            CreatedUtc = r.CreatedUtc,
            CompletedUtc = r.CompletedUtc,
            PaidUntilUtc = r.PaidUntilUtc,
            UserName = r.UserName
        };
    }
}
