using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using ElsaNix.Web.Domain.Entities;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Entities.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace ElsaNix.Web.Infrastructure.Persistence;

/// <summary>
/// Records one <see cref="AuditLog"/> row per business-entity change.
/// </summary>
/// <remarks>
/// <para>
/// Audit rows are staged while <c>SaveChanges</c> is executing and written in the <c>SavedChanges</c> step
/// instead, so the row can be linked to the entity it describes — which is only possible once the entity has
/// a database-generated primary key.
/// </para>
/// <para>
/// Only entities listed in <see cref="Specs"/> are audited; adding an entity type there is all that is
/// needed to start logging it. Inserts, updates and deletes are captured unless the type's skip rule excludes
/// the entity. If the staged rows cannot be saved, the change itself still goes through — the failure is
/// logged and the audit write is skipped, so a broken audit trail can never block a sale.
/// </para>
/// </remarks>
public class AuditLogInterceptor : SaveChangesInterceptor
{
    /// <summary>Replaces the contents of a secret property in the change log.</summary>
    public const string HiddenValue = "***";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Properties that track row state and never describe a business change.</summary>
    private static readonly HashSet<string> AlwaysIgnored = new()
    {
        nameof(ISoftDeletable.IsDeleted),
        nameof(ISoftDeletable.DeletedAtUtc),
    };

    /// <summary>
    /// Entity types that are audited, and how each one is summarised.
    /// </summary>
    private static readonly Dictionary<Type, AuditSpec> Specs = new()
    {
        [typeof(Product)] = new(static e => ((Product) e).Name, Array.Empty<string>()),
        [typeof(Category)] = new(static e => ((Category) e).Title, Array.Empty<string>()),
        [typeof(Customer)] = new(static e => ((Customer) e).FullName, Array.Empty<string>()),
        [typeof(Seller)] = new(
            static e => ((Seller) e).Name,
            [nameof(Seller.Logo), nameof(Seller.LogoContentType), nameof(Seller.EmailBackupKey), nameof(Seller.EmailLastError), nameof(Seller.EmailLastErrorUtc)]
        ),
        [typeof(Branch)] = new(static e => ((Branch) e).Name, Array.Empty<string>()),
        [typeof(User)] = new(
            static e => ((User) e).UserName,
            [nameof(User.AccessFailedCount), nameof(User.LockoutEndUtc), nameof(User.TokenVersion), nameof(User.MustChangePassword)],
            Secret: [nameof(User.PasswordHash)]
        ),
        [typeof(Invoice)] = new(static e => ((Invoice) e).InvoiceNo, [nameof(Invoice.ClientInvoiceId), nameof(Invoice.CreatedAt)]),
        [typeof(SaleReturn)] = new(static e => ((SaleReturn) e).ReturnNo, [nameof(SaleReturn.CreatedAt)]),
        [typeof(CustomerTransaction)] = new(
            static e => ((CustomerTransaction) e).Kind == CustomerTransactionKind.Receipt ? "دریافت از مشتری" : "پرداخت به مشتری",
            [nameof(CustomerTransaction.CreatedAt)]
        ),
        [typeof(InvoicePayment)] = new(
            static e => ((InvoicePayment) e).Invoice?.InvoiceNo,
            Array.Empty<string>(),
            Skip: static e => !((InvoicePayment) e).ChequeStatusAt.HasValue
        ),
        [typeof(Supplier)] = new(static e => ((Supplier) e).Name, Array.Empty<string>()),
        [typeof(PurchaseInvoice)] = new(
            static e => ((PurchaseInvoice) e).SupplierInvoiceNo is { } no ? "فاکتور خرید " + no : "فاکتور خرید",
            [nameof(PurchaseInvoice.CreatedAt)]
        ),
        [typeof(SupplierTransaction)] = new(
            static e => ((SupplierTransaction) e).Kind == SupplierTransactionKind.Payment ? "پرداخت به تأمین‌کننده" : "دریافت از تأمین‌کننده",
            [nameof(SupplierTransaction.CreatedAt)]
        ),
        [typeof(PurchaseReturn)] = new(static e => "برگشت از خرید " + ((PurchaseReturn) e).ReturnNo, [nameof(PurchaseReturn.CreatedAt)]),
        [typeof(PurchasePayment)] = new(
            static e => ((PurchasePayment) e).PurchaseInvoice?.PurchaseNo,
            Array.Empty<string>(),
            Skip: static e => !((PurchasePayment) e).ChequeStatusAt.HasValue
        ),
        [typeof(InventoryTransaction)] = new(
            static e => ((InventoryTransaction) e).Product?.Name,
            [nameof(InventoryTransaction.OccurredAt)],
            Skip: static e =>
                ((InventoryTransaction) e).Reason == InventoryTransactionReason.ManualAdjust
                || ((InventoryTransaction) e).Reason is InventoryTransactionReason.TransferOut or InventoryTransactionReason.TransferIn
        ),
    };

    private IHttpContextAccessor httpContextAccessor;
    private ILogger<AuditLogInterceptor> logger;

    /// <summary>Rows captured during SaveChanges, keyed by the context; linked to their entity after the save.</summary>
    private readonly ConditionalWeakTable<DbContext, List<PendingEntry>> _pending = new();

    /// <summary>Creates the interceptor.</summary>
    public AuditLogInterceptor(IHttpContextAccessor httpContextAccessor, ILogger<AuditLogInterceptor> logger)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.logger = logger;
    }

    /// <inheritdoc/>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Staging happens before the base call, while the entities still show their pre-save state
        // and original values.
        Capture(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Capture(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        // This also queues the staged rows on the context for the save below.
        List<PendingEntry>? pending = TakePending(eventData.Context);
        if (pending is not null)
        {
            try
            {
                // This nested save runs SavingChanges again. The saved entities are now Unchanged
                // and AuditLog has no spec, so it stages no further rows.
                eventData.Context!.SaveChanges();
            }
            catch (Exception ex)
            {
                // The rows are detached so they do not stay Added and get written by the context's
                // next unrelated save.
                Discard(eventData.Context, pending, ex);
            }
        }

        return base.SavedChanges(eventData, result);
    }

    /// <inheritdoc/>
    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        List<PendingEntry>? pending = TakePending(eventData.Context);
        if (pending is not null)
        {
            try
            {
                // The change has already been committed, so this follow-up save must not be cancelled by a
                // request that has moved on — a half-written audit trail is worse than answering slightly late.
                await eventData.Context!.SaveChangesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Discard(eventData.Context, pending, ex);
            }
        }

        // The caller gets the row count of its own save; rows written by the nested audit save are
        // not added to it.
        return await base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        if (eventData.Context is not null)
        {
            // A failed save leaves its staged rows behind. Dropping them here stops a later save
            // with no audited changes from writing rows for a change that never happened.
            _pending.Remove(eventData.Context);
        }

        base.SaveChangesFailed(eventData);
    }

    /// <inheritdoc/>
    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            _pending.Remove(eventData.Context);
        }

        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    /// <summary>Stages an <see cref="AuditLog"/> row for every audited change that is about to be saved.</summary>
    private void Capture(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        Actor actor = Actor.From(httpContextAccessor.HttpContext);
        // Every row staged by one save shares this timestamp.
        DateTime now = DateTime.UtcNow;

        // Audit rows added directly by application code get the actor and timestamp stamped on them too.
        foreach (EntityEntry<AuditLog> added in context.ChangeTracker.Entries<AuditLog>().Where(static e => e.State == EntityState.Added))
        {
            // These rows have no spec, so they are only stamped here and never get an audit row of
            // their own.
            actor.Fill(added.Entity, now);
        }

        var pending = new List<PendingEntry>();

        // The tracked entries are copied first, so the loop works on a fixed list.
        foreach (EntityEntry entry in context.ChangeTracker.Entries().ToList())
        {
            // The lookup is by the exact mapped type; a derived entity type needs its own entry in
            // Specs.
            if (!Specs.TryGetValue(entry.Metadata.ClrType, out AuditSpec? spec))
            {
                continue;
            }

            // The skip rule runs before the state is checked, so a skipped entity is not logged
            // for creates or deletes either.
            if (spec.Skip?.Invoke(entry.Entity) is true)
            {
                continue;
            }

            (string? action, Dictionary<string, object?>? changes) = Describe(entry, spec);

            if (action is null)
            {
                continue;
            }

            // EntityId is left unset here because a new entity's key only exists after the save;
            // TakePending fills it in.
            var log = new AuditLog
            {
                Action = action,
                EntityType = entry.Metadata.ClrType.Name,
                EntityLabel = Truncate(spec.Label(entry.Entity), AuditLog.EntityLabelMaxLength),
                Changes = changes is { Count: > 0 } ? JsonSerializer.Serialize(changes, JsonOptions) : null,
            };
            actor.Fill(log, now);
            pending.Add(new PendingEntry(entry, log));
        }

        if (pending.Count > 0)
        {
            // This replaces any list already staged for this context.
            _pending.AddOrUpdate(context, pending);
        }
    }

    /// <summary>Works out the audit action and the per-property change set for one tracked entity.</summary>
    private static (string? Action, Dictionary<string, object?>? Changes) Describe(EntityEntry entry, AuditSpec spec)
    {
        // Unchanged and detached entries produce no row.
        switch (entry.State)
        {
            case EntityState.Added:
                var created = new Dictionary<string, object?>();
                foreach (PropertyEntry property in LoggedProperties(entry, spec))
                {
                    // Null values are left out of a create, so a secret that starts out null
                    // leaves no trace.
                    if (property.CurrentValue is not null)
                    {
                        // A create has no old side, so each entry looks like
                        // {"Name":{"new":"Pen"}}.
                        created[property.Metadata.Name] = Change(null, IsSecret(property, spec) ? HiddenValue : property.CurrentValue);
                    }
                }

                return ("Create", created);

            case EntityState.Modified:
                // A soft delete is an UPDATE that flips IsDeleted; report it as a delete, not an edit.
                if (entry.Entity is ISoftDeletable)
                {
                    PropertyEntry? deleted = entry.Property(nameof(ISoftDeletable.IsDeleted));
                    // Only a false-to-true flip counts as a delete. A restore falls through as an
                    // update, and because IsDeleted is always ignored, a restore that changes
                    // nothing else produces no row.
                    if (deleted is { IsModified: true } && deleted.CurrentValue is true && deleted.OriginalValue is false)
                    {
                        // A soft delete records no change set, the same as a hard delete.
                        return ("Delete", null);
                    }
                }

                var changed = new Dictionary<string, object?>();
                foreach (PropertyEntry property in LoggedProperties(entry, spec))
                {
                    // A property can be flagged modified with an unchanged value, for example when
                    // the whole entity is attached as modified; such properties are left out.
                    if (!property.IsModified || Equals(property.OriginalValue, property.CurrentValue))
                    {
                        continue;
                    }

                    // Secrets are masked on both sides, so the log shows
                    // {"old":"***","new":"***"}: the field changed, but not its value.
                    changed[property.Metadata.Name] = IsSecret(property, spec)
                        ? Change(HiddenValue, HiddenValue)
                        : Change(property.OriginalValue, property.CurrentValue);
                }

                // An update touching only ignored, key or unchanged columns is not logged at all.
                return changed.Count == 0 ? (null, null) : ("Update", changed);

            case EntityState.Deleted:
                return ("Delete", null);

            default:
                return (null, null);
        }
    }

    /// <summary>The properties worth logging — concrete columns, minus keys, concurrency tokens, row-state and noisy fields.</summary>
    private static IEnumerable<PropertyEntry> LoggedProperties(EntityEntry entry, AuditSpec spec) =>
        entry.Properties.Where(p =>
            !p.Metadata.IsShadowProperty()
            && !p.Metadata.IsPrimaryKey()
            && !p.Metadata.IsConcurrencyToken
            && !AlwaysIgnored.Contains(p.Metadata.Name)
            && !spec.Ignored.Contains(p.Metadata.Name));

    /// <summary>Whether the property is listed as holding a secret and must be masked in the log.</summary>
    private static bool IsSecret(PropertyEntry p, AuditSpec spec) => spec.Secret?.Contains(p.Metadata.Name) == true;

    /// <summary>A single property's before/after pair, omitting a side that does not exist.</summary>
    private static Dictionary<string, object?> Change(object? oldValue, object? newValue)
    {
        var change = new Dictionary<string, object?>();
        if (oldValue is not null)
        {
            change["old"] = oldValue;
        }

        if (newValue is not null)
        {
            change["new"] = newValue;
        }

        return change;
    }

    /// <summary>Takes the staged rows for a context so the follow-up save cannot stage them a second time.</summary>
    private List<PendingEntry>? TakePending(DbContext? context)
    {
        if (context is null || !_pending.TryGetValue(context, out List<PendingEntry>? pending))
        {
            return null;
        }

        // Removing the entry before the rows are added means the nested save's own SavedChanges
        // finds nothing staged, so it returns without saving again and the audit write does not
        // recurse.
        _pending.Remove(context);

        // The entity's key is known now that it has been saved; store it on the row and queue the row.
        foreach ((EntityEntry entry, AuditLog log) in pending)
        {
            // Composite keys are joined with commas in invariant culture, so keys 5 and 12 are
            // stored as "5,12", capped at 50 characters.
            log.EntityId = Truncate(KeyOf(entry), AuditLog.EntityIdMaxLength);
            context.Set<AuditLog>().Add(log);
        }

        return pending;
    }

    /// <summary>Drops the staged rows when they could not be saved, so the next save does not retry them.</summary>
    private void Discard(DbContext? context, List<PendingEntry> pending, Exception ex)
    {
        logger.LogError(ex, "Audit log rows could not be saved ({Count} rows lost)", pending.Count);

        foreach ((EntityEntry _, AuditLog log) in pending)
        {
            context!.Entry(log).State = EntityState.Detached;
        }
    }

    /// <summary>The entity's primary key as a string, or <see langword="null"/> when it has none.</summary>
    private static string? KeyOf(EntityEntry entry)
    {
        IKey? key = entry.Metadata.FindPrimaryKey();

        // A keyless entity type leaves EntityId null.
        return key is null
            ? null
            : string.Join(",", key.Properties.Select(p => Convert.ToString(entry.Property(p.Name).CurrentValue, CultureInfo.InvariantCulture)));
    }

    /// <summary>Caps a value at the length of its column so an overlong value cannot fail the audit insert.</summary>
    private static string? Truncate(string? value, int maxLength) => value is not null && value.Length > maxLength ? value[..maxLength] : value;

    /// <summary>How one entity type is summarised and which of its columns are excluded from the change set.</summary>
    private sealed record AuditSpec(Func<object, string?> Label, string[] Ignored, string[]? Secret = null, Func<object, bool>? Skip = null);

    /// <summary>An audit row waiting for its entity to be assigned a primary key.</summary>
    /// <param name="Entry">The entity the row describes.</param>
    /// <param name="Log">The audit row.</param>
    private sealed record PendingEntry(EntityEntry Entry, AuditLog Log);

    /// <summary>Who made the change and from where.</summary>
    private sealed record Actor(int? UserId, string? UserName, int? BranchId, string? Ip, string? UserAgent)
    {
        /// <summary>The actor behind the current request, read from the authenticated principal.</summary>
        public static Actor From(HttpContext? http)
        {
            // With no HttpContext, for example outside a request, every actor field is null.
            ClaimsPrincipal? user = http?.User;

            return new Actor(
                UserId: ParseInt(user?.FindFirst(ClaimTypes.NameIdentifier)?.Value),
                UserName: user?.FindFirst(ClaimTypes.Name)?.Value,
                BranchId: ParseInt(user?.FindFirst("BranchId")?.Value),
                Ip: http?.Connection?.RemoteIpAddress?.ToString(),
                UserAgent: http?.Request?.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua : null
            );
        }

        /// <summary>Stamps the actor and timestamp onto a log row that does not already carry them.</summary>
        public void Fill(AuditLog log, DateTime now)
        {
            // Values already set by application code are kept; a default timestamp means none was
            // given.
            if (log.OccurredAtUtc == default)
            {
                log.OccurredAtUtc = now;
            }

            // The request's user is used only when the row names no user at all, so an explicitly
            // set user is never mixed with the request's. An explicit branch is kept either way.
            if (log.UserId is null && log.UserName is null)
            {
                log.UserId = UserId;
                log.UserName = Truncate(UserName, AuditLog.UserNameMaxLength);
                log.BranchId ??= BranchId;
            }

            log.Ip ??= Truncate(Ip, AuditLog.IpMaxLength);
            log.UserAgent ??= Truncate(UserAgent, AuditLog.UserAgentMaxLength);
        }

        /// <summary>
        /// A missing or non-numeric claim gives null instead of throwing.
        /// </summary>
        private static int? ParseInt(string? value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}
