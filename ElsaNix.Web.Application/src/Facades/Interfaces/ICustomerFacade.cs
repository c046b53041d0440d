/*
 * Declares customer list, create, update and delete; create and update share CustomerRequestDto,
 * and the list returns domain Customer entities rather than DTOs.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface ICustomerFacade
{
    Task<List<Customer>> GetListAsync(CancellationToken ct = default);
    Task<int> CreateAsync(CustomerRequestDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, CustomerRequestDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
