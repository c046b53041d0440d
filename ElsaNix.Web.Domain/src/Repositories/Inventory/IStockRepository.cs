namespace ElsaNix.Web.Domain.Repositories.Inventory;

/// <summary>
/// Branch stock, as IUnitOfWork.StockRepository exposes it. No caller uses a member of its own; the stock moves are on IProductRepository.
/// </summary>
public interface IStockRepository
{
}
