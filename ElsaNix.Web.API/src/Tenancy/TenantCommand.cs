/*
 * Recognizes and runs two command-line verbs: "tenant" commands that manage shops on the cloud
 * server, and "database" commands that set up and maintain a local install. IsCommand detects the
 * verbs, and HostArgs reduces the arguments passed to the host to colon-named settings. RunAsync
 * parses the command line with Parse and checks the action and options against per-verb tables. It
 * then applies id, confirmation and file rules before dispatching to TenantProvisioner,
 * TenantMaintenance or the local helpers. Results go to the supplied TextWriter, and the method
 * returns 0 on success, 1 on failure or reported problems, and 2 for usage and confirmation
 * errors.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.Backup;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// دستورهای مدیریت فروشگاه‌ها روی خط فرمان سرور ابری:
/// فقط روی خود سرور اجرا می‌شود چون فایل فروشگاه‌ها و دسترسی SQL لازم دارد.
///   dotnet ElsaNix.Web.API.dll tenant list
///   dotnet ElsaNix.Web.API.dll tenant create shop1 --name="فروشگاه ..."
///   dotnet ElsaNix.Web.API.dll tenant disable shop1
///   dotnet ElsaNix.Web.API.dll tenant enable shop1
///   dotnet ElsaNix.Web.API.dll tenant delete shop1 --confirm=shop1
///   dotnet ElsaNix.Web.API.dll tenant migrate
///   dotnet ElsaNix.Web.API.dll tenant migrate shop1 --dry-run
///   dotnet ElsaNix.Web.API.dll tenant status
///   dotnet ElsaNix.Web.API.dll tenant restore shop1 C:\backups\shop1.bak --confirm=shop1
///   dotnet ElsaNix.Web.API.dll tenant create shop2 --from-backup=C:\backups\shop.bak
/// تنظیم‌ها (Tenancy__Enabled و Tenancy__Provisioning__*) همان تنظیمات سایت است.
/// روی نصب محلی:
///   ElsaNix.Web.API.exe database init|migrate|status|restore|reset-admin (با ConnectionStrings__DbConnection همان برنامه)
/// </summary>
public static class TenantCommand
{
    /// <summary>
    /// IsCommand matches this against the first argument ignoring case, so "TENANT list" is also
    /// treated as a command.
    /// </summary>
    public const string Verb = "tenant";

    /// <summary>
    /// دستورهای دیتابیس نصب محلی: init و migrate و status و restore و reset-admin.
    /// </summary>
    public const string LocalVerb = "database";

    // گزینه‌های مجاز هر دستور: اشتباه تایپ شده (مثلاً `--confrim`) خطا می‌شود
    // نه اینکه بی‌اثر بماند و عملیات پشت آن برود.
    private static readonly Dictionary<string, string[]> Allowed = new()
    {
        ["list"] = [],
        ["create"] = ["name", "branch", "admin", "from-backup"],
        ["disable"] = [],
        ["enable"] = [],
        ["delete"] = ["confirm", "keep-database", "no-backup"],
        ["migrate"] = ["dry-run", "no-backup"],
        ["status"] = [],
        ["restore"] = ["confirm", "no-backup"]
    };

    // دستورهایی که شناسه‌ی فروشگاه لازم ندارند.
    private static readonly string[] WithoutId = ["list", "migrate", "status"];

    /// <summary>
    /// These keys are lower-case and match because Parse lower-cases the action. Option names are
    /// later compared ignoring case. For "restore", the backup file path arrives as the positional
    /// Id, not as File.
    /// </summary>
    private static readonly Dictionary<string, string[]> LocalAllowed = new()
    {
        ["init"] = ["admin", "grant", "no-backup", "result"],
        ["migrate"] = ["dry-run", "no-backup"],
        ["status"] = [],
        ["restore"] = ["server", "no-backup"],
        ["reset-admin"] = ["admin"]
    };

    /// <summary>
    /// Maps the problem codes in a status report to readable text. WriteStatus prints any code
    /// missing from this table as the raw code.
    /// </summary>
    private static readonly Dictionary<string, string> ProblemTexts = new()
    {
        ["DATABASE"] = "دیتابیس در دسترس نیست",
        ["PENDING_MIGRATIONS"] = "Migration اجرا نشده دارد (tenant migrate)",
        ["BACKUP_LATE"] = "بکاپ خودکار امروز عقب افتاده",
        ["BACKUP_FAILED"] = "آخرین بکاپ خودکار ناموفق بود",
        ["BACKUP_AUTO_OFF"] = "بکاپ خودکار خاموش است",
        ["BACKUP_FOLDER"] = "پوشه‌ی بکاپ خوانده نمی‌شود",
        ["COPY_FAILED"] = "کپی دوم بکاپ ناموفق بود",
        ["COPY_MISSING"] = "آخرین بکاپ در پوشه‌ی کپی نیست"
    };

    /// <summary>
    /// Action is the lower-cased first positional, or "help" when there is none. Id and File are
    /// the second and third positionals. Option values are null for bare flags such as --dry-run
    /// despite the non-nullable type, so flags are tested with ContainsKey.
    /// </summary>
    public sealed record Parsed(string Action, string? Id, IReadOnlyDictionary<string, string> Options,
        string? File = null);

    /// <summary>آیا خط فرمان برای این دستور است؟ (برنامه قبل از ساخت وب هاست مسیر را می‌گیرد.)</summary>
    public static bool IsCommand(string[] args) =>
        args.Length > 0 && (string.Equals(args[0], Verb, StringComparison.OrdinalIgnoreCase) || IsLocal(args));

    /// <summary>
    /// Only the first argument decides the mode. Parse also uses this to allow one fewer positional
    /// for "database restore".
    /// </summary>
    private static bool IsLocal(string[] args) =>
        args.Length > 0 && string.Equals(args[0], LocalVerb, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// آرگومان‌هایی که به وب هاست می‌رسند: برای دستورها فقط تنظیماتی شبیه
    /// --Tenancy:Provisioning:Path=... نگه داشته می‌شوند.
    /// </summary>
    public static string[] HostArgs(string[] args)
    {
        // Outside the command verbs, every argument reaches the host unchanged.
        if (!IsCommand(args))
        {
            return args;
        }

        // Keeps an argument only when it starts with "--", has '=' after the prefix, and has a ':'
        // in the name between them. For example "--Tenancy:Enabled=false" is kept, while
        // "--confirm=shop1", "--dry-run" and "shop1" are dropped.
        return
        [
            .. args.Where(a => a.StartsWith("--", StringComparison.Ordinal)
                && a.IndexOf('=') is > 0 and var eq
                && a[2..eq].Contains(':'))
        ];
    }

    /// <summary>
    /// خط فرمان را می‌خواند، گزینه‌های نام‌گذاری‌شده و آرگومان‌های موقعیتی را جدا می‌کند؛
    /// آرگومان اضافه خطاست.
    /// </summary>
    public static Parsed Parse(string[] args)
    {
        // Option names ignore case, and a repeated option overwrites the earlier one: "--confirm=a
        // --CONFIRM=b" ends with "b".
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<string>();

        // Skip(1) drops the verb itself, so positionals start with the action.
        foreach (var arg in args.Skip(1))
        {
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                var eq = arg.IndexOf('=');
                // The name is the text between "--" and the first '=', or everything after "--"
                // when there is no '='. The '=' can never sit at index 0 here, because the
                // argument starts with "--".
                var name = (eq > 0 ? arg[2..eq] : arg[2..]);
                if (!name.Contains(':')) // Tenancy:Enabled=false و مشابهش منتسب به دستور نیستند
                {
                    // A bare flag stores null. Value therefore returns null both for a missing
                    // option and for a flag given without a value.
                    options[name] = eq > 0 ? arg[(eq + 1)..] : null;
                }
            }
            else
            {
                positional.Add(arg);
            }
        }

        // With no positional at all the action becomes "help", which neither allowed-table
        // contains, so the caller prints the usage text.
        var action = positional.ElementAtOrDefault(0)?.ToLowerInvariant() ?? "help";
        // فقط `tenant restore <id> <file>` مسیر فایل می‌خواهد؛ `database restore <file>` یکی کمتر.
        var expected = action == "restore" && !IsLocal(args) ? 3 : 2;
        // The count includes the action itself. For example "tenant create shop1 extra" gives
        // three positionals against an expected two, and the error names "extra". "tenant restore
        // shop1 f.bak" is allowed three.
        if (positional.Count > expected)
        {
            throw new TenantProvisioningException($"آرگومان اضافه: {positional[expected]}");
        }

        // Positions that were not supplied become null through ElementAtOrDefault.
        return new Parsed(action, positional.ElementAtOrDefault(1), options!,
            positional.ElementAtOrDefault(2));
    }

    /// <summary>
    /// The checks run in a fixed order: parse, local routing, known action, unknown options, a
    /// status id, a missing id, delete confirmation, restore file, restore confirmation, and an
    /// empty --from-backup. The provisioner is created only after all of them pass, so rejected
    /// input never reaches it.
    /// </summary>
    public static async Task<int> RunAsync(IServiceProvider services, string[] args, TextWriter output)
    {
        Parsed parsed;
        try
        {
            // A parse error prints its message and then the usage text, returning 2.
            parsed = Parse(args);
        }
        catch (TenantProvisioningException ex)
        {
            output.WriteLine("خطا: " + ex.Message);
            return Usage(output);
        }

        // Local commands branch off before the tenant tables are consulted, so "database" actions
        // are validated only against LocalAllowed.
        if (IsLocal(args))
        {
            return await RunLocalAsync(services, parsed, output);
        }

        if (!Allowed.TryGetValue(parsed.Action, out var allowed))
        {
            return Usage(output);
        }

        // Reports only the first option name the action does not accept. The comparison ignores
        // case, matching the dictionary.
        var unknown = parsed.Options.Keys.FirstOrDefault(k => !allowed.Contains(k, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null)
        {
            output.WriteLine($"خطا: گزینه‌ی --{unknown} برای {parsed.Action} نیست");
            return Usage(output);
        }

        // status همه‌ی فروشگاه‌ها را می‌بیند و شناسه نمی‌گیرد.
        if (parsed.Action == "status" && parsed.Id is not null)
        {
            output.WriteLine("خطا: status همه‌ی فروشگاه‌ها را نشان می‌دهد و شناسه نمی‌گیرد");
            return Usage(output);
        }

        // Ordinal comparison is enough because Parse has already lower-cased the action. A
        // whitespace-only id counts as missing.
        if (!WithoutId.Contains(parsed.Action, StringComparer.Ordinal) && string.IsNullOrWhiteSpace(parsed.Id))
        {
            output.WriteLine("خطا: شناسه‌ی فروشگاه را بدهید");
            return Usage(output);
        }

        // The confirmation must equal the id ignoring case, so "--confirm=SHOP1" confirms "shop1".
        // A bare "--confirm" yields null and is rejected with exit code 2.
        if (parsed.Action == "delete"
            && !string.Equals(Value(parsed, "confirm"), parsed.Id, StringComparison.OrdinalIgnoreCase))
        {
            output.WriteLine("خطا: حذف برگشت ندارد؛ برای تأیید --confirm=" + parsed.Id + " را هم بنویسید");
            return 2;
        }

        // The file path is checked before the confirmation, so a missing path is reported first.
        if (parsed.Action == "restore" && string.IsNullOrWhiteSpace(parsed.File))
        {
            output.WriteLine("خطا: مسیر فایل بکاپ را بعد از شناسه بدهید: tenant restore <id> <file.bak> --confirm=<id>");
            return 2;
        }

        // بازیابی داده‌ی فعلی فروشگاه را جایگزین می‌کند؛ تأیید صریح لازم است.
        if (parsed.Action == "restore"
            && !string.Equals(Value(parsed, "confirm"), parsed.Id, StringComparison.OrdinalIgnoreCase))
        {
            output.WriteLine("خطا: بازیابی همه‌ی داده‌ی فعلی فروشگاه را جایگزین می‌کند؛ برای تأیید --confirm=" + parsed.Id + " را هم بنویسید");
            return 2;
        }

        // A bare or empty --from-backup is an error. Leaving the option out entirely gives an
        // ordinary empty shop.
        if (parsed.Action == "create" && parsed.Options.ContainsKey("from-backup")
            && string.IsNullOrWhiteSpace(Value(parsed, "from-backup")))
        {
            output.WriteLine("خطا: --from-backup=<مسیر فایل .bak>");
            return 2;
        }

        // ActivatorUtilities builds the provisioner by resolving its constructor dependencies from
        // the service provider, so the provisioner itself does not have to be registered.
        var provisioner = ActivatorUtilities.CreateInstance<TenantProvisioner>(services);

        try
        {
            switch (parsed.Action)
            {
                case "list":
                    // Each shop is printed on one tab-separated line: id, state, database, and the
                    // paid-plan suffix when PaidUntil finds one.
                    var items = provisioner.List();
                    if (items.Count == 0)
                    {
                        output.WriteLine("هیچ فروشگاهی در فایل فروشگاه‌ها نیست");
                    }

                    foreach (var item in items)
                    {
                        // اگر فروشگاه پرداخت آنلاین دارد، طرح و تاریخ پایانش هم نوشته می‌شود.
                        output.WriteLine($"{item.Id}\t{(item.Disabled ? "غیرفعال" : "فعال")}\t{item.Database}{PaidUntil(services, item.Id)}");
                    }

                    return 0;

                case "create":
                    // Options that were not given reach the request as null.
                    var created = await provisioner.CreateAsync(new TenantCreateRequest(
                        parsed.Id!, Value(parsed, "name"), Value(parsed, "branch"), Value(parsed, "admin"),
                        FromBackup: Value(parsed, "from-backup")));
                    // A null AdminPassword is treated throughout this case as "created from a
                    // backup". The branches below print either the new admin's credentials or the
                    // restored shop's name and server id.
                    output.WriteLine("فروشگاه «" + created.Id + "» ساخته شد" + (created.AdminPassword is null ? " (از بکاپ)." : "."));
                    output.WriteLine("  نشانی:            " + created.Address);
                    output.WriteLine("  دیتابیس:          " + created.Database + (created.SqlLogin is null ? "" : " (کاربر SQL: " + created.SqlLogin + ")"));
                    if (created.AdminPassword is not null)
                    {
                        output.WriteLine("  نام کاربری ادمین: " + created.AdminUserName);
                        output.WriteLine("  رمز موقت ادمین:   " + created.AdminPassword);
                    }
                    else
                    {
                        output.WriteLine("  نام فروشگاه:      " + created.ShopName);
                    }

                    // The trial end is printed both as a date from FromUtc and as an ISO date.
                    if (created.TrialEndsUtc is { } ends)
                    {
                        output.WriteLine($"  پایان دوره‌ی آزمایشی: {ends.FromUtc(withTime: false)} ({ends:yyyy-MM-dd})");
                    }

                    if (created.AdminPassword is not null)
                    {
                        output.WriteLine("رمز موقت فقط همین یک بار نشان داده می‌شود؛ ادمین در اولین ورود باید آن را عوض کند.");
                    }
                    else
                    {
                        output.WriteLine("کاربرها و رمزها همان نصب قبلی است. لایسنس قبلی برای سرور قبلی بود؛ برای شناسه‌ی سرور تازه دوباره صادر شود:");
                        output.WriteLine("  شناسه‌ی سرور: " + ServerId(services, created.Id));
                    }

                    return 0;

                case "restore":
                    // A safety backup is requested unless --no-backup is present.
                    var restored = await provisioner.RestoreAsync(parsed.Id!, parsed.File!,
                        backup: !parsed.Options.ContainsKey("no-backup"));
                    output.WriteLine($"فروشگاه «{restored.Id}» از بکاپ بازیابی شد (دیتابیس {restored.Database}).");
                    if (restored.SafetyBackupPath is not null)
                    {
                        output.WriteLine("  بکاپ قبل از بازیابی: " + restored.SafetyBackupPath);
                    }

                    // بکاپ می‌تواند از سرور دیگری بیاید و همان شناسه‌ی سرور را با خود بیاورد.
                    output.WriteLine("  شناسه‌ی سرور برای لایسنس: " + ServerId(services, restored.Id) + " (اگر بکاپ از سرور دیگری بود، لایسنس برای این شناسه دوباره صادر شود)");
                    output.WriteLine("فروشگاه هنوز غیرفعال است؛ بعد از بررسی: tenant enable " + restored.Id);
                    return 0;

                case "disable":
                case "enable":
                    // The same call serves both actions; the flag is true only for "disable".
                    provisioner.SetDisabled(parsed.Id!, parsed.Action == "disable");
                    output.WriteLine(parsed.Action == "disable"
                        ? "فروشگاه «" + parsed.Id + "» غیرفعال شد؛ داده‌هایش می‌ماند و با tenant enable دوباره باز می‌شود."
                        : "فروشگاه «" + parsed.Id + "» فعال شد.");
                    return 0;

                case "delete":
                    // The first flag keeps the database when --keep-database is present. The
                    // second requests a final backup unless --no-backup is present.
                    var deleted = await provisioner.DeleteAsync(parsed.Id!, parsed.Options.ContainsKey("keep-database"),
                        !parsed.Options.ContainsKey("no-backup"));
                    output.WriteLine("فروشگاه «" + deleted.Id + "» از فایل فروشگاه‌ها حذف شد.");

                    // فروشگاه تازه‌ای با همین شناسه نباید پرداخت‌های این یکی را به ارث ببرد.
                    var archived = ArchivePayments(services, deleted.Id);
                    // ArchivePayments returns null when the shop had no payments file, and then
                    // nothing is printed.
                    if (archived is not null)
                    {
                        output.WriteLine("  پرداخت‌های آنلاین: " + archived);
                    }

                    if (deleted.BackupPath is not null)
                    {
                        output.WriteLine("  بکاپ آخر: " + deleted.BackupPath);
                    }

                    // The message depends on what DeleteAsync reports, not on the --keep-database
                    // flag.
                    output.WriteLine(deleted.DatabaseDropped
                        ? "  دیتابیس " + deleted.Database + " و کاربر SQL آن حذف شد."
                        : "  دیتابیس " + deleted.Database + " سر جایش ماند.");
                    return 0;

                case "migrate":
                    // A null Id asks the maintenance service to migrate every shop; an id limits
                    // the run to that shop.
                    return await MigrateAsync(services.GetRequiredService<TenantMaintenance>(), parsed, output);

                case "status":
                    // checkDatabase: true has each shop's database checked as part of the report.
                    var status = await services.GetRequiredService<TenantMaintenance>().StatusAsync(checkDatabase: true);
                    return WriteStatus(status, output);

                default:
                    return Usage(output);
            }
        }
        catch (TenantProvisioningException ex)
        {
            // Expected provisioning errors show only their message. Any other exception below also
            // shows its type name. Both return 1.
            output.WriteLine("خطا: " + ex.Message);
            return 1;
        }
        catch (Exception ex)
        {
            output.WriteLine("خطای غیرمنتظره (" + ex.GetType().Name + "): " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Returns null both for an absent option and for a bare flag.
    /// </summary>
    private static string? Value(Parsed parsed, string key) => parsed.Options.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// On a local install the tenant id is ignored, and local callers pass an empty string.
    /// </summary>
    private static string ServerId(IServiceProvider services, string tenantId)
    {
        // روی سرور ابری شناسه‌ی سرور از دیتابیس همان فروشگاه خوانده می‌شود.
        var accessor = services.GetRequiredService<ITenantAccessor>();
        var identity = services.GetRequiredService<IServerIdentity>();
        if (!accessor.IsCloud)
        {
            return identity.ServerId;
        }

        // The server identity is read while this tenant scope is active. The scope is disposed on
        // return, after ServerId has already been evaluated.
        using var scope = accessor.Use(new Tenant(tenantId, string.Empty));
        return identity.ServerId;
    }

    /// <summary>طرح و تاریخ پایان پرداخت آنلاین فروشگاه، یا رشته‌ی خالی اگر پرداختی ندارد.</summary>
    private static string PaidUntil(IServiceProvider services, string tenantId)
    {
        // PaymentStore is resolved with GetService, so a missing store is handled the same way as
        // a missing file: both give an empty suffix.
        var file = services.GetService<Domain.Payments.PaymentStore>()?.FileOf(tenantId);
        if (file is null || !File.Exists(file))
        {
            return "";
        }

        // A payments file without a paid entry, or a paid entry without an expiry, also gives an
        // empty suffix.
        var paid = Domain.Payments.PaymentStore.PaidOf(Domain.Payments.PaymentStore.Read(file));
        if (paid?.ExpiresUtc is not { } expires)
        {
            return "";
        }

        // The expiry is moved back one tick, so an end instant at the very start of a day is shown
        // as the previous day, the last day the payment covers.
        return "\tپرداخت آنلاین: " + paid.PlanTitle + " تا " + PersianDate.FromUtc(expires.AddTicks(-1), false);
    }

    /// <summary>
    /// فایل پرداخت‌های آنلاین فروشگاه حذف‌شده را با پسوند تاریخ‌دار کنار می‌گذارد؛
    /// مسیر تازه را برمی‌گرداند، یا null اگر فایلی نبود.
    /// </summary>
    public static string? ArchivePayments(IServiceProvider services, string tenantId)
    {
        // As in PaidUntil, a missing store or missing file means there is nothing to archive, and
        // the method returns null.
        var store = services.GetService<Domain.Payments.PaymentStore>();
        var file = store?.FileOf(tenantId);
        if (file is null || !File.Exists(file)) return null;

        // ChangeExtension replaces the ".json" extension, so "shop1.json" becomes
        // "shop1.deleted-<yyyyMMddHHmmss>.json" using the current UTC time.
        var dest = Path.ChangeExtension(file, $".deleted-{DateTime.UtcNow:yyyyMMddHHmmss}.json");
        File.Move(file, dest);
        return dest;
    }

    /// <summary>
    /// Validates the action and options against LocalAllowed, then resolves the app's connection
    /// string and database name before dispatching. Every error inside the try block ends with exit
    /// code 1.
    /// </summary>
    private static async Task<int> RunLocalAsync(IServiceProvider services, Parsed parsed, TextWriter output)
    {
        if (!LocalAllowed.TryGetValue(parsed.Action, out var allowed))
        {
            return Usage(output);
        }

        var unknown = parsed.Options.Keys.FirstOrDefault(k => !allowed.Contains(k, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null)
        {
            output.WriteLine($"خطا: گزینه‌ی --{unknown} برای database {parsed.Action} نیست");
            return Usage(output);
        }

        // Parse allows at most one positional after a local action, so Id holds that single extra
        // argument. Only restore may have one.
        if (parsed.Action != "restore" && parsed.Id is not null)
        {
            output.WriteLine("خطا: آرگومان اضافه: " + parsed.Id);
            return Usage(output);
        }

        // For "database restore" the backup file path is carried in Id.
        if (parsed.Action == "restore" && string.IsNullOrWhiteSpace(parsed.Id))
        {
            output.WriteLine("خطا: مسیر فایل بکاپ را بدهید: database restore <file.bak>");
            return 2;
        }

        var accessor = services.GetRequiredService<ITenantAccessor>();
        try
        {
            // روی سرور ابری دستورهای tenant به کار می‌روند.
            if (accessor.IsCloud)
            {
                throw new TenantProvisioningException("این دستور برای نصب محلی است؛ روی سرور ابری دستورهای tenant ... را بزنید");
            }

            // On a local install the current tenant carries the application's own connection
            // string.
            var connectionString = accessor.Current.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new TenantProvisioningException("ConnectionStrings__DbConnection تنظیم نشده (همان مقدار برنامه را در همین پنجره بدهید)");
            }

            // A null result, for a connection string without a Database= entry, stops the command
            // before any SQL is run.
            var database = TenantProvisioner.DatabaseOf(connectionString)
                ?? throw new TenantProvisioningException("نام دیتابیس (Database=) در ConnectionStrings__DbConnection نیست");

            switch (parsed.Action)
            {
                case "init":
                    return await InitLocalAsync(services, parsed, connectionString, database, output);

                case "migrate":
                    return await MigrateLocalAsync(services, parsed, database, output);

                case "status":
                    var status = await services.GetRequiredService<TenantMaintenance>().StatusAsync(checkDatabase: true);
                    return WriteStatus(status, output);

                case "reset-admin":
                    return await ResetAdminLocalAsync(services, parsed, connectionString, database, output);

                // After the LocalAllowed check, "restore" is the only action left to reach this
                // branch.
                default:
                    return await RestoreLocalAsync(services, parsed, connectionString, database, output);
            }
        }
        catch (TenantProvisioningException ex)
        {
            output.WriteLine("خطا: " + ex.Message);
            return 1;
        }
        catch (Exception ex)
        {
            output.WriteLine("خطای غیرمنتظره (" + ex.GetType().Name + "): " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// همان سرور رشته‌ی اتصال برنامه، روی master و با حساب ویندوزی که خط فرمان را اجرا کرده.
    /// </summary>
    private static string ServerAsWindowsUser(string appCs)
    {
        // Keeps the server and the other settings from the app connection string, but switches to
        // Windows authentication with blank credentials and points at master. For example, an app
        // string with User ID=app and Database=Shop becomes an integrated-security string on
        // master.
        var serverBuilder = new SqlConnectionStringBuilder(appCs)
        {
            IntegratedSecurity = true,
            UserID = "",
            Password = "",
            InitialCatalog = "master"
        };
        return serverBuilder.ConnectionString;
    }

    /// <summary>دیتابیس هست؟ و این حسابی که CLI را باز کرده sysadmin است یا نه.</summary>
    private static async Task<bool> DatabaseExistsAsync(string serverCs, string database)
    {
        await using var master = await SqlRestore.OpenAsync(serverCs, "master");
        // Both answers come back in a single row: 1 when the caller is in sysadmin, and DB_ID,
        // which is NULL when no database has that name.
        await using var cmd = new SqlCommand(
            "SELECT CAST(IS_SRVROLEMEMBER('sysadmin') AS int), DB_ID(@db)", master);
        cmd.Parameters.AddWithValue("@db", database);
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        // The sysadmin check runs before existence is reported, so init, restore and reset-admin
        // all require a sysadmin login.
        if (reader.GetInt32(0) != 1)
        {
            throw new TenantProvisioningException("این حساب روی SQL Server مدیر (sysadmin) نیست؛ PowerShell را با Run as administrator باز کنید یا --server= با حساب مدیر بدهید");
        }

        return !reader.IsDBNull(1);
    }

    /// <summary>
    /// Checks sysadmin and existence, takes a backup if migrations are pending, initializes the
    /// database, and optionally grants a Windows service account access. It then seeds the first
    /// admin and can write the outcome to a JSON file.
    /// </summary>
    private static async Task<int> InitLocalAsync(IServiceProvider services, Parsed parsed, string appCs, string database, TextWriter output)
    {
        var serverCs = ServerAsWindowsUser(appCs);
        var existed = await DatabaseExistsAsync(serverCs, database);

        // دیتابیسی که هیچ Migration اجراشده‌ای ندارد مثل دیتابیس تازه حساب می‌شود؛
        // برای دیتابیس موجود، Migrationهای مانده شمرده می‌شوند.
        var pending = new List<string>();
        if (existed)
        {
            // The DbContext is resolved in its own scope so it is disposed once the migration
            // lists have been read.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database;
            existed = (await db.GetAppliedMigrationsAsync()).Any();
            if (existed)
            {
                pending = [.. await db.GetPendingMigrationsAsync()];
            }
        }

        // قبل از اجرای Migrationهای تازه روی دیتابیس موجود بکاپ گرفته می‌شود.
        var backupName = pending.Count > 0 && !parsed.Options.ContainsKey("no-backup")
            ? await BackupBeforeUpdateAsync(services)
            : null;

        // initialAdmin: false leaves admin seeding to the step below, where this method controls
        // how the password is shown or saved.
        await InstallSetup.InitializeAsync(services, services.GetRequiredService<IConfiguration>(), initialAdmin: false);

        // Three outcomes are reported: a new database, an existing database that was already
        // current, and an existing database that was updated, with the migration count and any
        // backup name.
        output.WriteLine(!existed
            ? $"دیتابیس {database} ساخته شد."
            : pending.Count == 0
                ? $"دیتابیس {database} از قبل بود و به‌روز بود؛ داده‌هایش دست نخورد."
                : $"دیتابیس {database} از قبل بود و به‌روز شد ({pending.Count} Migration)" + (backupName is null ? "" : $"؛ بکاپ قبل از آپدیت: {backupName}"));

        // حساب سرویس ویندوز (مثلاً NetworkService) خودبه‌خود در SQL Server ساخته نمی‌شود؛
        // --grant آن را می‌سازد و به دیتابیس دسترسی می‌دهد.
        var grant = Value(parsed, "grant");
        if (grant is { Length: > 0 })
        {
            grant = grant.Trim();
            // Login and user names cannot be passed as parameters in CREATE LOGIN or ALTER ROLE,
            // so they are inserted through TenantProvisioner.Quote. The existence checks use the
            // @n parameter, so the login is created only when it is missing.
            await using (var master = await SqlRestore.OpenAsync(serverCs, "master"))
            await using (var cmd = new SqlCommand(
                $"IF SUSER_ID(@n) IS NULL CREATE LOGIN {TenantProvisioner.Quote(grant)} FROM WINDOWS; " +
                $"ALTER SERVER ROLE dbcreator ADD MEMBER {TenantProvisioner.Quote(grant)};", master))
            {
                cmd.Parameters.AddWithValue("@n", grant);
                await cmd.ExecuteNonQueryAsync();
            }

            // A second connection opens on the app database itself, because database users and
            // db_owner membership belong to that database rather than to master.
            await using (var appDb = await SqlRestore.OpenAsync(serverCs, database))
            await using (var cmd = new SqlCommand(
                $"IF DATABASE_PRINCIPAL_ID(@n) IS NULL CREATE USER {TenantProvisioner.Quote(grant)} FOR LOGIN {TenantProvisioner.Quote(grant)}; " +
                $"ALTER ROLE db_owner ADD MEMBER {TenantProvisioner.Quote(grant)};", appDb))
            {
                cmd.Parameters.AddWithValue("@n", grant);
                await cmd.ExecuteNonQueryAsync();
            }

            output.WriteLine($"  حساب {grant} به دیتابیس دسترسی دارد (db_owner، dbcreator).");
        }

        // ادمین اولیه هم ساخته می‌شود؛ با --result نام و رمز در فایل JSON نوشته می‌شود
        // و رمز در خروجی نمی‌آید.
        var resultFile = Value(parsed, "result") is { Length: > 0 } r ? Path.GetFullPath(r) : null;
        // Stays null unless a new admin is created. In that case the JSON file records a null
        // password.
        string? adminPassword = null;
        string adminName;

        using (var scope = services.CreateScope())
        {
            // An absent, bare or empty --admin falls back to the name "admin".
            var admin = Value(parsed, "admin") is { Length: > 0 } a ? a.Trim() : "admin";
            // A password is generated on every run but used only when the service reports Created.
            var password = TenantProvisioner.Secrets.AdminPassword();
            adminName = admin;
            var seeded = await scope.ServiceProvider.GetRequiredService<IInitialAdminService>()
                .EnsureInitialAdminAsync(admin, password);
            // Only Created reveals the password, and UserNameTaken aborts the command. Any other
            // result means an admin already exists and keeps its old password.
            switch (seeded)
            {
                case InitialAdminResult.Created:
                    adminPassword = password;
                    output.WriteLine("  نام کاربری ادمین: " + admin);
                    if (resultFile is null)
                    {
                        // With --result the password goes only to the file, not to the console.
                        output.WriteLine("  رمز موقت ادمین:   " + password);
                    }

                    output.WriteLine("رمز موقت فقط همین یک بار نشان داده می‌شود؛ ادمین در اولین ورود باید آن را عوض کند.");
                    break;

                case InitialAdminResult.UserNameTaken:
                    throw new TenantProvisioningException(
                        $"کاربر «{admin}» هست ولی ادمین نیست؛ با --admin= نام دیگری بدهید");

                default:
                    output.WriteLine("  ادمین از قبل هست؛ رمزش عوض نشد و رمز موقتی ساخته نشد: با همان رمز قبلی وارد شوید.");
                    break;
            }
        }

        var serverId = ServerId(services, "");
        output.WriteLine("  شناسه‌ی سرور برای لایسنس: " + serverId);

        if (resultFile is not null)
        {
            // Overwrites the file with {"admin", "password", "serverId"} as UTF-8 without a
            // byte-order mark. The password is null when no admin was created.
            await File.WriteAllTextAsync(resultFile,
                JsonSerializer.Serialize(new { admin = adminName, password = adminPassword, serverId }),
                new UTF8Encoding(false));
        }

        return 0;
    }

    /// <summary>
    /// Reads the pending migrations first, exits early when there are none, and only lists them
    /// under --dry-run. Otherwise it takes a pre-update backup and then applies the update.
    /// </summary>
    private static async Task<int> MigrateLocalAsync(IServiceProvider services, Parsed parsed, string database, TextWriter output)
    {
        List<string> pending;
        using (var scope = services.CreateScope())
        {
            pending = [.. await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.GetPendingMigrationsAsync()];
        }

        if (pending.Count == 0)
        {
            output.WriteLine($"دیتابیس {database} به‌روز است.");
            return 0;
        }

        if (parsed.Options.ContainsKey("dry-run"))
        {
            output.WriteLine($"{pending.Count} Migration تازه: {string.Join("، ", pending)}");
            return 0;
        }

        // A failed backup throws inside BackupBeforeUpdateAsync, so the update below never runs.
        var backupName = parsed.Options.ContainsKey("no-backup")
            ? null
            : await BackupBeforeUpdateAsync(services);

        // The update itself goes through InstallSetup.InitializeAsync, as in init.
        await InstallSetup.InitializeAsync(services, services.GetRequiredService<IConfiguration>(), initialAdmin: false);
        output.WriteLine($"دیتابیس {database} به‌روز شد ({pending.Count} Migration)"
            + (backupName is null ? "" : $"؛ بکاپ قبل از آپدیت: {backupName}"));
        return 0;
    }

    /// <returns>
    /// نام فایل بکاپ «قبل از آپدیت»؛ اگر بکاپ ساخته نشود آپدیت هم انجام نمی‌شود.
    /// </returns>
    private static async Task<string?> BackupBeforeUpdateAsync(IServiceProvider services)
    {
        // Only DomainValidationException becomes a readable provisioning error. Any other
        // exception propagates to the caller's general handler and exits with 1.
        try
        {
            var backup = await services.GetRequiredService<IDatabaseBackupService>()
                .CreateAsync(Domain.Backup.BackupKind.PreUpdate);
            return backup.Name;
        }
        catch (Domain.Exceptions.DomainValidationException ex)
        {
            throw new TenantProvisioningException("بکاپ قبل از آپدیت ساخته نشد، پس آپدیت نشد: " + ex.Message
                + " (بدون بکاپ: --no-backup)");
        }
    }

    /// <summary>
    /// بازیابی دیتابیس نصب محلی با یک اتصال مدیر جدا (حساب ویندوز فعلی یا --server=)؛
    /// پیش از آن، اگر --no-backup نباشد، یک بکاپ «قبل از بازیابی» گرفته می‌شود.
    /// </summary>
    private static async Task<int> RestoreLocalAsync(IServiceProvider services, Parsed parsed, string appCs, string database, TextWriter output)
    {
        // A non-empty --server value is used as the admin connection string as given. Otherwise
        // one is derived from the app string using the current Windows account.
        var serverCs = Value(parsed, "server") is { Length: > 0 } given ? given : ServerAsWindowsUser(appCs);

        // This also verifies that the connection has sysadmin rights before anything is changed.
        var exists = await DatabaseExistsAsync(serverCs, database);
        if (!exists)
        {
            throw new TenantProvisioningException(
                $"دیتابیس «{database}» هنوز نیست؛ اول برنامه را یک بار اجرا کنید تا دیتابیس خالی‌اش ساخته شود، بعد همین دستور");
        }

        string? safetyPath = null;
        if (!parsed.Options.ContainsKey("no-backup"))
        {
            var backups = services.GetRequiredService<IDatabaseBackupService>();
            try
            {
                // The safety backup's full path is kept so it can be printed and passed to the
                // restorer.
                var backup = await backups.CreateAsync(Domain.Backup.BackupKind.PreRestore);
                safetyPath = backups.GetFilePath(backup.Name);
            }
            catch (Domain.Exceptions.DomainValidationException ex)
            {
                throw new TenantProvisioningException(
                    "بکاپ قبل از بازیابی ساخته نشد، پس چیزی تغییر نکرد: " + ex.Message
                    + " (بدون بکاپ: --no-backup)");
            }
        }

        // A relative path is resolved against the current working directory.
        var path = Path.GetFullPath(parsed.Id!.Trim());

        var restorer = ActivatorUtilities.CreateInstance<DatabaseRestorer>(services);
        await restorer.RestoreAsync(serverCs, database, path, safetyPath);

        output.WriteLine($"دیتابیس {database} از «{path}» بازیابی شد.");
        if (safetyPath is not null)
        {
            output.WriteLine("  بکاپ قبل از بازیابی: " + safetyPath);
        }

        // بکاپ می‌تواند از سرور دیگری بیاید و همان شناسه‌ی سرور را با خود بیاورد.
        output.WriteLine("  شناسه‌ی سرور برای لایسنس: " + ServerId(services, "")
            + " (اگر بکاپ از سرور دیگری بود، لایسنس برای این شناسه دوباره صادر شود)");
        output.WriteLine("حالا برنامه را دوباره اجرا کنید؛ کاربرها با همان نام و رمز قبلی وارد می‌شوند.");
        return 0;
    }

    /// <summary>
    /// رمز موقت تازه برای ادمینی که رمزش را گم کرده؛ فقط مدیر SQL روی همین سرور می‌تواند اجرایش کند.
    /// </summary>
    private static async Task<int> ResetAdminLocalAsync(IServiceProvider services, Parsed parsed, string appCs,
        string database, TextWriter output)
    {
        // As with restore, this requires a sysadmin Windows login and an existing database.
        var exists = await DatabaseExistsAsync(ServerAsWindowsUser(appCs), database);
        if (!exists)
        {
            throw new TenantProvisioningException(
                $"دیتابیس «{database}» نیست؛ اول نصب را کامل کنید (database init)");
        }

        var password = TenantProvisioner.Secrets.AdminPassword();
        var requested = Value(parsed, "admin");
        var resetBy = Environment.UserDomainName + "\\" + Environment.UserName;

        using var scope = services.CreateScope();
        // When --admin is absent, requested is null and the service chooses which admin to reset,
        // or reports Ambiguous.
        var result = await scope.ServiceProvider.GetRequiredService<IInitialAdminService>()
            .ResetAdminPasswordAsync(requested, password, resetBy);

        // The three failure outcomes throw. Any other outcome falls through to the success lines
        // below.
        switch (result.Outcome)
        {
            case AdminResetOutcome.NoAdmin:
                throw new TenantProvisioningException(
                    "هیچ ادمینی در این نصب نیست؛ با database init ادمین اولیه ساخته می‌شود");

            case AdminResetOutcome.NotAnAdmin:
                throw new TenantProvisioningException(
                    $"«{result.UserName}» ادمین نیست. ادمین‌ها: {string.Join("، ", result.Admins)} " +
                    "(رمز بقیه‌ی کاربرها را ادمین از صفحه‌ی کاربران عوض می‌کند)");

            case AdminResetOutcome.Ambiguous:
                throw new TenantProvisioningException(
                    "چند ادمین هست: " + string.Join("، ", result.Admins) + "؛ با --admin=<نام کاربری> بگویید رمز کدام عوض شود");
        }

        output.WriteLine("رمز ادمین «" + result.UserName + "» عوض شد.");
        output.WriteLine("  نام کاربری ادمین: " + result.UserName);
        output.WriteLine("  رمز موقت ادمین:   " + password);
        output.WriteLine("رمز موقت فقط همین یک بار نشان داده می‌شود؛ در اولین ورود باید عوض شود. همه‌ی ورودهای قبلی این ادمین بسته شد.");
        return 0;
    }

    /// <summary>
    /// Prints a header matching the mode, lets the maintenance service report each shop through a
    /// callback, and then prints totals. The exit code is 1 when any shop failed.
    /// </summary>
    private static async Task<int> MigrateAsync(TenantMaintenance maintenance, Parsed parsed, TextWriter output)
    {
        var dryRun = parsed.Options.ContainsKey("dry-run");
        var backup = !parsed.Options.ContainsKey("no-backup");
        output.WriteLine(dryRun ? "فقط بررسی (--dry-run): چیزی تغییر نمی‌کند." :
            backup ? "فروشگاه‌ها یکی‌یکی به‌روز می‌شوند؛ قبل از هر کدام که Migration تازه دارد یک بکاپ «قبل از آپدیت» گرفته می‌شود." :
            "فروشگاه‌ها یکی‌یکی و بدون بکاپ (--no-backup) به‌روز می‌شوند.");

        // Each result is written through the callback as the service reports it, so per-shop lines
        // appear before the summary.
        var results = await maintenance.MigrateAsync(parsed.Id, backup, dryRun, r => output.WriteLine(Describe(r)));
        // For example, five shops with 3 Updated, 1 UpToDate and 1 Failed print that summary and
        // return 1.
        var failed = results.Count(r => r.Outcome == MigrateOutcome.Failed);
        var updated = results.Count(r => r.Outcome == MigrateOutcome.Updated);
        var pending = results.Count(r => r.Outcome == MigrateOutcome.Pending);
        var upToDate = results.Count(r => r.Outcome == MigrateOutcome.UpToDate);

        output.WriteLine();
        output.WriteLine(dryRun
            ? $"نتیجه: {results.Count} فروشگاه؛ {pending} Migration تازه دارد، {upToDate} به‌روز است، {failed} خطا."
            : $"نتیجه: {results.Count} فروشگاه؛ {updated} به‌روز شد، {upToDate} از قبل به‌روز بود، {failed} خطا.");

        if (failed > 0)
        {
            output.WriteLine("فروشگاه‌های خطادار را بررسی کنید (جزئیات در لاگ)؛ بقیه کارشان را کردند. همین دستور را دوباره بزنید تا فقط مانده‌ها انجام شوند.");
            return 1;
        }

        return 0;
    }

    private static string Describe(MigrateResult r)
    {
        // Disabled shops are still listed, marked after their id.
        var label = r.Disabled ? r.Id + " (غیرفعال)" : r.Id;
        // The discard arm handles Failed and any other outcome, showing the error and any backup
        // taken before the failure.
        return r.Outcome switch
        {
            MigrateOutcome.UpToDate => label + "\tبه‌روز بود",
            MigrateOutcome.Pending => $"{label}\t{r.Migrations.Count} Migration تازه: {string.Join("، ", r.Migrations)}",
            MigrateOutcome.Updated => $"{label}\tبه‌روز شد ({r.Migrations.Count} Migration)"
                + (r.BackupName is null ? "" : $"؛ بکاپ قبل از آپدیت: {r.BackupName}"),
            _ => label + "\tخطا: " + r.Error + (r.BackupName is null ? "" : " (بکاپ قبل از آپدیت: " + r.BackupName + ")")
        };
    }

    /// <summary>گزارش وضع فروشگاه‌ها؛ کد خروج ۱ وقتی کاری لازم است (پایش/بکاپ/Task Scheduler).</summary>
    public static int WriteStatus(ServerStatus status, TextWriter output)
    {
        // A null FreeBytes means the free space could not be measured, and a null TotalBytes is
        // printed as 0.
        foreach (var disk in status.Disks)
        {
            output.WriteLine(disk.FreeBytes is { } free
                ? $"دیسک {disk.Path}\t{Gb(free)} گیگ آزاد از {Gb(disk.TotalBytes ?? 0)}" + (disk.Low ? "\t← فضای کم!" : "")
                : "دیسک " + disk.Path + "\tفضای آزاد معلوم نیست (مسیر شبکه)");
        }

        if (status.Shops.Count == 0)
        {
            output.WriteLine("هیچ فروشگاهی در فایل فروشگاه‌ها نیست");
        }

        foreach (var shop in status.Shops)
        {
            // An empty id is the local install's single entry.
            var name = shop.Id.Length == 0 ? "(نصب محلی)" : shop.Id;
            var state = shop.Disabled ? "غیرفعال" : "فعال";
            // A missing backup record or a missing last time is printed as "none".
            var last = shop.Backup?.LastBackupUtc?.FromUtc(withTime: true) ?? "ندارد";
            output.WriteLine($"{name}\t{state}\tآخرین بکاپ: {last}\t" + (shop.Problems.Count == 0
                ? "درست"
                : string.Join("؛ ", shop.Problems.Select(p => ProblemTexts.GetValueOrDefault(p, p)))));
            if (shop.Error is not null)
            {
                output.WriteLine("  " + shop.Error);
            }

            if (shop.Backup?.LastError is { } backupError)
            {
                output.WriteLine("  بکاپ: " + backupError);
            }

            if (shop.Backup?.LastCopyError is { } copyError)
            {
                output.WriteLine("  کپی: " + copyError);
            }
        }

        // Counts shops with problems plus low disks for the message only. The exit code follows
        // status.Ok.
        var problems = status.Shops.Count(s => s.Problems.Count > 0)
            + status.Disks.Count(d => d.Low);
        output.WriteLine();
        output.WriteLine(status.Ok ? "همه‌چیز درست است." : $"{problems} مورد نیاز به بررسی دارد.");
        return status.Ok ? 0 : 1;
    }

    /// <summary>
    /// Divides by 1024 three times and keeps at most one decimal: 1610612736 bytes prints "1.5" and
    /// 1073741824 prints "1".
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1024.0 / 1024 / 1024).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Always returns 2, so callers can return its result directly as the exit code.
    /// </summary>
    private static int Usage(TextWriter output)
    {
        output.WriteLine("""
دستورها (با همان تنظیمات سایت: Tenancy__Enabled، Tenancy__BaseDomain، Tenancy__TenantsFile، Tenancy__Provisioning__ServerConnectionString):
  tenant list
  tenant create <id> [--name=<نام فروشگاه>] [--branch=<نام شعبه>] [--admin=<نام کاربری ادمین>]
  tenant disable <id>
  tenant enable <id>
  tenant delete <id> --confirm=<id> [--keep-database] [--no-backup]
  tenant migrate [<id>] [--dry-run] [--no-backup]   (آپدیت دیتابیس همه‌ی فروشگاه‌ها یا یکی)
  tenant status                                      (دیسک، دیتابیس، Migration و بکاپ هر فروشگاه)
  tenant create <id> --from-backup=<file.bak>        (فروشگاه ابری از بکاپ نصب محلی)
  tenant restore <id> <file.bak> --confirm=<id> [--no-backup]   (فقط فروشگاه غیرفعال)
روی نصب محلی (H-05، T-09؛ با ConnectionStrings__DbConnection همان برنامه):
  database init [--admin=<نام کاربری ادمین>] [--grant=<حساب ویندوز سرویس>] [--no-backup] [--result=<file.json>]   (دیتابیس، دسترسی سرویس، ادمین اولیه)
  database migrate [--dry-run] [--no-backup]         (آپدیت دیتابیس با بکاپ قبلش)
  database status
  database restore <file.bak> [--server=<اتصال sysadmin>] [--no-backup]
  database reset-admin [--admin=<نام کاربری ادمین>]   (رمز موقت تازه برای ادمینی که رمزش را گم کرده)
راهنما: docs/cloud.md
""");
        return 2;
    }

    /// <summary>
    /// خروجی کنسول با UTF-8، چون نام فروشگاه‌ها فارسی است؛ اگر کنسول اجازه ندهد
    /// همان خروجی پیش‌فرض می‌ماند.
    /// </summary>
    public static TextWriter ConsoleOutput()
    {
        // Setting the encoding can throw IOException when no console window is attached; output
        // then keeps its default encoding.
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (IOException)
        {
            // بدون پنجره‌ی کنسول
        }

        return Console.Out;
    }
}
