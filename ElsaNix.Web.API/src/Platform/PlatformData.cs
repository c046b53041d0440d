/*
 * Keeps the platform's records as JSON arrays in one configured folder, with one file per kind of
 * record, plus folders where each outgoing mail or SMS is its own file. Reads go through Read and
 * changes through Update, and both hold an exclusive lock file beside the data file while they
 * work. Update loads the list, runs the caller's change delegate, drops the oldest entries past a
 * per-file cap, and replaces the file through a temporary copy. Outbox messages are written as
 * .tmp and then renamed to .json, and they are listed back in name order, which begins with a UTC
 * timestamp. The class also provides random ids, SHA-256 hashes, reversible sealing of shop
 * passwords and a daily SMS counter.
 */
using ElsaNix.Web.Domain.Email;
using Microsoft.AspNetCore.DataProtection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace ElsaNix.Web.API.Platform;

/// <summary>Small JSON record files for signups, orders, accounts and the mail and SMS outboxes.</summary>
public sealed class PlatformData(Microsoft.Extensions.Options.IOptionsMonitor<PlatformOptions> options)
{
    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive matching when reading,
    /// and indentation keeps the stored files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// These are caps passed to Update. When a change leaves more items than the cap, the earliest
    /// items are removed: for example, 5003 orders are saved as the last 5000.
    /// </summary>
    public const int MaxSignups = 2000, MaxOrders = 5000;

    // Folder is resolved from current options on every call so tests (and reloads) can swap it
    private string Folder => Path.GetFullPath(options.CurrentValue.Directory
        ?? throw new InvalidOperationException("Platform:Directory is not set"));
    /// <summary>
    /// This goes through Folder on every access, so the outbox moves with the current Directory
    /// option.
    /// </summary>
    public string OutboxFolder => Path.Combine(Folder, "outbox");

    /// <summary>
    /// In each pair, the parameterless method returns a snapshot, and edits to it are never saved.
    /// The generic overload runs the change under the lock, saves the list and returns the
    /// delegate's result.
    /// </summary>
    public List<SignupRecord> Signups() => Read<SignupRecord>("signups.json");
    public T Signups<T>(Func<List<SignupRecord>, T> change) => Update("signups.json", MaxSignups, change);
    public List<LicenseOrder> Orders() => Read<LicenseOrder>("orders.json");
    public T Orders<T>(Func<List<LicenseOrder>, T> change) => Update("orders.json", MaxOrders, change);
    public List<LocalActivation> Activations() => Read<LocalActivation>("activations.json");
    public T Activations<T>(Func<List<LocalActivation>, T> change) => Update("activations.json", 50_000, change);
    public List<ReminderRecord> Reminders() => Read<ReminderRecord>("reminders.json");
    public T Reminders<T>(Func<List<ReminderRecord>, T> change) => Update("reminders.json", 20_000, change);
    public List<CustomerAccount> Accounts() => Read<CustomerAccount>("accounts.json");
    public T Accounts<T>(Func<List<CustomerAccount>, T> change) => Update("accounts.json", 50_000, change);
    public List<AccountLogin> Logins() => Read<AccountLogin>("logins.json");
    public T Logins<T>(Func<List<AccountLogin>, T> change) => Update("logins.json", MaxOrders, change);
    public List<AccountSession> Sessions() => Read<AccountSession>("sessions.json");
    public T Sessions<T>(Func<List<AccountSession>, T> change) => Update("sessions.json", 50_000, change);

    public List<SupportMessage> Support() => Read<SupportMessage>("support.json");
    public T Support<T>(Func<List<SupportMessage>, T> change) => Update("support.json", 10_000, change);

    public List<OnboardingCase> Onboarding() => Read<OnboardingCase>("onboarding.json");
    /// <summary>
    /// A cap of int.MaxValue means these lists are never trimmed.
    /// </summary>
    public T Onboarding<T>(Func<List<OnboardingCase>, T> change) => Update("onboarding.json", int.MaxValue, change);
    internal List<StorefrontDeliveryEvent> StorefrontDelivery() => Read<StorefrontDeliveryEvent>("storefront-delivery.json");
    internal T StorefrontDelivery<T>(Func<List<StorefrontDeliveryEvent>, T> change) => Update("storefront-delivery.json", int.MaxValue, change);
    internal List<TapinShipment> TapinShipments() => Read<TapinShipment>("storefront-tapin.json");
    internal T TapinShipments<T>(Func<List<TapinShipment>, T> change) => Update("storefront-tapin.json", int.MaxValue, change);
    public List<OnboardingOwnerLink> OnboardingOwners() => Read<OnboardingOwnerLink>("onboarding-owners.json");

    /// <summary>
    /// Returns the unexpired preview key for a case, or null. When issue is true and no live key
    /// exists, it creates a 64-hex-character key valid for 24 hours from now. The locked block
    /// checks again because another caller may have added a grant between the unlocked read and
    /// taking the lock.
    /// </summary>
    internal string StorefrontPreviewKey(string caseId, DateTimeOffset now, bool issue)
    {
        var current = Read<StorefrontPreviewGrant>("storefront-previews.json")
            .SingleOrDefault(x => x.CaseId == caseId && x.ExpiresUtc > now);
        if (!issue || current is not null) return current?.Key;
        return Update<StorefrontPreviewGrant, string>("storefront-previews.json", int.MaxValue, grants =>
        {
            // Expired grants are purged first. Otherwise the lookup below could return a dead key
            // instead of issuing a new one, and expired rows would pile up under the uncapped
            // limit.
            grants.RemoveAll(x => x.ExpiresUtc <= now);
            var existing = grants.SingleOrDefault(x => x.CaseId == caseId);
            if (existing is not null) return existing.Key;
            var key = NewId(32);
            grants.Add(new(caseId, key, now.AddHours(24)));
            return key;
        });
    }
    /// <summary>
    /// This is the row type stored in storefront-previews.json. It is private because only
    /// StorefrontPreviewKey reads or writes that file.
    /// </summary>
    private sealed record StorefrontPreviewGrant(string CaseId, string Key, DateTimeOffset ExpiresUtc);
    public T OnboardingOwners<T>(Func<List<OnboardingOwnerLink>, T> change) => Update("onboarding-owners.json", int.MaxValue, change);
    internal string OnboardingDocuments => Path.Combine(Folder, "onboarding-documents");

    /// <summary>A marketer-authored list. <paramref name="write"/> false for the read-only folder.</summary>
    public TResult Marketers<T, TResult>(string name, Func<List<T>, TResult> change, bool write = true) =>
        write ? Update(name, 100_000, change) : change(Read<T>(name));

    /// <summary>
    /// Writes one mail as its own file. The To value is stored as given.
    /// </summary>
    public void Enqueue(string to, EmailMessage message)
    {
        // Phone accounts receive SMS, not email
        if (AccountId.MobileOf(to) is not null) return;
        Directory.CreateDirectory(OutboxFolder);
        var mail = new OutboxMail { To = to, Subject = message.Subject, Html = message.Html, Text = message.Text, CreatedUtc = DateTime.UtcNow };
        // The name is a 17-digit UTC timestamp to the millisecond plus 8 random hex characters.
        // Two mails in the same millisecond therefore get different names, and names sort by
        // creation time.
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}";
        // The body is written under .tmp and then renamed. Outbox only lists *.json, so it never
        // parses a half-written message.
        var tmp = Path.Combine(OutboxFolder, name + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(mail, Json));
        File.Move(tmp, Path.Combine(OutboxFolder, name + ".json"));
    }

    /// <summary>
    /// Lazily yields each parseable mail, oldest name first. Files that fail to read or parse, or
    /// that hold JSON null, are skipped and left on disk.
    /// </summary>
    public IEnumerable<(string Path, OutboxMail Mail)> Outbox()
    {
        if (!Directory.Exists(OutboxFolder)) yield break;
        foreach (var path in Directory.GetFiles(OutboxFolder, "*.json").Order())
        {
            OutboxMail mail = null;
            try { mail = JsonSerializer.Deserialize<OutboxMail>(File.ReadAllText(path), Json); }
            catch (Exception ex) when (ex is JsonException or IOException) { }
            if (mail is not null) yield return (path, mail);
        }
    }

    /// <summary>
    /// Overwrites the file at a path from Outbox directly, without a lock or a temporary file.
    /// </summary>
    public void Save(string path, OutboxMail mail) => File.WriteAllText(path, JsonSerializer.Serialize(mail, Json));
    private string SmsFolder => Path.Combine(Folder, "sms");
    /// <summary>
    /// Follows the same write-then-rename pattern as Enqueue, in the sms folder. It stores the
    /// template name and tokens rather than rendered text, along with an expiry time.
    /// </summary>
    public void EnqueueSms(string to, string template, Dictionary<string, string> tokens, DateTime expiresUtc)
    {
        Directory.CreateDirectory(SmsFolder);
        var sms = new OutboxSms { To = to, Template = template, Tokens = tokens, CreatedUtc = DateTime.UtcNow, ExpiresUtc = expiresUtc };
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}";
        var tmp = Path.Combine(SmsFolder, name + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(sms, Json));
        File.Move(tmp, Path.Combine(SmsFolder, name + ".json"));
    }
    /// <summary>
    /// Follows the same ordering and skipping rules as Outbox.
    /// </summary>
    public IEnumerable<(string Path, OutboxSms)> SmsOutbox()
    {
        if (!Directory.Exists(SmsFolder)) yield break;
        foreach (var path in Directory.GetFiles(SmsFolder, "*.json").Order())
        {
            OutboxSms sms = null;
            try { sms = JsonSerializer.Deserialize<OutboxSms>(File.ReadAllText(path), Json); }
            catch (Exception ex) when (ex is JsonException or IOException) { }
            if (sms is not null) yield return (path, sms);
        }
    }
    public void Save(string path, OutboxSms sms) => File.WriteAllText(path, JsonSerializer.Serialize(sms, Json));

    /// <summary>Hard ceiling on daily SMS spend.</summary>
    public bool TakeSmsQuota(int dailyLimit, DateTime nowUtc) => Update<SmsDay, bool>("sms-usage.json", 60, list =>
    {
        var day = nowUtc.ToString("yyyy-MM-dd");
        var row = list.FirstOrDefault(x => x.Day == day);
        if (row is null) { list.Add(row = new SmsDay { Day = day }); }
        if (row.Count >= dailyLimit) return false;
        row.Count++;
        return true;
    });

    /// <summary>Queues the "shop is ready" text. Returns whether a text was actually queued: only when
    /// a template is set, the account has a verified mobile, and the daily ceiling is not reached.</summary>
    public bool QueueShopReadySms(string account, string shop, PlatformSmsOptions sms, DateTime nowUtc)
    {
        // The quota is taken only after the template and phone checks pass, so a text that is
        // skipped does not use up the day's allowance.
        if (string.IsNullOrWhiteSpace(sms.ShopReadyTemplate)) return false;
        // Matches the account by exact Email equality and takes the first match.
        var phone = Accounts().FirstOrDefault(a => a.Email == account)?.VerifiedMobile;
        if (phone is null) return false;
        if (!TakeSmsQuota(sms.DailyLimit, nowUtc)) return false;
        // The shop is passed as the "token" value, and the queued text expires one day after
        // nowUtc.
        EnqueueSms(phone, sms.ShopReadyTemplate.Trim(), new() { ["token"] = shop }, nowUtc.AddDays(1));
        return true;
    }

    /// <summary>
    /// Read-only. Returns 0 when today has no row yet.
    /// </summary>
    public int SmsSentToday(DateTime nowUtc) =>
        Read<SmsDay>("sms-usage.json").FirstOrDefault(x => x.Day == nowUtc.ToString("yyyy-MM-dd"))?.Count ?? 0;

    /// <summary>
    /// The default 12 bytes give a 24-character lowercase hex id.
    /// </summary>
    public static string NewId(int bytes = 12) =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>SHA-256 over id + code, case-insensitive comparison left to the caller.</summary>
    public static string Hash(string id, string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + ":" + code.Trim())));

    /// <summary>Shop login passwords must be recoverable, so they cannot be hashed — only sealed
    /// (DPAPI on Windows, ASP.NET Core data protection elsewhere).</summary>
    public static string Seal(string secret)
    {
        // The prefix records which method sealed the value. DPAPI with LocalMachine scope and
        // fixed entropy lets any process on this machine unseal the value, but not another
        // machine.
        var bytes = Encoding.UTF8.GetBytes(secret);
        return OperatingSystem.IsWindows()
            ? "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(bytes, SealEntropy, DataProtectionScope.LocalMachine))
            : "dp:" + SealProtector.Protect(secret);
    }

    /// <summary>
    /// Chooses the method by prefix and current OS. It returns null for a prefix written on the
    /// other OS family, an unknown prefix, bad Base64 or failed decryption. "plain:" is only Base64
    /// and is accepted off Windows.
    /// </summary>
    public static string Unseal(string sealedText)
    {
        try
        {
            if (sealedText.StartsWith("dpapi:", StringComparison.Ordinal) && OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedText[6..]), SealEntropy, DataProtectionScope.LocalMachine));
            if (sealedText.StartsWith("dp:", StringComparison.Ordinal) && !OperatingSystem.IsWindows())
                return SealProtector.Unprotect(sealedText[3..]);
            if (sealedText.StartsWith("plain:", StringComparison.Ordinal) && !OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(Convert.FromBase64String(sealedText[6..]));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        return null; // written on another machine: cannot be opened
    }
    /// <summary>
    /// The entropy bytes and the protector purpose strings must stay unchanged, or values sealed
    /// earlier can no longer be unsealed.
    /// </summary>
    private static readonly byte[] SealEntropy = "ElsaNix.Platform.ShopLogin"u8.ToArray();
    private static readonly IDataProtector SealProtector = DataProtectionProvider.Create("ElsaNix.Platform").CreateProtector("ShopLogin");

    /// <summary>
    /// Taking the lock makes a read wait for any Update in progress on the same file. A missing
    /// file reads as an empty list.
    /// </summary>
    private List<T> Read<T>(string name)
    {
        var path = Path.Combine(Folder, name);
        using var _ = Lock(path);
        return Load<T>(path);
    }

    private TResult Update<T, TResult>(string name, int max, Func<List<T>, TResult> change)
    {
        var path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Folder);
        using var _ = Lock(path);
        var list = Load<T>(path);
        // The delegate runs while the lock is held, so it must not call Read or Update on the same
        // file. That inner lock would fail for about 5 seconds and then throw IOException. If the
        // delegate throws, nothing is written.
        var result = change(list);
        // RemoveRange(0, …) removes items from the front, so callers that append new entries keep
        // the newest ones.
        if (list.Count > max) list.RemoveRange(0, list.Count - max);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
        // The overwrite flag lets the rename replace the existing file, so the old contents stay
        // in place until the new file is complete.
        File.Move(tmp, path, true);
        return result;
    }

    private static List<T> Load<T>(string path)
    {
        // A missing file or literal JSON null gives an empty list, while malformed JSON throws
        // JsonException.
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Json) ?? [];
    }

    // Same-file advisory lock; this single-process site has one writer at a time
    private static FileStream Lock(string path)
    {
        // The lock is the .lock file opened with FileShare.None, and it is released when the
        // returned stream is disposed. The filter lets attempts 0 through 99 sleep 50 ms each,
        // roughly 5 seconds in total, after which the next IOException reaches the caller.
        var lockPath = path + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
        for (var i = 0; ; i++)
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None); }
            catch (IOException) when (i < 100) { Thread.Sleep(50); }
    }
}
