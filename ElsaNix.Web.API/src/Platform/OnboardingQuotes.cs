/*
 * Keeps the priced quotes attached to onboarding cases and moves each quote through issue,
 * acceptance, payment authority and confirmed payment, with a simulated payment as an alternative
 * path. Every operation runs inside a callback passed to _data.Onboarding and looks its case up by
 * id in that list. The service-state check in PrerequisiteProblem is repeated at each step, so a
 * quote that was valid when issued can still be refused later.
 */
using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.API.Platform;

public sealed record OnboardingQuoteLine(string Service,
    string Kind,
    string Description,
    string Terms,
    long AmountRial);

public sealed class OnboardingQuote
{
    public string Id { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? AcceptedUtc { get; set; }
    public List<OnboardingQuoteLine> Lines { get; set; } = new();
    public string? Authority { get; set; }
    public DateTime? PaidUtc { get; set; }
    public string? Reference { get; set; }
    public bool Superseded { get; set; }
    public bool Simulated { get; set; }
    public string? InvoiceNo { get; set; }
    /// <summary>
    /// Derived on every read from the current lines. For example, lines of 20000 and 50000 give
    /// 70000.
    /// </summary>
    public long AmountRial => Lines.Sum(line => line.AmountRial);
    public DateTime? AddOnUntilUtc { get; set; }
}

public sealed class OnboardingQuotes
{
    private readonly PlatformData _data;
    public OnboardingQuotes(PlatformData data) => _data = data;

    /// <summary>
    /// A quote is payable only when it is current, accepted and unpaid, and the case's services
    /// still pass the prerequisite check.
    /// </summary>
    public bool Payable(OnboardingCase item, OnboardingQuote quote)
        => quote is { Superseded: false, AcceptedUtc: not null, PaidUtc: null } &&
           Eligible(item, quote.Lines);

    public bool Simulate(string caseId, string id, bool success, DateTime now) =>
        _data.Onboarding(cases =>
        {
            var item = cases.SingleOrDefault(x => x.Id == caseId);
            var quote = item?.Quotes.SingleOrDefault(q => q.Id == id);
            // A quote that already has an authority is on the real payment path, so it cannot be
            // simulated.
            if (item == null || quote == null || quote.Authority != null) return false;
            // Repeat calls on an already simulated quote report success without changing anything.
            if (quote.Simulated) return true;
            if (!Payable(item, quote)) return false;
            // A simulated failure changes nothing and still returns true.
            if (!success) return true;
            quote.PaidUtc = now;
            quote.Simulated = true;
            quote.InvoiceNo = "TEST-ON-" + quote.Id;
            // A simulated subscription always runs one year from now and ignores any earlier
            // add-on period.
            if (quote.Lines.Any(line => line.Kind == "subscription"))
                quote.AddOnUntilUtc = now.AddYears(1);
            return true;
        });

    public OnboardingQuote? Issue(string caseId,
        List<OnboardingQuoteLine> lines,
        DateTime now) =>
        _data.Onboarding(cases =>
        {
            var item = cases.SingleOrDefault(x => x.Id == caseId);
            if (item == null) return null;
            // Accepts 1 to 12 lines. Each line needs a known kind, a non-blank description of up
            // to 300 characters, non-blank terms of up to 600 characters, and an amount from 15000
            // to 1000000000 rial. A quote may hold at most one subscription line.
            if (lines == null || lines.Count is < 1 or > 12 ||
                lines.Any(line => line == null ||
                                  line.Service == null ||
                                  line.Kind is not ("technical" or "result" or "subscription") ||
                                  string.IsNullOrWhiteSpace(line.Description) ||
                                  line.Description.Length > 300 ||
                                  string.IsNullOrWhiteSpace(line.Terms) ||
                                  line.Terms.Length > 600 ||
                                  line.AmountRial is < 15000 or > 1000000000) ||
                lines.Count(line => line.Kind == "subscription") > 1)
                throw new DomainValidationException("ردیف‌های پیش‌فاکتور را بررسی کنید.");
            var problem = PrerequisiteProblem(item, lines);
            if (problem != null) throw new DomainValidationException(problem);
            // Only the newest open quote is considered. Once it has an authority, a payment result
            // may still arrive, so it cannot be replaced.
            var pending = item.Quotes.LastOrDefault(quote =>
                !quote.Superseded && quote.PaidUtc == null);
            if (pending?.Authority != null)
                throw new DomainValidationException("نتیجهٔ پرداخت پیش‌فاکتور قبلی را بررسی کنید.");
            // Replacing an open quote marks it superseded, which takes it out of Accept and
            // AttachPayment.
            if (pending != null) pending.Superseded = true;
            var quote = new OnboardingQuote
            {
                Id = PlatformData.NewId(12), CreatedUtc = now, Lines = lines
            };
            item.Quotes.Add(quote);
            return quote;
        });

    public OnboardingQuote? Accept(string caseId, string id, DateTime now) =>
        _data.Onboarding(cases =>
        {
            var item = cases.SingleOrDefault(x => x.Id == caseId);
            var quote = item?.Quotes.SingleOrDefault(q => q.Id == id && !q.Superseded);
            if (item == null || quote == null) return null;
            var problem = PrerequisiteProblem(item, quote.Lines);
            if (problem != null) throw new DomainValidationException(problem);
            // The first acceptance time is kept, so accepting again returns the quote unchanged.
            quote.AcceptedUtc ??= now;
            return quote;
        });

    public OnboardingQuote? AttachPayment(string caseId, string id, string authority)
        => _data.Onboarding(cases =>
        {
            var item = cases.SingleOrDefault(x => x.Id == caseId);
            // Only accepted, unpaid, non-superseded quotes can take an authority.
            var quote = item?.Quotes.SingleOrDefault(q =>
                q.Id == id && !q.Superseded && q.AcceptedUtc != null && q.PaidUtc == null);
            if (item == null || quote == null) return null;
            var problem = PrerequisiteProblem(item, quote.Lines);
            if (problem != null) throw new DomainValidationException(problem);
            // The first authority stays. A later call with a different authority returns the quote
            // still holding the original one.
            quote.Authority ??= authority;
            return quote;
        });

    public void Confirm(string id, string authority, string reference, DateTime now) =>
        _data.Onboarding(cases =>
        {
            // The case is found through the quote id together with the authority that
            // AttachPayment stored.
            var item = cases.SingleOrDefault(x =>
                x.Quotes.Any(q => q.Id == id && q.Authority == authority));
            var quote = item?.Quotes.Single(q => q.Id == id);
            // An already paid quote returns false, so a repeated confirmation changes nothing.
            if (item == null || quote == null || quote.PaidUtc != null) return false;
            quote.Reference = reference;
            quote.InvoiceNo = "ON-" + quote.Id;
            quote.PaidUtc = now;
            // The add-on runs from the latest real add-on end when that is still in the future,
            // and from now otherwise, plus one year. Max skips null ends, and if every end is null
            // the comparison is false, so the period starts now. For example, an existing add-on
            // ending three months from now gives one ending fifteen months from now.
            if (quote.Lines.Any(line => line.Kind == "subscription") &&
                Eligible(item, quote.Lines))
                quote.AddOnUntilUtc =
                    (item.Quotes.Where(q => !q.Simulated)
                          .Max(q => q.AddOnUntilUtc) > now
                        ? item.Quotes.Where(q => !q.Simulated).Max(q => q.AddOnUntilUtc)!.Value
                        : now).AddYears(1);
            return true;
        });

    private static bool Eligible(OnboardingCase item,
        IReadOnlyList<OnboardingQuoteLine> lines) =>
        PrerequisiteProblem(item, lines) == null;

    private static string? PrerequisiteProblem(OnboardingCase item,
        IReadOnlyList<OnboardingQuoteLine> lines)
    {
        // Lines are checked in order and the first problem wins. Its label uses a 1-based row
        // number. An empty list yields null.
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var label = "ردیف " + (index + 1);
            if (!item.Services.TryGetValue(line.Service, out var state))
                return label + " · خدمت در پرونده پیدا نشد.";
            if (state.Deficiency != null || state.RequestDocument)
                return label + " · بررسی مدرک یا رفع نقص این خدمت در پنل مدیریت باز است.";
            // Technical lines are refused for self-performed services and need execution in the
            // reviewing or complete state. Every other kind needs complete.
            if (line.Kind == "technical")
            {
                if (state.Mode == "self")
                    return label + " · دستمزد فنی برای روش خودانجام قابل صدور نیست.";
                if (state.Execution is not ("reviewing" or "complete"))
                    return label + " · وضعیت اجرای خدمت را در پنل مدیریت بررسی و ثبت کنید.";
            }
            else if (state.Execution != "complete")
                return label + " · وضعیت اجرای خدمت باید در پنل مدیریت «تکمیل» باشد.";
            // A subscription also needs both the domain and enamad services complete, with no open
            // deficiency or document request.
            if (line.Kind == "subscription" &&
                !new[] { "domain", "enamad" }.All(service =>
                    item.Services.TryGetValue(service, out var other) &&
                    other.Execution == "complete" && other.Deficiency == null &&
                    !other.RequestDocument))
                return label + " · دامنه و اینماد باید در پنل مدیریت تکمیل شده باشند و بررسی مدرک یا رفع نقص باز نداشته باشند.";
        }
        return null;
    }
}
