namespace ElsaNix.Web.Domain.Repositories.Sales;

/// <summary>
/// Document counters, as IUnitOfWork.CounterRepository exposes it. No caller uses a member of its own; the invoice counter is IInvoiceRepository.GetNextInvoiceNoAsync.
/// </summary>
public interface ICounterRepository
{
}
