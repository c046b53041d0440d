using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Time;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// Builds the bell's alerts from a handful of reads, each guarded so that one failing
/// source can never take the bell — much less the page — down: read paths degrade
/// instead of crash; only the mutating operations stay strict.
/// </summary>
public class AlertService : IAlertService
{
    /// <summary>Most alert keys a single call may mark as read.</summary>
    public const int MaxSeenKeys = 500;

    private readonly ICustomerAccountService _customers;
    private readonly ISupplierService _suppliers;
    private readonly IStockReportRepository _stock;
    private readonly IBranchRepository _branches;
    private readonly ISellerRepository _sellers;
    private readonly IDatabaseBackupService _backups;
    private readonly IAlertSeenRepository _seen;
    private readonly IUnitOfWork _uow;
    private readonly ILogger<AlertService> _logger;
    private readonly ISubscriptionProvider? _subscription;

    /// <summary>
    /// Captures its dependencies. The trailing subscription provider is optional so the bell
    /// simply doesn't mention a subscription (preset / self-hosted mode) when it isn't wired.
    /// </summary>
    public AlertService(ICustomerAccountService customers, ISupplierService suppliers,
        IStockReportRepository stock, IBranchRepository branches, ISellerRepository sellers,
        IDatabaseBackupService backups, IAlertSeenRepository seen, IUnitOfWork uow,
        ILogger<AlertService> logger, ISubscriptionProvider? subscription = null)
    {
        _customers = customers;
        _suppliers = suppliers;
        _stock = stock;
        _branches = branches;
        _sellers = sellers;
        _backups = backups;
        _seen = seen;
        _uow = uow;
        _logger = logger;
        _subscription = subscription;
    }

    /// <inheritdoc />
    public async Task<List<AlertItem>> GetAsync(int userId, AlertAccess access, RequestScopeModel scope, CancellationToken ct = default)
    {
        // A scope with no seller gets default settings rather than an error.
        var settings = await GetSettingsAsync(scope, ct);
        var items = new List<AlertItem>();

        // Cheque checks run only when (a) the cheque alert itself is on and (b) the user
        // can see the relevant cheques.
        // A source that fails is logged and skipped rather than failing the bell — or the page — outright.
        // A type only qualifies once its load RAN — one that failed must keep its entries, not be treated as resolved.
        var checkedTypes = new HashSet<AlertType>();
        if (settings.ChequesEnabled && (access.ReceivedCheques || access.PaidCheques))
        {
            // ChequesAsync loads only the kinds this access allows, so a user with just one flag
            // never sees the other kind.
            await TryAsync(items, checkedTypes, AlertType.Cheque, () => ChequesAsync(settings.ChequeDays, access, scope, ct));
        }
        if (settings.LowStockEnabled && access.LowStock)
        {
            await TryAsync(items, checkedTypes, AlertType.LowStock, () => LowStockAsync(scope, ct));
        }
        if (settings.BackupEnabled && access.Backup)
        {
            // The backup status is judged against UTC now, not the business date used for cheques.
            await TryAsync(items, checkedTypes, AlertType.Backup, async () => AlertPlan.Backup(await _backups.GetStatusAsync(ct), DateTime.UtcNow));
        }

        // The subscription alert is NOT an opt-out setting: it is a licensing fact about this database.
        if (access.Subscription && _subscription != null)
        {
            // Current is read inside the lambda, so an exception from it is caught by TryAsync
            // like any other source.
            await TryAsync(items, checkedTypes, AlertType.Subscription, () => Task.FromResult(AlertPlan.ForSubscription(_subscription.Current)));
        }

        // Flags every alert this user has already read.
        var seenKeys = await _seen.GetKeysAsync(userId, ct);
        // Compared with default string equality, which is ordinal and case-sensitive.
        var seen = seenKeys.ToHashSet();
        foreach (var item in items)
        {
            // Set on every item, so items whose key isn't recorded are explicitly marked unread.
            item.Seen = seen.Contains(item.Key);
        }

        // Only for what was just CHECKED — a page that shows one kind must not erase what was read
        // of the others (a salesperson, a page whose cheques failed, or a user switched off a type).
        var stale = AlertPlan.Forgotten(seenKeys, items, checkedTypes);
        if (stale.Count > 0)
        {
            await _seen.RemoveAsync(userId, stale, ct);
        }

        // Order runs after Seen is set, so any ordering that looks at Seen sees final values.
        return AlertPlan.Order(items);
    }

    /// <summary>Records as read — keys already recorded are skipped.</summary>
    public async Task MarkSeenAsync(int userId, IReadOnlyCollection<string> keys, CancellationToken ct = default)
    {
        // Blank keys are dropped and the rest trimmed and deduplicated before counting, e.g. ["a",
        // " a ", ""] becomes ["a"].
        var clean = keys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // An empty or all-blank request is a no-op and touches no storage.
        if (clean.Count == 0)
        {
            return;
        }
        // Checked after deduplication, so repeated copies of one key count once toward
        // MaxSeenKeys.
        if (clean.Count > MaxSeenKeys)
        {
            throw new DomainValidationException($"حداکثر {MaxSeenKeys} هشدار در هر بار");
        }
        // A key must be short and name a known alert type — anything else is not one of ours
        // and must not reach the table.
        if (clean.Any(k => k.Length > Entities.Security.AlertSeen.KeyMaxLength || AlertPlan.TypeOf(k) is null))
        {
            throw new DomainValidationException("شناسه\u200Cی هشدار نامعتبر است");
        }

        // Keys already stored are skipped, so repeating a call inserts nothing new.
        var existing = (await _seen.GetKeysAsync(userId, ct)).ToHashSet(StringComparer.Ordinal);
        // One timestamp for the whole batch, so keys marked together share a SeenAtUtc.
        var now = DateTime.UtcNow;
        foreach (var key in clean.Where(k => !existing.Contains(k)))
        {
            _seen.Add(new Entities.Security.AlertSeen { UserId = userId, Key = key, SeenAtUtc = now });
        }
        // One save covers every added row, and it runs even when all keys were already stored.
        await _uow.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<ElsaNix.Web.Domain.Alerts.AlertSettings> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default)
    {
        var seller = await FindSellerAsync(scope, ct);
        return seller == null ? new ElsaNix.Web.Domain.Alerts.AlertSettings() : ToSettings(seller);
    }

    /// <inheritdoc />
    public async Task<ElsaNix.Web.Domain.Alerts.AlertSettings> SaveSettingsAsync(ElsaNix.Web.Domain.Alerts.AlertSettings settings, RequestScopeModel scope, CancellationToken ct = default)
    {
        // Validation runs before any read, so invalid settings never load the seller.
        var problem = AlertPlan.Validate(settings);
        if (problem != null)
        {
            throw new DomainValidationException(problem);
        }

        // Unlike GetSettingsAsync, saving with no resolvable seller is an error, not a silent
        // default.
        var seller = await FindSellerAsync(scope, ct) ?? throw new EntityNotFoundException("فروشنده یافت نشد");
        seller.AlertChequesEnabled = settings.ChequesEnabled;
        seller.AlertChequeDays = settings.ChequeDays;
        seller.AlertLowStockEnabled = settings.LowStockEnabled;
        seller.AlertBackupEnabled = settings.BackupEnabled;

        _sellers.Update(seller);
        await _uow.SaveChangesAsync(ct);
        // Returns what was written to the seller, not the input object.
        return ToSettings(seller);
    }

    // ── Reads, branching admin/branch user ──────

    private async Task<List<AlertItem>> ChequesAsync(int days, AlertAccess access, RequestScopeModel scope, CancellationToken ct)
    {
        var raw = new List<Models.Sales.ChequeModel>();
        if (access.ReceivedCheques)
        {
            // Only pending cheques can alert; settled ones are never loaded.
            raw.AddRange(await _customers.GetChequesAsync(Entities.Sales.ChequeStatus.Pending, scope, ct));
        }
        if (access.PaidCheques)
        {
            raw.AddRange(await _suppliers.GetPaidChequesAsync(Entities.Sales.ChequeStatus.Pending, scope, ct));
        }

        var today = BusinessClock.Today;
        // AlertPlan.Cheque returns null for a cheque it doesn't alert on; OfType drops those.
        return raw.Select(c => AlertPlan.Cheque(c, today, days)).OfType<AlertItem>().ToList();
    }

    private async Task<List<AlertItem>> LowStockAsync(RequestScopeModel scope, CancellationToken ct)
    {
        // Admin owns no stock (MakeScope gives 0s): walk the active BRANCHES of all sellers
        // instead — a branch user gets their own branch.
        List<(int BranchId, string Name)> targets;
        if (IsAdmin(scope))
        {
            // Inactive branches are skipped, so their stock never alerts.
            targets = (await _branches.GetAllWithSellerAsync(ct)).Where(b => b.IsActive)
                .Select(b => (b.Id, b.Name)).ToList();
        }
        else
        {
            // A missing branch name becomes empty so the branch still gets checked.
            targets = new List<(int, string)> { (scope.BranchId, await _stock.GetBranchNameAsync(scope.BranchId, ct) ?? "") };
        }

        var items = new List<AlertItem>();
        foreach (var (branchId, branchName) in targets)
        {
            var low = await _stock.GetLowStockAsync(branchId, StockReportService.DefaultThreshold, ct);
            var item = AlertPlan.LowStock(new LowStockBranch(
                branchId, branchName, low.Select(x => (x.ProductId, x.ProductName)).ToList()));
            // A null item means the branch has nothing to report.
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>The branch owner (admin → their home seller; branch user → their seller).</summary>
    private async Task<Seller?> FindSellerAsync(RequestScopeModel scope, CancellationToken ct)
    {
        // A null, zero or negative id yields no seller rather than a lookup.
        var sellerId = IsAdmin(scope) ? scope.HomeSellerId : scope.SellerId;
        return sellerId is > 0 ? await _sellers.GetByIdAsync(sellerId.Value, ct) : null;
    }

    /// <summary>
    /// Admin = MakeScope's admin contract: SellerId 0 and BranchId 0 (HomeSellerId may still be
    /// set so settings target the admin's own seller).
    /// </summary>
    private static bool IsAdmin(RequestScopeModel scope) => scope.SellerId == 0 && scope.BranchId == 0;

    private static ElsaNix.Web.Domain.Alerts.AlertSettings ToSettings(Seller s) => new()
    {
        ChequesEnabled = s.AlertChequesEnabled,
        ChequeDays = s.AlertChequeDays,
        LowStockEnabled = s.AlertLowStockEnabled,
        BackupEnabled = s.AlertBackupEnabled
    };

    /// <summary>
    /// A failing SOURCE degrades to "no alerts of that kind" instead of taking the bell (or the
    /// page — the bell is in the shared layout) down with it. Cancellation still propagates.
    /// </summary>
    private async Task TryAsync(List<AlertItem> items, HashSet<AlertType> checkedTypes, AlertType type, Func<Task<List<AlertItem>>> load)
    {
        try
        {
            // The load is awaited before AddRange, so a failed source adds no partial items.
            items.AddRange(await load());
            // Reached only after success, so a failed type stays out of checkedTypes and keeps its
            // read keys.
            checkedTypes.Add(type);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Alerts: loading {Type} alerts failed", type);
        }
    }
}
