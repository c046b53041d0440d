/*
 * Reads customers from the application database context: active customers sorted by name, a single
 * customer by exact mobile number, and the customer flagged as default.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Sales
{
    public class CustomerRepository : RepositoryBase<Customer>, ICustomerRepository
    {
        public CustomerRepository(ApplicationDbContext context) : base(context)
        {

        }

        public Task<List<Customer>> GetListAsync(CancellationToken ct = default)
            => DbContext.Customers.Where(x => x.IsActive).OrderBy(x => x.FullName).ToListAsync(ct);

        /// <summary>
        /// The match is exact string equality, and with no ordering, if several customers share a
        /// mobile number, which one is returned is not fixed.
        /// </summary>
        public Task<Customer?> GetByMobileAsync(string mobile, CancellationToken ct = default)
            => DbContext.Customers.FirstOrDefaultAsync(x => x.Mobile == mobile, ct);

        public Task<Customer?> GetDefaultAsync(CancellationToken ct = default)
            => DbContext.Customers.FirstOrDefaultAsync(x => x.IsDefault, ct);

    }
}
