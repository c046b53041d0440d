/*
 * Runs the customer account side of the platform site: one-time-code sign-in by SMS or email,
 * linking a second sign-in channel, and the account page with its cloud shops, local installs and
 * license orders. Code and LinkCode both pick a target through Target and hand it to SendCode;
 * Login and Link then redeem the code against the login id it returned. Every other endpoint reads
 * the token in the X-ElsaNix-Account header through Email() and answers 401 when it resolves to
 * nothing. Shop work runs inside the shop's tenant: the tenant is looked up, made ready, put in
 * use, and a fresh service scope resolves the shop's own payment or admin services.
 */
using System.Threading;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Application.Facades.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ElsaNix.Web.API.Platform
{
    /// <summary>
    /// The customer's own account: sign-in by a one-time code, and the account's shops, installs and licenses.
    /// </summary>
    [ApiController, AllowAnonymous, AlwaysAvailable]
    [Route("api/platform/account")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public sealed class CustomerAccountController(
        CustomerAccounts accounts, PlatformData data, PlatformSales sales,
        PlatformActivations activations, ITenantAccessor tenants,
        TenantInitializer initializer, IServiceProvider services,
        IOptionsMonitor<PlatformOptions> platform, PlatformMarketers marketers, ILogger<CustomerAccountController> log) : ControllerBase
    {
        /// <summary>
        /// Read through CurrentValue on every access, so changed platform options take effect on
        /// the next request without rebuilding the controller.
        /// </summary>
        private PlatformOptions Options => platform.CurrentValue;

        /// <summary>
        /// Null when the connection has no remote address; it is passed on as is to login, signup
        /// and install records.
        /// </summary>
        private string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();

        [HttpPost("code")]
        [EnableRateLimiting("PlatformSignup")]
        public IActionResult Code([FromBody] AccountCodeRequest request)
        {
            // Sign-in is closed when the platform is not ready, or when neither email nor SMS is
            // ready; with only one channel ready, Target later refuses the other one.
            if (!Options.Ready || !Options.EmailReady && !Options.SmsReady)
                return Problem(404, "ورود به حساب فعلاً بسته است؛ با پشتیبانی تماس بگیرید");
            // Checked before any target is validated, so a filled-in Website field costs no code,
            // quota or SMS.
            if (!string.IsNullOrEmpty(request.Website)) // honeypot
                return Problem(400, "درخواست نامعتبر است");
            // On failure Target returns null and sets problem, which is why problem is only
            // dereferenced on that path.
            var target = Target(request, out var problem);
            if (target is null) return problem!;
            // A fresh sign-in has no account to link to, and only this path forwards the referral
            // code.
            return SendCode(target, null, request.Ref);
        }

        /// <summary>
        /// Validates where a code goes — their phone or their email. Only one way is used: a code
        /// sent to a phone does not also go to the email.
        /// </summary>
        private string? Target(AccountCodeRequest request, out IActionResult? problem)
        {
            // Cleared first so every success path leaves problem null.
            problem = null;
            // A non-blank mobile wins even when an email is also sent; the email is then ignored
            // rather than used as a fallback.
            if (!string.IsNullOrWhiteSpace(request.Mobile))
            {
                if (!Options.SmsReady)
                    problem = Problem(404, "ورود با پیامک فعلاً بسته است؛ با ایمیل وارد شوید");
                else if (PlatformSales.Mobile(request.Mobile) is { } mobile)
                    return AccountId.OfMobile(mobile);
                else
                    problem = Problem(400, "شماره‌ی موبایل درست نیست (مثل ۰۹۱۲۳۴۵۶۷۸۹)");
                // Reached after either problem branch; the success branch has already returned the
                // mobile account id.
                return null;
            }
            // Email is only tried when no mobile was given.
            if (!Options.EmailReady)
                problem = Problem(404, "ورود با ایمیل فعلاً بسته است؛ با شماره‌ی موبایل وارد شوید");
            else if (EmailPlan.NormalizeAddress(request.Email) is { } email && AccountId.MobileOf(email) is null)
                return email;
            else
                problem = Problem(400, "ایمیل درست نیست");
            return null;
        }

        /// <summary>
        /// Starts a login and delivers its code. linkTo is the signed-in account when a second
        /// channel is being attached, and null for an ordinary sign-in. Returns the login id the
        /// client must send back with the code.
        /// </summary>
        private IActionResult SendCode(string target, string? linkTo, string? refCode = null)
        {
            var now = DateTime.UtcNow;
            // The channel comes from the shape of the target id: a phone account id gives SMS,
            // anything else gives email.
            var isMobile = AccountId.MobileOf(target) is not null;
            // Store reviewers sign in with a fixed code, so no SMS is sent to their number.
            var reviewCode = isMobile && linkTo is null ? Options.Sms.ReviewCodeFor(AccountId.MobileOf(target)) : null;
            // A referral is recorded only for plain sign-ins, and only when the code maps to a
            // known marketer; linking never carries one.
            var referrer = linkTo is null ? marketers.ByCode(refCode)?.Code : null;
            // A null result means accounts refused to start another login for this target, which
            // is answered with 429 and a message worded for the channel.
            var started = accounts.StartLogin(target, Ip, now, linkTo, reviewCode, referrer);
            if (started is null) return Problem(429, isMobile
                ? "برای این شماره همین حالا کد فرستاده شده یا تعداد کدها زیاد شده است؛ کمی بعد دوباره امتحان کنید"
                : "برای این ایمیل چند کد پشت سر هم فرستاده شد؛ یک ساعت دیگر دوباره امتحان کنید");
            // The login id is what the client sends back with the code to Login or Link.
            var (loginId, code) = started.Value;

            // Three ways out: email queues a mail with the code, a review number sends nothing,
            // and any other phone goes through the SMS quota first.
            if (!isMobile) data.Enqueue(target, PlatformEmails.LoginCode(code));
            else if (reviewCode is not null) log.LogInformation("[Platform] Store review number: no SMS sent");
            else
            {
                // The daily SMS counter is shared by all accounts. Once it is used up, the request
                // gets 503 and no SMS is queued.
                if (!data.TakeSmsQuota(Options.Sms.DailyLimit, now))
                {
                    log.LogWarning("[Platform] The daily SMS limit is used up");
                    return Problem(503, "ارسال پیامک امروز به سقف رسیده است؛ با ایمیل وارد شوید یا فردا دوباره امتحان کنید");
                }
                // The code goes as the token value of the configured template, and the queued SMS
                // expires at the same moment as the code, now plus CodeLifetime.
                data.EnqueueSms(AccountId.MobileOf(target)!, Options.Sms.CodeTemplate.Trim(),
                    new Dictionary<string, string> { ["token"] = code }, now + CustomerAccounts.CodeLifetime);
            }
            // Only the login id and the channel are logged, never the code or the target.
            log.LogInformation("[Platform] Account login code {LoginId} queued ({Channel})", loginId, isMobile ? "sms" : "email");
            // The target is passed through AccountId.Show before it is returned, so a phone
            // account id comes back in its display form.
            return Ok(new { id = loginId, email = AccountId.Show(target), channel = isMobile ? "sms" : "email" });
        }

        /// <summary>
        /// Attaches the other way in to the signed-in account — a phone to an email account or an email to a
        /// phone one. The code goes to the new way, and <see cref="Link"/> commits it; until then the account
        /// behaves exactly as before.
        /// </summary>
        [HttpPost("link/code")]
        [EnableRateLimiting("PlatformSignup")]
        public IActionResult LinkCode([FromBody] AccountCodeRequest request)
        {
            // Linking needs a signed-in account; its own id is mine.
            if (Email() is not string mine) return SignedOut();
            // Uses the same validation as sign-in, so a disabled channel or a malformed phone or
            // address fails here too.
            var target = Target(request, out var problem);
            if (target is null) return problem!;
            // Both ids are compared by kind. Linking has to add the other kind: a phone account
            // can only link an email and an email account can only link a phone; two of the same
            // kind are refused.
            if ((AccountId.MobileOf(target) is not null) == (AccountId.MobileOf(mine) is not null))
                return Problem(400, "این حساب با همین راه ساخته شده است");
            // Refused when the new email or phone already belongs to a separate account.
            if (accounts.IsTaken(target, mine))
                return Problem(400, "این نشانی یا شماره حساب جداگانه‌ای دارد و به این حساب وصل نمی‌شود؛ با پشتیبانی تماس بگیرید");
            // Passing mine as linkTo ties the code to this account and skips the review code and
            // the referral.
            return SendCode(target, mine);
        }

        /// <summary>
        /// Commits a code sent by <see cref="LinkCode"/>. Until it lands nothing changes; once it does,
        /// both ways reach the same account.
        /// </summary>
        [HttpPost("link")]
        [EnableRateLimiting("PlatformSignup")]
        public IActionResult Link([FromBody] AccountLoginRequest request)
        {
            // The code is only accepted while the same account is still signed in.
            if (Email() is not string mine) return SignedOut();
            // Every result other than Ok, Wrong and Taken is answered as an expired or overused
            // code.
            return accounts.Link(request.Id, request.Code, mine, DateTime.UtcNow) switch
            {
                CustomerAccounts.LoginResult.Ok => NoContent(),
                CustomerAccounts.LoginResult.Wrong => Problem(400, "کد درست نیست"),
                CustomerAccounts.LoginResult.Taken => Problem(400, "این نشانی یا شماره حساب جداگانه‌ای دارد و به این حساب وصل نمی‌شود؛ با پشتیبانی تماس بگیرید"),
                _ => Problem(400, "کد منقضی شد یا چند بار اشتباه زده شد؛ کد تازه بگیرید")
            };
        }

        /// <summary>
        /// Redeems a code from Code: a correct code returns a session token plus the display form
        /// of the account id, and any referral from the login is credited.
        /// </summary>
        [HttpPost("login")]
        [EnableRateLimiting("PlatformSignup")]
        public IActionResult Login([FromBody] AccountLoginRequest request)
        {
            // One timestamp is used for both the code check and the referral, so both record the
            // same moment.
            var now = DateTime.UtcNow;
            // The referral stored with the pending login is read before the code is checked and is
            // used only if the login succeeds.
            var referrer = data.Logins().FirstOrDefault(l => l.Id == request.Id)?.Ref;
            // email is only used on the Ok path, which is why it is dereferenced with ! there and
            // nowhere else.
            var (result, token, email) = accounts.Login(request.Id, request.Code, Ip, now);
            // Refer returns whether the referral was recorded, and only that case is logged.
            if (result == CustomerAccounts.LoginResult.Ok && referrer is not null
                && marketers.Refer("account", email!, referrer, "site", now))
                log.LogInformation("[Platform] Account referred by marketer code {Code}", referrer);
            return result switch
            {
                CustomerAccounts.LoginResult.Ok => Ok(new { token, email = AccountId.Show(email!) }),
                CustomerAccounts.LoginResult.Wrong => Problem(400, "کد درست نیست"),
                _ => Problem(400, "کد منقضی شد یا چند بار اشتباه زده شد؛ کد تازه بگیرید")
            };
        }

        /// <summary>
        /// Ends the session named by the header token; it answers 204 even when the header is
        /// missing.
        /// </summary>
        [HttpPost("logout")]
        public IActionResult Logout()
        {
            // The token is passed as read, null included.
            accounts.Logout(Token);
            return NoContent();
        }

        /// <summary>
        /// The whole account page: the account's shops with their recent payments, its local installs
        /// and its license orders.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Overview(CancellationToken ct)
        {
            // The id may be an email or a phone account id; it keys signups, activations and
            // orders below.
            if (Email() is not string email) return SignedOut();
            // May be null; every account field read further down uses ?. and stays empty in that
            // case.
            var account = accounts.Find(email);

            // Newest first; requests still waiting for their code are left out, rejected ones below.
            var signups = data.Signups().OrderByDescending(s => s.CreatedUtc).Where(s => s.Email == email && s.Status != "code").ToList();
            var shops = new List<object>();
            // Rejected signups are skipped here, so they never reach the shops list.
            foreach (var s in signups.Where(s => s.Status != "rejected"))
            {
                // A shop that is not created yet shows only what was asked for.
                if (s.Status != "created") { shops.Add(new { s.Shop, name = s.ShopName, address = sales.Address(s.Shop), s.Status }); continue; }
                // A created shop whose tenant settings are gone is left out entirely.
                var store = tenants.Settings(s.Shop);
                if (store is null) continue;
                // A disabled shop is listed without any payment lookup.
                if (store.Disabled) { shops.Add(new { s.Shop, name = s.ShopName, address = sales.Address(s.Shop), status = "disabled" }); continue; }

                // Null when the tenant cannot be found or made ready, as ShopOverviewAsync
                // returns; the fields below then fall back to nulls.
                PaymentOverviewDto? overview = await ShopOverviewAsync(s.Shop);
                var current = overview?.Current;
                // One tick is subtracted so an expiry that lands exactly on local midnight counts
                // the day before as the last paid day. daysLeft then counts days to that date: 0
                // means today is the last day and a negative number means it has already passed.
                DateTime? until = current?.ExpiresUtc is { } e ? BusinessClock.ToLocal(e.AddTicks(-1)).Date : null;
                shops.Add(new
                {
                    s.Shop, name = s.ShopName, address = sales.Address(s.Shop),
                    status = overview is null ? "unavailable" : s.Status,    // a shop that cannot be reached still shows, without its payment state
                    login = s.Login(DateTime.UtcNow),
                    plan = current?.Plan, planTitle = current?.PlanTitle, isTrial = current?.IsTrial ?? false,
                    expiresUtc = current?.ExpiresUtc,
                    lastDay = until is { } u ? PersianDate.Format(u, false) : null,
                    daysLeft = until is { } d ? (int)(d - BusinessClock.Today).TotalDays : (int?)null,
                    canPay = overview is { Enabled: true, Gateway: true, Blocked: null },
                    blocked = overview?.Blocked,
                    offers = overview?.Enabled == true ? overview.Offers.Select(o => new
                    {
                        o.Plan, o.PlanTitle, o.Months, o.AmountRial, o.KeepsCurrent,
                        from = PersianDate.FromUtc(o.FromUtc, false),
                        until = PersianDate.FromUtc(o.UntilUtc.AddTicks(-1), false)
                    }) : null,
                    payments = overview?.Payments.Where(p => p.Status == "paid").Take(5).Select(p => new { p.PlanTitle, p.Months, p.AmountRial, p.RefId, day = p.CompletedUtc is { } pu ? PersianDate.FromUtc(pu, false) : null })
                });
            }

            // Taken once here, so every install's transfer count is worked out against the same
            // instant.
            var now = DateTime.UtcNow;
            var today = BusinessClock.Today;
            // The order list is read once and then filtered twice: per install, and for the
            // account's own license orders.
            var orderList = data.Orders();

            // The account's local installs, each with the paid or issued orders filed under it.
            var installs = activations.Of(email).OrderByDescending(a => a.CreatedUtc).Select(a => (object)new
            {
                // Status goes by priority: disabled first, then waiting while no server has
                // claimed the code, and otherwise active.
                id = a.Id, name = a.Name, code = PlatformActivations.CodeOf(a),
                status = a.Disabled ? "disabled" : a.ServerId is null ? "waiting" : "active",
                serverId = a.ServerId,
                plan = a.Plan, planTitle = a.Plan is null ? null : PlanCatalog.Find(a.Plan)?.Title ?? a.Plan,
                isTrial = a.Plan is null,
                trialStarted = a.TrialEndsUtc is not null,
                lastDay = PlatformActivations.LastDayLocal(a) is { } last ? PersianDate.Format(last, false) : null,
                daysLeft = PlatformActivations.LastDayLocal(a) is { } left ? (int)(left - today).TotalDays : (int?)null,
                lastFetch = a.LastFetchUtc is { } seen ? PersianDate.FromUtc(seen, true) : null,
                transfersLeft = PlatformActivations.TransfersLeft(a, now),
                payments = orderList.Where(o => o.ActivationId == a.Id && o.Status is "paid" or "issued").OrderByDescending(o => o.CreatedUtc).Take(5).Select(o => new
                {
                    planTitle = PlanCatalog.Find(o.Plan)?.Title ?? o.Plan, months = o.Months, amountRial = o.AmountRial,
                    refId = o.RefId,
                    day = PersianDate.FromUtc(o.PaidUtc ?? o.CreatedUtc, false),
                    pending = o.Status == "paid"
                })
            }).ToList();
            // True when a paid order for a new computer has no activation yet, so the page can
            // show that an install is still on its way.
            var headless = orderList.Any(o => o.Email == email && o.NewActivation && o.ActivationId is null && o.Status == "paid");
            // Account-level license orders only: orders tied to an activation, and pending or
            // cancelled ones, are left out.
            var licenseOrders = orderList.Where(o => o.Email == email && !o.ForActivation && o.Status is not ("pending" or "cancelled")).OrderByDescending(o => o.CreatedUtc);

            return Ok(new
            {
                email = AccountId.Show(email),
                // The mobile shown falls back to the verified one.
                name = account?.Name, mobile = account?.Mobile ?? account?.VerifiedMobile,
                loginEmail = account?.ContactEmail, loginMobile = account?.VerifiedMobile,
                mobileOnly = AccountId.MobileOf(email) is not null, smsLogin = Options.SmsReady,
                emailLogin = Options.EmailReady, signup = sales.SignupOpen, licenseSales = sales.LicenseSalesOpen,
                shops, licenses = licenseOrders.Select(o => new
                {
                    id = o.Id, key = o.Key, status = o.Status, serverId = o.ServerId, name = o.Name,
                    plan = o.Plan, planTitle = PlanCatalog.Find(o.Plan)?.Title ?? o.Plan,
                    months = o.Months, amountRial = o.AmountRial, refId = o.RefId,
                    day = PersianDate.FromUtc(o.CreatedUtc, false), lastDay = o.LastDay
                }), installs,
                installPending = headless,
                canTrial = activations.CanTrial(email)
            });
        }

        /// <summary>
        /// Asks for a new shop under the signed-in account; with FirstOnly set, only while it has none yet.
        /// </summary>
        [HttpPost("shop")]
        [EnableRateLimiting("PlatformSignup")]
        public IActionResult NewShop([FromBody] AccountShopRequest request)
        {
            // With FirstOnly set, the shop is refused as soon as HasShop finds one already
            // requested or still existing.
            if (Email() is not string email) return SignedOut();
            if (request.FirstOnly && HasShop(email))
                return Problem(409, "شما قبلاً فروشگاه ابری دارید؛ به همان فروشگاه وصل شوید");
            try
            {
                // The signup is filed straight as verified under the signed-in account. Input
                // errors come back as PlatformProblem and are turned into their own status below.
                var record = sales.AddSignup(request.Shop, request.ShopName, request.Mobile, email,
                    "verified", Ip, null, TimeSpan.Zero, request.Ref);
                // A referral is credited only when the stored record kept a referral code.
                if (record.Ref is not null) marketers.Refer("account", email, record.Ref, "shop", DateTime.UtcNow);
                // The name and mobile the record ended up with are remembered on the account to
                // fill in the next form.
                accounts.Remember(email, record.ShopName, record.Mobile);
                return Ok(new { record.Shop, record.Status });
            }
            catch (PlatformProblem problem)
            {
                // The status and message come from the exception, so each refusal keeps the code
                // its thrower chose.
                return Problem(problem.Status, problem.Message);
            }
        }

        /// <summary>
        /// Stops carrying the shop's admin login on the account page: the stored password and its expiry are dropped.
        /// </summary>
        [HttpPost("shop/login/hide")]
        public IActionResult HideLogin([FromBody] AccountShopPayRequest request)
        {
            // Only the signed-in owner can hide the login.
            if (Email() is not string email) return SignedOut();
            // Trimmed and lower-cased so it matches stored shop ids; a missing value becomes empty
            // and matches nothing.
            var shop = request.Shop?.Trim().ToLowerInvariant() ?? "";
            // This overload of Signups takes an edit over the list; the edit's bool result says
            // whether a matching shop was found.
            var hidden = data.Signups(list =>
            {
                // Only created shops of this account count; other statuses have no admin login to
                // hide.
                var signup = list.FirstOrDefault(x => x.Email == email && x.Shop == shop && x.Status == "created");
                if (signup is null) return false;
                signup.SealedPassword = null;
                signup.LoginUntilUtc = null;
                return true;
            });
            return hidden ? NoContent() : Problem(404, "این فروشگاه در حساب شما نیست");
        }

        /// <summary>
        /// Gives the shop's admin a new password and returns it to the account owner.
        /// </summary>
        [HttpPost("shop/reset-admin")]
        [EnableRateLimiting("PlatformSignup")]
        public async Task<IActionResult> ResetShopAdmin([FromBody] AccountShopPayRequest request, CancellationToken ct)
        {
            // Resetting needs a signed-in account that owns the shop.
            if (Email() is not string email) return SignedOut();
            // Normalized the same way as in HideLogin.
            var shop = request.Shop?.Trim().ToLowerInvariant() ?? "";
            // Read as it stands now, before anything is changed; its Id is used later to find the
            // row again inside the edit.
            var signup = data.Signups().FirstOrDefault(s => s.Email == email && s.Shop == shop && s.Status == "created");
            // The shop must be a created signup of this account and must still have a tenant.
            if (signup is null || tenants.Find(shop) is not { } tenant)
                return Problem(404, "این فروشگاه در حساب شما نیست یا غیرفعال است");

            // A tenant that cannot be made ready gets 503 before any password is made.
            if (!await initializer.EnsureReadyAsync(tenant))
                return Problem(503, "فروشگاه الان در دسترس نیست؛ چند دقیقه‌ی دیگر دوباره امتحان کنید");

            // Generated once, so the fallback reset below sets the same password that the response
            // returns.
            var password = TenantProvisioner.Secrets.AdminPassword();
            // Declared outside the block so the outcome can be checked after the tenant and
            // service scopes are disposed.
            AdminResetResult result;
            // The tenant is put in use before the service scope is created, so the admin service
            // is resolved while this shop is the current tenant; both are released at the end of
            // the block.
            using (tenants.Use(tenant))
            using (var scope = services.CreateScope())
            {
                // Taken from the scope made for this tenant, not from the controller's own
                // services.
                var initial = scope.ServiceProvider.GetRequiredService<IInitialAdminService>();
                result = await initial.ResetAdminPasswordAsync(signup.AdminUserName, password,
                    $"account {AccountId.Show(email)}", ct);
                // The signup's user may have been renamed since: fall back to the only admin.
                if (result.Outcome == AdminResetOutcome.NotAnAdmin)
                    result = await initial.ResetAdminPasswordAsync(null, password, $"account {AccountId.Show(email)}", ct);
            }
            // Anything but Reset, including a second NotAnAdmin, ends here without touching the
            // stored signup.
            if (result.Outcome != AdminResetOutcome.Reset)
                return Problem(409, "این فروشگاه چند ادمین دارد یا ادمینی ندارد؛ با پشتیبانی تماس بگیرید");

            // The stored password is stale once the hash changed; the response carries the new one.
            data.Signups(list =>
            {
                // Looked up again by Id inside the edit, so the change is made on the row in the
                // list being edited.
                var item = list.FirstOrDefault(s => s.Id == signup.Id);
                // A signup that disappeared in the meantime is simply not changed; the reset
                // itself has already happened.
                if (item is null) return false;
                item.SealedPassword = null;
                item.LoginUntilUtc = null;
                return true;
            });
            // Only the shop id is logged; the new password appears only in the response.
            log.LogInformation("[Platform] Shop {Tenant}: admin password reset from the account", shop);
            // The user name comes from the result, which can differ from the signup's name after
            // the fallback reset.
            return Ok(new { result.UserName, password });
        }

        /// <summary>
        /// Renewal of a shop the account owns: the gateway returns to <see cref="ShopCallback"/>.
        /// </summary>
        [HttpPost("shop/pay")]
        public async Task<IActionResult> PayShop([FromBody] AccountShopPayRequest request, CancellationToken ct)
        {
            // Paying for a shop needs a signed-in account.
            if (Email() is not string email) return SignedOut();
            // Normalized the same way as the other shop endpoints.
            var shop = request.Shop?.Trim().ToLowerInvariant() ?? "";
            // Ownership means a created signup under this account; a shop without a tenant is
            // refused the same way.
            if (!Owns(email, shop) || tenants.Find(shop) is not { } tenant) return Problem(404, "این فروشگاه در حساب شما نیست یا غیرفعال است");
            // The tenant has to be ready before its payment service can be used.
            if (!await initializer.EnsureReadyAsync(tenant))
                return Problem(503, "فروشگاه الان در دسترس نیست؛ چند دقیقه‌ی دیگر دوباره امتحان کنید");

            // Built from the host of this request, with the shop id escaped, so the gateway
            // returns to ShopCallback on this server.
            var callback = $"{Request.Scheme}://{Request.Host}/api/platform/account/shop/callback?shop={Uri.EscapeDataString(shop)}";
            // Only the domain validation exception from the payment service is caught; anything
            // else propagates.
            try
            {
                // Tenant first, then the service scope, so the payment service belongs to this
                // shop.
                using var scope = tenants.Use(tenant);
                using var serviceScope = services.CreateScope();
                var payments = serviceScope.ServiceProvider.GetRequiredService<IPaymentService>();
                // A missing plan is sent as an empty string and left to the payment service to
                // judge. The "account/" prefix plus the shop id is passed in with the payment
                // request.
                return Ok(new { url = await payments.StartAsync(request.Plan ?? "", request.Months, callback, null, email, "account/" + shop, ct) });
            }
            catch (DomainValidationException ex) { return Problem(400, ex.Message); }
        }

        /// <summary>Where a shop's payment comes back to: the account page, on its own origin.</summary>
        [HttpGet("shop/callback")]
        public async Task<IActionResult> ShopCallback([FromQuery] string shop, [FromQuery(Name = "Authority")] string? authority, [FromQuery(Name = "Status")] string? status, CancellationToken ct)
        {
            // Normalized before the validity check, so input that differs only in case or
            // whitespace still finds the shop.
            shop = shop?.Trim().ToLowerInvariant() ?? "";
            // The redirect goes to the configured site, not the host that received the callback.
            var back = Options.Site + "/account/";
            // An invalid shop id, an unknown tenant or one that cannot be made ready all redirect
            // with paid=unknown instead of an error.
            if (!TenantIds.IsValid(shop) || tenants.Find(shop) is not { } tenant || !await initializer.EnsureReadyAsync(tenant))
                return Redirect(back + "?paid=unknown");
            // The payment is completed inside the shop's own tenant and service scope.
            using var scope = tenants.Use(tenant);
            using var serviceScope = services.CreateScope();
            // Authority and Status are read from the gateway's query string under those exact
            // names and passed on unchanged.
            var result = await serviceScope.ServiceProvider.GetRequiredService<IPaymentFacade>().CompleteAsync(authority, status, ct);
            // Only a payment that came back paid is logged.
            if (result.Payment is { Status: "paid" } paid)
                log.LogInformation("[Platform] Shop {Tenant} paid {Amount} Rial from the account, ref {RefId}", shop, paid.AmountRial, paid.RefId);
            // Empty when there is no reference number, so the ref parameter appears only when one
            // exists.
            var refId = result.Payment?.RefId is { } number ? "&ref=" + Uri.EscapeDataString(number) : "";
            // Every value is escaped. The page learns the result status and the shop id, and the
            // reference when present.
            return Redirect($"{back}?paid={Uri.EscapeDataString(result.Status)}&shop={Uri.EscapeDataString(shop)}{refId}");
        }

        /// <summary>
        /// A free trial activation on the account's own name and phone.
        /// </summary>
        [HttpPost("install")]
        [EnableRateLimiting("PlatformSignup")]
        public IActionResult NewTrialInstall([FromBody] AccountInstallRequest request)
        {
            // A trial install needs a signed-in account.
            if (Email() is not string email) return SignedOut();
            // Trial installs close together with the rest of the platform.
            if (!Options.Ready) return Problem(404, "نصب آزمایشی فعلاً بسته است؛ با پشتیبانی تماس بگیرید");
            // Trimmed before the length check, so the 2 to 100 limit applies to the visible name.
            var name = request.Name?.Trim() ?? "";
            // With the range pattern, a 1-letter name or a 101-letter name is refused, and 2 and
            // 100 letters both pass.
            if (name.Length is < 2 or > 100) return Problem(400, "نام فروشگاه را بنویسید (۲ تا ۱۰۰ حرف)");
            // The mobile is optional: blank becomes null, but a non-blank value that does not
            // parse is refused on the next line instead of being dropped.
            var mobile = string.IsNullOrWhiteSpace(request.Mobile) ? null : PlatformSales.Mobile(request.Mobile);
            if (!string.IsNullOrWhiteSpace(request.Mobile) && mobile is null)
                return Problem(400, "شماره‌ی موبایل درست نیست");
            try
            {
                // The true argument marks the activation as a trial; only the row is used, the
                // second part of the result is ignored.
                var (row, _) = activations.Create(email, name, mobile, true, DateTime.UtcNow);
                // Remembered for the next time: an account that trialled once asks for nothing again.
                accounts.Remember(email, name, mobile);
                // Only the activation id is logged.
                log.LogInformation("[Platform] Trial activation code {ActivationId} made", row.Id);
                return Ok(new { id = row.Id });
            }
            catch (PlatformProblem problem)
            {
                // The status and message come from the exception raised by activations.
                return Problem(problem.Status, problem.Message);
            }
        }

        /// <summary>
        /// A purchase for a local computer: a new computer, or a paid renewal of one of
        /// the account's activations. The gateway returns to the license callback.
        /// </summary>
        [HttpPost("install/pay")]
        [EnableRateLimiting("PlatformSignup")]
        public async Task<IActionResult> PayInstall([FromBody] AccountInstallPayRequest request, CancellationToken ct)
        {
            // Buying for a local computer needs a signed-in account.
            if (Email() is not string email) return SignedOut();
            LocalActivation? activation = null;
            // With an Id the purchase renews that activation, which must belong to this account
            // and be enabled; without one it is for a new computer.
            if (!string.IsNullOrWhiteSpace(request.Id))
            {
                activation = activations.Of(email).FirstOrDefault(a => a.Id == request.Id);
                if (activation is null) return Problem(404, "این نصب در حساب شما نیست");
                if (activation.Disabled) return Problem(400, "این کد غیرفعال است؛ با پشتیبانی تماس بگیرید");
            }
            // Unlike shop payments, the gateway returns to the shared license callback.
            var callback = $"{Request.Scheme}://{Request.Host}/api/platform/license/callback";
            try
            {
                // The sales service builds the order and returns the gateway URL; refusals come
                // back as PlatformProblem.
                var redirect = await sales.StartInstallAsync(email, activation, request.Name, request.Mobile,
                    request.Plan, request.Months, Ip, callback, ct);
                // Only a new-computer purchase stores the entered name and mobile on the account;
                // a renewal keeps what the activation already has.
                if (activation is null) accounts.Remember(email, request.Name, PlatformSales.Mobile(request.Mobile));
                return Ok(new { url = redirect });
            }
            catch (PlatformProblem problem)
            {
                return Problem(problem.Status, problem.Message);
            }
        }

        /// <summary>
        /// Frees an activation code for another computer.
        /// </summary>
        [HttpPost("install/transfer")]
        public IActionResult TransferInstall([FromBody] AccountInstallRequest request)
        {
            // Only the owner can free a code.
            if (Email() is not string email) return SignedOut();
            try
            {
                // A missing Id is passed as an empty string, and the lookup and limits are left to
                // activations.Transfer.
                var row = activations.Transfer(email, request.Id ?? "", DateTime.UtcNow);
                log.LogInformation("[Platform] Activation code {ActivationId} freed for another computer", row.Id);
                // The count is taken after the transfer, so the client sees what remains.
                return Ok(new { transfersLeft = PlatformActivations.TransfersLeft(row, DateTime.UtcNow) });
            }
            catch (PlatformProblem problem)
            {
                return Problem(problem.Status, problem.Message);
            }
        }

        /// <summary>One shop's payment state in its own tenant scope; an unavailable shop gives none.</summary>
        private async Task<PaymentOverviewDto?> ShopOverviewAsync(string shop)
        {
            // An unknown tenant or one that cannot be made ready gives null, and the account page
            // shows that shop as unavailable.
            if (tenants.Find(shop) is not { } tenant || !await initializer.EnsureReadyAsync(tenant)) return null;
            // The tenant is in use while the payment facade is resolved and queried, and both
            // scopes end when the method returns.
            using var scope = tenants.Use(tenant);
            using var serviceScope = services.CreateScope();
            return serviceScope.ServiceProvider.GetRequiredService<IPaymentFacade>().GetOverview();
        }

        /// <summary>
        /// True once the account has a shop at all: one asked for that is verified or waiting, or a created
        /// one that still exists.
        /// </summary>
        private bool HasShop(string email) => data.Signups().Any(s => s.Email == email
            && (s.Status is "verified" or "waiting"
                || s.Status == "created" && tenants.Settings(s.Shop) is not null));

        /// <summary>Whether the account owns this created shop — the only ones it pays for and manages.</summary>
        private bool Owns(string email, string shop)
            => data.Signups().Any(s => s.Email == email && s.Shop == shop && s.Status == "created");

        /// <summary>
        /// The session token travels in this custom header; only the first value is used.
        /// </summary>
        private string? Token => Request.Headers["X-ElsaNix-Account"].FirstOrDefault();

        /// <summary>
        /// Resolves the token to the account id, null when the token is missing or no longer valid
        /// at the current time.
        /// </summary>
        private string? Email() => accounts.EmailOf(Token, DateTime.UtcNow);

        /// <summary>
        /// Every endpoint that needs an account answers this way when Email() gives null.
        /// </summary>
        private ObjectResult SignedOut() => Problem(401, "دوباره وارد حساب شوید");

        /// <summary>
        /// All errors go through ApiProblem so they share one response shape with the rest of the
        /// API.
        /// </summary>
        private ObjectResult Problem(int status, string message)
            => ApiProblem.Result(HttpContext, status, message);
    }
}
