namespace ElsaNix.Web.API.Platform;

using Microsoft.Extensions.Options;
using ElsaNix.Web.Domain.Exceptions;

/// <summary>
/// The message a shop owner writes to us, answered by the admin.
///
/// The bound keeps an open box from becoming someone's public bulletin board: one a minute, five a
/// user and twenty a shop a day, twenty shown.
/// </summary>
public sealed record SupportInput(string Topic, string Text, string? Phone, string? ShopName, string AppVersion, string Device);

public static class SupportTopic
{
    public const string Problem = "problem", Question = "question", Idea = "idea";
    public static readonly string[] All = [Problem, Question, Idea];

    /// <summary>
    /// An unknown topic is shown as its raw value.
    /// </summary>
    public static string Title(string topic) => topic switch
    {
        Problem => "گزارش مشکل",
        Question => "سؤال",
        Idea => "پیشنهاد",
        _ => topic,
    };
}

public static class SupportStatus
{
    public const string New = "new", Open = "open", Closed = "closed";
    public static readonly string[] All = [New, Open, Closed];
}

public sealed class SupportMessage
{
    public string Id { get; set; } = string.Empty;
    public string Shop { get; set; } = string.Empty;
    public string? ShopName { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Topic { get; set; } = SupportTopic.Problem;
    public string Text { get; set; } = string.Empty;
    public string? Phone { get; set; }
    /// <summary>What the user's own panel says it is, and what the server is - the number that says
    /// whether the user sees what we shipped or something stale.</summary>
    public string? AppVersion { get; set; }
    public string? ServerVersion { get; set; }
    public string? Device { get; set; }
    public string? Ip { get; set; }
    public DateTime CreatedUtc { get; set; }

    /// <summary>The admin's answer - a bubble the clerk sees under the thread.</summary>
    public string? Reply { get; set; }
    public DateTime? RepliedUtc { get; set; }
    public string? RepliedBy { get; set; }
    /// <summary>When the clerk opened the page that held this answer - what turns "answered" into "read".</summary>
    public DateTime? ReplySeenUtc { get; set; }

    public string Status { get; set; } = SupportStatus.New;
    public DateTime? ClosedUtc { get; set; }

    /// <summary>
    /// Set only for messages sent during onboarding. Null on everything a real clerk sends, so the
    /// shop's own list is unchanged.
    /// </summary>
    public string? OnboardingId { get; set; }
    /// <summary>Which service the onboarding chose.</summary>
    public string? OnboardingService { get; set; }
}

public sealed class PlatformSupport(PlatformData data, IOptionsMonitor<PlatformOptions> options)
{
    /// <summary>5 a user and 20 a shop in a day, one a minute - the same shape that keeps the bug box
    /// a box and not a billboard.</summary>
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(60);
    public const int MaxText = 2_000;
    public const int MinText = 5;
    public const int PerUserDay = 5, PerShopDay = 20;

    /// <summary>The panel shows the last 20 messages - enough to follow an exchange, not a history to page.</summary>
    public const int Shown = 20;

    public bool Ready => options.CurrentValue.Ready;

    /// <summary>
    /// An admin sees every message of the shop, others only their own. Onboarding messages never
    /// appear here. Newest first, at most 20.
    /// </summary>
    public List<SupportMessage> Of(string shop, int userId, bool admin) =>
        [.. data.Support()
            .Where(m => m.OnboardingId is null && m.Shop == shop && (admin || m.UserId == userId))
            .OrderByDescending(m => m.CreatedUtc).Take(Shown)];

    /// <summary>
    /// Checks and stores a message under the sender's shop, then lets the admin's inbox know by mail.
    /// </summary>
    public SupportMessage Send(string shop, int userId, string userName, SupportInput input, string? serverVersion, string? ip,
        DateTime nowUtc, string? onboardingId = null, string? onboardingService = null)
    {
        // A null topic becomes empty and is rejected. Case and surrounding spaces are ignored, so
        // " Idea " is accepted as "idea".
        var topic = (input.Topic ?? "").Trim().ToLowerInvariant();
        if (!SupportTopic.All.Contains(topic)) throw new DomainValidationException("موضوع پیام را انتخاب کنید");

        // One message, one idea - a wall of several is twice the reading and half the answer, and this
        // is what an admin scrolls on a phone between other things.
        var text = (input.Text ?? "").Replace("\r\n", "\n").Trim();
        // Lengths are counted after CRLF becomes LF and after trimming, so whitespace-only text
        // fails the minimum.
        if (text.Length < MinText) throw new DomainValidationException("متن پیام را بنویسید");
        if (text.Length > MaxText) throw new DomainValidationException($"متن پیام حداکثر {MaxText} حرف باشد");

        string? phone = null;
        if (!string.IsNullOrWhiteSpace(input.Phone))
        {
            // Digits turns any Unicode digit into its ASCII form and drops everything else, e.g.
            // "0912-345 6789" becomes "09123456789" (11 digits). If no digits are left, the empty
            // result fails the 8-digit minimum.
            phone = PlatformSales.Mobile(input.Phone) ?? Digits(input.Phone);
            if (phone is null || phone.Length < 8 || phone.Length > 15)
                throw new DomainValidationException("شماره‌ی تماس درست نیست");
        }

        var m = new SupportMessage
        {
            Id = PlatformData.NewId(8), Shop = shop,
            ShopName = Short(input.ShopName, 100), UserId = userId, UserName = Short(userName, 100) ?? "",
            Topic = topic, Text = text, Phone = phone,
            AppVersion = Short(input.AppVersion, 30), ServerVersion = Short(serverVersion, 30), Device = Short(input.Device, 60),
            Ip = ip, OnboardingId = onboardingId, OnboardingService = onboardingService, CreatedUtc = nowUtc,
        };

        // The limits are counted and the message added inside the same callback, against the same
        // list. On rejection nothing is added and the reason comes back instead of null.
        var refusal = data.Support(list =>
        {
            // The account actually signed in, not anything the input named, is what the limits count.
            var day = nowUtc - TimeSpan.FromDays(1);
            // Matched on the exact onboarding id, so a user's ordinary messages (id null) and each
            // onboarding run have separate per-user quotas.
            var fromUser = list.Where(x => x.Shop == shop && x.UserId == userId && x.OnboardingId == onboardingId).ToList();
            if (fromUser.Any(x => x.CreatedUtc > nowUtc - Gap)) return "یک دقیقه بعد دوباره بفرستید";
            // The shop limit counts all users but keeps two pools: ordinary messages, and all
            // onboarding messages together.
            if (fromUser.Count(x => x.CreatedUtc > day) >= PerUserDay ||
                list.Count(x => x.Shop == shop && x.CreatedUtc > day &&
                    ((x.OnboardingId is null) == (onboardingId is null))) >= PerShopDay)
                return "امروز پیام زیادی فرستاده‌اید؛ فردا دوباره بفرستید یا تماس بگیرید";

            list.Add(m);
            return null;
        });
        if (refusal is not null) throw new DomainValidationException(refusal);

        // Best effort - the admin opens the panel anyway; a failed mail must never lose the message itself.
        var inbox = options.CurrentValue.NotifyEmail;
        // Without a configured inbox no mail is queued. Onboarding notices leave out versions,
        // device and the text itself.
        if (inbox is { Length: > 0 })
            data.Enqueue(inbox.Trim(), PlatformEmails.Notice("پیام پشتیبانی تازه – " + (m.ShopName ?? shop),
                $"فروشگاه: {m.ShopName} ({shop})\nکاربر: {m.UserName}\nموضوع: {SupportTopic.Title(topic)}\n" +
                (phone != null ? "شماره‌ی تماس: " + phone + "\n" : "") +
                (onboardingId is null ? $"نسخه‌ی برنامه: {m.AppVersion} – سرور: {m.ServerVersion} – دستگاه: {m.Device}\n\n{text}\n\n" : "") +
                "جواب در پنل مدیریت ← پشتیبانی."));

        return m;
    }

    /// <summary>
    /// Opening the thread is what stops the "new answer" marker - and this only writes when something
    /// actually unseen is there, which is most checks.
    /// </summary>
    public void MarkSeen(string shop, int userId, DateTime nowUtc)
    {
        // A read-only check first, so the common case with nothing unseen writes nothing.
        var unseen = data.Support().Any(m => m.OnboardingId is null && m.Shop == shop && m.UserId == userId &&
            m.Reply is not null && m.ReplySeenUtc is null);
        if (!unseen) return;
        data.Support(list =>
        {
            // Only the caller's own answered messages are marked, never another clerk's.
            foreach (var m in list.Where(m => m.OnboardingId is null && m.Shop == shop && m.UserId == userId && m.Reply is not null && m.ReplySeenUtc is null))
                m.ReplySeenUtc = nowUtc;
            return true;
        });
    }

    /// <summary>Answering is the admin surface; replying marks a fresh message "open" so the inbox sorts
    /// into new / being answered without anyone having to move it by hand.</summary>
    public SupportMessage? Answer(string id, string? reply, string? status, string admin, DateTime nowUtc)
    {
        return data.Support(list =>
        {
            var m = list.FirstOrDefault(x => x.Id == id);
            // An unknown id yields null rather than an error.
            if (m is null) return null;

            var text = reply?.Trim();
            // A blank reply leaves the existing answer untouched, so a call can change only the
            // status.
            if (text is { Length: > 0 })
            {
                // Checked before CRLF becomes LF, so each line break counts as two characters
                // here.
                if (text.Length > MaxText) throw new DomainValidationException($"جواب حداکثر {MaxText} حرف باشد");
                m.Reply = text.Replace("\r\n", "\n");
                m.RepliedUtc = nowUtc;
                m.RepliedBy = admin;
                // A fresh answer is a new thing to open - the previous one having been read says nothing about this one.
                m.ReplySeenUtc = null;
                // Only New moves to Open. An explicit status below is applied afterwards and wins.
                if (m.Status == SupportStatus.New) m.Status = SupportStatus.Open;
            }
            if (status is not null)
            {
                // Exact, case-sensitive match against the three values.
                if (!SupportStatus.All.Contains(status)) throw new DomainValidationException("وضعیت درست نیست");
                m.Status = status;
                // Reopening to any other status clears the close time. Closing again stamps a new
                // one.
                m.ClosedUtc = status == SupportStatus.Closed ? nowUtc : null;
            }
            return m;
        });
    }

    private static string Digits(string text) => new([.. text
        .Select(c => char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c)
        .Where(char.IsAsciiDigit)]);

    /// <summary>
    /// Blank becomes null. Otherwise the trimmed text is cut to max characters, e.g. a
    /// 120-character shop name keeps its first 100.
    /// </summary>
    private static string? Short(string? text, int max) =>
        string.IsNullOrWhiteSpace(text) ? null : (text.Trim().Length <= max ? text.Trim() : text.Trim()[..max]);
}
