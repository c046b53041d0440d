/*
 * Implements the server's admin command-line verb. Run splits the arguments into positional words
 * and an optional --confirm= value, validates them, then dispatches to the account store for list,
 * create, reset, unlock and delete, or to LicenseKey for the online signing key. Each successful
 * change is written to AdminAudit with a command: actor and no IP only after the operation
 * returns, so a failed operation leaves no audit entry. Show prints newly issued credentials, with
 * a QR code drawn in text by Qr. Return values are exit codes: 0 success, 1 domain error, 2
 * misuse.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using QRCoder;

namespace ElsaNix.Web.API.Admin;

/// <summary>
/// مدیر سرور: admin create|list|reset|unlock|delete [نام].
/// رمز/کلید/کد نمایش‌داده‌شده فقط همینجا و فقط یک بار ظاهر می‌شوند و هیچ جا ذخیره نمی‌شوند.
/// Exit: 0 انجام شد • 1 خطای دامنه • 2 استفاده نادرست
/// </summary>
public static class AdminCommand
{
    public const string Verb = "admin";

    public static bool IsCommand(string[] args)
        => args.Length > 0 && string.Equals(args[0], Verb, StringComparison.OrdinalIgnoreCase);

    public static int Run(IServiceProvider services, string[] args, TextWriter output)
    {
        var positional = args.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
        // Searches every argument, the verb included, for the first --confirm= flag; the slice
        // drops its ten-character prefix, so --confirm=Bob yields Bob. Flags never count as
        // positional, so they don't count toward the two-word limit.
        var confirm = args.FirstOrDefault(a => a.StartsWith("--confirm=", StringComparison.OrdinalIgnoreCase))?[10..];

        var action = positional.ElementAtOrDefault(0)?.ToLowerInvariant();
        var arg = positional.ElementAtOrDefault(1);
        // Handled before validation so this subcommand needs no account name; a missing subcommand
        // arrives as null and LicenseKey answers with its own usage line and exit 2.
        if (action == "license-key") return LicenseKey(services, arg?.ToLowerInvariant(), output);
        // Allows at most an action and a name; every action except list needs a non-blank name,
        // while list tolerates and ignores one. Example: admin reset prints usage and returns 2,
        // but admin list x still lists accounts.
        if (action is null or "help" || positional.Count > 2 || (action != "list" && string.IsNullOrWhiteSpace(arg)))
            return Usage(output);

        var accounts = services.GetRequiredService<AdminAccounts>();
        var audit = services.GetRequiredService<AdminAudit>();
        // Console actions are attributed to the operating-system user, since there is no panel
        // login or client address here.
        var actor = "command:" + Environment.UserName;
        try
        {
            switch (action)
            {
                case "list":
                    var all = accounts.List();
                    if (all.Count == 0)
                        output.WriteLine($"هیچ مدیری در {accounts.Path} نیست؛ با admin create <نام> بسازید");
                    foreach (var a in all)
                        output.WriteLine($"{a.UserName}\tآخرین ورود: {(a.LastLoginUtc is { } last ? $"{last:yyyy-MM-dd HH:mm} UTC از {a.LastLoginIp}" : "هنوز نه")}\tکد پشتیبان: {a.BackupCodes.Count}" +
                            (a.LockedUntilUtc > DateTime.UtcNow ? "\tقفل" : ""));
                    return 0;
                case "create":
                    Show(output, accounts.Create(arg!), created: true);
                    audit.Write(actor, null, "admin.create", arg);
                    return 0;
                case "reset":
                    Show(output, accounts.Reset(arg!), created: false);
                    audit.Write(actor, null, "admin.reset", arg);
                    return 0;
                case "unlock":
                    accounts.Unlock(arg!);
                    audit.Write(actor, null, "admin.unlock", arg);
                    output.WriteLine($"حساب «{arg}» باز شد.");
                    return 0;
                case "delete":
                    // The comparison ignores case, so admin delete Bob --confirm=bob proceeds; a
                    // missing or different value returns 2 before the account store is touched.
                    if (!string.Equals(confirm, arg, StringComparison.OrdinalIgnoreCase))
                    {
                        output.WriteLine($"خطا: برای تأیید --confirm={arg} را هم بنویسید");
                        return 2;
                    }
                    accounts.Delete(arg!);
                    audit.Write(actor, null, "admin.delete", arg);
                    output.WriteLine($"مدیر «{arg}» حذف شد؛ جلسه‌های بازش هم بسته شد.");
                    return 0;
                default:
                    return Usage(output);
            }
        }
        catch (AdminAccountException ex)
        {
            output.WriteLine($"خطا: {ex.Message}");
            return 1;
        }
    }

    /// <summary>KEY_DESIGN §5.4: ساخت یا نمایش کلید امضای آنلاین لایسنس.</summary>
    private static int LicenseKey(IServiceProvider services, string? action, TextWriter output)
    {
        // Read through IOptions rather than the monitor that AdminAudit uses, so this is the value
        // bound when the options were first resolved.
        var path = services.GetRequiredService<IOptions<PlatformAdminOptions>>().Value.OnlineKeyFile;
        if (string.IsNullOrWhiteSpace(path))
        {
            output.WriteLine("خطا: PlatformAdmin:OnlineKeyFile تنظیم نشده است (admin.ps1 تازه با admin-iis-setup.ps1 بسازید)");
            return 1;
        }
        try
        {
            OnlineSigningKey key;
            switch (action)
            {
                case "create":
                    key = OnlineSigningKey.Create(path);
                    services.GetRequiredService<AdminAudit>().Write("command:" + Environment.UserName, null, "license-key.create", key.KeyId);
                    output.WriteLine($"کلید امضای آنلاین ساخته شد: {path}");
                    break;
                case "info":
                    // A null from Load means no key file exists yet; it is turned into
                    // ToolException so the catch below reports it with exit 1.
                    key = OnlineSigningKey.Load(path)
                        ?? throw new Domain.Licensing.Sales.ToolException($"کلید آنلاین هنوز ساخته نشده است ({path}); admin.ps1 license-key create");
                    break;
                default:
                    output.WriteLine("دستور: admin license-key create | info");
                    return 2;
            }
            // True only when the build carries an online key whose bytes equal this key's public
            // bytes; a build without a built-in key counts as untrusted.
            var trusted = Domain.Licensing.LicenseKeys.Online is { } onlineKey && onlineKey.SequenceEqual(key.PublicKeyBytes);
            output.WriteLine($"شناسه‌ی کلید: {key.KeyId}   ساخته‌شده: {key.CreatedUtc:yyyy-MM-dd HH:mm} UTC");
            output.WriteLine();
            output.WriteLine("کلید عمومی (این یک خط را برای Claude بفرستید یا در ElsaNix.Web.Domain/Licensing/online-public-key.txt بگذارید؛ راز نیست):");
            output.WriteLine(key.PublicKey);
            output.WriteLine();
            output.WriteLine(trusted
                ? "این نسخه‌ی سرور به این کلید اعتماد دارد."
                : "این نسخه هنوز این کلید را نمی‌شناسد: لایسنس‌هایش فقط روی سرورهای محلیِ نسخه‌ی بعدی (که این کلید در آن است) پذیرفته می‌شود.");
            return 0;
        }
        catch (Domain.Licensing.Sales.ToolException ex)
        {
            output.WriteLine($"خطا: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Prints the one-time secrets in setup order: authenticator enrollment, password, then backup
    /// codes; Run writes the audit entry only after this returns.
    /// </summary>
    private static void Show(TextWriter output, AdminCredentials credentials, bool created)
    {
        output.WriteLine(created ? $"مدیر «{credentials.UserName}» ساخته شد." : $"رمز، کلید و کدهای پشتیبان «{credentials.UserName}» عوض شد (جلسه‌های بازش بسته شد).");
        output.WriteLine();
        output.WriteLine("۱. در Google Authenticator: + ← Scan a QR code (کد زیر)، یا Enter a setup key با این کلید (Time based):");
        output.WriteLine();
        output.Write(Qr(credentials.TotpUri));
        output.WriteLine();
        output.WriteLine($"   کلید: {credentials.TotpKey}");
        output.WriteLine($"   نام حساب: ElsaNix Admin ({credentials.UserName})");
        output.WriteLine();
        output.WriteLine($"۲. رمز ورود: {credentials.Password}");
        output.WriteLine("   بعد از اولین ورود در پنل عوضش کنید (حساب من ← تغییر رمز).");
        output.WriteLine();
        output.WriteLine("۳. کدهای پشتیبان (اگر گوشی گم شد؛ هر کد یک بار؛ روی کاغذ بنویسید و جای امن بگذارید):");
        // Two codes per line; with an odd count the last line holds one.
        foreach (var row in credentials.BackupCodes.Chunk(2))
            output.WriteLine("   " + string.Join("    ", row));
        output.WriteLine();
        output.WriteLine("این‌ها فقط همین یک بار نشان داده می‌شوند و هیچ جا ذخیره نمی‌شوند. بعد از نوشتن، پنجره را ببندید (cls).");
    }

    private static string Qr(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var sb = new System.Text.StringBuilder();
        foreach (var row in data.ModuleMatrix)
        {
            sb.Append("   ");
            for (var i = 0; i < row.Count; i++)
                sb.Append(row[i] ? "  " : "██");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static int Usage(TextWriter output)
    {
        output.WriteLine("دستورها:");
        output.WriteLine("  admin create <نام>                  مدیر تازه‌ی پنل (رمز، کلید Google Authenticator و کدهای پشتیبان یک بار نشان داده می‌شود)");
        output.WriteLine("  admin list                          مدیرها، آخرین ورود و کدهای پشتیبان مانده");
        output.WriteLine("  admin reset <نام>                   رمز، کلید و کدهای تازه (گوشی گم شد یا رمز فراموش شد)");
        output.WriteLine("  admin unlock <نام>                  باز کردن حساب قفل‌شده بعد از چند ورود ناموفق");
        output.WriteLine("  admin delete <نام> --confirm=<نام>  حذف مدیر");
        output.WriteLine("  admin license-key create | info     کلید امضای آنلاین لایسنس (P-02؛ یک بار)");
        // Help counts as misuse, so even admin help exits with 2.
        return 2;
    }
}
