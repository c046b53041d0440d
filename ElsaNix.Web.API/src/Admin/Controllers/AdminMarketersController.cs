/*
 * Serves the admin view and edits of marketers, customer referrals and the commission ledger. Each
 * listing request first rebuilds the sale list from paid cloud payments and paid or issued license
 * orders and passes it to the marketers store's Sync, then returns settings, summaries, referrals
 * and ledger entries with marketer names attached. The write endpoints go through Run, which wraps
 * the result and turns a domain validation failure into a 400. Because each audit Record call
 * comes after its store call, it is reached only when that call returns normally. Referral targets
 * are first resolved by Target against stored accounts, tenant ids and activations.
 */
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace ElsaNix.Web.API.Admin.Controllers;

/// <summary>Marketers, their referrals and commission ledger.</summary>
[Route("api/admin/marketers")]
public sealed class AdminMarketersController(PlatformMarketers marketers, PlatformData data, AdminOverview overview, AdminAudit audit) : AdminControllerBase(audit)
{
    private readonly PlatformMarketers marketers = marketers;
    private readonly PlatformData data = data;
    private readonly AdminOverview overview = overview;

    [HttpGet]
    public IActionResult Get()
    {
        var now = DateTime.UtcNow;
        // Sync runs on every listing request; the audit entry is written only when it reports at
        // least one new commission, so a read with nothing new leaves no audit trace.
        var sold = marketers.Sync(Sales(), now);
        if (sold > 0) Record("marketers.sync", null, true, $"{sold} new commission(s)");
        var byId = marketers.List().ToDictionary(x => x.Id);
        // Returns null for an id with no matching marketer, so such rows carry a null marketer
        // name.
        string? Name(string id) => byId.GetValueOrDefault(id)?.Name;
        return Ok(Wrap(new
        {
            settings = marketers.Settings(),
            marketers = marketers.Summaries(now),
            referrals = marketers.Referrals().OrderByDescending(r => r.AtUtc)
                .Select(r => new
                {
                    r.Kind,
                    r.Target,
                    show = r.Kind == "account" ? AccountId.Show(r.Target) : r.Target,
                    r.MarketerId,
                    marketer = Name(r.MarketerId),
                    r.AtUtc,
                    r.By
                }),
            entries = marketers.Entries().OrderByDescending(e => e.AtUtc).Take(5000)
                .Select(e => new
                {
                    e.Id,
                    e.MarketerId,
                    marketer = Name(e.MarketerId),
                    e.Kind,
                    e.AtUtc,
                    e.Customer,
                    e.What,
                    e.Channel,
                    e.Renewal,
                    e.GrossRial,
                    e.FeeRial,
                    e.NetRial,
                    e.Percent,
                    e.AmountRial,
                    e.Note,
                    e.By
                })
        }));
    }

    [HttpPost]
    public IActionResult Create([FromBody] MarketerInput input)
        => Run(() =>
        {
            // A null id asks Save to create; Update passes the route id to the same method.
            var saved = marketers.Save(null, input, DateTime.UtcNow);
            Record("marketer.create", saved.Code, true, $"{saved.Percent}%, renewals={saved.Renewals}");
            return saved;
        });

    [HttpPut("{id}")]
    public IActionResult Update(string id, [FromBody] MarketerInput input)
        => Run(() =>
        {
            var saved = marketers.Save(id, input, DateTime.UtcNow);
            Record("marketer.update", saved.Code, true, $"{saved.Percent}%, renewals={saved.Renewals}, active={saved.Active}");
            return saved;
        });

    [HttpPut("settings")]
    public IActionResult SaveSettings([FromBody] AdminMarketerSettingsRequest request)
        => Run(() =>
        {
            var saved = marketers.SaveSettings(request.DefaultPercent, request.FeePercent, request.PayoutDays);
            Record("marketers.settings", null, true, $"default {saved.DefaultPercent}%, fees {string.Join(", ", saved.FeePercent.Select(f => $"{f.Key}={f.Value}"))}, payout {saved.PayoutDays}d");
            return saved;
        });

    [HttpPost("referrals")]
    public IActionResult Assign([FromBody] AdminReferralRequest request)
        => Run(() =>
        {
            // A missing kind becomes an empty string, which Target rejects through its default
            // branch.
            var kind = request.Kind ?? "";
            var target = Target(kind, request.Target);
            // A blank or whitespace marketer id is passed as null and audited as "removed".
            var marketerId = string.IsNullOrWhiteSpace(request.MarketerId) ? null : request.MarketerId;
            marketers.Assign(kind, target, marketerId, Admin, DateTime.UtcNow);
            Record("marketer.assign", $"{kind}:{target}", true, marketerId ?? "removed");
            return true;
        });

    [HttpPost("{id}/entries")]
    public IActionResult AddEntry(string id, [FromBody] AdminCommissionEntryRequest request)
        => Run(() =>
        {
            var entry = marketers.AddEntry(id, request.Kind ?? "", request.AmountRial, request.Note, DateTime.UtcNow, Admin);
            // The audit action name is built from the stored entry's kind, e.g. kind "payout"
            // gives "marketer.payout".
            Record($"marketer.{entry.Kind}", id, true, $"{entry.AmountRial} rial {entry.Note}");
            return entry;
        });

    [HttpPost("entries/{id}/delete")]
    public IActionResult DeleteEntry(string id)
        => Run(() =>
        {
            // DeleteEntry hands back the removed entry, so the audit line can still name its
            // marketer, kind and amount.
            var removed = marketers.DeleteEntry(id);
            Record("marketer.entry.delete", removed.MarketerId, true, $"{removed.Kind} {removed.AmountRial} rial {removed.Note}");
            return true;
        });

    /// <summary>Normalizes the typed target: accounts by a registered address or a known mobile, shops by a valid tenant id, purchases by an activation id that exists.</summary>
    private string Target(string kind, string? typed)
    {
        // Digits are converted to Latin and whitespace trimmed before any lookup, so all branches
        // compare the same cleaned text.
        var target = EmailPlan.ToLatinDigits(typed ?? "").Trim();
        switch (kind)
        {
            case "account":
                // Text that parses as a mobile is turned into a mobile-based account id; anything
                // else is treated as an email address.
                var mobile = PlatformSales.Mobile(target);
                var id = mobile is not null ? AccountId.OfMobile(mobile) : EmailPlan.NormalizeAddress(target);
                // An account matches by primary email, linked email or the id of its verified
                // mobile.
                if (id is null || data.Accounts().All(a => a.Email != id && a.LinkedEmail != id && (a.VerifiedMobile is null || AccountId.OfMobile(a.VerifiedMobile) != id)))
                    throw new DomainValidationException("حسابی با این ایمیل یا موبایل در سایت پیدا نشد");
                // The returned value is always the account's primary Email, so a linked address or
                // a mobile resolves to the same stored target.
                return data.Accounts().First(a => a.Email == id || a.LinkedEmail == id || (a.VerifiedMobile is not null && AccountId.OfMobile(a.VerifiedMobile) == id)).Email;
            case "shop":
                // Shop ids are lowercased before validation, so "Ali-Market" is stored as
                // "ali-market".
                var shop = target.ToLowerInvariant();
                if (!TenantIds.IsValid(shop)) throw new DomainValidationException("شناسه‌ی فروشگاه درست نیست (همان بخش اول نشانی، مثل ali-market)");
                return shop;
            case "activation":
                // Activation ids are matched exactly after trimming, with no case change.
                if (data.Activations().All(a => a.Id != target)) throw new DomainValidationException("این کد فعال‌سازی پیدا نشد (شناسه‌ی آن در صفحه‌ی سایت پنل)");
                return target;
            default:
                throw new DomainValidationException("نوع مشتری درست نیست");
        }
    }

    /// <summary>The sales commissions are computed from: paid cloud payments and paid or issued license orders.</summary>
    private List<MarketerSale> Sales()
    {
        // Keeps only the newest "created" signup per shop; its email, referral and creation time
        // are attached to every paid payment of that shop.
        var signups = data.Signups().Where(s => s.Status == "created").GroupBy(s => s.Shop)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.CreatedUtc).First());
        var sales = new List<MarketerSale>();
        foreach (var p in overview.Payments(includeDeleted: true).Where(p => p.Status == "paid"))
        {
            var signup = signups.GetValueOrDefault(p.Shop);
            // The sale id combines shop and payment id, e.g. shop "ali-market" and payment "7"
            // give "cloud:ali-market:7". The store name falls back to "zarinpal", and the sale
            // time falls back from completion to creation.
            sales.Add(new MarketerSale("cloud:" + p.Shop + ":" + p.Id, "shop", "shop:" + p.Shop, p.Shop, signup?.Email, signup?.Ref, signup?.CreatedUtc, p.Store ?? "zarinpal", p.AmountRial, p.CompletedUtc ?? p.CreatedUtc, "فروشگاه ابری " + p.Shop + "، " + p.PlanTitle + " " + p.Months + " ماهه"));
        }
        foreach (var o in data.Orders().Where(o => o.Status is "paid" or "issued"))
        {
            // Target preference: activation id, then a non-empty server id, then the order id; an
            // order with no activation and an empty ServerId gets "order:" plus its own id.
            var target = o.ActivationId is not null ? "activation:" + o.ActivationId : o.ServerId.Length > 0 ? "server:" + o.ServerId : "order:" + o.Id;
            // If PlanCatalog has no entry for the plan, the raw plan value is used as the title.
            sales.Add(new MarketerSale("local:" + o.Id, "activation", target, o.ActivationId, o.Email, null, null, "zarinpal", o.AmountRial, o.PaidUtc ?? o.CreatedUtc, "نصب محلی " + o.Name + "، " + (PlanCatalog.Find(o.Plan)?.Title ?? o.Plan) + " " + o.Months + " ماهه"));
        }
        return sales;
    }

    private IActionResult Run(Func<object> work)
    {
        // Only DomainValidationException becomes a 400 problem; any other exception propagates out
        // of the action.
        try { return Ok(Wrap(work())); }
        catch (DomainValidationException ex) { return Problem(400, ex.Message); }
    }
}
