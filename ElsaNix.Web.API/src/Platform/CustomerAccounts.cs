namespace ElsaNix.Web.API.Platform;

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElsaNix.Web.Domain.Email;

/// <summary>Customer accounts: a confirmed way in, many ways in.</summary>
/// <remarks>
/// A login is a code sent to an address or a mobile number. A code that opens an
/// account that does not exist yet creates one. A login that adds an address to an
/// account already open carries which account it is for, and neither the number nor
/// the email alone is trusted until that code comes back.
/// The session token, like every other secret, is stored hashed.
/// </remarks>
public sealed class CustomerAccounts
{
    /// <summary>A code stays good for this long.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Another code to the same mobile number may not be asked for for this long.</summary>
    public static readonly TimeSpan SmsGap = TimeSpan.FromSeconds(60);

    /// <summary>A session that nobody used in this time is closed.</summary>
    public static readonly TimeSpan SessionIdle = TimeSpan.FromDays(30);

    /// <summary>And any session is closed this long after it was opened, used or not.</summary>
    public static readonly TimeSpan SessionMax = TimeSpan.FromDays(90);

    private static readonly TimeSpan TouchEvery = TimeSpan.FromHours(1);

    public const string TokenHeader = "X-ElsaNix-Account";

    public const int CodeTries = 5;

    /// <summary>How many a login is allowed for the same address in an hour.</summary>
    public const int CodesPerHour = 5;

    /// <summary>A mobile number is what a code costs to send, so it has its own, tighter count.</summary>
    public const int SmsPerHour = 3;

    /// <summary>
    /// And one IP may not send codes to any number of mobiles.
    /// Enough for a family behind one line.
    /// </summary>
    public const int SmsPerIpHour = 10;

    private readonly PlatformData data;

    public CustomerAccounts(PlatformData data) => this.data = data;

    /// <summary>
    /// Starts a login: makes a code for the address or number.
    /// Null means the customer may not have a code now.
    /// </summary>
    public (string Id, string Code)? StartLogin(
        string target, string ip, DateTime nowUtc, string linkTo = null, string fixedCode = null,
        string refCode = null)
    {
        var id = PlatformData.NewId(12);
        var code = fixedCode ?? EmailPlan.NewCode();
        var sms = AccountId.MobileOf(target) != null;
        var hourAgo = nowUtc - TimeSpan.FromHours(1);

        var allowed = data.Logins(list =>
        {
            // Only rows both older than an hour and past expiry are dropped. Used, superseded or
            // expired rows from the last hour stay, so the caps below still count them.
            list.RemoveAll(l => l.CreatedUtc < hourAgo && l.ExpiresUtc < nowUtc);
            // An hour allows 3 codes to a number and 5 to an address; the next request is refused.
            if (list.Count(l => l.Email == target && l.CreatedUtc > hourAgo)
                >= (sms ? SmsPerHour : CodesPerHour)) return false;
            // With a 60-second gap, a request 40 seconds after the last one to the same number is
            // refused.
            if (sms && list.Any(l => l.Email == target && l.CreatedUtc > nowUtc - SmsGap)) return false;
            // The cap on the address alone is passed by rotating the number.
            // The cap on the line stops one IP from spending codes on many numbers.
            if (sms && ip != null && list.Count(l => l.Ip == ip && l.CreatedUtc > hourAgo
                    && AccountId.MobileOf(l.Email) != null) >= SmsPerIpHour) return false;

            // Only the newest code is good for an address.
            foreach (var old in list.Where(l => l.Email == target)) old.CodeHash = null;
            list.Add(new AccountLogin
            {
                Id = id,
                Email = target,
                CodeHash = PlatformData.Hash(id, code),
                CreatedUtc = nowUtc,
                ExpiresUtc = nowUtc + CodeLifetime,
                Ip = ip,
                LinkTo = linkTo,
                Ref = refCode,
            });
            return true;
        });

        // The plain code is returned only for sending; only its hash, salted with the id, is
        // stored.
        return allowed ? (id, code) : null;
    }

    public enum LoginResult
    {
        Ok,
        NotFound,
        Expired,
        Wrong,
        Taken,
    }

    /// <summary>
    /// Checks a code and opens the customer's account, creating it the first time the
    /// address is seen.
    /// </summary>
    public (LoginResult Result, string Token, string Email) Login(
        string id, string code, string ip, DateTime nowUtc)
    {
        var (result, target) = Check(id, code, null, nowUtc);
        if (result != LoginResult.Ok) return (result, null, null);

        var mobile = AccountId.MobileOf(target);

        // The address involved decides which account it is for:
        // an address another account added opens that one.
        var email = data.Accounts(list =>
        {
            var account = list.FirstOrDefault(a => Opens(a, target));
            // A new account opened by a number keeps that number as VerifiedMobile, so Opens finds
            // it on later logins.
            if (account == null) list.Add(account = new() { Email = target, VerifiedMobile = mobile, CreatedUtc = nowUtc });

            account.LastLoginUtc = nowUtc;
            // The session is keyed by the account's own Email, not the target, even when a linked
            // address or number opened it.
            return account.Email;
        });

        var token = PlatformData.NewId(32);
        data.Sessions(list =>
        {
            // Ended sessions are pruned on every login.
            list.RemoveAll(s => Ended(s, nowUtc));
            list.Add(new()
            {
                TokenHash = HashToken(token),
                Email = email,
                CreatedUtc = nowUtc,
                LastUtc = nowUtc,
                Ip = ip,
            });
            return true;
        });

        return (LoginResult.Ok, token, email);
    }

    /// <summary>Whether an address is already the login of some other account.</summary>
    public bool IsTaken(string target, string account) =>
        data.Accounts().Any(a => a.Email != account && Opens(a, target));

    /// <summary>
    /// Adds a new address or a second number to an account already open, and from now
    /// on that address opens this account and no other.
    /// </summary>
    public LoginResult Link(string id, string code, string account, DateTime nowUtc)
    {
        var (result, target) = Check(id, code, account, nowUtc);
        if (result != LoginResult.Ok) return result;

        var mobile = AccountId.MobileOf(target);
        return data.Accounts(list =>
        {
            // Check has already used the code, so a Taken result still means a new code must be
            // asked for.
            if (list.Any(a => a.Email != account && Opens(a, target))) return LoginResult.Taken;
            var mine = list.FirstOrDefault(a => a.Email == account);
            if (mine == null) return LoginResult.NotFound;
            // An account holds one verified mobile and one linked address; linking another
            // replaces the one there.
            if (mobile != null) mine.VerifiedMobile = mobile;
            else mine.LinkedEmail = target;
            return LoginResult.Ok;
        });
    }

    /// <summary>Checks a code against the one on file, used once.</summary>
    private (LoginResult Result, string Target) Check(string id, string code, string linkTo, DateTime nowUtc)
    {
        // Codes are compared after trimming and converting digits to Latin ones. A null code is
        // checked as empty.
        code = EmailPlan.ToLatinDigits(code?.Trim() ?? "");
        string target = null;

        var result = data.Logins(list =>
        {
            // LinkTo must match, so a code started for linking cannot open a session through
            // Login, and a plain login code cannot be used by Link.
            var row = list.FirstOrDefault(l => l.Id == id && l.LinkTo == linkTo);
            if (row == null) return LoginResult.NotFound;
            // A null hash means the code was used or a newer one replaced it. Once Tries reaches
            // CodeTries, even the right code gets Expired, not Ok.
            if (row.CodeHash == null || row.ExpiresUtc < nowUtc || row.Tries >= CodeTries) return LoginResult.Expired;

            if (!EmailPlan.SameTokens(row.CodeHash, PlatformData.Hash(row.Id, code)))
            {
                row.Tries++;
                return LoginResult.Wrong;
            }

            // The hash is cleared before returning, so a second call with the same code gets
            // Expired.
            row.CodeHash = null; // used once
            target = row.Email;
            return LoginResult.Ok;
        });

        return (result, target);
    }

    /// <summary>The account that has this address or number as itself or as a second one.</summary>
    private static bool Opens(CustomerAccount a, string target) =>
        a.Email == target
        || a.LinkedEmail == target
        || (a.VerifiedMobile != null && AccountId.MobileOf(target) == a.VerifiedMobile);

    /// <summary>Who the session is for, or null if there is none.</summary>
    public string EmailOf(string token, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 128) return null;

        var hash = HashToken(token);
        var s = data.Sessions().FirstOrDefault(x => EmailPlan.SameTokens(x.TokenHash, hash));
        if (s == null || Ended(s, nowUtc)) return null;

        // Slid at most once an hour, so a page's worth of requests is one write.
        if (nowUtc - s.LastUtc > TouchEvery) data.Sessions(list =>
        {
            // The row is looked up again inside the write and may have been logged out meanwhile;
            // a missing row is skipped.
            var x = list.FirstOrDefault(x => x.TokenHash == hash);
            if (x != null) x.LastUtc = nowUtc;
            return true;
        });

        return s.Email;
    }

    /// <summary>Ends one session.</summary>
    public void Logout(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return;

        var hash = HashToken(token);
        data.Sessions(list => list.RemoveAll(s => s.TokenHash == hash));
    }

    /// <summary>The account itself, for what it is shown.</summary>
    public CustomerAccount Find(string email) => data.Accounts().FirstOrDefault(a => a.Email == email);

    /// <summary>
    /// The account whose login this is, given as an address or as a mobile number.
    /// </summary>
    public CustomerAccount FindByVerifiedLogin(string login)
    {
        var mobile = PlatformSales.Mobile(login);
        var target = mobile != null ? AccountId.OfMobile(mobile) : EmailPlan.NormalizeAddress(login);
        // SingleOrDefault throws if two accounts open the same login. Link's Taken check keeps it
        // to one.
        return target == null ? null : data.Accounts().SingleOrDefault(a => Opens(a, target));
    }

    /// <summary>
    /// Keeps the name and mobile a customer gave the shop, where given.
    /// </summary>
    public void Remember(string email, string name, string mobile)
    {
        data.Accounts(list =>
        {
            var a = list.FirstOrDefault(a => a.Email == email);
            if (a == null) return false;
            // A blank name or mobile leaves the stored one unchanged.
            if (!string.IsNullOrWhiteSpace(name)) a.Name = name.Trim();
            if (!string.IsNullOrWhiteSpace(mobile)) a.Mobile = mobile;
            return true;
        });
    }

    /// <summary>
    /// Last used 31 days ago ends it, and so does being opened 91 days ago even if it was used
    /// yesterday.
    /// </summary>
    private static bool Ended(AccountSession s, DateTime nowUtc) =>
        nowUtc - s.LastUtc > SessionIdle || nowUtc - s.CreatedUtc > SessionMax;

    /// <summary>
    /// Trimmed first, so a token read with surrounding spaces gives the same hash as when it was
    /// issued.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim())));
}
