/*
 * Turns branch request DTOs into entities for IBranchService and branch entities back into
 * response DTOs. Validation and persistence are left to the service.
 */
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class BranchFacade : IBranchFacade
{
    private readonly IBranchService service;

    public BranchFacade(IBranchService service)
    {
        this.service = service;
    }

    public async Task<List<BranchResponseDto>> GetBySellerAsync(int sellerId, CancellationToken ct = default)
    {
        List<Branch> branches = await service.GetBySellerAsync(sellerId, ct);
        // Lists the branches of one seller through the ToResponseDto extension. An empty result
        // maps to an empty list.
        return branches.Select(x => x.ToResponseDto()).ToList();
    }

    public async Task<int> CreateAsync(BranchRequestDto dto, CancellationToken ct = default)
    {
        Branch entity = dto.ToEntity();
        // Returns the id of the newly created branch as given by the service.
        return await service.CreateAsync(entity, ct);
    }

    public Task UpdateAsync(int id, BranchUpdateRequestDto dto, CancellationToken ct = default)
        => service.UpdateAsync(id, new Branch { Name = dto.Name, Address = dto.Address }, ct);

    public Task UpdateStatusAsync(int id, bool isActive, CancellationToken ct = default)
        => service.UpdateStatusAsync(id, isActive, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => service.DeleteAsync(id, ct);
}
