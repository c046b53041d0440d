/*
 * Forwards customer listing, creation, update and deletion to ICustomerService, converting request
 * DTOs into Customer entities on the way. Listing returns the entities themselves rather than
 * DTOs.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class CustomerFacade : ICustomerFacade
{
    private readonly ICustomerService service;

    public CustomerFacade(ICustomerService service)
    {
        this.service = service;
    }

    public Task<List<Customer>> GetListAsync(CancellationToken ct = default)
        => service.GetListAsync(ct);

    public Task<int> CreateAsync(CustomerRequestDto dto, CancellationToken ct = default)
    {
        Customer entity = dto.ToEntity();
        return service.CreateAsync(entity, ct);
    }

    public Task UpdateAsync(int id, CustomerRequestDto dto, CancellationToken ct = default)
        => service.UpdateAsync(id, new Customer
        {
            FullName = dto.FullName,
            Mobile = dto.Mobile,
            NationalId = dto.NationalId,
            Address = dto.Address,
        }, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => service.DeleteAsync(id, ct);
}
