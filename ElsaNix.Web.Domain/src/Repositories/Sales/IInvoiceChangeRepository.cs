namespace ElsaNix.Web.Domain.Repositories.Sales;

/// <summary>
/// Changes to saved invoices, as IUnitOfWork.InvoiceChangeRepository exposes it. No caller uses a member of its own.
/// </summary>
public interface IInvoiceChangeRepository
{
}
