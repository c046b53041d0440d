namespace ElsaNix.Web.Domain.Repositories.Inventory;

/// <summary>
/// Barcode lookups, as IUnitOfWork.BarcodeRepository exposes it. No caller uses a member of its own; the lookups are on IProductRepository.
/// </summary>
public interface IBarcodeRepository
{
}
