using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.IO;

namespace ElsaNix.Web.API.Admin;

/// <summary>The system-wide numbers.</summary>
public sealed record AdminDashboard(
    int Shops, int Active, int Trial, int Expiring, int Expired, int Disabled,
    int Unavailable, int MonthYear, int Month, long MonthRevenueRial, int MonthPayments,
    IReadOnlyList<AdminShop> ExpiringShops, IReadOnlyList<AdminPayment> LatestPayments);

/// <summary>Reads every shop — every database, not just the few held.</summary>
/// <remarks>
/// <para>
/// <b>Why the tenant middleware is open and here is not.</b> Four of these reads
/// are private: the payments file, the licence file, the clock file and the
/// seller name are all inside one database or behind one directory. The tenant
/// middleware must accept an administrator who has no database yet — so it does
/// not open one. The reads are opened inside the shop's connection string, which
/// is what one client's request does.</para>
/// <para>
/// <b>Every shop is also read with a short timeout.</b> One database that does not
/// answer must not leave the whole page waiting.</para>
/// <para>
/// <b>The definitions of "active" and "expiring" are named here</b>, so that the
/// dashboard and the list of shops which is expiring next cannot mean two things.</para>
/// </remarks>
public sealed class AdminOverview
{
    /// <summary>"Expiring" is the publicly usable shops expiring in this many days. One definition.</summary>
    public const int ExpiringDays = 7;

    private readonly IServiceProvider services;
    private readonly ITenantAccessor tenants;
    private readonly IOptionsMonitor<TenancyOptions> tenancy;
    private readonly IOptionsMonitor<PaymentOptions> payments;
    private readonly IOptionsMonitor<LicensingOptions> licensing;
    private readonly LicenseTrust trust;
    private readonly IServerIdentity serverIdentity;
    private readonly ILogger<AdminOverview> logger;

    public AdminOverview(
        IServiceProvider services,
        ITenantAccessor tenants,
        IOptionsMonitor<TenancyOptions> tenancy,
        IOptionsMonitor<PaymentOptions> payments,
        IOptionsMonitor<LicensingOptions> licensing,
        LicenseTrust trust,
        IServerIdentity serverIdentity,
        ILogger<AdminOverview> logger)
    {
        this.services = services;
        this.tenants = tenants;
        this.tenancy = tenancy;
        this.payments = payments;
        this.licensing = licensing;
        this.trust = trust;
        this.serverIdentity = serverIdentity;
        this.logger = logger;
    }

    // ---- the shops -----------------------------------------------------

    /// <summary>Every shop, with its own state.</summary>
    public async Task<IReadOnlyList<AdminShop>> ShopsAsync(CancellationToken ct)
    {
        // INVARIANT: the file is read once per call, so a shop and its
        // database always come from the same version of the file.
        var file = TenantsFile.Load(
            tenancy.CurrentValue.TenantsFile
            ?? throw new InvalidOperationException("Tenancy:TenantsFile is not set"));

        var allPayments = Payments(false);

        var shops = new List<AdminShop>();
        foreach (var (key, settings) in file.Tenants().OrderBy(t => t.Key, StringComparer.Ordinal))
        {
            // Payment file names and the shop address use the lower-cased key. The sort above
            // still runs on the key as written in the tenants file.
            var id = key.ToLowerInvariant();
            // Reads only this shop's live file. Files renamed with ".deleted-" are never read
            // here.
            var paidHere = PaymentRecords(id);
            var paid = PaymentStore.PaidOf(paidHere);
            // Null when the shop has no payment on disk.
            var last = allPayments.Where(p => p.Shop == id).MaxBy(p => p.CreatedUtc);

            var address = "https://" + id + "." + tenancy.CurrentValue.BaseDomain;
            var database = TenantProvisioner.DatabaseOf(settings.ConnectionString);

            try
            {
                // The paid subscription comes from the payment file and is passed in, because the
                // shop's database does not hold it.
                var (name, subscription) = await ReadShopAsync(id, settings.ConnectionString, paid, ct);

                shops.Add(new AdminShop(
                    id, address, settings.Disabled, database,
                    name, subscription.PlanCode, subscription.PlanTitle, subscription.Source, subscription.IsTrial,
                    subscription.Phase.ToString(), subscription.ExpiresUtc, subscription.DaysLeft,
                    paid?.ExpiresUtc, last, Problem: null));
            }
            catch (Exception ex) when (
                ex is SqlException or InvalidOperationException or TimeoutException or DbUpdateException)
            {
                logger.LogWarning(ex, "Admin: shop {Tenant} could not be read", id);

                // Paid-until and last payment come from disk, not the database, so they are still
                // shown when the database does not answer.
                shops.Add(new AdminShop(
                    id, address, settings.Disabled, database,
                    Name: null, PlanCode: null, PlanTitle: null, Source: null, IsTrial: false,
                    Phase: null, ExpiresUtc: null, DaysLeft: null,
                    PaidUntilUtc: paid?.ExpiresUtc, LastPayment: last,
                    Problem: "دیتابیس این فروشگاه جواب نداد"));
            }
        }

        return shops;
    }

    public async Task<AdminDashboard> DashboardAsync(CancellationToken ct)
    {
        var shops = await ShopsAsync(ct);

        // A disabled shop is counted only under Disabled, even if it could not be read. An
        // unreadable shop counts under Unavailable only while it is enabled.
        var usable = shops.Where(s => !s.Disabled && s.Problem is null).ToList();

        var expiring = usable.Where(IsExpiring).OrderBy(s => s.ExpiresUtc).ToList();

        var today = BusinessClock.Today;
        var year = PersianDate.Calendar.GetYear(today);
        var month = PersianDate.Calendar.GetMonth(today);
        var (from, to) = BusinessClock.MonthRangeUtc(year, month, true);

        // Deleted files are included, so revenue from a deleted shop still counts toward this
        // month.
        var allPayments = Payments(true);

        // The range is half-open: a payment completed exactly at "to" belongs to the next month.
        var thisMonth = allPayments
            .Where(p => p.Status == "paid"
                && p.CompletedUtc >= from
                && p.CompletedUtc < to)
            .ToList();

        // Expiring overlaps Active and Trial, so a shop expiring in three days is counted in both.
        // Expired includes expired trials.
        return new AdminDashboard(
            Shops: shops.Count,
            Active: usable.Count(s => !s.IsTrial && s.Phase != "Expired"),
            Trial: usable.Count(s => s.IsTrial && s.Phase != "Expired"),
            Expiring: expiring.Count,
            Expired: usable.Count(s => s.Phase == "Expired"),
            Disabled: shops.Count(s => s.Disabled),
            Unavailable: shops.Count(s => !s.Disabled && s.Problem is not null),
            MonthYear: year,
            Month: month,
            MonthRevenueRial: thisMonth.Sum(p => p.AmountRial),
            MonthPayments: thisMonth.Count,
            ExpiringShops: expiring,
            LatestPayments: allPayments.Take(10).ToList());
    }

    // ---- the payments ----------------------------------------------------

    /// <summary>Every payment, of every shop, from the files on disk.</summary>
    public IReadOnlyList<AdminPayment> Payments(bool includeDeleted)
    {
        var folder = payments.CurrentValue.Directory;
        // A missing or unset folder gives no payments rather than an error.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return [];
        }

        var found = new List<AdminPayment>();

        foreach (var path in Directory.EnumerateFiles(Path.GetFullPath(folder), "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(path);

            // "shop1.deleted-x.json" gives id "shop1", marked deleted. Requiring marker > 0 leaves
            // a name that starts with the marker whole.
            var marker = name.IndexOf(".deleted-", StringComparison.Ordinal);
            var id = marker > 0 ? name[..marker] : name;
            var deleted = marker > 0;

            if (deleted && !includeDeleted)
            {
                continue;
            }

            if (!TenantIds.IsValid(id))
            {
                continue; // not a shop's file
            }

            foreach (var p in PaymentStore.Read(path))
            {
                found.Add(new AdminPayment(
                    id, deleted,
                    p.Id, p.Plan, PlanCatalog.Find(p.Plan)?.Title ?? p.Plan, p.Months,
                    p.AmountRial, p.Status,
                    p.RefId, p.Authority, p.CardPan, p.Store, p.Problem,
                    p.CreatedUtc, p.CompletedUtc, p.PaidUntilUtc, p.UserName));
            }
        }

        // Newest first. The dashboard's Take(10) relies on this order.
        return found.OrderByDescending(p => p.CreatedUtc).ToList();
    }

    /// <summary>One shop's payments — its own file, not every file on disk.</summary>
    private List<PaymentRecord> PaymentRecords(string id)
    {
        var folder = payments.CurrentValue.Directory;
        if (string.IsNullOrWhiteSpace(folder))
        {
            return [];
        }

        var path = Path.Combine(Path.GetFullPath(folder), id + ".json");
        return PaymentStore.Read(path);
    }

    // ---- one shop's own state ------------------------------------------

    private async Task<(string? SellerName, Subscription Subscription)> ReadShopAsync(
        string id, string? connectionString, Subscription? paid, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("No connection string");
        }

        // ConnectTimeout is in seconds. It bounds only opening the connection, not how long each
        // query may run.
        var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 5 };
        var bounded = builder.ConnectionString;

        // INVARIANT: an administrator has no database — the tenant
        // middleware is open and does not open one. The shop is read
        // inside a scope with that shop scoping, which is what one
        // client's request does.
        using var scoped = tenants.Use(new Tenant(id, bounded));
        using var scope = services.CreateScope();

        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Ordering by Id keeps the chosen name stable across calls. The name is null when the shop
        // has no seller.
        var name = await context.Sellers
            .AsNoTracking().OrderBy(s => s.Id).Select(s => s.Name)
            .FirstOrDefaultAsync(ct);

        var repository = scope.ServiceProvider.GetRequiredService<ILicenseRepository>();
        var stored = await repository.GetLatestAsync(ct);
        var clock = await repository.GetClockAsync(ct);

        // INVARIANT: the subscription the list shows is computed by the
        // same class the client uses — the licence file against the
        // server's keys, the clock file. Nothing here compares
        // timestamps itself.
        var state = new LicenseState(null);
        // Without a stored licence the state stays empty and the provider decides from the paid
        // subscription and the clock alone.
        if (stored is not null)
        {
            var now = DateTime.UtcNow;
            state.Set(new LicenseSnapshot(
                stored,
                LicenseFile.Verify(stored.Content, trust.Keys, serverIdentity.ServerId, now, false)));
        }

        if (clock is not null)
        {
            state.SetClock(ClockSnapshot.Of(clock));
        }

        // INVARIANT: the paid file is not in the shop's database; the
        // caller passes what that shop's payment file holds.
        var provider = new LicenseSubscriptionProvider(
            state, trust, licensing, new FixedPaid(paid));

        return (name, provider.Current);
    }

    /// <summary>
    /// Gives the provider the payment-file subscription in place of a live lookup.
    /// </summary>
    private sealed class FixedPaid(Subscription? paid) : IPaidSubscriptions
    {
        public Subscription? Current
        {
            get { return paid; }
        }
    }

    /// <summary>The one definition of "expiring".</summary>
    internal static bool IsExpiring(AdminShop s)
    {
        // The phase is checked, not the sign of the remaining time, so an expiry already past
        // still counts while the phase is Grace. A shop expiring in 8 days is left out; one
        // expiring in 7 is included.
        return (s.Phase == "Active" || s.Phase == "Ending" || s.Phase == "Grace")
            && s.ExpiresUtc is { } x && x - DateTime.UtcNow <= TimeSpan.FromDays(ExpiringDays);
    }
}
