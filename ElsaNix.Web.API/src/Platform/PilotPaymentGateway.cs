using ElsaNix.Web.Domain.Payments;

namespace ElsaNix.Web.API.Platform;

// A sandbox gateway that can back NO production order:
//  - RequestAsync mints an authority that the verifier accepts. Wiring it into a real
//    deployment would let anyone stamp PAID for an unpaid order.
internal sealed class PilotPaymentGateway : IPaymentGateway
{
    /// <summary>
    /// StartGateway compares against this same prefix to pair stored redirects with this gateway.
    /// </summary>
    internal const string Prefix = "TEST-";

    public Task<GatewayStart?> RequestAsync(long amountRial, string callbackUrl, string description, CancellationToken ct = default)
        => Task.FromResult<GatewayStart?>(new GatewayStart(Prefix + Guid.NewGuid().ToString("N"), callbackUrl, null));

    public Task<GatewayVerify> VerifyAsync(long amountRial, string authority, CancellationToken ct = default)
        => Task.FromResult(authority.StartsWith(Prefix, StringComparison.Ordinal)
            // The reference is digits, as a bank's is, and the same for every verify of one authority.
            ? new GatewayVerify(true, string.Concat(authority[Prefix.Length..].Take(20).Select(c => c % 10)), null, null)
            : new GatewayVerify(false, null, null, "درخواست آزمایشی نیست."));
}
