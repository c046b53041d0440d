/*
 * Declares access to the current tenant and its id, lookup by id, per-tenant settings and the full
 * tenant list.
 */
namespace ElsaNix.Web.Domain.Tenancy
{
    public interface ITenantAccessor
    {
        bool IsCloud { get; }
        Tenant Current { get; }
        string CurrentId { get; }

        /// <summary>
        /// Returns an IDisposable, so callers can wrap the tenant switch in a using block.
        /// </summary>
        IDisposable Use(Tenant tenant);
        Tenant? Find(string id);
        TenantSettings Settings(string id);
        IReadOnlyList<Tenant> All();
    }
}
