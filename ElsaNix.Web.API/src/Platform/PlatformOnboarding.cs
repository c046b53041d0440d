/*
 * Runs the onboarding flow for shops: it works out who owns a shop, stores that owner's onboarding
 * case with a per-service checklist, and lets the team review each service. Ownership is
 * recomputed on every call by CurrentOwner. A shop's created signup wins. Without one, a pilot
 * shop can use an owner link keyed by its tenant key. Read calls such as data.Onboarding() give a
 * list to query, while the callback overloads receive the stored list, make changes inside the
 * callback and return its result. Forward moves checklist rows between customer and team, and
 * uploaded documents live as .bin files that Purge removes once they expire.
 */
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.Extensions.Options;

using System.Security.Cryptography;
using System.Text;

namespace ElsaNix.Web.API.Platform;

public sealed class PlatformOnboarding(
    PlatformData data, ITenantAccessor tenants, PlatformSupport support, IOptionsMonitor<PlatformOptions> options,
    CustomerAccounts accounts)
{
    /// <summary>
    /// Upload sets each document's ExpiresUtc to the upload time plus this span, and Purge also
    /// deletes .bin files last written at least this long ago.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    /// <summary>
    /// 2097152 = 2 × 1024 × 1024 bytes, the largest upload accepted.
    /// </summary>
    public const int DocumentLimit = 2097152;
    public const string CurrentSellerTerms = "2026-11-25";
    private PlatformData data = data;
    private ITenantAccessor tenants = tenants;
    private PlatformSupport support = support;
    private IOptionsMonitor<PlatformOptions> options = options;
    private CustomerAccounts accounts = accounts;

    public bool Ready => options.CurrentValue.OnboardingOpen;
    /// <summary>
    /// Null unless the options approve the terms, so AcceptSellerTerms then rejects every version.
    /// </summary>
    public string SellerTerms => options.CurrentValue.SellerTermsApproved ? CurrentSellerTerms : null;
    /// <summary>
    /// Names are lower-cased, deduplicated and sorted. LinkOwner matches its shop argument against
    /// them exactly, while CurrentOwner's eligibility check ignores case.
    /// </summary>
    private string[] PilotShops()
        => [.. options.CurrentValue.OnboardingShops.Select(shop => shop.ToLowerInvariant()).Distinct().Order()];
    public bool Owns(string account, string shop)
        => Owner(account, shop) is not null;

    /// <summary>
    /// While onboarding is closed this is false, even if a signup or link exists.
    /// </summary>
    public bool HasOwner(string shop)
        => Ready && CurrentOwner(shop, data.Signups(), data.OnboardingOwners()) is not null;

    public object Shops(string account)
    {
        // ToDictionary throws if two cases share a SignupId, so each owner id maps to at most one
        // case.
        var cases = data.Onboarding().ToDictionary(x => x.SignupId);
        var replies = data.Support().Where(t => t.OnboardingId is not null).ToLookup(t => t.OnboardingId!);
        var signups = data.Signups();
        var owners = data.OnboardingOwners();
        // With OnboardingForAccountShops on, shops from this email's signups are added to the
        // pilot list; Union drops duplicates.
        var candidates = options.CurrentValue.OnboardingForAccountShops
            ? PilotShops().Union(signups.Where(s => s.Email == account).Select(s => s.Shop))
            : PilotShops();
        // Each candidate is resolved to its current owner and only those owned by this account are
        // kept. A lookup returns an empty sequence for a missing key, so a case without tickets is
        // still checked against its history.
        var shops = candidates.Select(shop => CurrentOwner(shop, signups, owners))
            .OfType<ShopOwner>()
            .Where(owner => owner.Account == account)
            .Select(s => new
            {
                s.Shop,
                s.ShopName,
                unread = cases.TryGetValue(s.Id, out var x) && Unread(x, replies[x.Id])
            });
        return shops.ToArray();
    }

    private ShopOwner Owner(string account, string shop)
    {
        var found = CurrentOwner(shop, data.Signups(), data.OnboardingOwners());
        return found is not null && found.Account == account ? found : null;
    }
    /// <summary>
    /// Only "created" signups count. An unpinned tenant takes the newest by CreatedUtc. A pinned
    /// one takes the signup with that id, and SingleOrDefault throws if two share it. A pin of "-"
    /// usually matches no signup and gives null, which lets CurrentOwner fall through to the link
    /// path.
    /// </summary>
    private static SignupRecord CurrentSignup(string shop, TenantSettings settings, IEnumerable<SignupRecord> signups)
    {
        var all = signups.Where(s => s.Shop == shop && s.Status == "created");
        return settings.PlatformSignupId is null
            ? all.OrderByDescending(s => s.CreatedUtc).FirstOrDefault()
            : all.SingleOrDefault(s => s.Id == settings.PlatformSignupId);
    }

    /// <summary>
    /// Order of precedence: no tenant settings means no owner. A current signup makes its email the
    /// owner if the shop is eligible or account shops are enabled. Otherwise only an eligible,
    /// linkable shop can have an owner, taken from a link matching both shop and tenant key, with
    /// the shop id standing in for its name. If the tenant key changes, the old link stops
    /// matching.
    /// </summary>
    private ShopOwner CurrentOwner(
        string shop, IEnumerable<SignupRecord> signups, IEnumerable<OnboardingOwnerLink> owners)
    {
        var settings = tenants.Settings(shop);
        if (settings is null)
            return null;
        var eligible = options.CurrentValue.OnboardingShops.Contains(shop, StringComparer.OrdinalIgnoreCase);
        var signup = CurrentSignup(shop, settings, signups);
        if (signup is not null)
            return eligible || options.CurrentValue.OnboardingForAccountShops
                ? new ShopOwner(signup.Id, shop, signup.ShopName, signup.Email) : null;
        if (!eligible || !CanLink(settings))
            return null;
        var key = TenantKey(settings);
        var linked = owners.SingleOrDefault(x => x.Shop == shop && x.TenantKey == key);
        return linked is null ? null : new ShopOwner(linked.Id, shop, shop, linked.Account);
    }

    /// <summary>
    /// Pilot shops that could be linked but have no owner yet.
    /// </summary>
    public string[] LinkableShops()
    {
        var signups = data.Signups();
        var owners = data.OnboardingOwners();
        return [.. PilotShops().Where(shop => tenants.Settings(shop) is { } settings && CanLink(settings)
            && CurrentOwner(shop, signups, owners) is null)];
    }

    /// <summary>
    /// Returns false for shops outside the pilot list, shops without settings, shops that can't
    /// link, or shops that have a created signup. It throws if the login has no verified account.
    /// An existing link for the same shop and key is never reassigned: the call returns true only
    /// when it already names this account.
    /// </summary>
    public bool LinkOwner(string shop, string login)
    {
        TenantSettings settings;
        // Short-circuiting assigns settings before CanLink reads it.
        if (!PilotShops().Contains(shop) || (settings = tenants.Settings(shop)) is null || !CanLink(settings)
            || CurrentSignup(shop, settings, data.Signups()) is not null)
            return false;
        var account = accounts.FindByVerifiedLogin(login) ?? throw new DomainValidationException(
            "صاحب فروشگاه باید ابتدا با این شماره یا ایمیل وارد حساب سایت شود");
        var key = TenantKey(settings);
        return data.OnboardingOwners(owners =>
        {
            var existing = owners.SingleOrDefault(x => x.Shop == shop && x.TenantKey == key);
            if (existing is not null)
                return existing.Account == account.Email;
            owners.Add(new(PlatformData.NewId(16), shop, key, account.Email));
            return true;
        });
    }
    /// <summary>
    /// The `null or "-"` pattern binds before &amp;&amp;. The tenant must be unpinned and have a
    /// provisioning id or a non-blank connection string, which guarantees TenantKey has a source.
    /// </summary>
    private static bool CanLink(TenantSettings settings)
        => settings.PlatformSignupId is null or "-" && (settings.ProvisioningId is not null
            || !string.IsNullOrWhiteSpace(settings.ConnectionString));
    /// <summary>
    /// Without a provisioning id, the key is the uppercase hex SHA-256 of the UTF-8 connection
    /// string, so the link holds a 64-character digest rather than the string itself.
    /// </summary>
    private static string TenantKey(TenantSettings settings)
        => settings.ProvisioningId ?? Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(settings.ConnectionString)));

    /// <summary>
    /// Only the account that currently owns the shop gets its case, matched by the signup or link
    /// id.
    /// </summary>
    public OnboardingCase Find(string account, string shop)
    {
        var signup = Owner(account, shop);
        return signup is null ? null : data.Onboarding().SingleOrDefault(x => x.SignupId == signup.Id);
    }
    internal OnboardingCase CurrentCase(string shop)
    {
        var owner = CurrentOwner(shop, data.Signups(), data.OnboardingOwners());
        return owner is null ? null : data.Onboarding().SingleOrDefault(x => x.Shop == shop && x.SignupId == owner.Id);
    }
    /// <summary>
    /// Returns null when the account doesn't own the shop. All validation runs before the stored
    /// list is touched, so rejected input changes nothing.
    /// </summary>
    public OnboardingCase Save(
        string account, string shop, OnboardingRequest input, DateTime now)
    {
        var signup = Owner(account, shop);
        if (signup is null)
            return null;
        var channel = Choice(input.Channel, ["web", "shared-app", "dedicated-app"]);
        var activity = Short(input.Activity, 120) ?? throw new DomainValidationException(
            "نوع فعالیت را وارد کنید");
        // The count check together with the per-key lookup rejects missing, null or extra entries.
        // For example, six entries with "mail" in place of "sms" pass the count, but the lookup
        // for "sms" fails and the call throws.
        if (input.Services is null || input.Services.Count != Services.Count || Services.Any(
            key => !input.Services.TryGetValue(key, out var row) || row is null))
            throw new DomainValidationException("وضعیت و روش انجام هر خدمت را انتخاب کنید");
        // The return values are discarded because these calls only validate.
        foreach (var row in input.Services.Values)
        {
            Choice(row.Status, ["unknown", "none", "pending", "ready"]);
            Choice(row.Mode, ["self", "assisted"]);
        }
        return data.Onboarding(cases =>
        {
            var item = cases.SingleOrDefault(x => x.SignupId == signup.Id);
            if (item is null)
                cases.Add(item = new()
                {
                    Id = PlatformData.NewId(16),
                    SignupId = signup.Id,
                    Shop = shop
                });
            var changed = item.Channel != channel || item.Activity != activity;
            if (changed)
                item.History.Add(new(now, "owner", "request",
                    string.Join(" | ", activity, channel)));
            item.Channel = channel;
            item.Activity = activity;
            foreach (var key in Services)
            {
                var next = input.Services[key];
                // A key missing from the case always counts as a change; otherwise only a
                // different status or mode does.
                if (!item.Services.TryGetValue(key, out var old) || old is null)
                    old = new();
                if (!item.Services.TryGetValue(key, out _) || old.Status != next.Status || old.Mode != next.Mode)
                {
                    old.Status = next.Status;
                    old.Mode = next.Mode;
                    // An owner edit to a row waiting on the customer hands it back to the team,
                    // unless a document request is open; that row stays with the customer until
                    // Upload.
                    if (old.With == "customer" && !old.RequestDocument)
                        Forward(old);
                    item.Services[key] = old;
                    item.History.Add(new(now, "owner", "checklist",
                        string.Join(" | ", key, next.Status, next.Mode)));
                    changed = true;
                }
            }
            // UpdatedUtc moves only on real changes, and Queue sorts by it.
            if (changed)
                item.UpdatedUtc = now;
            return item;
        });
    }
    /// <summary>
    /// With no filter, every case is returned; otherwise only cases with a service currently with
    /// that party, most recently updated first.
    /// </summary>
    public OnboardingCase[] Queue(string with = null)
        => [.. data.Onboarding().Where(x => with is null || x.Services.Values.Any(s => s.With == with))
            .OrderByDescending(x => x.UpdatedUtc)];
    /// <summary>
    /// Validates before storage. "needs-info" requires a deficiency, a next step and "customer" as
    /// holder, so for example "needs-info" with "team" throws. A document request is allowed only
    /// with "needs-info". Returns false when the case or service is missing.
    /// </summary>
    public bool Review(string id, string service, OnboardingReview input, string admin, DateTime now)
    {
        var execution = Choice(input.Execution, ["submitted", "needs-info", "reviewing", "complete"]);
        var payment = Choice(input.Payment, ["none", "quoted", "pending", "paid"]);
        var activation = Choice(input.Activation, ["inactive", "ready", "active"]);
        var with = Choice(input.With, ["customer", "team", "authority", "done"]);
        var deficiency = Short(input.Deficiency, 500);
        var next = Short(input.NextStep, 500);
        var note = Short(input.InternalNote, 1000);
        // Short maps blank text to null, so a blank deficiency counts as missing here and clears
        // the stored value below.
        if (execution == "needs-info" && (deficiency is null || next is null || with != "customer"))
            throw new DomainValidationException("برای رفع نقص، دلیل و اقدام بعدی مشتری را ثبت کنید");
        if (input.RequestDocument && execution != "needs-info")
            throw new DomainValidationException("درخواست فایل فقط برای رفع نقص قابل ثبت است");
        return data.Onboarding(list =>
        {
            var item = list.SingleOrDefault(x => x.Id == id);
            if (item is null || !item.Services.TryGetValue(service, out var row))
                return false;
            var changed = row.Execution != execution || row.Payment != payment || row.Activation != activation
                || row.With != with || row.Deficiency != deficiency || row.NextStep != next
                || row.RequestDocument != input.RequestDocument;
            row.Execution = execution;
            row.Payment = payment;
            row.Activation = activation;
            row.With = with;
            row.Deficiency = deficiency;
            row.NextStep = next;
            row.RequestDocument = input.RequestDocument;
            // A note alone adds to Notes but doesn't touch UpdatedUtc or history.
            if (note is not null)
                row.Notes.Add(new(now, admin, "note", note));
            if (changed)
            {
                item.UpdatedUtc = now;
                // Entries with actor "team" are what Unread detects, so a changed review shows as
                // unread to the owner. Null parts become empty segments in the joined text.
                item.History.Add(new(now, "team", "review", string.Join(" | ", service,
                    execution, payment, activation,
                    with, deficiency, next, input.RequestDocument ? "درخواست مدرک خصوصی" : null)));
            }
            return true;
        });
    }
    /// <summary>
    /// The service must exist on the case. The ticket is created before the case is updated, and
    /// Single throws if the case no longer exists. A row waiting on the customer without a document
    /// request goes back to the team.
    /// </summary>
    public SupportMessage Send(
        OnboardingCase item, string service, string text, DateTime now)
    {
        if (!item.Services.ContainsKey(service))
            throw new DomainValidationException("خدمت را انتخاب کنید");
        var ticket = support.Send(item.Shop, 0, "مالک فروشگاه", new SupportInput(
            "question", Short(text, 2000),
            null, null, null, null), "", null, now, item.Id, service);
        data.Onboarding(list =>
        {
            var current = list.Single(x => x.Id == item.Id);
            var row = current.Services[service];
            if (row.With == "customer" && !row.RequestDocument)
                Forward(row);
            current.UpdatedUtc = now;
            current.History.Add(new(now, "owner", "ticket", service));
            return true;
        });
        return ticket;
    }
    /// <summary>
    /// Newest first.
    /// </summary>
    public List<SupportMessage> Tickets(string id)
        => [.. data.Support().Where(x => x.OnboardingId == id).OrderByDescending(x => x.CreatedUtc)];
    /// <summary>
    /// Builds the owner-facing view: it leaves out internal Notes and DocumentAccess and lists only
    /// unexpired documents.
    /// </summary>
    public object PublicView(OnboardingCase item, DateTime now)
    {
        var tickets = Tickets(item.Id);
        return new
        {
            item.Id,
            item.Shop,
            item.Channel,
            item.Activity,
            item.History,
            item.UpdatedUtc,
            item.SellerTermsVersion,
            documents = item.Documents.Where(d => d.ExpiresUtc > now),
            unread = Unread(item, tickets),
            services = item.Services.ToDictionary(x => x.Key, x => new
            {
                x.Value.Status,
                x.Value.Mode,
                x.Value.Execution,
                x.Value.Payment,
                x.Value.Activation,
                x.Value.With,
                x.Value.Deficiency,
                x.Value.NextStep,
                x.Value.RequestDocument
            }),
            tickets = tickets.Select(t => new
            {
                t.Id,
                service = t.OnboardingService,
                t.Text,
                t.Status,
                t.Reply,
                t.CreatedUtc,
                t.RepliedUtc
            })
        };
    }
    /// <summary>
    /// The version must equal the approved terms, and only "web" cases can accept. Accepting the
    /// same version again returns true without a new history entry.
    /// </summary>
    public bool AcceptSellerTerms(string id, string version, DateTime now)
    {
        if (version is null || version != SellerTerms)
            return false;
        return data.Onboarding(list =>
        {
            var item = list.SingleOrDefault(x => x.Id == id);
            if (item is null || item.Channel != "web")
                return false;
            if (item.SellerTermsVersion == version)
                return true;
            item.SellerTermsVersion = version;
            item.History.Add(new(now, "owner", "seller-terms", version));
            item.UpdatedUtc = now;
            return true;
        });
    }

    /// <summary>
    /// A case that has never been seen compares against DateTime.MinValue, so any team entry or
    /// ticket reply makes it unread.
    /// </summary>
    private static bool Unread(OnboardingCase item, IEnumerable<SupportMessage> tickets)
    {
        var seen = item.OwnerSeenUtc ?? DateTime.MinValue;
        return item.History.Any(h => h.Actor == "team" && h.AtUtc > seen)
            || tickets.Any(t => t.RepliedUtc > seen);
    }
    /// <summary>
    /// The seen time only moves forward: a null value is replaced, but with 10:05 stored a call at
    /// 10:00 keeps 10:05.
    /// </summary>
    public void Seen(string id, DateTime now)
        => data.Onboarding(list =>
        {
            var item = list.SingleOrDefault(x => x.Id == id);
            if (item is not null && !(item.OwnerSeenUtc >= now))
                item.OwnerSeenUtc = now;
            return true;
        });
    /// <summary>
    /// The type comes from the leading bytes, not from a name. Null content gives an empty span and
    /// is rejected as an unknown type.
    /// </summary>
    public OnboardingDocument Upload(string id, string service, byte[] content, DateTime now)
    {
        var bytes = content.AsSpan();
        var extension = bytes.StartsWith("%PDF-"u8) ? "pdf"
            : bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "png"
            : bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "jpg" : null;
        if (extension is null || content.Length > DocumentLimit)
            throw new DomainValidationException("مدرک را در قالب PDF، PNG یا JPEG و حداکثر ۲ مگابایت بفرستید");
        return data.Onboarding(list =>
        {
            var item = list.SingleOrDefault(x => x.Id == id);
            if (item is null || !item.Services.TryGetValue(service, out var row))
                return null;
            // Uploads need an open document request on a row that is waiting on the customer.
            if (row.Execution != "needs-info" || row.With != "customer" || !row.RequestDocument)
                throw new DomainValidationException("ارسال مدرک بعد از ثبت درخواست رفع نقص در دسترس است");
            // At most three unexpired documents per service; expired ones don't count.
            if (item.Documents.Count(d => d.Service == service && d.ExpiresUtc > now) >= 3)
                throw new DomainValidationException("حداکثر سه مدرک فعال برای هر خدمت قابل ثبت است");
            var document = new OnboardingDocument(PlatformData.NewId(16), service, extension, now + Retention);
            Directory.CreateDirectory(data.OnboardingDocuments);
            File.WriteAllBytes(DocumentPath(document.Id), content);
            item.Documents.Add(document);
            item.History.Add(new(now, "owner", "document", service));
            item.DocumentAccess.Add(new(now, "owner", "upload", document.Id));
            // Forward clears the request, so each further upload needs a new review asking for it.
            Forward(row);
            item.UpdatedUtc = now;
            return document;
        });
    }

    /// <summary>
    /// Returns null for an unknown, expired or missing document or file. Each read is logged with
    /// its actor, and the name is generic, built from the stored extension.
    /// </summary>
    public (byte[] bytes, string name)? Download(
        string id, string documentId, string actor, DateTime now)
        => data.Onboarding(list =>
        {
            var item = list.SingleOrDefault(x => x.Id == id);
            var document = item?.Documents.SingleOrDefault(d => d.Id == documentId && d.ExpiresUtc > now);
            if (document is null)
                return null;
            var path = DocumentPath(document.Id);
            if (!File.Exists(path))
                return null;
            var bytes = File.ReadAllBytes(path);
            item.DocumentAccess.Add(new(now, actor, "download", document.Id));
            return ((byte[], string)?)(bytes, "document." + document.Extension);
        });
    /// <summary>
    /// Exits early when there are no stale files and no expired records. Otherwise it deletes the
    /// files of expired records and removes those records, then deletes stale files that no
    /// remaining record references. File.Delete doesn't throw for a file that is already gone.
    /// </summary>
    public void Purge(DateTime now)
    {
        if (!Directory.Exists(data.OnboardingDocuments))
            return;
        var files = Directory.EnumerateFiles(data.OnboardingDocuments, "*.bin")
            .Where(path => File.GetLastWriteTimeUtc(path) <= now - Retention).ToArray();
        if (files.Length == 0 && !data.Onboarding().Any(x => x.Documents.Any(d => d.ExpiresUtc <= now)))
            return;
        data.Onboarding(list =>
        {
            foreach (var item in list)
            {
                foreach (var document in item.Documents.Where(d => d.ExpiresUtc <= now))
                    File.Delete(DocumentPath(document.Id));
                item.Documents.RemoveAll(d => d.ExpiresUtc <= now);
            }
            var retained = list.SelectMany(x => x.Documents).Select(d => DocumentPath(d.Id)).ToHashSet();
            foreach (var path in files.Where(path => !retained.Contains(path)))
                File.Delete(path);
            return true;
        });
    }
    /// <summary>
    /// Files are stored as id.bin; the real extension lives only on the record.
    /// </summary>
    private string DocumentPath(string id)
        => Path.Combine(data.OnboardingDocuments, id + ".bin");

    /// <summary>
    /// Gives the row to the team and closes any document request. "needs-info" becomes "reviewing",
    /// and any other execution state is kept.
    /// </summary>
    private static void Forward(OnboardingChecklist row)
    {
        if (row.Execution == "needs-info")
            row.Execution = "reviewing";
        row.With = "team";
        row.RequestDocument = false;
    }
    /// <summary>
    /// The match is exact and case-sensitive, and null is rejected.
    /// </summary>
    private static string Choice(string value, string[] allowed)
    {
        if (value is null || !allowed.Contains(value))
            throw new DomainValidationException("یکی از گزینه\u200Cهای معتبر را انتخاب کنید");
        return value;
    }
    /// <summary>
    /// Trims first, so "  abc  " with max 2 is three characters long and throws. Null or blank text
    /// gives null.
    /// </summary>
    private static string Short(string value, int max)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        if (text.Length > max)
            throw new DomainValidationException($"متن حداکثر {max} حرف باشد");
        return text;
    }
    /// <summary>
    /// Save requires exactly these keys and walks them in this order, which fixes the order of
    /// checklist history entries.
    /// </summary>
    public static IReadOnlyList<string> Services { get; } =
        ["domain", "enamad", "tax", "gateway", "sms", "shipping"];

    /// <summary>
    /// Id is the signup id or the owner link id, and cases store it as SignupId.
    /// </summary>
    private sealed record ShopOwner(string Id, string Shop, string ShopName, string Account);
}
