using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.Domain.Payments;

/// <summary>
/// The two calls made to the online payment gateway: open a payment
/// session and verify it afterwards.
/// </summary>
public interface IPaymentGateway
{
    /// <summary>Opens a payment session for <paramref name="amountRial"/>;
    /// the gateway sends the payer back to
    /// <paramref name="callbackUrl"/>.</summary>
    Task<GatewayStart> RequestAsync(
        long amountRial, string callbackUrl, string description,
        CancellationToken ct = default);

    /// <summary>Verifies the payment identified by
    /// <paramref name="authority"/> for <paramref name="amountRial"/>.</summary>
    Task<GatewayVerify> VerifyAsync(
        long amountRial, string authority,
        CancellationToken ct = default);
}
