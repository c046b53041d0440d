/*
 * Basic customer records: list, create, update by id from a Customer that carries the new values,
 * and delete by id.
 */
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ICustomerService
{
    Task<List<Customer>> GetListAsync(CancellationToken ct = default);

    /// <summary>برمی‌گرداند: شماره مشتری ایجادشده</summary>
    Task<int> CreateAsync(Customer customer, CancellationToken ct = default);
    Task UpdateAsync(int id, Customer values, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
