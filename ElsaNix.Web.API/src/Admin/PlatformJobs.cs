using System.Security.Cryptography;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Entities;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Licensing.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Domain.Time;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Admin;

/// <summary>
/// The store's automatic side: creating the shops behind verified sign-ups and
/// finalising paid license orders, unattended.
///
/// It runs only while the platform is ready, because an unattended step that
/// nothing is set up for would only fail forever.
/// </summary>
public sealed partial class PlatformJobs(
    IServiceProvider services,
    PlatformData data,
    PlatformActivations activations,
    LicenseDesk desk,
    AdminOverview overview,
    AdminAudit audit,
    IEmailSender sender,
    ISmsSender sms,
    IOptionsMonitor<PlatformOptions> platform,
    IOptionsMonitor<TenancyOptions> tenancy,
    ILogger<PlatformJobs> log)
{
    /// <summary>How many days ahead each reminder goes out.</summary>
    public static readonly int[] ReminderDays = [7, 3, 1];

    /// <summary>A mail that still has not been sent after this many tries is
    /// moved aside — one wrong address must not be retried for ever, nor anyone's
    /// folder grow without limit.</summary>
    private const int MaxMailTries = 10;

    /// <summary>A text message is given up after this many tries.</summary>
    private const int MaxSmsTries = 5;

    /// <summary>How long a created shop keeps its first password behind the
    /// sign-up page.</summary>
    public static readonly TimeSpan LoginShownFor = TimeSpan.FromDays(3);

    // One shop is created at a time.
    private readonly SemaphoreSlim _signups = new(1, 1);

    private DateTime? _remindersDone;

    /// <summary>
    /// Starts at DateTime.MinValue, so the first pass always sweeps.
    /// </summary>
    private DateTime _documentsPurged;

    private PlatformOptions Options => platform.CurrentValue;

    private const string By = "platform";

    /// <summary>One pass. Every step is independent: a failure in one never keeps
    /// the others from running, and the next pass runs the whole lot again.</summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        if (!Options.Ready) return;
        await Step("sms", () => SendSmsAsync(ct));
        await Step("signups", () => CreateVerifiedAsync(ct));
        await Step("logins", () => ForgetLogins(DateTime.UtcNow));
        await Step("orders", () => IssuePaidAsync());
        await Step("activations", () => SignActivations(DateTime.UtcNow));
        await Step("reminders", () => RemindAsync(DateTime.UtcNow, ct));
        // Runs after the steps that queue mail, so orders and reminders queued in this pass go out
        // in the same pass.
        await Step("outbox", () => SendOutboxAsync(ct));
        await Step("onboarding-documents", () =>
        {
            var now = DateTime.UtcNow;
            // Once an hour is plenty for a weekly keep, and a sweep touches the
            // disk once per site.
            if (now - _documentsPurged < TimeSpan.FromHours(1)) return Task.CompletedTask;
            services.GetRequiredService<PlatformOnboarding>().Purge(now);
            // Set only after Purge returns, so a failed sweep is tried again on the next pass.
            _documentsPurged = now;
            return Task.CompletedTask;
        });
    }

    private async Task Step(string name, Func<Task> work)
    {
        // Cancellation is not caught, so it ends the whole pass and stops the steps that follow.
        try { await work(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "[Platform] Job {Job} failed", name);
        }
    }

    // ------------------------------------------------------------------
    // Sign-ups: verified ones become shops
    // ------------------------------------------------------------------

    private async Task CreateVerifiedAsync(CancellationToken ct)
    {
        foreach (var signup in data.Signups().Where(s => s.Status == "verified").ToList())
        {
            try { await CreateAsync(signup.Id, By, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Creating already recorded this sign-up's failure; one broken
                // sign-up must not keep the others from being created.
            }
        }
    }

    /// <summary>Creates the shop a verified sign-up asked for and records what
    /// happened — succeeded or failed, and why — under that sign-up.</summary>
    public async Task<CreatedTenant> CreateAsync(string signupId, string by, CancellationToken ct)
    {
        // Two creations at once would leave the shop created twice.
        await _signups.WaitAsync(ct);
        // Assigned inside the lock and used after it is released, for the log and audit.
        string shop, email, shopName;
        CreatedTenant created;
        try
        {
            // Re-read only once the lock is held: until then the other creation is
            // still the one writing this record.
            var signup = data.Signups().FirstOrDefault(x => x.Id == signupId)
                ?? throw new TenantProvisioningException("ثبت\u200Cنام پیدا نشد");
            // A sign-up already turned into a shop is never created again. A failed one may be
            // retried.
            if (signup.Status == "created")
                throw new TenantProvisioningException("این ثبت\u200Cنام قبلاً فرآوری شده است");
            shop = signup.Shop;
            (email, shopName) = (signup.Email, signup.ShopName);
            created = await ActivatorUtilities.CreateInstance<TenantProvisioner>(services).CreateAsync(new(
                shop, signup.ShopName, AdminUserName: signup.AdminUserName, PlatformSignupId: signup.Id), ct);
            var now = DateTime.UtcNow;
            Change(signupId, x =>
            {
                x.Status = "created";
                x.Problem = null;
                x.DoneUtc = now;
                x.DoneBy = by;
                // The way in, shown behind the sign-up page for a while.
                if (created.AdminUserName is not null && created.AdminPassword is not null)
                {
                    x.AdminUserName = created.AdminUserName;
                    // The password is kept sealed, and only until LoginUntilUtc. ForgetLogins then
                    // clears it.
                    x.SealedPassword = PlatformData.Seal(created.AdminPassword);
                    x.LoginUntilUtc = now + LoginShownFor;
                }
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only provisioning messages are kept on the sign-up. Any other error leaves Problem
            // empty.
            var problem = ex is TenantProvisioningException ? ex.Message : null;
            Change(signupId, x =>
            {
                // Once marked failed, the sign-up is no longer "verified", so the unattended pass
                // skips it. Only a call by hand retries it.
                x.Status = "failed";
                x.Problem = problem;
            });
            // Rethrown after recording. CreateVerifiedAsync swallows it so the remaining sign-ups
            // still run.
            throw;
        }
        finally { _signups.Release(); }
        log.LogInformation("[Platform] Shop {Shop} created from sign-up {Id}", shop, signupId);
        audit.Write(by, null, "signup.create", shop, true, null);
        // The owner hears that the shop is open: the way in by mail, a short text to a verified mobile.
        if (Options.EmailReady && created.AdminPassword is not null)
            data.Enqueue(email, PlatformEmails.ShopReady(shopName, created.Address,
                created.AdminUserName, created.AdminPassword, created.TrialEndsUtc));
        data.QueueShopReadySms(email, shop, Options.Sms, DateTime.UtcNow);
        return created;
    }

    private Task ForgetLogins(DateTime nowUtc)
    {
        // A null LoginUntilUtc counts as expired, because the lifted comparison is false. The
        // check first skips the write when there is nothing to clear.
        if (!data.Signups().Any(s => s.SealedPassword is not null && !(s.LoginUntilUtc > nowUtc))) return Task.CompletedTask;
        data.Signups<bool>(list =>
        {
            foreach (var signup in list.Where(s => s.SealedPassword is not null && !(s.LoginUntilUtc > nowUtc)))
            {
                signup.SealedPassword = null;
                signup.LoginUntilUtc = null;
            }
            return true;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rejects a sign-up by hand. Only one still waiting comes to that — a shop
    /// already made is removed from its tenants page, never by telling the
    /// sign-up that it was rejected.
    /// </summary>
    public void Reject(string signupId, string by)
    {
        var shop = data.Signups(list =>
        {
            var one = list.FirstOrDefault(x => x.Id == signupId);
            // Missing or already-created sign-ups are refused. Verified and failed ones can be
            // rejected.
            if (one is null || one.Status == "created")
                throw new TenantProvisioningException("این ثبت\u200Cنام رد نمی\u200Cشود");
            one.Status = "rejected";
            one.DoneUtc = DateTime.UtcNow;
            one.DoneBy = by;
            return one.Shop;
        });
        audit.Write(by, null, "signup.reject", shop, ok: true);
    }

    // ------------------------------------------------------------------
    // License orders: paid ones get their license and, by email, a link
    // ------------------------------------------------------------------

    private Task IssuePaidAsync()
    {
        // A failure is kept on the order and shown at the office: an order that a
        // retry each minute keeps failing for, nobody would ever hear why.
        foreach (var order in data.Orders().Where(o => o.Status == "paid").ToList())
        {
            // Only these three failures are swallowed here. Any other exception ends this pass of
            // orders and is logged by Step.
            try { Issue(order.Id, By); }
            catch (Exception ex) when (ex is ToolException or IOException or CryptographicException) { }
        }
        return Task.CompletedTask;
    }

    public LicenseOrder Issue(string orderId, string by)
    {
        var order = data.Orders().FirstOrDefault(o => o.Id == orderId)
            ?? throw new ToolException("سفارش پیدا نشد.");
        if (order.Status != "paid") throw new ToolException("فقط سفارش پرداخت\u200Cشده صادر می\u200Cشود.");

        // A trial code is answered by a signed answer, not by a file of licences.
        if (order.ForActivation) return IssueActivation(order, by);

        LicenseView view;
        try
        {
            var book = desk.Book();
            view = book.IssueBought(order.ServerId, order.Name, order.Email, order.Mobile, order.Plan, order.Months,
                "خرید آنلاین، سفارش " + order.Id + "، پیگیری " + order.RefId);
        }
        catch (Exception ex) when (ex is ToolException or IOException or CryptographicException)
        {
            var problem = ex is ToolException t ? t.Message : ex.GetType().Name;
            // The event is mailed on the transition only, not again on every
            // failed retry.
            var issueFailed = Change(order.Id, o =>
            {
                // Only a new or different problem counts as a change. The same failure repeating
                // each pass is audited and mailed once, while a different error is reported again.
                var changed = o.Problem != problem;
                o.Problem = problem;
                return changed;
            });
            if (issueFailed)
            {
                audit.Write(by, null, "order.issue", order.Id, ok: false, detail: problem);
                Notify("صدور لایسنس خریداری\u200Cشده ناموفق بود",
                    $"سفارش {order.Id}، سرور {order.ServerId}، پیگیری {order.RefId}\nخطا: {problem}\n" +
                    "بعد از رفع: پنل ← لایسنس\u200Cها ← سفارش\u200Cها ← «صدور».");
            }
            throw;
        }
        var (fileName, content) = desk.Book().LicenseFileOf(view.LicenseId);
        var done = Change(order.Id, o =>
        {
            o.Status = "issued";
            o.Problem = null;
            o.IssuedUtc = DateTime.UtcNow;
            o.LicenseId = view.LicenseId;
            o.LicenseFileName = fileName;
            o.LicenseContent = content;
            o.LastDay = view.LastDay;
            return o;
        });
        if (order.Email is not null)
            data.Enqueue(order.Email, PlatformEmails.LicenseReady(
                order.Name, view.PlanTitle, order.Months, view.LastDay,
                $"{Options.Site}/buy/?o={order.Id}&k={order.Key}"));
        audit.Write(by, null, "order.issue", order.Id, ok: true, detail: view.LicenseId);
        Notify($"لایسنس فروخته شد: {view.PlanTitle} {order.Months} ماهه",
            $"{order.Name}، سرور {order.ServerId}\nمبلغ {order.AmountRial:N0} ریال، پیگیری {order.RefId}\nلایسنس {view.LicenseId} تا {view.LastDay}");
        // Null when the order disappeared between issuing and recording.
        return done;
    }

    /// <summary>
    /// A paid order for a local install: the code takes the plan (a new code is made when the order
    /// had none) and is signed anew on the next activations pass; the buyer is mailed the code.
    /// </summary>
    private LicenseOrder IssueActivation(LicenseOrder order, string by)
    {
        var (activation, newCode) = activations.ApplyPaid(order, DateTime.UtcNow);
        var lastDay = PlatformActivations.LastDay(activation);
        var done = Change(order.Id, o =>
        {
            o.Status = "issued";
            o.Problem = null;
            o.IssuedUtc = DateTime.UtcNow;
            o.ActivationId = activation.Id;
            o.LastDay = lastDay;
            return o;
        });
        if (order.Email is not null)
            data.Enqueue(order.Email, PlatformEmails.InstallPaid(order.Name, PlanCatalog.Find(order.Plan)?.Title ?? order.Plan,
                order.Months, lastDay, newCode, Options.Site + "/account/"));
        audit.Write(by, null, "order.issue", order.Id, ok: true, detail: activation.Id);
        return done;
    }

    // ------------------------------------------------------------------
    // Trial activation: local installs ask this platform, not each other's
    // ------------------------------------------------------------------

    /// <summary>
    /// Signs every local activation that has fallen due.
    /// </summary>
    private Task SignActivations(DateTime nowUtc)
    {
        if (!activations.AnyDue(nowUtc)) return Task.CompletedTask;
        // With no key, a notice goes out once per process lifetime. The flag is never reset, even
        // after a key appears.
        var key = desk.Key;
        if (key is null)
        {
            if (!_noKeyReported)
            {
                _noKeyReported = true;
                Notify("کلید امضای آنلاین نیست", "نصب\u200Cهای محلی با کد فعال\u200Cسازی لایسنس نمی\u200Cگیرند. روی سرور: admin.ps1 license-key create");
            }
            return Task.CompletedTask;
        }
        var signed = activations.SignDue(key.Sign, nowUtc);
        if (signed > 0) log.LogInformation("[Platform] Signed {Count} activation license(s)", signed);
        return Task.CompletedTask;
    }

    /// <summary>Reads an order back and applies the change.</summary>
    private T? Change<T>(string id, Func<LicenseOrder, T> change) =>
        data.Orders(list =>
        {
            var order = list.FirstOrDefault(x => x.Id == id);
            return order is null ? default : change(order);
        });

    private void Change(string id, Action<SignupRecord> change) =>
        data.Signups<bool>(list =>
        {
            var record = list.FirstOrDefault(x => x.Id == id);
            if (record is not null) change(record);
            return true;
        });

    public sealed record Due(
        string Customer, string Name, string Email, string What,
        DateTime LastDayLocal, int DaysLeft, string Link, bool Cloud);

    // ------------------------------------------------------------------
    // What is running out — read again before any reminder, so that one
    // renewed a moment ago is never reminded about
    // ------------------------------------------------------------------

    private bool _noKeyReported;

    public async Task<IReadOnlyList<Due>> DueAsync(DateTime nowUtc, CancellationToken ct)
    {
        var today = BusinessClock.ToLocal(nowUtc).Date;
        var result = new List<Due>();
        // No contacts without a configured desk. The shop list is fetched only when a cloud
        // customer needs it.
        var contacts = desk.Configured ? desk.Book().Contacts() : [];
        var shops = contacts.Any(c => c.Customer.Cloud) ? await overview.ShopsAsync(ct) : [];
        foreach (var (customer, license) in contacts)
        {
            if (customer.Cloud)
            {
                // Shop ids are matched ignoring case.
                var shop = shops.FirstOrDefault(s => string.Equals(s.Id, customer.CloudShop, StringComparison.OrdinalIgnoreCase));
                // Disabled shops, shops without an expiry and shops already expired get no
                // reminder.
                if (shop is null || shop.Disabled || shop.ExpiresUtc is not { } until || until <= nowUtc) continue;
                // The tick is taken off so that a shop expiring exactly at local midnight has the
                // day before as its last day: ending at 00:00 on the 10th makes the 9th the last
                // day.
                var local = BusinessClock.ToLocal(until.AddTicks(-1));
                // Counted in whole local days: today the 3rd and last day the 10th gives 7.
                var left = (int)(local.Date - today).TotalDays;
                if (left > ReminderDays[0]) continue;
                result.Add(new(customer.Id, customer.Name, customer.Email,
                    shop.IsTrial ? "آزمایشی فروشگاه ابری" : "فروشگاه ابری",
                    local.Date, left, Options.Site + "/account/", true));
                continue;
            }
            // Only licenses with a known last day and 0 to 7 days left qualify.
            if (license is { LastDayIso: { } last, DaysLeft: >= 0 and var daysLeft }
                && daysLeft <= ReminderDays[0])
                result.Add(new(customer.Id, customer.Name, customer.Email, "لایسنس فروش\u200Cآرا",
                    last, daysLeft,
                    Options.Site + "/account/?server=" + Uri.EscapeDataString(license.ServerId), false));
        }
        // Local installs activated from this platform are reminded as well.
        foreach (var activation in data.Activations().Where(a => !a.Disabled && a.ServerId is not null))
        {
            if (PlatformActivations.LastDayLocal(activation) is not { } last) continue;
            var left = (int)(last - today).TotalDays;
            if (left < 0 || left > ReminderDays[0]) continue;
            result.Add(new(
                activation.Id,
                activation.Name,
                activation.Email,
                activation.Plan is null ? "آزمایشی نصب فروش\u200Cآرا" : "لایسنس فروش\u200Cآرا",
                last, left, Options.Site + "/account/", false));
        }
        // Soonest expiry first.
        return result.OrderBy(d => d.DaysLeft).ToList();
    }

    private async Task RemindAsync(DateTime nowUtc, CancellationToken ct)
    {
        var local = BusinessClock.ToLocal(nowUtc);
        var smsReminders = sms.Configured && !string.IsNullOrWhiteSpace(Options.Sms.ReminderTemplate);
        if (!Options.EmailReady && !smsReminders) return;
        // Runs once per local day, from ReminderHour on. The mark lives only in memory, so after a
        // restart the slot runs again that day; the stored keys keep anything from going out
        // twice.
        if (local.Hour < Options.ReminderHour || _remindersDone == local.Date) return;

        var sent = data.Reminders().Select(r => r.Key).ToHashSet();
        var customers = data.Accounts();
        foreach (var d in await DueAsync(nowUtc, ct))
        {
            // Picks the nearest reminder step at or above the days left. 5 days left gives 7, 2
            // gives 3, and 0 gives 1. DueAsync only returns 0 to 7 days left, so the set is never
            // empty.
            var step = ReminderDays.Where(t => d.DaysLeft <= t).Min();
            // The key holds the last day, so a renewal that moves the last day starts a new 7/3/1
            // series. The step keeps each reminder to once per series.
            var key = d.Customer + ":" + d.LastDayLocal.ToString("yyyy-MM-dd") + ":" + step;
            if (sent.Contains(key)) continue;
            // The contact may be matched through either its main or its linked email.
            var account = customers.FirstOrDefault(a => a.Email == d.Email || a.LinkedEmail == d.Email);
            // A known account is mailed at its contact address; otherwise the id is
            // used as the address unless it is a phone number.
            var address = account is not null
                ? account.ContactEmail
                : (AccountId.MobileOf(d.Email) is null ? d.Email : null);
            var when = PersianDate.Format(d.LastDayLocal, false);
            // On the last day itself (0 days left) the message says 1 day rather than 0.
            var left = Math.Max(d.DaysLeft, 1);
            var mailed = address is not null && Options.EmailReady;
            if (mailed)
                data.Enqueue(address, PlatformEmails.Reminder(d.Name, left, when, d.What, d.Link));
            // A verified number gets the same by text, through the provider's
            // approved template and within the daily cap.
            var texted = false;
            // The quota is taken only once a verified number exists, so customers without a number
            // never use up the daily cap.
            if (smsReminders && account?.VerifiedMobile is { } mobile &&
                data.TakeSmsQuota(Options.Sms.DailyLimit, nowUtc))
            {
                data.EnqueueSms(mobile, Options.Sms.ReminderTemplate.Trim(),
                    new Dictionary<string, string>
                    {
                        ["token"] = Math.Max(d.DaysLeft, 1).ToString(),
                        ["token2"] = when.Replace(" ", ""),
                        ["token10"] = d.What
                    },
                    nowUtc.AddDays(1));
                texted = true;
            }
            // Nothing is recorded when neither mail nor text went out, so a later day's slot can
            // still send that step.
            if (!mailed && !texted) continue;
            data.Reminders<bool>(list =>
            {
                list.Add(new ReminderRecord { Key = key, Customer = d.Customer, To = d.Email, Days = step, SentUtc = nowUtc });
                return true;
            });
        }
        // Marked by the local date, so the slot runs once per local day.
        _remindersDone = local.Date;
    }

    private async Task SendOutboxAsync(CancellationToken ct)
    {
        // No mail service, no address or no password: leave the mails where they
        // are; a mail that cannot be sent now must not be written off.
        var target = Options.Target();
        // A target with a user name needs a configured password. Without one the mails stay queued
        // untouched.
        if (target is null || (!sender.PasswordConfigured && target.UserName is not null)) return;

        foreach (var (path, mail) in data.Outbox().ToList())
        {
            try
            {
                await sender.SendAsync(target,
                    mail.To, new EmailMessage(mail.Subject, mail.Html, mail.Text), null, ct);
                // Deleted only after a successful send. A failure keeps the file for the next
                // pass.
                File.Delete(path);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                mail.Tries++;
                mail.Problem = ex.Message;
                if (mail.Tries >= MaxMailTries)
                {
                    var dead = Path.Combine(data.OutboxFolder, "failed");
                    Directory.CreateDirectory(dead);
                    // A mail with the same file name already in the failed folder is replaced.
                    File.Move(path, Path.Combine(dead, Path.GetFileName(path)), overwrite: true);
                    log.LogWarning("[Platform] An email gave up after {Tries} tries: {Error}", mail.Tries, ex.Message);
                    // This pass is done: a bad account or an expired password fails
                    // every mail the same way, and trying the rest now only fills the
                    // log with copies of one problem. They all go on the next pass.
                    return;
                }
                // Saved with the raised try count so the count survives to the next pass.
                data.Save(path, mail);
                return;
            }
        }
    }

    /// <summary>
    /// Sends the queued text messages. The wording is a template the provider
    /// has approved.
    /// </summary>
    private async Task SendSmsAsync(CancellationToken ct)
    {
        if (!sms.Configured) return;
        foreach (var (path, message) in data.SmsOutbox().ToList())
        {
            // Expired messages are dropped without being sent.
            if (message.ExpiresUtc < DateTime.UtcNow) // too late to be of use
            {
                File.Delete(path);
                continue;
            }
            try
            {
                await sms.SendAsync(message.To, message.Template, message.Tokens, ct);
                File.Delete(path);
                // Cleared on success, so the same status failing again later is reported again.
                _smsProblemReported = null; // a problem a person knows about may come back
            }
            catch (SmsProblem problem)
            {
                log.LogWarning("[Platform] An SMS failed: {Status} {Error}", problem.Status, problem.Message);
                // A wording the provider refused, or a mistyped number, stays refused
                // however many times it is asked — retrying would only add noise to
                // its record and nothing to anybody's inbox.
                if (problem.Permanent)
                {
                    File.Delete(path);
                    continue;
                }
                // After 5 transient failures the message is dropped. Until then it is saved with
                // its count.
                if (++message.Tries >= MaxSmsTries) File.Delete(path);
                else data.Save(path, message);
                // One warning about one problem says everything there is to say.
                if (_smsProblemReported != problem.Status)
                {
                    _smsProblemReported = problem.Status;
                    Notify("پیامک فرستاده نمی\u200Cشود", problem.Message +
                        "\nتا رفع این مشکل مشتری\u200Cها کد ورود پیامکی نمی\u200Cگیرند و باید با ایمیل وارد شوند.");
                }
                // The first transient failure ends the pass. Later messages wait untouched for the
                // next pass.
                return;
            }
        }
    }

    private int? _smsProblemReported;

    /// <summary>Text messages still waiting to be sent.</summary>
    public int SmsOutboxCount() => Options.Ready ? data.SmsOutbox().Count() : 0;

    public int OutboxCount() => Options.Ready ? data.Outbox().Count() : 0;

    private void Notify(string subject, string text)
    {
        // Notices go out only when an address is set and email is ready. Otherwise they are
        // dropped.
        if (!string.IsNullOrWhiteSpace(Options.NotifyEmail) && Options.EmailReady)
            data.Enqueue(Options.NotifyEmail.Trim(), PlatformEmails.Notice(subject, text));
    }
}
