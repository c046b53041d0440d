/*
 * Maps customer balance and account models from ICustomerAccountService to DTOs, and turns
 * transaction requests into models for receipts and payments. ReceiveAsync and PayAsync take the
 * same request shape and pass the caller's RequestScopeModel through untouched. They differ only
 * in which service operation they call.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class CustomerAccountFacade : ICustomerAccountFacade
{
    private readonly ICustomerAccountService service;

    public CustomerAccountFacade(ICustomerAccountService service)
    {
        this.service = service;
    }

    public async Task<List<CustomerBalanceDto>> GetBalancesAsync(CancellationToken ct = default)
    {
        List<ElsaNix.Web.Domain.Models.Sales.CustomerBalanceModel> balances =
            await service.GetBalancesAsync(ct);
        // Maps each balance model with the ToDto extension. An empty result gives an empty list.
        return balances.Select(b => b.ToDto()).ToList();
    }

    public async Task<CustomerAccountDto> GetAccountAsync(int customerId, CancellationToken ct = default)
    {
        ElsaNix.Web.Domain.Models.Sales.CustomerAccountModel account =
            await service.GetAccountAsync(customerId, ct);
        // The account is mapped as the service returns it; this method adds no lookup or check of
        // its own.
        return account.ToDto();
    }

    public Task<int> ReceiveAsync(int customerId, CustomerTransactionRequestDto dto,
        RequestScopeModel scope, CancellationToken ct = default)
        => service.ReceiveAsync(customerId, dto.ToModel(), scope, ct);

    public Task<int> PayAsync(int customerId, CustomerTransactionRequestDto dto,
        RequestScopeModel scope, CancellationToken ct = default)
        => service.PayAsync(customerId, dto.ToModel(), scope, ct);
}
