using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Alerts;

/// <summary>
/// The work that decides anything about alerts, with no database in it: which cheque, stock, backup
/// and subscription facts make an alert, their keys, their order.
/// </summary>
public static class AlertPlan
{
    /// <summary>The largest number of days ahead a cheque may be announced.</summary>
    public const int MaxChequeDays = 60;

    /// <summary>Product names a low-stock alert carries; the count tells the rest.</summary>
    public const int MaxNames = 10;

    public static string? Validate(AlertSettings settings) =>
        settings.ChequeDays is < 0 or > MaxChequeDays
            ? $"تعداد روزهای یادآوری چک باید بین ۰ تا {MaxChequeDays} باشد"
            : null;

    /// <summary>The kind a key names, or null when it is no alert key.</summary>
    public static AlertType? TypeOf(string key) => key.Split(':')[0] switch
    {
        "cheque" => AlertType.Cheque,
        "lowstock" => AlertType.LowStock,
        "backup" => AlertType.Backup,
        "subscription" => AlertType.Subscription,
        _ => null,
    };

    /// <summary>A pending cheque due within <paramref name="days"/> business days, or already overdue.</summary>
    public static AlertItem? Cheque(ChequeModel cheque, DateTime today, int days)
    {
        if (cheque.DueDate is not { } due)
        {
            return null;
        }

        var left = (int)(due.Date - today.Date).TotalDays;
        if (left > days)
        {
            return null;
        }

        var code = left < 0 ? "overdue" : "due";
        var party = cheque.CustomerName ?? cheque.SupplierName;
        var when = left < 0 ? $"{-left} روز از سررسید گذشته" : left == 0 ? "سررسید امروز" : $"{left} روز تا سررسید";
        var kind = (cheque.Direction == ChequeDirection.Paid ? "چک پرداختی" : "چک دریافتی") + (party is null ? "" : " " + party);
        return new AlertItem
        {
            Key = $"cheque:{(int)cheque.Source}:{cheque.Id}:{code}",
            Type = AlertType.Cheque,
            Code = code,
            Severity = left <= 0 ? AlertSeverity.Danger : AlertSeverity.Warning,
            Title = $"{kind} به مبلغ {cheque.Amount.ToString("N0", CultureInfo.InvariantCulture)} ریال: {when}",
            ChequeSource = (int)cheque.Source,
            ChequeId = cheque.Id,
            DueDate = due,
            DaysLeft = left,
            Amount = cheque.Amount,
            PartyName = party,
            Reference = cheque.Reference,
            BranchId = cheque.BranchId,
        };
    }

    /// <summary>One alert for a branch with products short, or null when none is.</summary>
    public static AlertItem? LowStock(LowStockBranch branch)
    {
        if (branch.Products.Count == 0)
        {
            return null;
        }

        // The key carries which products are short, so a new shortage shows again after «seen».
        var ids = string.Join(",", branch.Products.Select(p => p.ProductId).Order());
        var mark = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ids)))[..12].ToLowerInvariant();
        return new AlertItem
        {
            Key = $"lowstock:{branch.BranchId}:{mark}",
            Type = AlertType.LowStock,
            Code = "low",
            Severity = AlertSeverity.Warning,
            Title = $"{branch.Products.Count} کالا در «{branch.BranchName}» به حداقل موجودی رسیده است",
            BranchId = branch.BranchId,
            BranchName = branch.BranchName,
            Count = branch.Products.Count,
            Names = branch.Products.Take(MaxNames).Select(p => p.ProductName).ToList(),
        };
    }

    /// <summary>What is wrong with the backups: a failed run, an unusable folder, a missed run, a failed copy.</summary>
    public static List<AlertItem> Backup(BackupStatus status, DateTime nowUtc)
    {
        var items = new List<AlertItem>();
        if (status.LastError is not null)
        {
            items.Add(BackupItem("failed", AlertSeverity.Danger, status.LastErrorUtc, "بکاپ خودکار ناموفق بود: " + status.LastError));
        }

        if (status.DirectoryError is not null)
        {
            items.Add(BackupItem("folder", AlertSeverity.Danger, null, "پوشه\u200Cی بکاپ در دسترس نیست: " + status.DirectoryError));
        }

        if (BackupPlan.IsLate(status.Settings, status.LastAutoBackupUtc, nowUtc))
        {
            items.Add(BackupItem("late", AlertSeverity.Danger, status.LastAutoBackupUtc, status.LastAutoBackupUtc is { } last
                ? "از " + PersianDate.FromUtc(last, withTime: true) + " بکاپ خودکاری گرفته نشده است"
                : "هنوز هیچ بکاپ خودکاری گرفته نشده است"));
        }

        if (status.LastCopyError is not null)
        {
            items.Add(BackupItem("copy", AlertSeverity.Warning, status.LastCopyErrorUtc, "کپی بکاپ در پوشه\u200Cی دوم ناموفق بود: " + status.LastCopyError));
        }

        return items;
    }

    /// <summary>The subscription's ending, grace or expiry, and a clock set back.</summary>
    public static List<AlertItem> ForSubscription(Subscription subscription)
    {
        var items = new List<AlertItem>();
        var what = subscription.IsTrial ? "دوره\u200Cی آزمایشی" : "اشتراک";
        var title = subscription.Phase switch
        {
            SubscriptionPhase.Ending => subscription.DaysLeft is > 0
                ? $"{what} {subscription.DaysLeft} روز دیگر تمام می\u200Cشود؛ برای ادامه تمدید کنید"
                : $"{what} امروز تمام می\u200Cشود؛ برای ادامه تمدید کنید",
            SubscriptionPhase.Grace => $"{what} تمام شده است؛ تا {PersianDate.FromUtc(subscription.GraceEndsUtc!.Value, withTime: false)} تمدید کنید، بعد از آن برنامه فقط خواندنی می\u200Cشود",
            SubscriptionPhase.Expired => $"{what} تمام شده و برنامه فقط خواندنی است؛ برای ادامه تمدید کنید",
            _ => null,
        };
        if (title is not null)
        {
            items.Add(SubscriptionItem(subscription, subscription.Phase.ToString().ToLowerInvariant(),
                subscription.Phase == SubscriptionPhase.Ending ? AlertSeverity.Warning : AlertSeverity.Danger, title));
        }

        if (subscription.ClockBehind)
        {
            items.Add(SubscriptionItem(subscription, "clock", AlertSeverity.Danger,
                "ساعت این کامپیوتر از آخرین زمانی که برنامه دیده عقب\u200Cتر است؛ تاریخ و ساعت را درست کنید"));
        }

        return items;
    }

    /// <summary>Seen keys of the kinds just checked that no current alert has: their alerts are gone.</summary>
    public static List<string> Forgotten(IEnumerable<string> seenKeys, IEnumerable<AlertItem> items, IReadOnlySet<AlertType> checkedTypes)
    {
        var current = items.Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        return seenKeys.Where(k => TypeOf(k) is { } type && checkedTypes.Contains(type) && !current.Contains(k)).ToList();
    }

    /// <summary>Unseen first, then the dangerous, then the nearest.</summary>
    public static List<AlertItem> Order(IEnumerable<AlertItem> items) =>
        items.OrderBy(a => a.Seen)
            .ThenByDescending(a => a.Severity)
            .ThenBy(a => a.DaysLeft ?? int.MaxValue)
            .ThenBy(a => a.Type)
            .ThenBy(a => a.Key, StringComparer.Ordinal)
            .ToList();

    private static AlertItem BackupItem(string code, AlertSeverity severity, DateTime? atUtc, string title) => new()
    {
        // The time is in the key, so each new failure is a new alert (and a new email).
        Key = $"backup:{code}:{atUtc:yyyyMMddHHmmss}",
        Type = AlertType.Backup,
        Code = code,
        Severity = severity,
        Title = title,
        AtUtc = atUtc,
    };

    private static AlertItem SubscriptionItem(Subscription subscription, string code, AlertSeverity severity, string title) => new()
    {
        // The end is in the key, so a renewal's own ending alerts again.
        Key = $"subscription:{code}:{subscription.ExpiresUtc:yyyyMMdd}",
        Type = AlertType.Subscription,
        Code = code,
        Severity = severity,
        Title = title,
        DueDate = subscription.ExpiresUtc,
        DaysLeft = subscription.DaysLeft,
    };
}
