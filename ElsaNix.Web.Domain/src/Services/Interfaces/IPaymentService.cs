/*
 * Plan purchases along two paths. One is an asynchronous gateway flow, started with a callback URL
 * and completed with an authority and a status. The other is a synchronous store flow, completed
 * with purchase data and a signature. Both completions return a PaymentOutcome.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IPaymentService
{
    bool Enabled { get; }
    PaymentOverview GetOverview();
    Task<string> StartAsync(string planCode, int months, string callbackUrl, int? userId, string userName, string? relayBack = null, CancellationToken ct = default);
    Task<PaymentOutcome> CompleteAsync(string authority, string gatewayStatus, CancellationToken ct = default);

    StorePurchaseStart StartStore(string storeName, string planCode, int months, int? userId, string userName);
    PaymentOutcome CompleteStore(string storeName, string purchaseData, string signature);
}
