using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.API.Platform;

/// <summary>The Marketers plugin: ownership by a referral link or by a manual assignment,
/// manual credits and payouts — and commissions themselves, recorded from the paid invoices
/// every marketers view syncs, so the rows record the rate the sale was paid at. The books
/// are `commissions.json` in the data folder.</summary>
public sealed partial class PlatformMarketers
{
    private readonly PlatformData _d;

    public PlatformMarketers(PlatformData data) => _d = data;

    /// <summary>The plugin's rate and rules. Until they are saved, the defaults are returned
    /// instead of nothing.</summary>
    public MarketerSettings Settings() => _d.Marketers<MarketerSettings, MarketerSettings>(
        "marketer-settings.json",
        l => l.FirstOrDefault() ?? new MarketerSettings(), write: false);

    public MarketerSettings SaveSettings(decimal defaultPercent, Dictionary<string, decimal> fees, int payoutDays)
    {
        if (defaultPercent is < 0 or > 100) throw new DomainValidationException("درصد پورسانت بین ۰ تا ۱۰۰ است");
        if (payoutDays is < 1 or > 366) throw new DomainValidationException("فاصله‌ی تسویه ۱ تا ۳۶۶ روز است");

        var settings = new MarketerSettings { DefaultPercent = defaultPercent, PayoutDays = payoutDays };
        // A null fee map counts as empty. Settings are rebuilt from scratch, so a channel left out
        // here loses its previous fee.
        foreach (var (channel, fee) in fees ?? new())
        {
            if (!SaleChannel.All.Contains(channel)) throw new DomainValidationException("درگاه ناشناخته: " + channel);
            if (fee is < 0 or > 100) throw new DomainValidationException("کارمزد بین ۰ تا ۱۰۰ درصد است");
            settings.FeePercent[channel] = fee;
        }

        _d.Marketers<MarketerSettings, bool>(
            "marketer-settings.json",
            l =>
            {
                // One row: the reader only ever takes the first.
                l.Clear();
                l.Add(settings);
                return true;
            }, write: true);
        return settings;
    }

    public List<Marketer> List() => _d.Marketers<Marketer, List<Marketer>>("marketers.json", l => l, write: false);
    public List<Referral> Referrals() => _d.Marketers<Referral, List<Referral>>("referrals.json", l => l, write: false);
    public List<CommissionEntry> Entries() => _d.Marketers<CommissionEntry, List<CommissionEntry>>("commissions.json", l => l, write: false);

    public Marketer? ByCode(string? code)
    {
        var c = NormalizeCode(code);
        return c is null ? null : List().FirstOrDefault(m => m.Active && m.Code == c);
    }

    public static string? NormalizeCode(string? code)
    {
        // Persian or Arabic digits become Latin and case is dropped, so "ALI25" and "ali25" find
        // the same marketer. Blank input gives null, never an empty code.
        var c = EmailPlan.ToLatinDigits(code ?? "").Trim().ToLowerInvariant();
        return c.Length == 0 ? null : c;
    }

    /// <summary>Create (<paramref name="id"/> null) or edit a one. The code is the link the
    /// whole plugin turns on, so it must stay unique — checked against every row, not only
    /// the active ones, because a paused marketer's link reactivating later would otherwise
    /// find itself already taken by someone else.</summary>
    public Marketer Save(string? id, MarketerInput input, DateTime nowUtc)
    {
        // A missing code becomes the empty string, which the pattern rejects.
        var code = NormalizeCode(input.Code) ?? "";
        if (!CodePattern().IsMatch(code))
            throw new DomainValidationException("کد بازاریاب ۳ تا ۲۰ حرف کوچک انگلیسی و رقم است، با حرف شروع می‌شود (مثل ali25)");

        var name = input.Name?.Trim() ?? "";
        if (name.Length is < 2 or > 100)
            throw new DomainValidationException("نام بازاریاب را بنویسید (۲ تا ۱۰۰ حرف)");

        string? mobile = null;
        if (!string.IsNullOrWhiteSpace(input.Mobile))
            mobile = PlatformSales.Mobile(input.Mobile) ??
                throw new DomainValidationException("شماره‌ی موبایل درست نیست (مثل ۰۹۱۲۳۴۵۶۷۸۹)");

        var card = EmailPlan.ToLatinDigits(input.Card ?? "").Trim();
        if (card.Length > 40) throw new DomainValidationException("شماره‌ی کارت یا شبا بیش از اندازه بلند است");

        var note = input.Note?.Trim();
        if (note?.Length > MaxNote) throw new DomainValidationException("یادداشت بیش از اندازه بلند است");

        // An empty percent takes the master's current default rate.
        var percent = input.Percent ?? Settings().DefaultPercent;
        if (percent is < 0 or > 100) throw new DomainValidationException("درصد پورسانت بین ۰ تا ۱۰۰ است");

        return _d.Marketers<Marketer, Marketer>("marketers.json", list =>
        {
            // This runs inside the write, against every row the file holds. The row being edited
            // is excluded so it can keep its own code.
            if (list.Any(m => m.Code == code && m.Id != id))
                throw new DomainValidationException("این کد مال بازاریاب دیگری است");

            Marketer m;
            if (id is null)
                list.Add(m = new Marketer { Id = PlatformData.NewId(6), CreatedUtc = nowUtc });
            else
                m = list.FirstOrDefault(x => x.Id == id) ?? throw new DomainValidationException("این بازاریاب پیدا نشد");

            m.Code = code;
            m.Name = name;
            m.Mobile = mobile;
            m.Card = card.Length == 0 ? null : card;
            // Only sales recorded from now on use the new percent. Sale rows already in the book
            // keep the rate they were written with.
            m.Percent = percent;
            // This decides whether the marketer earns on a customer's later invoices. Sync skips
            // renewals when it is off.
            m.Renewals = input.Renewals;
            m.Active = input.Active;
            m.Note = string.IsNullOrEmpty(note) ? null : note;
            return m;
        }, write: true);
    }

    public const int MaxNote = 300;

    [GeneratedRegex("^[a-z][a-z0-9]{2,19}$")]
    private static partial Regex CodePattern();

    /// <summary>A first-touch referral, idempotent per (kind, target): a customer who already
    /// has a referral keeps it, whatever link they come back with later. False when the code
    /// points nowhere or the customer is already referred.</summary>
    public bool Refer(string kind, string target, string? code, string by, DateTime nowUtc)
    {
        var m = ByCode(code);
        if (m is null) return false;
        return _d.Marketers<Referral, bool>("referrals.json", list =>
        {
            // First touch wins. A later link for an already referred customer changes nothing.
            if (list.Any(r => r.Kind == kind && r.Target == target)) return false;
            list.Add(new() { Kind = kind, Target = target, MarketerId = m.Id, AtUtc = nowUtc, By = by });
            return true;
        }, write: true);
    }

    /// <summary>Assign a marketer by hand, or clear a wrong one (<paramref name="marketerId"/> null).
    /// The only role that skips the link on purpose — the master deciding, naming who takes the
    /// credit. <c>By</c> is recorded on the row.</summary>
    public void Assign(string kind, string target, string? marketerId, string by, DateTime nowUtc)
    {
        if (!ReferralKind.All.Contains(kind)) throw new DomainValidationException("نوع مشتری درست نیست");
        if (string.IsNullOrWhiteSpace(target)) throw new DomainValidationException("مشتری را مشخص کنید");
        if (marketerId is not null && List().All(m => m.Id != marketerId))
            throw new DomainValidationException("این بازاریاب پیدا نشد");

        _d.Marketers<Referral, bool>("referrals.json", list =>
        {
            // Any existing referral is replaced, so a manual assignment overrides a first-touch
            // one.
            list.RemoveAll(r => r.Kind == kind && r.Target == target);
            if (marketerId is not null) list.Add(new Referral
                { Kind = kind, Target = target, MarketerId = marketerId, AtUtc = nowUtc, By = by });
            return true;
        }, write: true);
    }

    /// <summary>Records the commissions the <paramref name="sales"/> deserve — each paid
    /// invoice once, at its gross and the channel's fee on it, automatically. Returns how
    /// many were new.
    ///
    /// A refund removes nothing: the money came in and the entry stands. Kept rows are
    /// skipped by key, before attribution, so a referral that has since moved or a marketer
    /// who has since been paused changes nothing that is already written.</summary>
    public int Sync(IEnumerable<MarketerSale> sales, DateTime nowUtc)
    {
        var all = sales.ToList();
        // An empty batch returns before any file is read or written.
        if (all.Count == 0) return 0;

        var marketers = List().ToDictionary(m => m.Id);
        // ToDictionary throws on a repeated code. Save keeps codes unique across all rows, paused
        // ones included.
        var byCode = marketers.Values.ToDictionary(m => m.Code);
        var referrals = Referrals();
        var settings = Settings();
        // Maps each customer to the key of its earliest sale in this batch. With two invoices for
        // one customer, only the earlier one counts as first; the other is a renewal.
        var firstOf = all.GroupBy(s => s.Customer).ToDictionary(g => g.Key, g => g.MinBy(s => s.AtUtc)!.Key);

        return _d.Marketers<CommissionEntry, int>("commissions.json", book =>
        {
            // Manual and payout rows have no key, so only sale rows take part in this dedupe.
            var kept = book.Where(e => e.Key is not null).Select(e => e.Key!).ToHashSet();
            var added = 0;
            foreach (var s in all.OrderBy(s => s.AtUtc))
            {
                if (kept.Contains(s.Key)) continue;
                var (m, attributedAtUtc) = Attribute(s, marketers, byCode, referrals);
                // A sale made before the referral or link time pays nobody, so a link recorded
                // later cannot claim an earlier sale. A link code without a time uses
                // DateTime.MinValue, which never excludes.
                if (m is null || !m.Active || s.AtUtc < attributedAtUtc) continue;

                var renewal = firstOf[s.Customer] != s.Key;
                if (renewal && !m.Renewals) continue;

                // Fee and commission round to whole rials, halves away from zero. For example,
                // gross 1,000,000 at a 2.5% fee gives fee 25,000 and net 975,000. At 10% the
                // commission is then 97,500.
                var fee = (long)Math.Round(s.GrossRial * settings.FeeOf(s.Channel) / 100m, MidpointRounding.AwayFromZero);
                var net = s.GrossRial - fee;
                book.Add(new()
                {
                    Id = PlatformData.NewId(6),
                    MarketerId = m.Id,
                    Kind = "sale",
                    AtUtc = s.AtUtc,
                    Key = s.Key,
                    Customer = s.Customer,
                    What = s.What,
                    Channel = s.Channel,
                    Renewal = renewal,
                    GrossRial = s.GrossRial,
                    FeeRial = fee,
                    NetRial = net,
                    Percent = m.Percent,
                    AmountRial = (long)Math.Round(net * m.Percent / 100m, MidpointRounding.AwayFromZero),
                    By = "auto",
                });
                // Adding the key here keeps a key repeated within the same batch from being
                // recorded twice.
                kept.Add(s.Key!);
                added++;
            }
            return added;
        }, write: true);
    }

    /// <summary>The referral on the sale's target, then the sale's own link code, then the
    /// account's referral. A referral found first wins even when its marketer has since been
    /// deleted; the sale then earns nobody a commission.</summary>
    private static (Marketer? By, DateTime At) Attribute(
        MarketerSale sale,
        Dictionary<string, Marketer> marketers,
        Dictionary<string, Marketer> byCode,
        List<Referral> referrals)
    {
        if (sale.Target is not null)
        {
            var referral = referrals.FirstOrDefault(r => r.Kind == sale.Kind && r.Target == sale.Target);
            if (referral is not null) return (marketers.GetValueOrDefault(referral.MarketerId), referral.AtUtc);
        }
        if (NormalizeCode(sale.RefCode) is { } code && byCode.TryGetValue(code, out var by))
            return (by, sale.RefUtc ?? DateTime.MinValue);
        if (sale.Account is not null)
        {
            var link = referrals.FirstOrDefault(r => r.Kind == "account" && r.Target == sale.Account);
            if (link is not null) return (marketers.GetValueOrDefault(link.MarketerId), link.AtUtc);
        }
        return (null, default);
    }

    /// <summary>A manual row the master typed — a credit or correction (either sign) or a
    /// payout (positive).</summary>
    public CommissionEntry AddEntry(string marketerId, string kind, long amountRial, string? note, DateTime atUtc, string by)
    {
        if (kind is not ("manual" or "payout"))
            throw new DomainValidationException("نوع ردیف درست نیست");
        if (List().All(m => m.Id != marketerId)) throw new DomainValidationException("این بازاریاب پیدا نشد");
        // Manual rows may take either sign but not zero. Payouts must be positive because
        // Summaries subtracts them.
        if (amountRial == 0 || kind == "payout" && amountRial < 0)
            throw new DomainValidationException("مبلغ را بنویسید");
        // Amounts are capped at 100,000,000,000 rials either way.
        if (Math.Abs(amountRial) > 100_000_000_000)
            throw new DomainValidationException("مبلغ بیش از اندازه است");

        note = note?.Trim();
        if (note?.Length > MaxNote) throw new DomainValidationException("یادداشت بیش از اندازه بلند است");
        if (kind == "manual" && string.IsNullOrEmpty(note))
            throw new DomainValidationException("برای ردیف دستی توضیح بنویسید (مثلاً نصب حضوری فلان فروشگاه)");

        var entry = new CommissionEntry
        {
            Id = PlatformData.NewId(6),
            MarketerId = marketerId,
            Kind = kind,
            AtUtc = atUtc,
            AmountRial = amountRial,
            Note = string.IsNullOrEmpty(note) ? null : note,
            By = by,
        };
        _d.Marketers<CommissionEntry, bool>("commissions.json", list =>
        {
            list.Add(entry);
            return true;
        }, write: true);
        return entry;
    }

    /// <summary>Manual and payout rows are removed outright. Sale rows never go — the way
    /// back for a sale is a negative manual row.</summary>
    public CommissionEntry DeleteEntry(string id) =>
        _d.Marketers<CommissionEntry, CommissionEntry>("commissions.json", list =>
        {
            var e = list.FirstOrDefault(x => x.Id == id) ?? throw new DomainValidationException("این ردیف پیدا نشد");
            if (e.Kind == "sale")
                throw new DomainValidationException("ردیف فروش حذف نمی‌شود؛ برای اصلاح، یک ردیف دستی منفی بزنید");
            list.Remove(e);
            return e;
        }, write: true);

    /// <summary>Per marketer: what is owed and what has been paid, the links, the sales, and
    /// whether a new payout is due — the balance is positive and the last settlement is
    /// at least the payout interval old. Active marketers first, then by balance.</summary>
    public List<MarketerSummary> Summaries(DateTime nowUtc)
    {
        var entries = Entries();
        var referrals = Referrals();
        var days = Settings().PayoutDays;
        return List().Select(m =>
        {
            var mine = entries.Where(e => e.MarketerId == m.Id).ToList();
            // Earned covers sale rows and manual rows together, so a negative manual correction
            // lowers it.
            var earned = mine.Where(e => e.Kind != "payout").Sum(e => e.AmountRial);
            var paid = mine.Where(e => e.Kind == "payout").Sum(e => e.AmountRial);
            var lastPaid = mine.Where(e => e.Kind == "payout").Select(e => (DateTime?)e.AtUtc).Max();
            var firstEarned = mine.Where(e => e.Kind != "payout").Select(e => (DateTime?)e.AtUtc).Min();
            // Counted from the last settlement; a marketer never settled is counted
            // from their first credited day.
            var anchor = lastPaid ?? firstEarned;
            // A payout is due when the balance is positive and the anchor is at least PayoutDays
            // old. With PayoutDays 30, a last payout 31 days ago and a balance of 50,000, it is
            // due. With no rows at all the anchor is null, so it is never due.
            var due = earned - paid > 0 && anchor is { } a && nowUtc - a >= TimeSpan.FromDays(days);
            return new MarketerSummary(
                m, earned, paid, earned - paid,
                referrals.Count(r => r.MarketerId == m.Id),
                mine.Count(e => e.Kind == "sale"),
                lastPaid,
                due);
        }).OrderByDescending(x => x.Marketer.Active).ThenByDescending(x => x.BalanceRial).ToList();
    }
}
