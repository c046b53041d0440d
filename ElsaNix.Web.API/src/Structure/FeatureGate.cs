/*
 * Reads endpoint metadata: GET, HEAD or a ReadsOnly-marked action counts as a read, and the last
 * feature-gate marker decides.
 */
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Http;

namespace ElsaNix.Web.API.Structure;

public static class FeatureGate
{
    public static bool IsRead(string method, IEnumerable<object> metadata) =>
        HttpMethods.IsGet(method) || HttpMethods.IsHead(method) ||
        metadata.OfType<ReadsOnlyAttribute>().Any();

    public static FeatureGateAttribute? Resolve(IEnumerable<object> metadata) =>
        metadata.OfType<FeatureGateAttribute>().LastOrDefault();
}
