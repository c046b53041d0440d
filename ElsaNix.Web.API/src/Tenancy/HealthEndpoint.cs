using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// GET /health — the node's monitoring endpoint: the maintenance status
/// summed up in one request for whatever tool the operator uses to watch
/// servers. The answer is a single word, the time of the check, the
/// number of shops and the distinct problems with the number of shops
/// showing each (a low disk counts as DISK_LOW).
/// </summary>
public sealed class HealthEndpoint
{
    public const string Path = "/health";

    /// <summary>
    /// The answer is cached for a minute; concurrent requests share it.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);

    private readonly TenantMaintenance _maintenance;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (DateTime AtUtc, object Body)? _cached;

    public HealthEndpoint(TenantMaintenance maintenance) => _maintenance = maintenance;

    public static async Task WriteAsync(HttpContext context)
    {
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }

        var endpoint = context.RequestServices.GetRequiredService<HealthEndpoint>();
        object body = await endpoint.BodyAsync(context.RequestAborted);

        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsJsonAsync(body, context.RequestAborted);
    }

    /// <summary>
    /// Gated so a burst of requests shares one maintenance check and its
    /// answer.
    /// </summary>
    private async Task<object> BodyAsync(CancellationToken ct)
    {
        if (_cached is var cached && cached.HasValue && DateTime.UtcNow - cached.Value.AtUtc < CacheFor)
            return cached.Value.Body;

        await _gate.WaitAsync(ct);
        try
        {
            // Rechecked under the gate: requests that waited share the
            // answer of the check that ran before them.
            if (_cached is var rechecked && rechecked.HasValue && DateTime.UtcNow - rechecked.Value.AtUtc < CacheFor)
                return rechecked.Value.Body;

            var body = Describe(await _maintenance.StatusAsync(false, CancellationToken.None));
            _cached = (DateTime.UtcNow, body);
            return body;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// "ok" when no shop and no disk shows a problem, "warning" otherwise.
    /// </summary>
    public static object Describe(ServerStatus status)
    {
        var problems = status.Shops
            .SelectMany(s => s.Problems.Distinct())
            .Concat(status.Disks.Where(d => d.Low).Select(_ => "DISK_LOW"))
            .GroupBy(p => p, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count());

        return new
        {
            status = problems.Count == 0 ? "ok" : "warning",
            checkedAtUtc = status.CheckedAtUtc,
            shops = status.Shops.Count,
            problems = problems,
        };
    }
}
