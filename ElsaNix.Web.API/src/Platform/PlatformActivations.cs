using System.Linq;
using System.Security.Cryptography;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Licensing.Sales;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.API.Platform
{
    /// <summary>
    /// The activation codes the sales site handles - «فعال‌سازی»: a code a client pastes into
    /// «🔑 لایسنس» on an install, and the installation fetches its licence file from the sales site.
    /// A code is bound to one computer at a time and may be moved between computers.
    /// </summary>
    /// <summary>What a fetch came to: the licence, still waiting for its signature, moved or turned off, or refused.</summary>
    public enum FetchResult { Ok, Pending, Stopped, Refused }

    public sealed class PlatformActivations(PlatformData data)
    {
        /// <summary>the email's codes, first first</summary>
        public List<LocalActivation> Of(string email) =>
            data.Activations().Where(a => a.Email == email).ToList();

        /// <summary>whether the email may still take the trial - one trial an email</summary>
        public bool CanTrial(string email) =>
            !data.Activations().Any(a => a.Email == email && (a.TrialEndsUtc != null || a.Plan == null));

        /// <summary>
        /// the email's next code: a trial (of a new installation) or an empty code waiting for a plan.
        /// One trial an email, checked under the data lock.
        /// </summary>
        public (LocalActivation Activation, string Code) Create(string email, string name, string mobile, bool trial, DateTime nowUtc)
        {
            var code = Activation.NewCode();
            var activation = new LocalActivation
            {
                Id = "a-" + PlatformData.NewId(6),
                Email = email,
                Name = name,
                Mobile = mobile,
                CodeHash = Activation.Hash(Activation.Normalize(code)!),
                SealedCode = PlatformData.Seal(code),
                CreatedUtc = nowUtc,
            };
            // The trial check and the insert run together under the data lock, so two parallel
            // requests for one email cannot both pass the check. The new code and its hash are
            // made before the lock and are thrown away if the check fails.
            var given = data.Activations(list =>
            {
                // one trial an email
                if (trial && list.Any(a => a.Email == email && (a.TrialEndsUtc != null || a.Plan == null)))
                    return false;
                list.Add(activation);
                return true;
            });
            if (!given) throw new PlatformProblem(400, "دوره‌ی آزمایشی این حساب قبلاً گرفته شده است؛ برای نصب تازه بسته بخرید");
            return (activation, code);
        }

        /// <summary>the code to show the customer (of an activation the sales site sealed itself)</summary>
        public static string CodeOf(LocalActivation a) => PlatformData.Unseal(a.SealedCode);

        /// <summary>
        /// «انتقال به کامپیوتر دیگر» - the code leaves its current computer (which must stop issuing the
        /// licence) and the computer is chosen on the next fetch, at most three times a year.
        /// </summary>
        public LocalActivation Transfer(string email, string id, DateTime nowUtc) => data.Activations(list =>
        {
            // Matching on both id and email turns another account's id into a 404.
            var a = list.FirstOrDefault(x => x.Id == id && x.Email == email)
                ?? throw new PlatformProblem(404, "این نصب در حساب شما نیست");
            if (a.Disabled) throw new PlatformProblem(400, "این کد غیرفعال است؛ با پشتیبانی تماس بگیرید");
            // An unbound code is refused here, so it uses up no transfer.
            if (a.ServerId == null) throw new PlatformProblem(400, "این کد هنوز روی هیچ کامپیوتری فعال نشده است؛ همان را روی کامپیوتر تازه بزنید");
            if (TransfersLeft(a, nowUtc) <= 0)
                throw new PlatformProblem(400, $"در یک سال فقط {LicenseIssuer.PersianNumber(3)} بار می‌شود کد را به کامپیوتر دیگری برد؛ برای مورد خاص با پشتیبانی تماس بگیرید");
            // The limit is checked before this move is recorded. Entries older than TransferWindow
            // are then pruned, so the list holds at most three.
            a.Transfers.Add(nowUtc);
            a.Transfers.RemoveAll(t => t < nowUtc - Activation.TransferWindow);
            // The computer is remembered so its next fetch gets Stopped ("moved") rather than
            // Refused.
            if (!a.PreviousServers.Contains(a.ServerId)) a.PreviousServers.Add(a.ServerId);
            // Clearing the licence as well leaves nothing cached for any computer until the next
            // bind and signing.
            a.ServerId = null;
            a.BoundUtc = null;
            a.License = null;
            a.LicenseServerId = null;
            a.LicenseIssuedUtc = null;
            return a;
        });

        /// <summary>how many more times this code may be moved in the current year</summary>
        public static int TransfersLeft(LocalActivation a, DateTime nowUtc) =>
            Math.Max(0, 3 - a.Transfers.Count(t => t > nowUtc - Activation.TransferWindow));

        /// <summary>
        /// One fetch from the installation: the licence file of <paramref name="code"/> if this machine
        /// may have it, an explanation otherwise. <paramref name="activate"/> when the person has clicked
        /// «فعال‌سازی»: the click binds an unbound code to this computer (and starts the trial of a code
        /// without a plan).
        /// </summary>
        public (FetchResult Result, string? License) Fetch(string? code, string? serverId, bool activate, string? ip, string? version, DateTime nowUtc)
        {
            var normalized = Activation.Normalize(code);
            if (normalized == null)
                return (FetchResult.Refused, "کد فعال‌سازی ۲۰ حرف و رقم است (مثل ABCDE-FGHJK-MNPQR-STVWX)؛ آن را از «حساب من» در سایت فروش‌آرا کپی کنید");
            // A malformed id is refused before the lock, so the id normalized below is always well
            // formed.
            if (ServerIdentity.Normalize(serverId).Length != 16)
                return (FetchResult.Refused, "شناسه‌ی سرور نامعتبر است");
            var hash = Activation.Hash(normalized);
            // the id the code is bound to is kept in the one form it always has
            var server = LicenseIssuer.NormalizeServerId(serverId)!;

            return data.Activations(list =>
            {
                // Only the hash is stored, so the code is found by its hash.
                var a = list.FirstOrDefault(x => x.CodeHash == hash);
                if (a == null) return (FetchResult.Refused, "این کد فعال‌سازی پیدا نشد. کد را دوباره از «حساب من» در سایت فروش‌آرا کپی کنید");
                if (a.Disabled) return (FetchResult.Stopped, "این کد فعال‌سازی غیرفعال شده است؛ با پشتیبانی فروش‌آرا تماس بگیرید");

                // the code is bound to no computer
                if (a.ServerId == null)
                {
                    // A fetch without the click never binds a code.
                    if (!activate)
                    {
                        // a computer the code was moved away from is told so
                        if (!a.PreviousServers.Any(s => ServerIdentity.SameId(s, server)))
                            return (FetchResult.Refused, "این کد هنوز روی این کامپیوتر فعال نشده است؛ آن را در صفحه‌ی لایسنس بزنید");
                        return (FetchResult.Stopped, "کد فعال‌سازی این سرور به کامپیوتر دیگری منتقل شد");
                    }
                    // a code without a plan starts its trial here - unless this computer has had a trial already
                    if (a.Plan == null && a.TrialEndsUtc == null)
                    {
                        // The trial limit is per computer, across all codes and emails.
                        if (list.Any(x => x.TrialServers.Any(s => ServerIdentity.SameId(s, server))))
                            return (FetchResult.Refused, "این کامپیوتر قبلاً دوره‌ی آزمایشی فروش‌آرا را گرفته است. برای ادامه، در «حساب من» برای همین کد بسته بخرید");
                        a.TrialEndsUtc = nowUtc + SubscriptionTerms.TrialLength;
                    }
                    // the computers a trial ran on are remembered
                    if (a.TrialEndsUtc.HasValue && !a.TrialServers.Any(s => ServerIdentity.SameId(s, server)))
                        a.TrialServers.Add(server);
                    a.ServerId = server;
                    a.BoundUtc = nowUtc;
                    // If the code comes back to a computer it left, that computer is taken off the
                    // "moved away" list.
                    a.PreviousServers.RemoveAll(s => ServerIdentity.SameId(s, server));
                }
                else if (!ServerIdentity.SameId(a.ServerId, server))
                {
                    // A computer the code left gets Stopped; any other computer gets Refused.
                    if (!a.PreviousServers.Any(s => ServerIdentity.SameId(s, server)))
                        return (FetchResult.Refused, "این کد روی کامپیوتر دیگری فعال است. اگر می‌خواهید روی این کامپیوتر کار کند، اول در «حساب من» در سایت فروش‌آرا «انتقال به کامپیوتر دیگر» را بزنید، بعد کد را دوباره اینجا بزنید");
                    return (FetchResult.Stopped, "کد فعال‌سازی این سرور به کامپیوتر دیگری منتقل شد");
                }

                a.LastFetchUtc = nowUtc;
                a.LastIp = ip;
                // A version longer than 30 characters is dropped, not cut short.
                a.LastVersion = version is { Length: <= 30 } ? version : null;

                // A stored licence is reused only if it was signed for this computer and is
                // younger than ResignAfter. Otherwise the fetch ends Pending.
                if (a.License != null && ServerIdentity.SameId(a.LicenseServerId, server)
                    && a.LicenseIssuedUtc > nowUtc - Activation.ResignAfter)
                    return (FetchResult.Ok, a.License);

                // waits to be signed (the work runs outside this lock); the client asks again later
                a.Wanted = true;
                return (FetchResult.Pending, (string?)null);
            });
        }

        /// <summary>every installation due for signing, signed by <paramref name="sign"/></summary>
        public int SignDue(Func<LicensePayload, string> sign, DateTime nowUtc) =>
            data.Activations(list =>
            {
                var left = 0;
                // The count returned is the number of licences signed in this pass. A failed
                // signing keeps Wanted and records Problem, so the code stays due for the next
                // pass. Exceptions of other types are not caught here.
                foreach (var a in list.Where(a => NeedsSigning(a, nowUtc)))
                {
                    try
                    {
                        var payload = Payload(a, nowUtc);
                        a.License = sign(payload);
                        // The licence remembers its computer, so after a rebind NeedsSigning sees
                        // a mismatch.
                        a.LicenseServerId = a.ServerId;
                        a.LicenseIssuedUtc = nowUtc;
                        a.Wanted = false;
                        a.Problem = null;
                        left++;
                    }
                    catch (Exception e) when (e is ToolException or System.Security.Cryptography.CryptographicException or InvalidOperationException)
                    {
                        a.Problem = e.Message;
                    }
                }
                return left;
            });

        /// <summary>any installation due for signing</summary>
        public bool AnyDue(DateTime nowUtc) => data.Activations().Any(a => NeedsSigning(a, nowUtc));

        /// <summary>
        /// A code is due when it is bound, enabled and has a plan or trial, and it lacks a licence,
        /// its licence is for another computer, or it is Wanted with a stale licence. A null
        /// LicenseIssuedUtc makes the "&gt;" false, so it counts as stale.
        /// </summary>
        private static bool NeedsSigning(LocalActivation a, DateTime nowUtc) => a.ServerId != null
            && !a.Disabled && (a.Plan != null || a.TrialEndsUtc != null)
            && (a.License == null || !ServerIdentity.SameId(a.LicenseServerId, a.ServerId)
                || (a.Wanted && !(a.LicenseIssuedUtc > nowUtc - Activation.ResignAfter)));

        /// <summary>
        /// The installation's licence: the paid plan and its expiry, or the trial and its end.
        /// </summary>
        public static LicensePayload Payload(LocalActivation a, DateTime nowUtc)
        {
            // A trial is issued as plan "Chain" and ends at TrialEndsUtc.
            var paid = a.Plan != null;
            return new LicensePayload
            {
                Version = 2,
                LicenseId = $"A-{BusinessClock.ToLocal(nowUtc):yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}",
                CustomerId = a.Id,
                CustomerName = a.Name,
                ServerId = a.ServerId!,
                Plan = paid ? a.Plan! : "Chain",
                IssuedUtc = nowUtc,
                StartsUtc = a.CreatedUtc,
                ExpiresUtc = paid ? a.ExpiresUtc : a.TrialEndsUtc,
                ActivationId = a.Id,
                OnlineUntilUtc = nowUtc.Add(Activation.OnlineLease),
                Trial = !paid,
            };
        }

        /// <summary>
        /// The paid order turns on the code's plan (a new code is made if the order has none): a renewal
        /// of the same plan begins the day after its last day, a purchase during a running trial the day
        /// after the trial's last day, otherwise today.
        /// </summary>
        public (LocalActivation Activation, string? NewCode) ApplyPaid(LicenseOrder order, DateTime nowUtc)
        {
            string? newCode = null;
            if (order.ActivationId == null)
            {
                // With trial false, Create never refuses. A missing email is stored as "".
                var created = Create(order.Email ?? "", order.Name, order.Mobile, false, nowUtc);
                order.ActivationId = created.Activation.Id;
                newCode = created.Code;
            }
            var today = BusinessClock.ToLocal(nowUtc).Date;
            var activation = data.Activations(list =>
            {
                var a = list.FirstOrDefault(x => x.Id == order.ActivationId)
                    ?? throw new ToolException("کد فعال‌سازی این سفارش پیدا نشد.");
                // ExpiresUtc is the exclusive end, so one tick earlier is the last day. If that
                // last day is D and D is today or later, the renewal starts on D+1.
                var anchor = today;
                // Case is ignored because a.Plan holds the plan's Code, which may differ in case
                // from the order's text.
                if (a.Plan != null && string.Equals(a.Plan, order.Plan, StringComparison.OrdinalIgnoreCase)
                    && a.ExpiresUtc is { } until
                    && BusinessClock.ToLocal(until.AddTicks(-1)).Date >= today)
                    anchor = BusinessClock.ToLocal(until.AddTicks(-1)).Date.AddDays(1);
                // a running trial: the paid subscription begins the day after its last day
                else if (a.Plan == null && a.TrialEndsUtc is { } trialEnd && trialEnd > nowUtc)
                    anchor = BusinessClock.ToLocal(trialEnd.AddTicks(-1)).Date.AddDays(1);

                var last = LicenseIssuer.ExpiryAfterMonths(anchor, order.Months);
                a.Plan = LicenseIssuer.Plan(order.Plan!).Code;
                // Stored as the start of the day after the last day, in UTC.
                a.ExpiresUtc = BusinessClock.ToUtc(last.AddDays(1));
                a.Mobile ??= order.Mobile;
                // With no licence, NeedsSigning picks the code up again.
                a.License = null; // signed anew on the next signing
                return a;
            });
            return (activation, newCode);
        }

        /// <summary>the licence's last day, in the shamsi form the licenses page shows</summary>
        public static string? LastDay(LocalActivation a)
        {
            var expires = a.Plan != null ? a.ExpiresUtc : a.TrialEndsUtc;
            // One tick is taken off the exclusive end, so a licence ending at local midnight shows
            // the previous day.
            return expires == null ? null : LicenseIssuer.PersianDay(BusinessClock.ToLocal(expires.Value.AddTicks(-1)).Date);
        }

        /// <summary>the licence's last day, in local time</summary>
        public static DateTime? LastDayLocal(LocalActivation a)
        {
            var expires = a.Plan != null ? a.ExpiresUtc : a.TrialEndsUtc;
            return expires == null ? null : BusinessClock.ToLocal(expires.Value.AddTicks(-1)).Date;
        }
    }
}
