using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Repositories.Sales;

public interface ICustomerRepository : IRepositoryBase<Customer> {

    /// <summary>
    /// The single-customer lookups below return null rather than throwing when nothing matches.
    /// </summary>
    Task<List<Customer>> GetListAsync(CancellationToken ct = default);

    /// <summary>
    /// The customer with this mobile number, or null.
    /// </summary>
    Task<Customer?> GetByMobileAsync(string mobile,
        CancellationToken ct = default);

    /// <summary>
    /// The seller's default customer, or null.
    /// </summary>
    Task<Customer?> GetDefaultAsync(CancellationToken ct = default);
}
