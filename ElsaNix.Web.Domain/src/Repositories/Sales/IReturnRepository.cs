namespace ElsaNix.Web.Domain.Repositories.Sales;

/// <summary>
/// Sale returns, as IUnitOfWork.ReturnRepository exposes it. No caller uses a member of its own; returns are loaded and saved through IInvoiceRepository.
/// </summary>
public interface IReturnRepository
{
}
