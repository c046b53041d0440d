using System.Text.Json;
using System.Text.RegularExpressions;
using ElsaNix.Web.Domain.Licensing.Licenses;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Licensing.Sales;

/// <summary>
/// مشتری دفتر فروشنده: آن‌چه برای تماس و صدور لایسنس لازم است.
/// </summary>
public sealed class SalesCustomer
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Phone { get; set; }

    /// <summary>
    /// ایمیل تماس مشتری، اختیاری.
    /// </summary>
    public string? Email { get; set; }

    public string? City { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// مشتری سرویس ابری دارد؛ فروشگاه ابری او در <see cref="CloudShop"/> نگه‌داشته می‌شود.
    /// </summary>
    public bool Cloud { get; set; }

    /// <summary>
    /// نام فروشگاه ابری مشتری؛ برای مشتری‌های دیگر خالی.
    /// </summary>
    public string? CloudShop { get; set; }

    /// <summary>
    /// شناسه‌ی سخت‌افزاری سرور مشتری، اختیاری.
    /// </summary>
    public string? ServerId { get; set; }

    public bool Archived { get; set; }

    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// لایسنس امضا شده با تاریخ و یادداشت در دفتر.
/// </summary>
public sealed class IssuedLicense
{
    public string LicenseId { get; set; } = string.Empty;

    public string CustomerId { get; set; } = string.Empty;

    public DateTime IssuedUtc { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Defaults to empty rather than null when nothing is set.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// این لایسنس از بیرون وارد دفتر شده است، نه در همین دفتر صادر شده.
    /// </summary>
    public bool Imported { get; set; }
}

/// <summary>
/// پیکر پرونده‌ی دفتر فروشنده.
/// </summary>
public sealed class SalesBookData
{
    /// <summary>
    /// A new book starts at 1, and so does a file read by a deserializer that omits Version and
    /// leaves the initializer in place.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// A book that lacks these lists starts with empty ones rather than null.
    /// </summary>
    public List<SalesCustomer> Customers { get; set; } = [];

    public List<IssuedLicense> Licenses { get; set; } = [];
}

/// <summary>
/// The seller's own desk over the license issuer: who bought what, which files were handed
/// over, issuing and renewing.
///
/// It stores customers and the license files already issued (kept verbatim as proof of what
/// was given). Expiry, status and the plan are read back from the signed files themselves.
/// </summary>
public sealed class SalesBook
{
    public const string FileName = "sales-book.json";

    /// <summary>Long enough to reach a shop before its license runs out.</summary>
    public const int ExpiringDays = 30;

    /// <summary>
    /// Save keeps only the newest 50 earlier copies of the book in the history folder; older ones
    /// are deleted.
    /// </summary>
    private const int HistoryKept = 50;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { WriteIndented = true };

    /// <summary>
    /// Customer ids are 1 to 40 characters and start with a letter or digit. Duplicates are refused
    /// without regard to case.
    /// </summary>
    private static readonly Regex IdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,39}$");
    /// <summary>
    /// Checked after lowercasing, so "Shop1" is accepted and stored as "shop1".
    /// </summary>
    private static readonly Regex ShopPattern = new(@"^[a-z0-9][a-z0-9-]{0,39}$");
    /// <summary>
    /// Only ids in this exact lowercase form count toward the next number; "Shop-0003" or "acme"
    /// are ignored.
    /// </summary>
    private static readonly Regex NumberedId = new(@"^shop-(\d+)$");
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    private readonly IReadOnlyCollection<byte[]> _trustedKeys;
    private readonly Func<LicensePayload, string> _sign;
    private readonly Func<DateTime> _utcNow;
    private readonly SalesBookData _data;

    // Request threads share one book: the file round-trip and the history pruning must never
    // interleave.
    private readonly object _gate = new();

    public SalesBook(string folder, IReadOnlyCollection<byte[]> trustedKeys,
                     Func<LicensePayload, string> sign, Func<DateTime>? utcNow = null)
    {
        Folder = Path.GetFullPath(folder);
        _trustedKeys = trustedKeys;
        _sign = sign;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        // With no file on disk, or a file holding JSON null, the book starts empty. A malformed
        // file throws here.
        _data = File.Exists(BookPath)
            ? JsonSerializer.Deserialize<SalesBookData>(File.ReadAllText(BookPath), Json) ?? new()
            : new();
    }

    public string Folder { get; }
    public string BookPath => Path.Combine(Folder, FileName);
    public string LicensesFolder => Path.Combine(Folder, "licenses");

    /// <summary>
    /// The business-local calendar day, so days left and default start dates follow local midnight,
    /// not UTC midnight.
    /// </summary>
    private DateTime Today => BusinessClock.ToLocal(_utcNow()).Date;

    // ── Customers ───────────────────────────────────────────────────────────

    public IReadOnlyList<CustomerView> Customers()
    {
        // Archived customers sort after live ones. Customers with no expiry, or no readable
        // license, go last among their group.
        lock (_gate)
            return _data.Customers
                .Select(View)
                .OrderBy(c => c.Customer.Archived)                        // live shops on top
                .ThenBy(c => c.DaysLeft ?? int.MaxValue)                  // then those closest to expiry
                .ThenBy(c => c.Customer.Name, StringComparer.CurrentCulture)
                .ToList();
    }

    public (CustomerView Customer, IReadOnlyList<LicenseView> Licenses) Customer(string id)
    {
        lock (_gate)
        {
            var customer = Find(id);
            // Describe gives null for a license that no longer reads, so this list may hold nulls.
            return (View(customer), LicensesOf(customer.Id).Select(Describe).ToList()!);
        }
    }

    public SalesCustomer SaveCustomer(CustomerInput input, string? existingId = null)
    {
        lock (_gate)
        {
            var name = input.Name?.Trim() ?? "";
            // The name must be 1 to 100 characters after trimming.
            if (name.Length is 0 or > 100)
                throw new ToolException("نام مشتری لازم است (حداکثر ۱۰۰ حرف).");

            var cloudShop = Clean(input.CloudShop)?.ToLowerInvariant();
            if (input.Cloud && cloudShop is not null && !ShopPattern.IsMatch(cloudShop))
                throw new ToolException("نام فروشگاه ابری فقط حرف کوچک انگلیسی، رقم و خط تیره است (مثل shop1).");

            // Licensed customers get their server pinned here; a blank box keeps the one on file.
            var serverId = Clean(input.ServerId) is { } sid
                ? LicenseIssuer.NormalizeServerId(sid) : null;

            // Normalized lowercased.
            var email = Clean(input.Email)?.ToLowerInvariant();
            if (email is not null && (email.Length > 200 || !EmailPattern.IsMatch(email)))
                throw new ToolException("ایمیل مشتری نامعتبر است.");

            SalesCustomer customer;
            if (existingId is null)
            {
                // A typed id is honoured only when the customer is created. An existing customer's
                // id never changes.
                var id = Clean(input.Id) ?? NextId();
                if (!IdPattern.IsMatch(id))
                    throw new ToolException("شناسه\u200Cی مشتری فقط حرف انگلیسی، رقم، - و _ است (مثل shop-0001).");
                // "Shop-0001" and "shop-0001" count as the same customer everywhere in the book,
                // so they must not coexist.
                if (_data.Customers.Any(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    throw new ToolException("مشتری با شناسه\u200Cی " + id + " از قبل هست.");

                customer = new SalesCustomer { Id = id, CreatedUtc = _utcNow() };
                _data.Customers.Add(customer);
            }
            else
            {
                customer = Find(existingId);
            }

            customer.Name = name;
            customer.Phone = Clean(input.Phone);
            customer.Email = email;

            customer.City = Clean(input.City);
            customer.Notes = Clean(input.Notes);
            customer.Cloud = input.Cloud;
            customer.CloudShop = input.Cloud ? cloudShop : null;
            // A blank server box keeps the pinned server rather than clearing it.
            customer.ServerId = serverId ?? customer.ServerId;

            Save();
            return customer;
        }
    }

    public void SetArchived(string id, bool archived)
    {
        lock (_gate)
        {
            Find(id).Archived = archived;
            Save();
        }
    }

    /// <summary>
    /// Issue a new license for a customer from the terms the seller filled in.
    /// </summary>
    public LicenseView Issue(IssueInput input)
    {
        lock (_gate)
        {
            var customer = Find(input.CustomerId);
            // A server typed on the form wins. Otherwise the customer's pinned server is used, and
            // with neither the issue is refused.
            var serverId = Clean(input.ServerId) ?? customer.ServerId
                ?? throw new ToolException("شناسه\u200Cی سرور فروشگاه لازم است.");

            var limits = new Dictionary<Limit, int?>();
            // A missing limits map means every figure takes its package default.
            foreach (var (key, value) in input.Limits ?? new())
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue; // boxes the seller left alone carry their package default
                // TryParse also accepts bare numbers such as "99". IsDefined rejects the ones that
                // name no Limit.
                if (!Enum.TryParse(key, ignoreCase: true, out Limit limit) || !Enum.IsDefined(limit))
                    throw new ToolException("سقف ناشناخته: " + key);
                limits[limit] = LicenseIssuer.ParseLimit(limit, value);
            }

            var starts = Clean(input.Starts) is { } text ? LicenseIssuer.ParseDate(text) : Today;
            // An exact expiry date wins over "no expiry", which wins over a month count. A missing
            // month count is passed as 0.
            var expires = Clean(input.Expires) is { } exact
                ? (DateTime?)LicenseIssuer.ParseDate(exact)
                : input.NoExpiry
                    ? null
                    : LicenseIssuer.ExpiryAfterMonths(starts, input.Months ?? 0);

            var terms = new LicenseTerms(customer.Id, customer.Name, serverId, input.Plan,
                input.Extras ?? Array.Empty<string>(), limits,
                starts, expires);

            return Add(customer, terms, Clean(input.Note));
        }
    }

    /// <summary>
    /// Renewal is the same signing path as issuing — the payload is rebuilt from the given
    /// license with only the calendar moved, so one path is tested, not two.
    /// </summary>
    public LicenseView Renew(string licenseId, int months)
    {
        lock (_gate)
        {
            var original = FindLicense(licenseId);
            var payload = Read(original) ?? throw new ToolException(
                "این لایسنس خوانده نمی\u200Cشود و تمدید نمی\u200Cشود؛ لایسنس تازه صادر کنید.");
            var customer = Find(original.CustomerId);

            // The name is taken from the customer record, so a renamed customer gets the current
            // name on the renewal.
            var terms = LicenseIssuer.Renewal(payload, months, Today) with { CustomerName = customer.Name };
            return Add(customer, terms, "تمدید " + LicenseIssuer.PersianNumber(months) + " ماهه\u200Cی " + payload.LicenseId);
        }
    }

    /// <summary>
    /// Import license files the seller was already handed. Every file is verified against the
    /// trusted keys before it is believed: an unsigned file must not be able to teach the book
    /// who a customer is.
    /// </summary>
    public ImportResult Import(IEnumerable<(string FileName, string Text)> files)
    {
        lock (_gate)
        {
            var added = 0;
            var skipped = 0;
            var problems = new List<string>();

            foreach (var (fileName, text) in files)
            {
                // A file that fails verification is only reported. It creates no customer and no
                // license.
                var check = LicenseFile.Read(text, _trustedKeys);
                if (!check.IsValid)
                {
                    problems.Add(fileName + ": " + check.Message);
                    continue;
                }
                var payload = check.Payload!;

                // License ids compare exactly (case-sensitive), the same as FindLicense.
                if (_data.Licenses.Any(l => l.LicenseId == payload.LicenseId))
                {
                    // Already here — silent, because "import the whole folder" twice must be safe.
                    skipped++;
                    continue;
                }

                var customer = _data.Customers.FirstOrDefault(c =>
                    c.Id.Equals(payload.CustomerId, StringComparison.OrdinalIgnoreCase));
                if (customer is null)
                {
                    customer = new SalesCustomer
                    {
                        Id = payload.CustomerId,
                        Name = payload.CustomerName,
                        CreatedUtc = payload.IssuedUtc
                    };
                    _data.Customers.Add(customer);
                }

                var license = new IssuedLicense
                {
                    LicenseId = payload.LicenseId,
                    CustomerId = customer.Id,
                    Content = text.Trim().TrimStart('\uFEFF'),
                    IssuedUtc = payload.IssuedUtc,
                    Imported = true
                };
                _data.Licenses.Add(license);

                // The newest license decides which server this customer runs on; an older one
                // must never overwrite a newer host.
                if (LicensesOf(customer.Id).First() == license)
                    customer.ServerId = payload.ServerId;

                WriteLicenseFile(license, payload);
                added++;
            }

            // When every file was skipped or rejected, the book is unchanged and nothing is
            // written.
            if (added > 0)
                Save();
            return new ImportResult(added, skipped, problems);
        }
    }

    /// <summary>
    /// Import a whole sales book from another copy of the app. Customers merge by id
    /// (existing ones win).
    /// </summary>
    public ImportResult ImportBook(string json)
    {
        SalesBookData incoming;
        try
        {
            // A leading byte-order mark is stripped because the deserializer would reject it. JSON
            // null is treated as an empty book.
            incoming = JsonSerializer.Deserialize<SalesBookData>(json.Trim().TrimStart('\uFEFF'), Json)
                       ?? new SalesBookData();
        }
        catch (JsonException)
        {
            throw new ToolException("این فایل دفتر فروش (sales-book.json) نیست.");
        }

        lock (_gate)
        {
            // Incoming customers with ids outside IdPattern are dropped. Customers already on file
            // keep their own details.
            foreach (var customer in incoming.Customers.Where(c => IdPattern.IsMatch(c.Id)))
                if (!_data.Customers.Any(c => c.Id.Equals(customer.Id, StringComparison.OrdinalIgnoreCase)))
                    _data.Customers.Add(customer);
            // This save is needed because Import only saves when at least one license is added.
            Save(); // the customers land even if one of their license files won't read
        }

        // The incoming licenses go through the same verification as loose files. Import takes the
        // gate itself.
        return Import(incoming.Licenses.Select(l => (l.LicenseId, l.Content)));
    }

    // ── Purchases and contacts ──────────────────────────────────────────────

    /// <summary>A licensed shop by the machine it runs on.</summary>
    public SalesCustomer? FindByServer(string serverId)
    {
        // Cloud customers are never matched by server. The gate is re-entrant, so IssueBought can
        // call this while holding it.
        lock (_gate)
            return _data.Customers.FirstOrDefault(c =>
                !c.Cloud && c.ServerId is not null && ServerIdentity.SameId(c.ServerId, serverId));
    }

    /// <summary>
    /// A license purchase made by the shop itself: the new term is filed against its customer.
    /// </summary>
    public LicenseView IssueBought(string serverId, string name, string? email, string? phone,
                                   string plan, int months, string? note)
    {
        lock (_gate)
        {
            // The id is normalized before it is used for the lookup and before it is stored.
            serverId = LicenseIssuer.NormalizeServerId(serverId);

            // A machine with no customer on file gets one.
            var customer = FindByServer(serverId)
                ?? SaveCustomer(new CustomerInput(null, name, phone, null, null,
                    Cloud: false, null, serverId, email));
            // The purchase's contact details only fill blanks. They never overwrite what the book
            // already has.
            if (email is not null && customer.Email is null)
                customer.Email = email.Trim().ToLowerInvariant();
            if (phone is not null && customer.Phone is null)
                customer.Phone = phone.Trim();

            // This picks the newest readable license for this machine. A plan that matches only by
            // case still counts as the same plan.
            var current = LicensesOf(customer.Id)
                .Select(l => (License: l, Payload: Read(l)))
                .FirstOrDefault(x => x.Payload is not null && ServerIdentity.SameId(x.Payload.ServerId, serverId));

            // Same plan: the renewal path — the same calendar, the same limits, one signing code.
            if (current.Payload is not null && string.Equals(current.Payload.Plan, plan, StringComparison.OrdinalIgnoreCase))
                return Add(customer, LicenseIssuer.Renewal(current.Payload, months, Today) with { CustomerName = customer.Name }, note);

            // A different package: a fresh license for the same machine, starting today.
            var today = Today;
            // No extras and no limit overrides, so the new package's defaults apply in full.
            var terms = new LicenseTerms(customer.Id, customer.Name, serverId, plan,
                Array.Empty<string>(), new Dictionary<Limit, int?>(),
                today, LicenseIssuer.ExpiryAfterMonths(today, months));
            return Add(customer, terms, note);
        }
    }

    /// <summary>
    /// The shop's own details travel with a cloud purchase; the book learns them so the seller
    /// already knows who pays.
    /// </summary>
    public SalesCustomer AddCloudCustomer(string shop, string name, string? email, string? phone)
    {
        lock (_gate)
        {
            var existing = _data.Customers.FirstOrDefault(c =>
                c.Cloud && string.Equals(c.CloudShop, shop, StringComparison.OrdinalIgnoreCase));
            // SaveCustomer overwrites every field, so existing notes are passed back in to keep
            // them. A null server keeps the pinned one.
            return SaveCustomer(new CustomerInput(null, name, phone, null, existing?.Notes,
                Cloud: true, shop, null, email), existing?.Id);
        }
    }

    /// <summary>Live customers with an email on file, with their current license.</summary>
    public IReadOnlyList<(SalesCustomer Customer, LicenseView? Current)> Contacts()
    {
        // Current is null for a customer with no readable license.
        lock (_gate)
            return _data.Customers
                .Where(c => !c.Archived && c.Email is not null)
                .Select(c => (c, View(c).Current))
                .ToList();
    }

    /// <summary>The .lic content for one license, by its id — what the download buttons hand over.</summary>
    public (string FileName, string Text) LicenseFileOf(string licenseId)
    {
        lock (_gate)
        {
            var license = FindLicense(licenseId);
            // A license that won't read is still handed over, named by its id.
            return (FileNameOf(license, Read(license)), license.Content);
        }
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private LicenseView Add(SalesCustomer customer, LicenseTerms terms, string? note)
    {
        // The caller holds the gate.
        var payload = LicenseIssuer.Build(terms, _utcNow());
        var content = _sign(payload);

        // The key signs exactly what it is given; check what came back the way the server will.
        var check = LicenseFile.Read(content, _trustedKeys);
        // Nothing has been added to the book yet, so a failed check leaves the book untouched.
        if (check is { IsValid: false })
            throw new ToolException(check.Message);

        var license = new IssuedLicense
        {
            LicenseId = payload.LicenseId,
            CustomerId = customer.Id,
            Content = content,
            IssuedUtc = payload.IssuedUtc,
            Note = note
        };
        _data.Licenses.Add(license);

        // Issuing moves the customer to the server this license is for.
        customer.ServerId = payload.ServerId;
        // Issuing a license brings an archived customer back to the live list.
        customer.Archived = false;

        // The book is saved before the license file is written, so the ledger is never behind the
        // folder.
        Save();
        WriteLicenseFile(license, payload);
        return Describe(license)!;
    }

    private CustomerView View(SalesCustomer customer)
    {
        var licenses = LicensesOf(customer.Id).ToList();
        // The newest license that still reads is the current one. Status is "none" when none
        // reads.
        var current = licenses.Select(Describe).FirstOrDefault(v => v is not null);
        return new CustomerView(customer, licenses.Count, current, current?.Status ?? "none", current?.DaysLeft);
    }

    private LicenseView? Describe(IssuedLicense license)
    {
        var payload = Read(license);
        if (payload is null)
            return null;

        var plan = payload.PlanDefinition;
        var subscription = payload.ToSubscription();
        var expires = LicenseIssuer.LastDay(payload);
        // Both ends are whole dates, so the difference is a whole number of days. A license
        // expiring today has 0 days left.
        var daysLeft = expires is { } end ? (int)(end - Today).TotalDays : (int?)null;

        // No expiry date means "active". 31 days left is "active" and 30 through 0 is "expiring".
        // Past expiry it is "grace" within the grace period, then "expired".
        var status = daysLeft switch
        {
            null => "active",
            > ExpiringDays => "active",
            >= 0 => "expiring",
            _ => -daysLeft.GetValueOrDefault() <= SubscriptionTerms.GracePeriod.TotalDays ? "grace" : "expired"
        };

        var extras = payload.ExtraFeatureValues.Select(f => new NamedValue(f.ToString(), LicensingTitles.Of(f))).ToList();

        // Every limit is listed; Customised marks those the license sets itself.
        var limits = Enum.GetValues<Limit>()
            .Select(l => new NamedValue(l.ToString(), LicensingTitles.Of(l), subscription.LimitOf(l), payload.Limits.ContainsKey((int)l)))
            .ToList();

        return new LicenseView(payload.LicenseId, payload.CustomerId, payload.CustomerName, payload.ServerId,
            plan.Code, plan.Title, extras, limits,
            LicenseIssuer.PersianDayOfUtc(payload.StartsUtc), expires is { } e ? LicenseIssuer.PersianDay(e) : null,
            expires, daysLeft, status,
            license.IssuedUtc, LicenseIssuer.PersianDayOfUtc(license.IssuedUtc),
            license.Note, license.Imported, FileNameOf(license, payload));
    }

    private LicensePayload? Read(IssuedLicense license) =>
        LicenseFile.Read(license.Content, _trustedKeys).Payload;

    /// <summary>
    /// Newest issue time first. On equal times, the license added to the list later comes first.
    /// </summary>
    private IEnumerable<IssuedLicense> LicensesOf(string customerId) =>
        _data.Licenses
            .Select((license, i) => (license, i))
            .Where(x => x.license.CustomerId.Equals(customerId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.license.IssuedUtc).ThenByDescending(x => x.i)
            .Select(x => x.license);

    /// <summary>
    /// Customer ids match without regard to case. An unknown id throws.
    /// </summary>
    private SalesCustomer Find(string id) =>
        _data.Customers.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ToolException("مشتری " + id + " پیدا نشد.");

    private IssuedLicense FindLicense(string id) =>
        _data.Licenses.FirstOrDefault(l => l.LicenseId == id)
        ?? throw new ToolException("لایسنس " + id + " پیدا نشد.");

    /// <summary>shop-0001, shop-0002 … continuing from the highest one on file (never reusing a freed number).</summary>
    private string NextId()
    {
        // With shop-0007 and shop-12 on file, the next id is shop-0013.
        var highest = _data.Customers
            .Select(c => NumberedId.Match(c.Id))
            .Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value))
            .DefaultIfEmpty(0)
            .Max();
        // The number is padded to four digits. After 9999 it simply grows, for example shop-10000.
        return $"shop-{highest + 1:0000}";
    }

    /// <summary>The download name of a license; one the book cannot read is named by its license id.</summary>
    private static string FileNameOf(IssuedLicense license, LicensePayload? payload) =>
        payload is null ? license.LicenseId + ".lic" : LicenseIssuer.FileName(payload);

    /// <summary>
    /// Write-if-absent: a license file already parked in the folder is never overwritten.
    /// </summary>
    private void WriteLicenseFile(IssuedLicense license, LicensePayload payload)
    {
        // The customer id is passed through SafeFileName before it becomes a folder name.
        var customerFolder = Path.Combine(LicensesFolder, LicenseIssuer.SafeFileName(license.CustomerId));
        Directory.CreateDirectory(customerFolder);

        var path = Path.Combine(customerFolder, LicenseIssuer.FileName(payload));
        if (!File.Exists(path))
            File.WriteAllText(path, license.Content);
    }

    private void Save()
    {
        Directory.CreateDirectory(Folder);

        // The new book is written to a side file first. A failure while writing leaves the current
        // book whole.
        var temp = BookPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_data, Json));

        if (File.Exists(BookPath))
        {
            var history = Path.Combine(Folder, "history");
            Directory.CreateDirectory(history);

            // The outgoing book is copied into history before it is replaced. Two saves in the
            // same millisecond share one history file.
            File.Copy(BookPath, Path.Combine(history, $"sales-book-{_utcNow():yyyyMMdd-HHmmssfff}.json"), overwrite: true);
            // The fixed-width timestamp in the name makes name order equal time order, so skipping
            // 50 keeps the newest 50.
            foreach (var old in Directory.GetFiles(history, "sales-book-*.json")
                                         .OrderByDescending(f => f).Skip(HistoryKept))
                File.Delete(old);
        }

        // Replacing by move means readers see either the old book or the new one, never half of
        // each.
        File.Move(temp, BookPath, overwrite: true);
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so "not given" has a single representation.
    /// </summary>
    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
