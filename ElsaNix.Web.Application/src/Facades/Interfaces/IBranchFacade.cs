/*
 * Declares the asynchronous operations on a seller's branches: listing them by seller id,
 * creating, editing, switching active status and deleting. Every method takes an optional
 * cancellation token.
 */
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// شعب فروشنده — CRUD.
/// </summary>
public interface IBranchFacade
{
    Task<List<BranchResponseDto>> GetBySellerAsync(int sellerId, CancellationToken ct = default);
    Task<int> CreateAsync(BranchRequestDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, BranchUpdateRequestDto dto, CancellationToken ct = default);
    Task UpdateStatusAsync(int id, bool isActive, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
