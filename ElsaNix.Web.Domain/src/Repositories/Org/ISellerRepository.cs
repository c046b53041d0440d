/*
 * Seller repository with the base operations plus reading all sellers, one seller by name, or the
 * first seller.
 */
using ElsaNix.Web.Domain.Entities.Org;

namespace ElsaNix.Web.Domain.Repositories.Org;

public interface ISellerRepository : IRepositoryBase<Seller> {

    Task<List<Seller>> GetListAsync(CancellationToken ct = default);
    Task<Seller?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<Seller?> GetFirstAsync(CancellationToken ct = default);
}
