/*
 * Declares supplier list, create, update and delete, an account view for each supplier, and
 * payments to and from suppliers. Pay and receive reuse the sales CustomerTransactionRequestDto,
 * and they are the only methods here that take a request scope.
 */
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// تأمین‌کنندگان و حساب آنها.
/// </summary>
public interface ISupplierFacade
{
    Task<List<SupplierResponseDto>> GetListAsync(CancellationToken ct = default);
    /// <summary>
    /// Create and update share SupplierRequestDto, and create returns an int.
    /// </summary>
    Task<int> CreateAsync(SupplierRequestDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, SupplierRequestDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<SupplierAccountDto> GetAccountAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// پرداخت به تأمین‌کننده.
    /// </summary>
    Task<int> PayAsync(int id, CustomerTransactionRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// دریافت از تأمین‌کننده.
    /// </summary>
    Task<int> ReceiveAsync(int id, CustomerTransactionRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
