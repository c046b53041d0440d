/*
 * Sells subscription renewals for a cloud shop along two paths. On the online-gateway path,
 * StartAsync records a pending payment keyed by the gateway's authority, and CompleteAsync
 * verifies the return. On the app-store path, StartStore records a pending payment whose id
 * travels as the purchase payload, and CompleteStore matches the signed receipt back to it. Both
 * start paths go through Offer, which checks configuration, renewability and price; both
 * completion paths change a record only through Finish, which acts on pending records, and Paid,
 * which stacks the bought months on CurrentBase at payment time.
 */
namespace ElsaNix.Web.Domain.Services;

using System.Security.Cryptography;
using System.Text;
using Exceptions;
using Interfaces;
using Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Payments;
using Tenancy;
using Time;

/// <summary>
/// Sells and applies the subscription of a cloud shop.
/// </summary>
public sealed class PaymentService : IPaymentService
{
	/// <summary>
	/// Caps how many records from the store's list GetOverview returns.
	/// </summary>
	public const int RecentCount = 10;

	/// <summary>
	/// Message shown both when payments are disabled and when the gateway is not ready.
	/// </summary>
	private const string NotEnabled = "پرداخت آنلاین برای این فروشگاه فعال نیست؛ برای تمدید با پشتیبانی تماس بگیرید.";

	private readonly PaymentStore payments;

	private readonly IPaymentGateway gateway;

	private readonly ITenantAccessor tenants;

	private readonly LicenseState state;

	private readonly IOptionsMonitor<PaymentOptions> options;

	private readonly ILogger<PaymentService> log;

	public PaymentService(
		PaymentStore store,
		IPaymentGateway gateway,
		ITenantAccessor tenants,
		LicenseState state,
		IOptionsMonitor<PaymentOptions> options,
		ILogger<PaymentService> log)
	{
		this.payments = store;
		this.gateway = gateway;
		this.tenants = tenants;
		this.state = state;
		this.options = options;
		this.log = log;
	}

	/// <summary>Whether this deployment sells subscriptions at all.</summary>
	public bool Enabled => this.options.CurrentValue.Problem(this.tenants.IsCloud) == null;

	public PaymentOverview GetOverview()
	{
		// Computed before the Enabled check so that even the disabled overview reports the
		// subscription the shop currently stands on.
		var current = this.CurrentBase(DateTime.UtcNow);

		if (!this.Enabled)
		{
			return new PaymentOverview(
				false,
				false,
				Array.Empty<string>(),
				new Dictionary<string, string>(),
				null,
				current,
				Array.Empty<PaymentOffer>(),
				Array.Empty<PaymentRecord>());
		}

		var now = DateTime.UtcNow;
		var opts = this.options.CurrentValue;
		// Each configured price becomes an offer carrying the RenewalTerms it would produce
		// against the current base, so the resulting dates are known before the shop pays.
		var offers = opts.Prices()
			.Select(p => new PaymentOffer(p.Plan, p.Months, p.Amount, RenewalTerms.For(current, p.Plan, p.Months, now)))
			.ToList();
		var stores = opts.Stores();

		return new PaymentOverview(
			true,
			opts.GatewayReady,
			stores,
			stores.ToDictionary(s => s, s => opts.StoreKey(s)),
			BlockedReason(current),
			current,
			offers,
			this.payments.List().Take(RecentCount).ToList());
	}

	/// <summary>Opens a gateway request and returns where to send the shop's browser.</summary>
	public async Task<string> StartAsync(
		string planCode,
		int months,
		string callbackUrl,
		int? userId,
		string? userName,
		string? relayBack = null,
		CancellationToken ct = default)
	{
		// Offer runs first, so disabled payments, a subscription that needs no renewal, or an
		// unknown plan or price fail before the gateway check and before any network call.
		var (plan, amount) = this.Offer(planCode, months);

		if (!this.options.CurrentValue.GatewayReady)
		{
			throw new DomainValidationException(NotEnabled);
		}

		var description = $"تمدید فروش\u200Cآرا، فروشگاه {this.tenants.CurrentId}، بسته\u200Cی {plan.Title}، {months} ماه";

		if (this.options.CurrentValue.Zarinpal.Sandbox)
		{
			this.log.LogWarning("[Payment] Payments:Zarinpal:Sandbox is on; shop {Tenant} renews without real money", this.tenants.CurrentId);
		}

		var relay = this.options.CurrentValue.Relay;

		// With a relay configured, the gateway returns to the relay instead of the given URL. The
		// callback becomes the relay followed by back/, then relayBack or else the tenant id, then
		// a slash. The browser is later sent to the relay with the escaped authority in the a
		// query value.
		if (relay != null)
		{
			callbackUrl = relay + "back/" + (relayBack ?? this.tenants.CurrentId) + "/";
		}

		var start = await this.gateway.RequestAsync(amount, callbackUrl, description, ct);

		if (!start.Ok)
		{
			this.log.LogWarning("[Payment] Gateway refused a payment request for shop {Tenant}: {Error}", this.tenants.CurrentId, start.Error);
			throw new DomainValidationException("درگاه پرداخت الان در دسترس نیست. چند دقیقه\u200Cی دیگر دوباره امتحان کنید.");
		}

		// The record is written only after the gateway accepts the request, and its Authority is
		// the key CompleteAsync later uses to find it.
		this.payments.Update(records =>
		{
			records.Add(new PaymentRecord
			{
				Id = NewId(),
				Plan = plan.Code,
				Months = months,
				AmountRial = amount,
				Authority = start.Authority!,
				CreatedUtc = DateTime.UtcNow,
				UserId = userId,
				UserName = userName,
			});

			return true;
		});

		return relay != null
			? relay + "?a=" + Uri.EscapeDataString(start.Authority!)
			: start.RedirectUrl!;
	}

	/// <summary>The gateway sends the shop back here; verifies the receipt and extends the subscription.</summary>
	public async Task<PaymentOutcome> CompleteAsync(string? authority, string? gatewayStatus, CancellationToken ct = default)
	{
		// Off cloud or without an authority nothing can be matched, so the result is unknown
		// rather than an error.
		if (!this.tenants.IsCloud || string.IsNullOrWhiteSpace(authority))
		{
			return new PaymentOutcome("unknown");
		}

		var found = this.payments.List().FirstOrDefault(r => r.Authority == authority);

		if (found == null)
		{
			return new PaymentOutcome("unknown");
		}

		// A record that has already left pending is reported as it stands, so a repeated callback
		// neither re-verifies nor extends the subscription twice.
		if (found.Status != "pending")
		{
			return new PaymentOutcome(found.Status, found);
		}

		// The gateway says the shop cancelled; there is nothing to verify.
		if (!string.Equals(gatewayStatus, "OK", StringComparison.OrdinalIgnoreCase))
		{
			return this.Finish(r => r.Authority == authority, r => r.Status = "cancelled");
		}

		// Verification uses the amount stored when the payment started, not anything taken from
		// the callback.
		var verify = await this.gateway.VerifyAsync(found.AmountRial, authority!, ct);

		if (!verify.Ok)
		{
			this.log.LogWarning("[Payment] Payment {PaymentId} of shop {Tenant} was not confirmed: {Error}", found.Id, this.tenants.CurrentId, verify.Error);
			return this.Finish(r => r.Authority == authority, r =>
			{
				r.Status = "failed";
				r.Problem = verify.Error;
			});
		}

		// Finish re-checks pending inside the store update, and Paid runs only if the record is
		// still pending there; the log below fires only when the returned record is paid.
		var done = this.Finish(r => r.Authority == authority, r => this.Paid(r, verify.RefId!, verify.CardPan, null));

		if (done.Payment is { Status: "paid" } paid)
		{
			this.log.LogInformation(
				"[Payment] Shop {Tenant} paid {Amount} Rial for {Plan} {Months} months, ref {RefId}, until {Until:O}",
				this.tenants.CurrentId,
				paid.AmountRial,
				paid.Plan,
				paid.Months,
				paid.RefId,
				paid.PaidUntilUtc);
		}

		return done;
	}

	/// <summary>Writes down a store purchase before the shop offers Google Play or Cafe Bazaar for it.</summary>
	public StorePurchaseStart StartStore(string storeName, string planCode, int months, int? userId, string? userName)
	{
		var (plan, amount) = this.Offer(planCode, months);

		if (!this.options.CurrentValue.Stores().Contains(storeName))
		{
			throw new DomainValidationException("خرید از این فروشگاه برنامه هنوز فعال نیست؛ برای تمدید با پشتیبانی تماس بگیرید.");
		}

		// The id goes back to the caller with the product id, and CompleteStore expects it back as
		// the receipt payload.
		var id = NewId();

		this.payments.Update(records =>
		{
			records.Add(new PaymentRecord
			{
				Id = id,
				Plan = plan.Code,
				Months = months,
				AmountRial = amount,
				Store = storeName,
				CreatedUtc = DateTime.UtcNow,
				UserId = userId,
				UserName = userName,
			});

			return true;
		});

		return new StorePurchaseStart(id, StoreBilling.ProductId(plan.Code, months));
	}

	/// <summary>Gives a receipt back by Android or Bazaar to the payment it belongs to.</summary>
	public PaymentOutcome CompleteStore(string storeName, string? purchaseData, string? signature)
	{
		if (!this.tenants.IsCloud || !StoreBilling.IsStore(storeName))
		{
			return new PaymentOutcome("unknown");
		}

		// A null receipt means the signature did not check against the store's key and raises an
		// error, while the later mismatches only return unknown.
		var receipt = StoreBilling.Verify(this.options.CurrentValue.StoreKey(storeName), purchaseData, signature);

		if (receipt == null)
		{
			this.log.LogWarning("[Payment] A {Store} purchase sent to shop {Tenant} has no valid signature", storeName, this.tenants.CurrentId);
			throw new DomainValidationException("رسید خرید معتبر نیست.");
		}

		var found = this.payments.List().FirstOrDefault(r => r.Id == receipt.Payload);
		// Checks run in order, and the first failure names the problem. The payload must point to
		// a payment of this store, the package and product must match the plan and months, and the
		// purchase state must be 0. The token must not belong to another record, and an already
		// paid record must carry this same token. A paid record resent with its own token passes,
		// and Finish then returns it unchanged.
		var mismatch = found == null || found.Store != storeName ? "no such payment"
			: receipt.PackageName != "ir.elsanix.app" ? $"package {receipt.PackageName}"
			: receipt.ProductId != StoreBilling.ProductId(found.Plan, found.Months) ? $"product {receipt.ProductId}"
			: receipt.PurchaseState != 0 ? $"purchase state {receipt.PurchaseState}"
			: this.payments.List().Any(r => r.PurchaseToken == receipt.PurchaseToken && r.Id != found.Id) ? "token used before"
			: found.Status == "paid" && found.PurchaseToken != receipt.PurchaseToken ? "paid with another purchase"
			: null;

		if (mismatch != null)
		{
			this.log.LogWarning("[Payment] {Store} purchase {Payload} sent to shop {Tenant} refused: {Problem}", storeName, receipt.Payload, this.tenants.CurrentId, mismatch);
			return new PaymentOutcome("unknown");
		}

		// The order id is preferred as RefId, falling back to the purchase token when the receipt
		// has none.
		var done = this.Finish(r => r.Id == found!.Id, r => this.Paid(r, receipt.OrderId ?? receipt.PurchaseToken, null, receipt.PurchaseToken));

		// found was read before Finish, so this log fires only when this call moved the record
		// from pending to paid, not on a resent receipt.
		if (done.Payment is { Status: "paid" } paid && found!.Status == "pending")
		{
			this.log.LogInformation(
				"[Payment] Shop {Tenant} bought {Plan} {Months} months in {Store}, order {RefId}, until {Until:O}",
				this.tenants.CurrentId,
				paid.Plan,
				paid.Months,
				storeName,
				paid.RefId,
				paid.PaidUntilUtc);
		}

		return done;
	}

	/// <summary>The plan and price of an order; refuses when payments are off, no renewal is needed or the offer is unknown.</summary>
	private (PlanDefinition Plan, long Amount) Offer(string planCode, int months)
	{
		if (!this.Enabled)
		{
			throw new DomainValidationException(NotEnabled);
		}

		// The base is checked again at order time, so a subscription without an expiry date cannot
		// be ordered even if the page offered it.
		var block = BlockedReason(this.CurrentBase(DateTime.UtcNow));

		if (block != null)
		{
			throw new DomainValidationException(block);
		}

		var plan = PlanCatalog.Find(planCode) ?? throw new DomainValidationException("این بسته وجود ندارد.");

		var amount = this.options.CurrentValue.PriceOf(plan.Code, months) ?? throw new DomainValidationException("برای این بسته و مدت قیمتی تعیین نشده است.");

		return (plan, amount);
	}

	private static string NewId()
	{
		var tehran = BusinessClock.ToLocal(DateTime.UtcNow);

		// Ids carry the business-local date as yyyyMMdd plus six uppercase hex digits from three
		// random bytes, giving about 16.7 million possible ids per day.
		return $"P-{tehran:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}";
	}

	private void Paid(PaymentRecord r, string refId, string? cardPan, string? purchaseToken)
	{
		var now = DateTime.UtcNow;
		var plan = PlanCatalog.Find(r.Plan)!;
		// Terms come from the base at completion time, not at start, so a payment stacks on
		// whatever earlier completed payments have already extended.
		var terms = RenewalTerms.For(this.CurrentBase(now), plan, r.Months, now);

		r.Status = "paid";
		r.RefId = refId;
		r.CardPan = cardPan;
		r.PurchaseToken = purchaseToken;
		r.PaidFromUtc = terms.FromUtc;
		r.PaidUntilUtc = terms.UntilUtc;
		// Feature and limit keys are stored as their int values.
		r.ExtraFeatures = terms.Extras.Select(f => (int)f).ToList();
		r.Limits = terms.Limits.ToDictionary(x => (int)x.Key, x => x.Value);
	}

	/// <summary>Applies a state change to a payment only while it is still pending.</summary>
	private PaymentOutcome Finish(Func<PaymentRecord, bool> which, Action<PaymentRecord> complete)
	{
		return this.payments.Update(records =>
		{
			var record = records.FirstOrDefault(which);

			if (record == null)
			{
				return new PaymentOutcome("unknown");
			}

			// Completed records are returned untouched, which makes repeated completions harmless
			// and lets callers read the existing status.
			if (record.Status == "pending")
			{
				complete(record);
				record.CompletedUtc = DateTime.UtcNow;
			}

			return new PaymentOutcome(record.Status, record);
		});
	}

	/// <summary>What a new order stacks on: the later of the running subscription and the last cloud payment, else the trial.</summary>
	private Subscription CurrentBase(DateTime nowUtc) =>
		RenewalTerms.Later(this.state.Snapshot.Subscription, this.tenants.IsCloud ? this.payments.Current : null)
			?? this.state.Clock?.Trial()
			?? Subscription.Trial(nowUtc, 7);

	/// <summary>
	/// Only a subscription with no expiry date that is not a trial blocks renewal; a trial or a
	/// dated subscription returns null.
	/// </summary>
	private static string? BlockedReason(Subscription current) =>
		current.IsTrial || current.ExpiresUtc != null
			? null
			: "اشتراک این فروشگاه تاریخ انقضا ندارد و تمدید لازم نیست.";
}
